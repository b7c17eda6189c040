using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CommonLib.LogicObjects {
    /// <summary>
    /// The outcome of a batch run on a node, posted back to the server.
    /// </summary>
    [DataContract]
    public class ResultInfo {
        [DataMember]
        public Guid BatchId;
        [DataMember]
        public DateTime StartTime;
        [DataMember]
        public DateTime EndTime;
        [DataMember]
        public bool IsSuccess;
        [DataMember]
        public String SummaryMessage;
        [DataMember]
        public List<CommandResult> CommandResults;
        [DataMember]
        public List<ResourceResult> ResourceResults;
    }
}
