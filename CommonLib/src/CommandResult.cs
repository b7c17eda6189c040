using System;
using System.Runtime.Serialization;

namespace CommonLib.LogicObjects {
    /// <summary>
    /// This class represents the results of a specific execute command. Each
    /// command that runs will generate some results and we need to store and manage this data.
    /// </summary>
    [DataContract] 
    public class CommandResult {
        /// <summary>
        /// Command and Arguments are kept apart so a result can be matched to the exact call that
        /// produced it.
        /// </summary>
        [DataMember]
        public String Command;
        [DataMember]
        public String Arguments;
        [DataMember]
        public DateTime StartTime;
        [DataMember]
        public DateTime EndTime;
        /// <summary>
        /// Only success or failure is recorded; no exit code or output is kept.
        /// </summary>
        [DataMember]
        public bool IsSuccess;
    }
}
