/*
 * Carries the data exchanged when an agent registers and then pings. Registration sends machine
 * and OS details and gets back a token and a success flag. Each ping sends the token, version,
 * update sequence, running processes, hashes and behaviors, and gets back a list of CommandObject
 * updates. The DataContract classes serialize only members marked DataMember. AgentRegisterParams
 * is marked Serializable instead, so its properties carry no DataMember attributes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Data.Linq;
using Common.Command;
using Common.Behavior;
using Common.Process;

namespace Common.Agent
{
    [DataContract]
    public class AgentPingParams
    {
        [DataMember]
        public string version { get; set; }

        [DataMember]
        public int update_seq { get; set; }

        /// <summary>
        /// The token here is the one returned in AgentRegisterReturnParams.token.
        /// </summary>
        [DataMember]
        public string token { get; set; }

        [DataMember]
        public DateTime ping_time { get; set; }

        [DataMember]
        public List<string[]> running_procs { get; set; }

        [DataMember]
        public List<ProcessObject> hashes { get; set; }

        [DataMember]
        public List<BehaviorObject> behaviors { get; set; }

        [DataMember]
        public string logFile { get; set; }
    }

    [DataContract]
    public class AgentPingReturnParams
    {
        /// <summary>
        /// Each CommandObject here is the same type that is stored in the agent's SQLite table.
        /// </summary>
        [DataMember]
        public List<CommandObject> updates{ get; set; }
    }
    


    /// <summary>
    /// Uses Serializable rather than DataContract, unlike the other classes in this file, so its
    /// plain string properties have no per-member attributes.
    /// </summary>
    [Serializable]
    public class AgentRegisterParams
    {
        public string version { get; set; }

        public string machinedomain { get; set; }
        public string machinename { get; set; }
        public string machinearch { get; set; }
        public string machineuser { get; set; }
        public string machinememory { get; set; }
        public string machinemodel { get; set; }
        public string machinetype { get; set; }
        public string machinemanufacturer { get; set; }
        public string machinecpu { get; set; }
        
        public string osrelease { get; set; }
        public string osversion { get; set; }
        public string osname { get; set; }
        public string osservicepack { get; set; }
        public string oscountrycode { get; set; }
        public string oslocale { get; set; }
    }

    [DataContract]
    public class AgentRegisterReturnParams
    {
        [DataMember]
        public string token { get; set; }

        /// <summary>
        /// Reports whether registration succeeded, alongside the issued token.
        /// </summary>
        [DataMember]
        public bool success { get; set; }
    }

}
