using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CommonLib.LogicObjects {
    /// <summary>
    /// A batch as handed to a node: the files to fetch, the commands to run and the files to
    /// send back.
    /// </summary>
    [DataContract]
    public class BatchInfo {
        [DataMember]
        public Guid BatchId;
        [DataMember]
        public List<ResourceInfo> BatchResources;
        [DataMember]
        public List<ResourceInfo> ReturnResources;
        [DataMember]
        public List<CommandInfo> Commands;
    }
}
