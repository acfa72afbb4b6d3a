/*
 * Gathers the four stores' entity tables into one data context over a connection the caller
 * supplies. Each property asks the context for the Table of its entity type, so queries and queued
 * inserts on any of them go through that one connection.
 */
using System.Data;
using DbLinq.Data.Linq;
using Common.Behavior;
using Common.Command;
using Common.Process;
using Common.Threat;

namespace Common
{
    /// <summary>
    /// The data context of senagent.sqlite, with one table for each store.
    /// </summary>
    public class Database : DataContext
    {
        public Database(IDbConnection connection) : base(connection) { }

        public Table<BehaviorObject> BehaviorObject
        {
            get { return GetTable<BehaviorObject>(); }
        }

        public Table<CommandObject> CommandObject
        {
            get { return GetTable<CommandObject>(); }
        }

        public Table<ProcessObject> ProcessObject
        {
            get { return GetTable<ProcessObject>(); }
        }

        /// <summary>
        /// The property is named ThreatEvent, although its entity type is ThreatEventObject.
        /// </summary>
        public Table<ThreatEventObject> ThreatEvent
        {
            get { return GetTable<ThreatEventObject>(); }
        }
    }
}
