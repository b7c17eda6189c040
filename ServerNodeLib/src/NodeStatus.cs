/*
 * Carries one node's state, description, progress, timing, identity, batch, job-acceptance flag
 * and timeouts as a data contract. ToString fills the NodeStringFormat setting with the node name,
 * the state text and "On" or "Off".
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace ServerNodeLib {
    [DataContract]
    public class NodeStatus {
        [DataMember, DefaultValue(NodeState.Idle)]
        public NodeState State;

        [DataMember, DefaultValue("")]
        public string StatusDescription;

        [DataMember, DefaultValue(-1)]
        public double PercentComplete;

        [DataMember]
        public DateTime StartTime;

        [DataMember]
        public DateTime EndTime;

        [DataMember, DefaultValue("")]
        public string IpAddress;

        [DataMember, DefaultValue("")]
        public string NodeName;

        [DataMember]
        public Guid NodeId;

        [DataMember]
        public Guid BatchId;

        [DataMember]
        public Boolean AcceptNewJobs;

        [DataMember]
        public int ErrorTimeout;

        [DataMember]
        public int NormalTimeout;

        public override string ToString() {
            String stateString = State.ToString();
            // The description is appended only for non-idle states, so state X with description
            // "copying" prints "X copying" and Idle prints "Idle".
            if (State != NodeState.Idle) {
                stateString += " " + StatusDescription;
            }
            // The format string must accept three arguments: name, state text and the
            // job-acceptance text.
            return String.Format(ServerNodeSettings.Default.NodeStringFormat, NodeName, stateString,
                AcceptNewJobs ? "On" : "Off"); 
        }
    }
}
