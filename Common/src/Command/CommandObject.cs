/*
 * Maps command records onto a CommandObject table in a local SQLite file through LINQ to SQL.
 * Every setter raises PropertyChanging before and PropertyChanged after storing a changed value,
 * so a context holding the instance can detect edits and write them on SubmitChanges.
 * GetAllCommandObjects reads every row, AddNewCommand inserts this instance, and UpdateCommand
 * copies this instance's process fields and flags onto the single stored row with the same
 * proc_hash. Each of the three opens its own connection and catches exceptions, reporting failure
 * as null or false instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Linq;
using System.Data;
using System.Data.Linq.Mapping;
using System.Diagnostics.CodeAnalysis;
using System.Data.SQLite;
namespace Common.Command
{
    /// <summary>
    /// Entity for the main.CommandObject table. The schema the table is created with also has
    /// behavior and Discriminator columns that this class does not map.
    /// </summary>
    [Table(Name=@"main.CommandObject")]
    public class CommandObject : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared instance with an empty property name serves every PropertyChanging raise,
        /// since that event does not report which property changed.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        #region INotifyPropertyChanging Members
        public event PropertyChangingEventHandler PropertyChanging;
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Private Members
        private int _commandObjectID;

        private Nullable<decimal> _commandType;

        private Nullable<int> _id;

        private Nullable<bool> _include;

        private Nullable<bool> _isBlack;

        private Nullable<bool> _monitorOnly;

        private string _procFilePath;

        private string _procHash;

        private Nullable<int> _procId;

        private string _procName;

        private Nullable<bool> _shouldShutdown;

        private string _url;

        #endregion

        #region Constructor
        /// <summary>
        /// Copies the four process fields from a marshalled Proc and sets the two list flags. All
        /// other columns stay null, and CommandObjectId stays 0 until the database assigns it.
        /// </summary>
        public CommandObject(Common.Agent.AgentEvents.Proc proc, bool isBlack, bool include)
        {

            this.proc_file_path = proc.proc_file_path;
            this.proc_hash = proc.proc_hash;
            this.proc_id = proc.proc_id;
            this.proc_name = proc.proc_name;
            this.isBlack = isBlack;
            this.include = include;
        }

        //just used for the deserialize
        public CommandObject() { }
        #endregion

        #region Columns
        /// <summary>
        /// SQLite generates the key on insert. With AutoSync.Never the generated value is not read
        /// back into the instance after SubmitChanges.
        /// </summary>
        [Column(Storage = "_commandObjectID", Name = "CommandObjectId", DbType = "INTEGER", IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.Never, CanBeNull = false)]
        [DebuggerNonUserCode]
        public int CommandObjectId
        {
            get
            {
                return this._commandObjectID;
            }
            set
            {
                // Skipping equal values means no events are raised, so reassigning the same value
                // does not mark the entity as changed.
                if ((this._commandObjectID != value))
                {
                    this.SendPropertyChanging();
                    this._commandObjectID = value;
                    this.SendPropertyChanged("CommandObjectId");
                }
            }
        }

        /// <summary>
        /// Stored as NUMERIC. The mapping does not say what the values mean.
        /// </summary>
        [Column(Storage = "_commandType", Name = "command_type", DbType = "NUMERIC", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public Nullable<decimal> command_type
        {
            get
            {
                return this._commandType;
            }
            set
            {
                // The lifted comparison treats null and a value as different and two nulls as
                // equal, so null to null raises no events.
                if ((this._commandType != value))
                {
                    this.SendPropertyChanging();
                    this._commandType = value;
                    this.SendPropertyChanged("command_type");
                }
            }
        }

        [Column(Storage = "_id", Name = "id", DbType = "INTEGER", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public Nullable<int> id
        {
            get
            {
                return this._id;
            }
            set
            {
                if ((this._id != value))
                {
                    this.SendPropertyChanging();
                    this._id = value;
                    this.SendPropertyChanged("id");
                }
            }
        }

        [Column(Storage = "_include", Name = "include", DbType = "BOOL", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public Nullable<bool> include
        {
            get
            {
                return this._include;
            }
            set
            {
                if ((this._include != value))
                {
                    this.SendPropertyChanging();
                    this._include = value;
                    this.SendPropertyChanged("include");
                }
            }
        }

        [Column(Storage = "_isBlack", Name = "isBlack", DbType = "BOOL", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public Nullable<bool> isBlack
        {
            get
            {
                return this._isBlack;
            }
            set
            {
                if ((this._isBlack != value))
                {
                    this.SendPropertyChanging();
                    this._isBlack = value;
                    this.SendPropertyChanged("isBlack");
                }
            }
        }

        [Column(Storage = "_monitorOnly", Name = "monitorOnly", DbType = "BOOL", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public Nullable<bool> monitorOnly
        {
            get
            {
                return this._monitorOnly;
            }
            set
            {
                if ((this._monitorOnly != value))
                {
                    this.SendPropertyChanging();
                    this._monitorOnly = value;
                    this.SendPropertyChanged("monitorOnly");
                }
            }
        }

        [Column(Storage = "_procFilePath", Name = "proc_file_path", DbType = "TEXT", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public string proc_file_path
        {
            get
            {
                return this._procFilePath;
            }
            set
            {
                // String inequality compares contents, so assigning an equal string raises no
                // events.
                if ((this._procFilePath != value))
                {
                    this.SendPropertyChanging();
                    this._procFilePath = value;
                    this.SendPropertyChanged("proc_file_path");
                }
            }
        }

        [Column(Storage = "_procHash", Name = "proc_hash", DbType = "TEXT", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public string proc_hash
        {
            get
            {
                return this._procHash;
            }
            set
            {
                if ((this._procHash != value))
                {
                    this.SendPropertyChanging();
                    this._procHash = value;
                    this.SendPropertyChanged("proc_hash");
                }
            }
        }

        [Column(Storage = "_procId", Name = "proc_id", DbType = "INTEGER", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public Nullable<int> proc_id
        {
            get
            {
                return this._procId;
            }
            set
            {
                if ((this._procId != value))
                {
                    this.SendPropertyChanging();
                    this._procId = value;
                    this.SendPropertyChanged("proc_id");
                }
            }
        }

        [Column(Storage = "_procName", Name = "proc_name", DbType = "TEXT", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public string proc_name
        {
            get
            {
                return this._procName;
            }
            set
            {
                if ((this._procName != value))
                {
                    this.SendPropertyChanging();
                    this._procName = value;
                    this.SendPropertyChanged("proc_name");
                }
            }
        }

        [Column(Storage = "_shouldShutdown", Name = "shouldShutdown", DbType = "BOOL", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public Nullable<bool> shouldShutdown
        {
            get
            {
                return this._shouldShutdown;
            }
            set
            {
                if ((this._shouldShutdown != value))
                {
                    this.SendPropertyChanging();
                    this._shouldShutdown = value;
                    this.SendPropertyChanged("shouldShutdown");
                }
            }
        }

        [Column(Storage = "_url", Name = "url", DbType = "TEXT", AutoSync = AutoSync.Never)]
        [DebuggerNonUserCode]
        public string url
        {
            get
            {
                return this._url;
            }
            set
            {
                if ((this._url != value))
                {
                    this.SendPropertyChanging();
                    this._url = value;
                    this.SendPropertyChanged("url");
                }
            }
        }
        #endregion

        #region Private members

        /// <summary>
        /// Raised before the field changes, which lets a tracking context capture the old state
        /// first.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        /// <summary>
        /// A new args object carries the property name, so listeners know which column changed.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion


        #region Public members
        /// <summary>
        /// To be used when the application first runs , 
        /// it will check if the required table for this 
        /// object is created and if not it will create one
        /// </summary>
        /// <param name="db"></param>
        private static void CheckIfTableExist(Database db)
        {
            //Check if CommandObject Table exist
            db.ExecuteCommand("CREATE TABLE if not exists 'CommandObject' ('CommandObjectId' INTEGER PRIMARY KEY  NOT NULL  DEFAULT (null) ,'proc_hash' TEXT,'proc_name' TEXT,'proc_file_path' TEXT,'proc_id' INTEGER DEFAULT (null),'Discriminator' TEXT,'behavior_id' INTEGER DEFAULT (null) ,'behavior_desc' TEXT,'behavior_name' TEXT,'command_type' NUMERIC,'url' TEXT,'shouldShutdown' BOOL,'id' INTEGER,'isBlack' BOOL,'include' BOOL, 'monitorOnly' BOOL)");
        }
        /// <summary>
        /// Will return all the Command objects from the SQLite database file using the
        /// LINQ to SQL mechanism
        /// </summary>
        /// <returns></returns>
        public static IQueryable<CommandObject> GetAllCommandObjects()
        {
            try
            {
                // Each call opens its own pooled connection. |DataDirectory| is resolved to the
                // application's data directory, and FailIfMissing=False creates the file when
                // absent.
                using (Database db = new Database(new SQLiteConnection("Data Source=|DataDirectory|senagent.sqlite;Version=3;Pooling=True;Max Pool Size=100;Cache Size=3000;FailIfMissing=False;UTF8Encoding=True;Compress=True;")))
                {
                    // Makes sure the table exists so the first query against a new file does not
                    // fail.
                    CheckIfTableExist(db);

                    //select all the stored commands
                    var result = from c in db.CommandObject
                                 select c;

                    // An empty table returns null rather than an empty sequence, so callers must
                    // null-check. Count runs as its own query before the rows are read.
                    if (result.Count() == 0)
                        return null;

                    // Read before the context is disposed at the end of the using block.
                    return result.ToList().AsQueryable();
                }
            }
            catch (Exception)
            {
                // Any failure also yields null, so a caller cannot tell an empty table from an
                // error.
                return null;
            }

        }

        ///<summary>
        ///Add new Command to command table
        ///</summary>
        public bool AddNewCommand()
        {
            try
            {
                // Creates the table when it is missing. Any failure is swallowed and reported as
                // false.
                using (Database db = new Database(new SQLiteConnection("Data Source=|DataDirectory|senagent.sqlite;Version=3;Pooling=True;Max Pool Size=100;Cache Size=3000;FailIfMissing=False;UTF8Encoding=True;Compress=True;")))
                {
                    CheckIfTableExist(db);
                    // Queues this instance for insertion. Nothing is written until SubmitChanges.
                    db.CommandObject.InsertOnSubmit(this);
                    db.SubmitChanges();
                }
                // True is returned only after SubmitChanges completes without throwing.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        ///<summary>
        ///updates an existing command , depending on the hash of the process
        ///</summary>
        public bool UpdateCommand()
        {
            try
            {
                // This method does not call CheckIfTableExist. If the table is missing, the query
                // throws, and the outer catch returns false.
                using (Database db = new Database(new SQLiteConnection("Data Source=|DataDirectory|senagent.sqlite;Version=3;Pooling=True;Max Pool Size=100;Cache Size=3000;FailIfMissing=False;UTF8Encoding=True;Compress=True;")))
                {
                    var command = from cmd in db.CommandObject
                                  where cmd.proc_hash == this.proc_hash
                                  select cmd;

                    // Only one row per hash can be updated. With no match, or two rows sharing the
                    // hash, it returns false and writes nothing, and each Count runs its own
                    // query.
                    if (command.Count().Equals(0) || command.Count() > 1)
                        return false;

                    var c = command.First();

                    if (c != null)
                    {
                        // Only path, process id, name and the two flags are copied. command_type,
                        // url, monitorOnly and shouldShutdown on the stored row keep their values.
                        c.proc_file_path = this.proc_file_path;
                        c.proc_id = this.proc_id;
                        c.proc_name = this.proc_name;
                        // A null flag on this instance is stored as false. For example, include
                        // null writes false to the row.
                        c.include = include == null ? false : include.Value;
                        c.isBlack = isBlack == null ? false : isBlack.Value;
                    }

                    try
                    {
                        // The setters above raised change events on the tracked row, so
                        // SubmitChanges issues an update. If every copied value was already equal,
                        // nothing is written and true is still returned.
                        db.SubmitChanges();
                    }
                    catch (Exception)
                    {
                        // A write failure returns false. The edits on the tracked row are
                        // discarded when the context is disposed.
                        return false;
                    }

                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion


        public override string ToString()
        {
            // Nullable values without a value format as empty text. For example, include null
            // prints "include: " with nothing after it.
            return String.Format("CommandObject - command_type:{0}, id: {1}, include: {2}, isBlack: {3}, monitorOnly: {4}, proc_file_path: {5}, proc_hash: {6}, proc_id: {7}, proc_name: {8}, shouldShutdown: {9}, url: {10}",
                command_type.ToString(), id, include.ToString(), isBlack.ToString(), monitorOnly.ToString(), proc_file_path, proc_hash, proc_id, proc_name, shouldShutdown.ToString(), url);
        }
    }
}
