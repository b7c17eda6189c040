namespace ClientNodeLib.ServerNodeLib {

    [System.Runtime.Serialization.DataContractAttribute(Name="ActionRequestType", Namespace="http://schemas.datacontract.org/2004/07/ServerNodeLib")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public enum ActionRequestType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = -1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoAction = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AnnounceNode = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ChangeSetting = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GetJob = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KillJob = 10,
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActionRequest", Namespace="http://schemas.datacontract.org/2004/07/ServerNodeLib")]
    public partial class ActionRequest : object {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ClientNodeLib.ServerNodeLib.ActionRequestType ActionType { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PayloadKey { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PayloadValue { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://scheduler.example/node", ConfigurationName="ServerNodeLib.ISchedulerServer")]
    public interface ISchedulerServer {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/AnnounceMyself", ReplyAction="http://scheduler.example/node/ISchedulerServer/AnnounceMyselfResponse")]
        System.Guid AnnounceMyself(string name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/UnAnnounceMyself", ReplyAction="http://scheduler.example/node/ISchedulerServer/UnAnnounceMyselfResponse")]
        bool UnAnnounceMyself(System.Guid nodeId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/SetStatus", ReplyAction="http://scheduler.example/node/ISchedulerServer/SetStatusResponse")]
        ClientNodeLib.ServerNodeLib.ActionRequest SetStatus(System.Guid nodeId, ClientNodeLib.ServerNodeLib.NodeStatus newStatus);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/GetStatus", ReplyAction="http://scheduler.example/node/ISchedulerServer/GetStatusResponse")]
        ClientNodeLib.ServerNodeLib.NodeStatus GetStatus(System.Guid nodeId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/GetAllNodes", ReplyAction="http://scheduler.example/node/ISchedulerServer/GetAllNodesResponse")]
        System.Collections.Generic.List<System.Guid> GetAllNodes();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/GetAvailableBatchJob", ReplyAction="http://scheduler.example/node/ISchedulerServer/GetAvailableBatchJobResponse")]
        CommonLib.LogicObjects.BatchInfo GetAvailableBatchJob(System.Guid clientGuid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/GetResourceChunk", ReplyAction="http://scheduler.example/node/ISchedulerServer/GetResourceChunkResponse")]
        byte[] GetResourceChunk(System.Guid batchId, string destName, int chunkNum);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/PostResult", ReplyAction="http://scheduler.example/node/ISchedulerServer/PostResultResponse")]
        System.Guid PostResult(System.Guid batchId, CommonLib.LogicObjects.ResultInfo result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://scheduler.example/node/ISchedulerServer/PostResourceChunk", ReplyAction="http://scheduler.example/node/ISchedulerServer/PostResourceChunkResponse")]
        bool PostResourceChunk(System.Guid batchId, string clientPath, int chunkNum, byte[] data);
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="NodeState", Namespace="http://schemas.datacontract.org/2004/07/ServerNodeLib")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public enum NodeState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = -1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Idle = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Running = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Announced = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DownloadingResources = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostingResult = 11,
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="NodeStatus", Namespace="http://schemas.datacontract.org/2004/07/ServerNodeLib")]
    public partial class NodeStatus : object {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool AcceptNewJobs { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid BatchId { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime EndTime { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ErrorTimeout { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string IpAddress { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid NodeId { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string NodeName { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NormalTimeout { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime StartTime { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ClientNodeLib.ServerNodeLib.NodeState State { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StatusDescription { get; set; }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class SchedulerServerClient : System.ServiceModel.ClientBase<ClientNodeLib.ServerNodeLib.ISchedulerServer>, ClientNodeLib.ServerNodeLib.ISchedulerServer {
        
        public SchedulerServerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public System.Guid AnnounceMyself(string name) {
            return base.Channel.AnnounceMyself(name);
        }
        
        public bool UnAnnounceMyself(System.Guid nodeId) {
            return base.Channel.UnAnnounceMyself(nodeId);
        }
        
        public ClientNodeLib.ServerNodeLib.ActionRequest SetStatus(System.Guid nodeId, ClientNodeLib.ServerNodeLib.NodeStatus newStatus) {
            return base.Channel.SetStatus(nodeId, newStatus);
        }
        
        public ClientNodeLib.ServerNodeLib.NodeStatus GetStatus(System.Guid nodeId) {
            return base.Channel.GetStatus(nodeId);
        }
        
        public System.Collections.Generic.List<System.Guid> GetAllNodes() {
            return base.Channel.GetAllNodes();
        }
        
        public CommonLib.LogicObjects.BatchInfo GetAvailableBatchJob(System.Guid clientGuid) {
            return base.Channel.GetAvailableBatchJob(clientGuid);
        }
        
        public byte[] GetResourceChunk(System.Guid batchId, string destName, int chunkNum) {
            return base.Channel.GetResourceChunk(batchId, destName, chunkNum);
        }
        
        public System.Guid PostResult(System.Guid batchId, CommonLib.LogicObjects.ResultInfo result) {
            return base.Channel.PostResult(batchId, result);
        }
        
        public bool PostResourceChunk(System.Guid batchId, string clientPath, int chunkNum, byte[] data) {
            return base.Channel.PostResourceChunk(batchId, clientPath, chunkNum, data);
        }
    }
}
