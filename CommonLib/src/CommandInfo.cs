using System;
using System.Runtime.Serialization;

namespace CommonLib.LogicObjects {
    /// <summary>
    /// One command of a batch, run in Path; times are in seconds.
    /// </summary>
    [DataContract]
    public class CommandInfo {
        [DataMember]
        public String Command;
        [DataMember]
        public String Arguments;
        [DataMember]
        public String Path;
        [DataMember]
        public int MaxTimeSeconds;
        [DataMember]
        public int MinTimeSeconds;
        [DataMember]
        public bool ErrorOnTimeOut;
        [DataMember]
        public bool BreakOnException;
        [DataMember]
        public bool CaptureOutput;
    }
}
