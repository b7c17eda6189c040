/*
 * Declares the operations nodes call on the scheduler server. A node registers by name and gets an
 * id, reports its status and gets back the next request, and fetches a batch. Files move between
 * node and server in numbered chunks, in both directions, keyed by batch id; a finished batch's
 * result is posted back.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using CommonLib.LogicObjects;

namespace ServerNodeLib {
    /// <summary>
    /// The service that the nodes call; the client's proxy in ClientNodeLib mirrors it.
    /// </summary>
    [ServiceContract(Namespace = "http://scheduler.example/node")]
    public interface ISchedulerServer {
        [OperationContract]
        Guid AnnounceMyself(string name);

        [OperationContract]
        bool UnAnnounceMyself(Guid nodeId);

        [OperationContract]
        ActionRequest SetStatus(Guid nodeId, NodeStatus newStatus);

        [OperationContract]
        NodeStatus GetStatus(Guid nodeId);

        [OperationContract]
        List<Guid> GetAllNodes();

        [OperationContract]
        BatchInfo GetAvailableBatchJob(Guid clientGuid);

        [OperationContract]
        byte[] GetResourceChunk(Guid batchId, string destName, int chunkNum);

        [OperationContract]
        Guid PostResult(Guid batchId, ResultInfo result);

        [OperationContract]
        bool PostResourceChunk(Guid batchId, string clientPath, int chunkNum, byte[] data);
    }
}
