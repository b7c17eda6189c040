using System;
using System.Runtime.Serialization;

namespace CommonLib.LogicObjects {
    /// <summary>
    /// What became of one resource of a batch on the node.
    /// </summary>
    [DataContract]
    public class ResourceResult {
        [DataMember]
        public String Path;
        [DataMember]
        public bool AlreadyExists;
        [DataMember]
        public bool TransferSuccessfully;
    }
}
