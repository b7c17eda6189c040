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
}
