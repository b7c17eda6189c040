/*
 * Holds a resource's destination name, size, MD5 hash and transfer chunk size as data contract
 * members; the DefaultValue attributes describe defaults but do not set the fields.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace CommonLib.LogicObjects {
    [DataContract]
    public class ResourceInfo {
        [DataMember, DefaultValue("")]
        public string DestName;
        [DataMember, DefaultValue(0)]
        public long DestSize;

        [DataMember, DefaultValue("")]
        public string Md5Hash;

        [DataMember, DefaultValue(0)]
        public int TransferChunkSize;
    }
}
