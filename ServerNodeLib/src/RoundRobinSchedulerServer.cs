/*
 * Schedules batch jobs across remote worker nodes as a single WCF service instance, keeping one
 * DataTable of nodes and one of batches. A node announces itself, then polls SetStatus, which
 * records a heartbeat and pops the next queued ActionRequest, turning an idle NoAction into GetJob
 * while queued batches exist. The node then claims a batch with GetAvailableBatchJob, pulls inputs
 * through GetResourceChunk, pushes outputs through PostResourceChunk and reports through
 * PostResult, which writes XML results and either removes the batch or requeues it. A thread
 * started by Start runs RefreshLoop to drop silent nodes and recount queued batches and idle
 * nodes. Code that holds both table locks at once takes nodes before batches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Xml.Serialization;
using System.Security.Cryptography;
using CommonLib;
using CommonLib.LogicObjects;
using System.ServiceModel.Channels;

namespace ServerNodeLib
{
    /// <summary>
    /// Passing an existing object to ServiceHost requires InstanceContextMode.Single, and
    /// ConcurrencyMode.Multiple lets WCF run calls on this one instance in parallel, which is why
    /// members lock the tables and individual Batch objects.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RoundRobinSchedulerServer : ISchedulerServer
    {
        /// <summary>
        /// CountIdleNodes rebuilds this value on each refresh as the number of node rows with an
        /// empty BatchId, and PostResult also bumps it between refreshes.
        /// </summary>
        private Int32 idleNodes;
        public Int32 IdleNodes { get { return idleNodes; } }

        /// <summary>
        /// Reads the row count without taking the nodes lock.
        /// </summary>
        public Int32 TotalNodes { get { return nodes.Rows.Count; } }

        /// <summary>
        /// Holds one row per announced node: its NodeId, its NodeStatus object, the BatchId it last
        /// reported, when it was last seen, and a mutable queue of pending ActionRequests.
        /// </summary>
        private DataTable nodes;
        public DataTable Nodes
        {
            get { return nodes; }
            // A null value is ignored, so other members can lock and enumerate the table without
            // checking for null.
            set
            {
                if (value != null)
                    nodes = value;
            }
        }

        /// <summary>
        /// CountQueuedBatches overwrites this on each refresh; AddBatchTemplate increments it as
        /// rows are added, so SetStatus can hand out GetJob before the next refresh runs.
        /// </summary>
        private int queuedBatches;
        public int QueuedBatches { get { return queuedBatches; } }

        public int TotalBatches { get { return batches.Rows.Count;} }

        /// <summary>
        /// Holds one row per batch: its id, the Batch object itself, and a BatchDuration column
        /// that only CountQueuedBatches fills in.
        /// </summary>
        private DataTable batches;
        public DataTable Batches
        {
            get { return batches; }
            set
            {
                if( value != null )
                    batches = value;
            }
        }

        /// <summary>
        /// Reused by BuildBatchInfo to compute the checksum of each resource file sent to a node.
        /// </summary>
        private MD5 md5;
        private ServiceHost SchedulerServerHost;

        /// <summary>
        /// Runs RefreshLoop; IsRunning reports false once this thread has ended.
        /// </summary>
        private Thread updateThread;

        /// <summary>
        /// Raised on the refresh thread after every pass, so handlers that touch UI must marshal to
        /// their own thread.
        /// </summary>
        public Action OnStateChanged;
        public Action OnServerToggled;

        #region execution
        /// <summary>
        /// Sets up empty tables and zeroed counters but does not open the service; Start must be
        /// called to accept nodes.
        /// </summary>
        public RoundRobinSchedulerServer()
        {
            //initialize nodes and batches
            BuildNodesTable();
            BuildBatchesTable();

            queuedBatches = 0;
            idleNodes = 0;
            md5 = new MD5CryptoServiceProvider();

            // Every change to any setting is written to storage straight away.
            ServerNodeSettings.Default.PropertyChanged += new PropertyChangedEventHandler(Default_PropertyChanged);
            // Captured once here, so the location of batches.xml and nodes.xml used by SaveState
            // and LoadState stays fixed even if the current directory changes later.
            executionPath = Directory.GetCurrentDirectory();
            if (executionPath == null)
                executionPath = string.Empty;
        }

        #region option settings
        /// <summary>
        /// Values such as the WCF URL, NodeTimeout and RefreshLoopSleep are read each time they are
        /// used, so changes affect the next Start or the next refresh pass.
        /// </summary>
        public ServerNodeSettings Settings { get { return ServerNodeSettings.Default; } }
        void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Update the Settings
            ServerNodeSettings.Default.Save();
        }
        #endregion option settings

        #region datatable helpers
        /// <summary>
        /// The NodeId column is stored apart from NodeStatus.NodeId; AnnounceMyself and SetStatus
        /// keep both equal. GetNode, KillNode and EnqueueActionRequest match on the column, whereas
        /// AnnounceMyself, UnAnnounceMyself and SetStatus match on the NodeStatus fields.
        /// </summary>
        private void BuildNodesTable()
        {
            nodes = new DataTable("nodes");
            //fill the schema of the table
            nodes.Columns.Add(NodesTableKeys.BatchId, typeof(Guid));
            nodes.Columns.Add(NodesTableKeys.Status, typeof(NodeStatus));
            nodes.Columns.Add(NodesTableKeys.LastSeen, typeof(DateTime));
            // The cell holds a List object, so adding to it through the row changes the queue in
            // place without a DataRow edit.
            nodes.Columns.Add(NodesTableKeys.NextAction, typeof(List<ActionRequest>));
            nodes.Columns.Add(NodesTableKeys.NodeId, typeof(Guid));
        }

        /// <summary>
        /// AddBatchTemplate leaves BatchDuration unset, so it stays DBNull until the first refresh
        /// pass fills it.
        /// </summary>
        private void BuildBatchesTable()
        {
            batches = new DataTable("batches");
            //fill the schamea for table
            batches.Columns.Add(BatchTableKeys.BatchId, typeof(Guid));
            batches.Columns.Add(BatchTableKeys.BatchObject, typeof(Batch));
            batches.Columns.Add(BatchTableKeys.BatchDuration, typeof(TimeSpan));
        }
        #endregion datatable helpers

        /// <summary>
        /// Starts the Scheduler server in its own thread
        /// </summary>
        public void Start()
        {
            // Rebuilds the host from scratch on every call, closing any previous one, so Start
            // also restarts a running server.
            try
            {
                //Make sure we are not running
                if (SchedulerServerHost != null)
                    SchedulerServerHost.Close();

                // The base address comes from SchedulerServerWcfUrl; the endpoint below is added
                // at that address.
                SchedulerServerHost = new ServiceHost(this,
                    new Uri(Settings.SchedulerServerWcfUrl));

                //TCP version is fastest ;)
                NetTcpBinding defaultBinding = new NetTcpBinding(SecurityMode.None);
                // An empty relative address puts the TCP endpoint at the base URI itself, and
                // SecurityMode.None leaves traffic unauthenticated and unencrypted.
                SchedulerServerHost.AddServiceEndpoint(typeof(ISchedulerServer), defaultBinding, string.Empty);

                //service metadata behavior for proxy generation.  We simply enable the Http Metadata Getter
                ServiceMetadataBehavior smb = SchedulerServerHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
                // A freshly built host normally has no metadata behavior in its description, so
                // one is created here.
                if (smb == null)
                    smb = new ServiceMetadataBehavior();
                SchedulerServerHost.Description.Behaviors.Add(smb);

                //Start the thread
                SchedulerServerHost.Open();

                //We need to be running so that we can un-block awaiting nodes
                if( updateThread != null && updateThread.IsAlive )
                    updateThread.Abort();
                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until Stop aborts it.
                updateThread = new Thread(RefreshLoop);
                updateThread.Start();

                // Raised only once both the host and the refresh thread are up.
                if( OnServerToggled != null )
                    OnServerToggled();
            }
            catch (Exception ex)
            {
                // Any failure above is logged and Stop is called to tear down whatever part had
                // already started.
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message);
                this.Stop();
            }
        }

        /// <summary>
        /// Stops the scheduler server and the worker thread.  Nodes will be killed
        /// when the lose communication
        /// </summary>
        public void Stop()
        {
            // The refresh thread is aborted before the host is closed. If either step throws,
            // OnServerToggled is skipped and only the error is logged.
            try
            {
                if (updateThread != null)
                    updateThread.Abort();
                if (SchedulerServerHost != null)
                    SchedulerServerHost.Close();
                if( OnServerToggled != null )
                    OnServerToggled();
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message);
            }
        }

        /// <summary>
        /// Returns if we are actually working
        /// </summary>
        public bool IsRunning()
        {
            //We need a few things to work
            if( updateThread == null || SchedulerServerHost == null )
                return false;
            // A thread that was aborted or ended through an unhandled error counts as not running
            // even though the host may still be open.
            if( !updateThread.IsAlive )
                return false;
            // A host that is Faulted, Closing or still Created also counts as not running.
            if( SchedulerServerHost.State != CommunicationState.Opened )
                return false;
            return true;
        }
        #endregion execution

        #region node functions
        /// <returns>Empty Guid or result of rnd</returns>
        public Guid AnnounceMyself(string name)
        {
            // An empty name returns Guid.Empty, which is also what a failed announce returns.
            if( string.IsNullOrEmpty(name) )
                return Guid.Empty;
            try
            {
                lock (nodes)
                {
                    // The node name acts as the key: announcing again with a known name returns
                    // the existing id and does not refresh LastSeen.
                    foreach (DataRow dr in nodes.Rows)
                    {
                        NodeStatus s = dr[NodesTableKeys.Status] as NodeStatus;
                        if (s.NodeName.Equals(name))
                        { // So we're already here.
                            return s.NodeId;
                        }
                    }
                    // A new node starts as Announced with no batch and a queue seeded with one
                    // NoAction, which its first SetStatus pops.
                    NodeStatus ns = new NodeStatus();
                    ns.NodeId = Guid.NewGuid();
                    ns.NodeName = name;
                    ns.State = NodeState.Announced;

                    DataRow newNode = nodes.NewRow();
                    newNode[NodesTableKeys.NodeId] = ns.NodeId;
                    newNode[NodesTableKeys.Status] = ns;
                    newNode[NodesTableKeys.LastSeen] = DateTime.Now;
                    newNode[NodesTableKeys.BatchId] = Guid.Empty;
                    newNode[NodesTableKeys.NextAction] = new List<ActionRequest>();
                    (newNode[NodesTableKeys.NextAction] as List<ActionRequest>).Add(new ActionRequest(ActionRequestType.NoAction));
                    nodes.Rows.Add(newNode);

                    return ns.NodeId;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message);
                return Guid.Empty;
            }
        }

        /// <returns>True if the node-id was found and removed</returns>
        public bool UnAnnounceMyself(Guid nodeId)
        {
            try
            {
                lock (nodes)
                {
                    DataRow toRemove = null;
                    // The match is made on the NodeStatus id rather than the NodeId column; the
                    // loop stops at the first match.
                    foreach (DataRow dr in nodes.Rows)
                    {
                        NodeStatus ns = dr[NodesTableKeys.Status] as NodeStatus;
                        if (ns.NodeId.Equals(nodeId))
                        {
                            // Releases the batch this node last reported by clearing its NodeId,
                            // so the batch no longer points at a node that is leaving.
                            Batch b = GetBatch(ns.BatchId);
                            if (b != null)
                                lock (b)
                                    b.NodeId = Guid.Empty;
                            toRemove = dr;
                            break;
                        }
                    }
                    // Returns false for an unknown id and leaves the table unchanged.
                    if (toRemove == null)
                        return false;
                    nodes.Rows.Remove(toRemove);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message);
                return false;
            }
        }

        /// <returns>the next action for the node to take</returns>
        public ActionRequest SetStatus(Guid nodeId, NodeStatus newStatus)
        {
            try
            {
                // A null status returns a null request instead of an Error request.
                if( newStatus == null )
                    return null;

                //Initialize the response to do nothing
                ActionRequest toReturn = new ActionRequest(ActionRequestType.AnnounceNode);
                lock (nodes)
                {
                    // Overwrites whatever id the client put in its status, so the stored
                    // NodeStatus always carries the id from the call.
                    newStatus.NodeId = nodeId;
                    //Find the node to respond to
                    foreach (DataRow row in nodes.Rows)
                    {
                        NodeStatus ns = row[NodesTableKeys.Status] as NodeStatus;
                        if (ns != null)
                        {
                            // This check gives the same answer for every row, so it fires at the
                            // first row with a status, before the node's own row is updated or its
                            // LastSeen refreshed. Example: node A reports batch X, which
                            // GetAvailableBatchJob has since handed to node B, so A gets KillJob.
                            // A requeued batch has an empty NodeId, so a node still reporting it
                            // is also told to kill it.
                            Batch destroy = GetBatch(newStatus.BatchId);
                            if (destroy != null && !destroy.NodeId.Equals(nodeId))
                            {
                                return new ActionRequest(ActionRequestType.KillJob);
                            }
                            if (ns.NodeId.Equals(nodeId))
                            {
                                // Updates the batch, status and heartbeat as one row edit, and
                                // then commits it.
                                row.BeginEdit();
                                row[NodesTableKeys.BatchId] = newStatus.BatchId;
                                row[NodesTableKeys.Status] = newStatus;
                                row[NodesTableKeys.LastSeen] = DateTime.Now;
                                //Now get a new status queue
                                List<ActionRequest> reqs = row[NodesTableKeys.NextAction] as List<ActionRequest>;
                                // When the queue is empty, a throwaway one-item list is used and
                                // is not stored back, so the row keeps its own empty list.
                                if ( reqs == null || reqs.Count == 0)
                                {
                                    reqs = new List<ActionRequest>();
                                    reqs.Add(new ActionRequest(ActionRequestType.NoAction));
                                }
                                //Pop the request 
                                toReturn = reqs[0];
                                reqs.RemoveAt(0);

                                //We can give the node a new job if he is idle AND theres a job AND he can accept new jobs
                                if (toReturn.ActionType == ActionRequestType.NoAction && newStatus.State == NodeState.Idle && queuedBatches > 0 && newStatus.AcceptNewJobs)
                                    toReturn.ActionType = ActionRequestType.GetJob;

                                row.EndEdit();
                                row.AcceptChanges();
                            }
                        }
                    }
                }
                return toReturn;
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message);
                // Errors are returned as an Error request so the caller still receives a reply.
                return new ActionRequest(ActionRequestType.Error);
            }
        }

        /// <returns>NodeStatus for Guid</returns>
        public NodeStatus GetStatus(Guid clientGuid)
        {
            // Returns null when no row carries this id.
            return GetNode(clientGuid);
        }

        /// <returns>All our nodes' guid's</returns>
        public List<Guid> GetAllNodes()
        {
            // Builds the list under the nodes lock, in table row order, so the caller gets a
            // stable copy.
            List<Guid> allNodes = new List<Guid>();
            lock (nodes)
            {
                foreach (DataRow dr in nodes.Rows)
                {
                    NodeStatus ns = dr[NodesTableKeys.Status] as NodeStatus;
                    allNodes.Add(ns.NodeId);
                }
            }
            return allNodes;
        }
        #endregion node functions

        #region batch functions
        /// <summary>
        /// Walks batches in row order and gives the caller the first one that reports IsQueued. It
        /// returns null both when nothing is queued and when the node is unknown.
        /// </summary>
        public BatchInfo GetAvailableBatchJob(Guid clientGuid )
        {
            try
            {
                // Locks nodes before batches, the same order SetStatus and UnAnnounceMyself follow
                // when they call GetBatch inside the nodes lock.
                lock (nodes)
                lock (batches)
                {
                    foreach (DataRow dr in batches.Rows)
                    {
                        Batch b = dr[BatchTableKeys.BatchObject] as Batch;
                        lock (b)
                        {
                            if (b.IsQueued())
                            {
                                var n = GetNode(clientGuid);
                                if( n == null )
                                    return null;

                                // Remove this from its current job.
                                if( n.BatchId != Guid.Empty )
                                {
                                    // Releases the node's previous batch. Only the NodeStatus
                                    // object changes here; the row's BatchId column keeps its old
                                    // value until the next SetStatus overwrites it.
                                    var oldbatch = GetBatch(n.BatchId);
                                    n.BatchId = Guid.Empty;

                                    if( oldbatch != null )
                                        lock( oldbatch )
                                        {
                                            oldbatch.NodeId = Guid.Empty;
                                            oldbatch.NodeBegin = DateTime.MinValue;
                                        }
                                }
                                //Mark that we gave the job away
                                b.NodeId = n.NodeId;
                                b.NodeBegin = DateTime.Now;
                                // BuildBatchInfo hashes every resource file while both tables stay
                                // locked, so other node and batch calls wait until hashing ends.
                                return BuildBatchInfo(b);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message + "@" + ex.StackTrace);
            }
            return null;
        }

        //blocking chunk.  If the resource is too accomodating we shouldn't have an issue
        public byte[] GetResourceChunk(Guid batchId, string destName, int chunkNum)
        {
            try
            {
                // Looks up the resource by its client-side name, ignoring case, within the batch's
                // input resources.
                BatchResource fileHnd = GetBatchResource(batchId, destName);

                if (fileHnd == null || !File.Exists(fileHnd.ServerPath))
                    return null;
                // Locking the resource object makes concurrent chunk requests for the same file
                // take turns.
                lock (fileHnd)
                {
                    using (FileStream resourceStream = new FileStream(fileHnd.ServerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Example: a 2500-byte file with chunk size 1000 gives max 2, so chunks 0
                        // and 1 hold 1000 bytes and chunk 2 holds 500. A 2000-byte file also gives
                        // max 2, and chunk 2 comes back as an empty array. A chunk size of 0
                        // throws, and that error is logged and returned as null.
                        int maxChunkNum = (int)(resourceStream.Length / ServerNodeSettings.Default.TransferChunkSize);

                        if (chunkNum > maxChunkNum || chunkNum < 0)
                            return null;
                        int offset = chunkNum * ServerNodeSettings.Default.TransferChunkSize;

                        int bufferSize = 0;
                        if (chunkNum == maxChunkNum)
                        {
                            bufferSize = (int)resourceStream.Length - offset;
                        }
                        else
                        {
                            bufferSize = ServerNodeSettings.Default.TransferChunkSize;
                        }
                        byte[] buffer = new byte[bufferSize];
                        resourceStream.Seek(offset, SeekOrigin.Begin);
                        int bytesRead = resourceStream.Read(buffer, 0, buffer.Length);
                        // A short read returns null instead of a partial buffer.
                        if (bytesRead != bufferSize)
                            return null;
                        return buffer;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message + "@" + ex.StackTrace);
                return null;
            }
        }

        //some checks for the bot may be in order here
        public Guid PostResult(Guid batchId, ResultInfo result)
        {
            try
            {
                Batch b = GetBatch(batchId);
                // An unknown batch or a null result returns Guid.Empty, the same value used for
                // errors.
                if (b == null )
                    return Guid.Empty;
                if( result == null )
                    return Guid.Empty;

                //So there's no race between a batch loading and us removing it form the queue
                Guid newBatchId = Guid.NewGuid();
                
                // Setting the end time and result before writing means the saved XML includes
                // them. The failure branch clears both again.
                b.NodeEnd = DateTime.Now;
                b.Result = result;

                BatchGroup bg = b.BatchGroup;

                if (result.IsSuccess)
                {
                    // Save the result of the job
                    string filename = b.LogFilenameFormat;
                    // The comparison is case-sensitive, so "run.XML" becomes "run.XML.xml".
                    if( !Path.GetExtension(filename).Equals(".xml") )
                        filename += ".xml";

                    // Results are grouped in one directory per BatchGroup under
                    // ResultResourceDirectory, the same directory PostResourceChunk writes output
                    // files into.
                    string dir = Path.Combine(ServerNodeSettings.Default.ResultResourceDirectory, bg.GetDirectoryName());
                    if( !Directory.Exists(dir) )
                        Directory.CreateDirectory(dir);

                    filename = Path.Combine(dir, filename);

                    // An existing file is not replaced; the result goes to a new file named after
                    // a fresh Guid instead.
                    if( File.Exists (filename) )
                        filename = Path.Combine(dir, Guid.NewGuid().ToString() + ".xml"); // Overwrite paranoia.

                    using (StreamWriter sw = new StreamWriter(filename))
                    {
                        XmlSerializer xsr = new XmlSerializer(typeof(Batch));
                        xsr.Serialize(sw, b);
                        sw.Close();
                    }

                    // And update the parent group.
                    filename = Path.Combine(dir, ServerNodeSettings.Default.GroupInfoFileName);
                    lock( bg ) // Need to update this in case a group spans multiple threads/logs.
                    {
                        // Example: with TotalBatches 4, the fourth successful post sets EndTime.
                        // The group file is rewritten on every success, so it always shows the
                        // latest count.
                        bg.CompleteBatches++;
                        if( bg.TotalBatches == bg.CompleteBatches ) // Job done.
                            bg.EndTime = DateTime.Now;

                        XmlSerializer gxsr = new XmlSerializer(typeof(BatchGroup));
                        using( StreamWriter gsr = new StreamWriter(filename))
                        {
                           gxsr.Serialize (gsr,bg);
                           gsr.Close();
                        }
                    }

                    //Update idle count and find the batch that the node completed
                    
                    b.NodeId = Guid.Empty;
                    Interlocked.Increment(ref idleNodes);
                    //Delete the batch
                    lock (batches)
                    {
                        // Only a successful batch leaves the table. Rows are matched by the
                        // BatchId column, and a batch already removed by KillBatch is simply
                        // skipped.
                        DataRow toRemove = null;
                        foreach (DataRow dr in batches.Rows)
                        {
                            Guid BatchGuid = (Guid)dr[BatchTableKeys.BatchId];
                            if (BatchGuid.Equals(b.BatchId))
                            {
                                toRemove = dr;
                                break;
                            }
                        }
                        if( toRemove != null )
                            batches.Rows.Remove(toRemove);
                    }
                }
                else // We failed at the job and need to requeue, dump the error message to serverside log.
                {
                    // A failed result is logged, and the assignment, timing and result are cleared
                    // so the batch row stays in the table with no owning node.
                    Logger.Instance.Report(LogType.Warning, this, string.Format(ExceptionMessages.BatchJobNotSuccess, b.BatchId, b.NodeId, result.SummaryMessage));
                    b.NodeId = Guid.Empty;
                    b.NodeBegin = DateTime.MinValue;
                    b.NodeEnd = DateTime.MaxValue;
                    b.Result = null;
                }

                return newBatchId;
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message + "@" + ex.StackTrace);

            }
            // Any exception, including failures writing the XML files, is logged and returns
            // Guid.Empty.
            return Guid.Empty;
        }

        public bool PostResourceChunk(Guid batchId, string clientPath, int chunkNum, byte[] data)
        {
            try
            {
                // An unknown batch id still gets its file stored, using a placeholder batch with
                // an empty group to pick the directory.
                Batch b = GetBatch(batchId);
                if (b == null)
                {
                    b = new Batch();
                    b.BatchGroup = new BatchGroup();
                    b.BatchId = Guid.Empty;
                }

                string resAddress = null;
                // With no break, the last return resource whose ClientPath matches exactly (case
                // included) decides the stored name.
                foreach (BatchResource br in b.ReturnResources)
                {
                    if (br.ClientPath.Equals(clientPath))
                    {
                        resAddress = br.ServerPath;
                    }
                }

                if (string.IsNullOrEmpty(resAddress))
                {
                    // Without a configured name, the file is named from the batch id and client
                    // path. Example: "result.txt" becomes "<batchId> result.txt", and GetFileName
                    // keeps only the part after the last separator.
                    resAddress = Path.GetFileName(batchId.ToString() + " " + clientPath);
                }

                BatchGroup bg = b.BatchGroup;
                string dir = Path.Combine(ServerNodeSettings.Default.ResultResourceDirectory, bg.GetDirectoryName());
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Only the file name of the server path is kept, so every output lands directly in
                // the group directory.
                dir = Path.Combine(dir, Path.GetFileName(resAddress));

                // Chunk 0 creates or truncates the file and later chunks append, so a node must
                // send chunks in order, each exactly once. Resending chunk 0 starts the file over.
                FileMode fm = FileMode.Create;
                if (chunkNum != 0)
                    fm = FileMode.Append;

                using( FileStream fs = new FileStream( dir , fm ) )
                {
                    // A null data array throws here; that error is logged and returned as false.
                    fs.Write(data, 0, data.Length);
                    fs.Close();
                }
            }
            catch ( Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message + "@" + ex.StackTrace);
                return false;
            }
            return true;
        }
        #endregion batch functions

        #region queue api

        // Kill all jobs from these nodes
        public void KillBatchOnNode(Guid nodeId)
        {
            // Queues KillJob behind any requests already pending, so the node sees it on a later
            // SetStatus. An unknown node id does nothing.
            lock (nodes)
            {
                foreach (DataRow dr in nodes.Rows)
                {
                    Guid nId = (Guid)dr[NodesTableKeys.NodeId];
                    if (nId.Equals(nodeId))
                    {
                        (dr[NodesTableKeys.NextAction] as List<ActionRequest>).Add(new ActionRequest(ActionRequestType.KillJob));
                        return;
                    }
                }
            }
        }

        // Removes a node (or bad node) from the system.
        public void KillNode(Guid nodeId)
        {
            // Matching rows are gathered first because removing rows while enumerating the
            // collection throws. Unlike CheckNodeTimeouts, this does not clear the NodeId of any
            // batch the node held.
            List<DataRow> toRemove = new List<DataRow>();
            lock( nodes )
            {
                foreach( DataRow dr in nodes.Rows )
                {
                    Guid nId = (Guid)dr[NodesTableKeys.NodeId];
                    if(nId.Equals(nodeId))
                        toRemove.Add(dr);
                }
                foreach( DataRow dr in toRemove )
                    nodes.Rows.Remove(dr);
            }
        }

        public void KillBatch(Guid batchId)
        {
            List<DataRow> toRemove = new List<DataRow>();
            // Removes the batch row only. Nothing is queued for the node running it, and after
            // removal, SetStatus no longer finds this batch when the node reports it.
            lock( batches )
            {
                foreach( DataRow dr in batches.Rows )
                {
                    Guid bId = (Guid)dr[BatchTableKeys.BatchId];
                    if(bId.Equals(batchId))
                        toRemove.Add(dr);
                }
                foreach( DataRow dr in toRemove )
                    batches.Rows.Remove(dr);
            }
        }

        public Guid GetNodeRunningBatch(Guid batchId)
        {
            // Returns Guid.Empty both for an unknown batch and for a batch no node holds.
            Batch b = GetBatch(batchId);
            if( b == null )
                return Guid.Empty;
            return b.NodeId;
        }

        public void ResetBatch(Guid batchId)
        {
            Batch b = GetBatch(batchId);
            if( b == null )
                return;
            // The batch is looked up before the locks are taken, then nodes is locked before the
            // batch, matching the order used in GetAvailableBatchJob.
            lock( nodes )
            lock( b )
            {
                // The current owner is sent KillJob before the owner is cleared, because the node
                // id is needed to find its queue. An unowned batch queues nothing.
                KillBatchOnNode(b.NodeId);
                b.NodeId = Guid.Empty;
                b.Result = null;
                b.NodeBegin = DateTime.MinValue;
                b.NodeEnd = DateTime.MaxValue;
            }
        }

        public void EnqueueActionRequest(Guid nodeId, ActionRequest req)
        {
            // A null request is logged and dropped, so it can never reach a node's queue.
            if( req == null )
            {
                Logger.Instance.Report(LogType.CriticalError, this, ExceptionMessages.ArgumentNull + "req");
                return;
            }
            lock( nodes )
            {
                foreach( DataRow dr in nodes.Rows )
                {
                    Guid nId = (Guid)dr[NodesTableKeys.NodeId];
                    // Appended to the end of the first matching row's queue; an unknown node id is
                    // silently ignored.
                    if( nId.Equals(nodeId) )
                    {
                        (dr[NodesTableKeys.NextAction] as List<ActionRequest>).Add(req);
                        return;
                    }
                }
            }
        }
        #endregion queue api

        #region save/load
        /// <summary>
        /// The working directory captured in the constructor; both state files live directly inside
        /// it.
        /// </summary>
        string executionPath;
        /// <summary>
        /// Each table is written under its own lock, one after the other, so the two files are not
        /// one atomic snapshot. A failure is only logged, and can leave one file written and the
        /// other not.
        /// </summary>
        public void SaveState()
        {
            try
            {
                XmlSerializer dti = new XmlSerializer(typeof(DataTable));
                lock (batches)
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(executionPath, "batches.xml")))
                    {
                        dti.Serialize(sw, batches);
                    }
                }
                lock (nodes)
                {
                    using (StreamWriter sw = new StreamWriter(Path.Combine(executionPath, "nodes.xml")))
                    {
                        dti.Serialize(sw, nodes);
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message);
            }
        }

        /// <summary>
        /// Each file that exists replaces the table in memory; a missing file leaves the current
        /// table in place. IdleNodes and QueuedBatches match the loaded data only after the next
        /// refresh pass.
        /// </summary>
        public void LoadState()
        {
            try
            {
                XmlSerializer dti = new XmlSerializer(typeof(DataTable));
                if (File.Exists(Path.Combine(executionPath, "batches.xml")))
                {
                    using (StreamReader sr = new StreamReader(Path.Combine(executionPath, "batches.xml")))
                    {
                        batches = (DataTable)dti.Deserialize(sr);
                    }
                }
                if (File.Exists(Path.Combine(executionPath, "nodes.xml")))
                {
                    using (StreamReader sr = new StreamReader(Path.Combine(executionPath, "nodes.xml")))
                    {
                        nodes = (DataTable)dti.Deserialize(sr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Report(LogType.CriticalError, this, ex.Message);
            }
            finally
            {
                // Rebuilds an empty table if the deserializer returned null, so the rest of the
                // class never sees a null table.
                if (batches == null)
                    BuildBatchesTable();
                if (nodes == null)
                    BuildNodesTable();
            }
        }
        #endregion save/load

        #region worker tasks
        /// <summary>
        /// Checks everyone for a timeout, and removesolders.  This doesn't prevent the client from immediately requesting a re-entrance
        /// </summary>
        private void CheckNodeTimeouts()
        {
            lock (nodes)
            {
                // One timestamp is used for every row, so all nodes in a pass are judged against
                // the same moment.
                DateTime now = DateTime.Now;
                List<DataRow> oldNodes = new List<DataRow>();
                //Find the dead ones
                foreach (DataRow dr in nodes.Rows)
                {
                    DateTime lastSeen = (DateTime)dr[NodesTableKeys.LastSeen];
                    // Example: with NodeTimeout at 30 seconds, a node last seen 45 seconds ago is
                    // removed. A gap of exactly 30 seconds is kept, since only a strictly greater
                    // gap counts.
                    if (now.Subtract(lastSeen).CompareTo(Settings.NodeTimeout) > 0)
                    {
                        oldNodes.Add(dr);
                    }
                }
                //Remove them 
                foreach (DataRow dr in oldNodes)
                {
                    // Frees the batch the dead node last reported, so the batch is no longer tied
                    // to it, and only then drops the row.
                    Guid batchGuid = (Guid)dr[NodesTableKeys.BatchId];
                    Batch b = GetBatch(batchGuid);
                    if( b != null )
                        b.NodeId = Guid.Empty;

                    nodes.Rows.Remove(dr);
                }
            }
        }
        private void CountQueuedBatches()
        {
            // Counts into a local variable and publishes it only once the scan has finished, so
            // readers never see a partial count.
            int queued = 0;
            DateTime now = DateTime.Now;
            lock (batches)
            {
                foreach (DataRow dr in batches.Rows)
                {
                    Batch tmp = dr[BatchTableKeys.BatchObject] as Batch;
                    if (tmp.IsQueued())
                        queued++;
                    dr.BeginEdit();
                    // After ResetBatch or a failed result, NodeBegin is DateTime.MinValue, so the
                    // duration shown is the whole span since year one.
                    dr[BatchTableKeys.BatchDuration] = now.Subtract(tmp.NodeBegin);
                    dr.EndEdit();
                }
                queuedBatches = queued;
            }
        }

        private void CountIdleNodes()
        {
            // The counter is cleared before the lock is taken, so a concurrent reader of IdleNodes
            // can briefly see zero.
            idleNodes = 0;
            lock (nodes)
            {
                foreach (DataRow dr in nodes.Rows)
                {
                    Guid batchGuid = (Guid)dr[NodesTableKeys.BatchId];
                    // A node counts as idle from its row's BatchId column, which SetStatus sets
                    // from the node's own report.
                    if (batchGuid.Equals(Guid.Empty))
                    {
                        idleNodes++;
                    }
                }
            }
        }

        /// <summary>
        /// Timeouts are handled first so nodes removed in a pass are not counted as idle, and
        /// OnStateChanged fires only after both counts are fresh.
        /// </summary>
        private void RefreshLoop()
        {
            while (true)
            {
                try
                {
                    CheckNodeTimeouts();

                    CountQueuedBatches();

                    CountIdleNodes();

                    if (OnStateChanged != null)
                        OnStateChanged();

                    // The sleep sits inside the try, so aborting the thread mid-sleep is caught
                    // below and ends the loop.
                    Thread.Sleep(Settings.RefreshLoopSleep);
                }
                catch (ThreadAbortException)
                {
                    // Stop and Start end the loop by aborting the thread, which lands here and
                    // breaks out instead of logging an error.
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Report(LogType.CriticalError, this, ex.Message + "@" + ex.StackTrace);
                    // Other errors are logged and the loop waits one interval before trying again,
                    // so a repeated failure does not spin.
                    Thread.Sleep(Settings.RefreshLoopSleep);
                }
            }
        }
        #endregion worker tasks

        #region helper functions
        /// <summary>
        /// Searches our DataTable Nodes for the specified node
        /// </summary>
        /// <param name="nodeId"></param>
        /// <returns>NodeStatus if the node is found, otherwise null</returns>
        private NodeStatus GetNode(Guid nodeId)
        {
            // Lookup is a linear scan on the NodeId column. The lock is reentrant, so callers that
            // already hold nodes can call this.
            lock (nodes)
            {
                foreach (DataRow dr in nodes.Rows)
                {
                    Guid nId = (Guid)dr[NodesTableKeys.NodeId];
                    if (nId.Equals(nodeId))
                    {
                        return dr[NodesTableKeys.Status] as NodeStatus;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches our DataTable Batch for the specified batch
        /// </summary>
        /// <param name="batchId"></param>
        /// <returns>Batch if it is found, null otherwise</returns>
        private Batch GetBatch(Guid batchId)
        {
            // A linear scan matching Batch.BatchId. It is also called from code already holding
            // the nodes lock, which keeps the nodes-then-batches order.
            lock (batches)
            {
                foreach (DataRow dr in batches.Rows)
                {
                    Batch tmp = dr[BatchTableKeys.BatchObject] as Batch;
                    if (tmp.BatchId.Equals(batchId))
                    {
                        return tmp;
                    }
                }
            }
            return null;
        }

        /// <returns>Resource for batch</returns>
        private BatchResource GetBatchResource(Guid batchId, string destName)
        {
            //A few checks
            if (string.IsNullOrEmpty(destName))
                return null;
            // Guid.Empty is rejected up front, since that id marks "no batch" throughout this
            // class.
            if (batchId == Guid.Empty)
                return null;

            //Find the batch object
            Batch b = GetBatch( batchId );
            if (b == null)
                return null;

            //Walk over the dependancies to find the resource
            BatchResource targetResource = null;
            lock (b)
            {
                foreach (BatchResource cur in b.BatchResources)
                {
                    // Case-insensitive match, so "Data.BIN" finds a resource listed as "data.bin".
                    if (cur.ClientPath.ToLowerInvariant().Equals(destName.ToLowerInvariant()))
                    {
                        targetResource = cur;
                        break;
                    }
                }
            }

            return targetResource;
        }

        /// <summary>
        /// Builds what a node needs to run a batch: checksummed input files, commands and the names
        /// of output files. Input resources whose server file is missing are left out without any
        /// error.
        /// </summary>
        protected BatchInfo BuildBatchInfo(Batch b)
        {
            lock (b)
            {
                BatchInfo ret = new BatchInfo();
                ret.BatchId = b.BatchId;

                ret.BatchResources = new List<ResourceInfo>();
                foreach (BatchResource br in b.BatchResources)
                {
                    if (File.Exists(br.ServerPath))
                    {
                        ResourceInfo r = new ResourceInfo();
                        r.DestName = br.ClientPath;
                        r.TransferChunkSize = ServerNodeSettings.Default.TransferChunkSize;

                        using (FileStream fs = new FileStream(br.ServerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The whole file is hashed and its length recorded, so a node can
                            // check its reassembled chunks against both values.
                            byte[] hash = md5.ComputeHash(fs);
                            r.Md5Hash = Convert.ToBase64String(hash);
                            r.DestSize = fs.Length;
                        }

                        ret.BatchResources.Add(r);
                    }
                }

                ret.Commands = new List<CommandInfo>();
                // Each command is copied field by field into the transfer type, so a field added
                // to BatchCommand only reaches nodes once it is also copied here.
                foreach (BatchCommand bc in b.BatchCommands)
                {
                    CommandInfo ci = new CommandInfo();
                    ci.Arguments = bc.Arguments;
                    ci.BreakOnException = bc.BreakOnException;
                    ci.CaptureOutput = bc.CaptureOutput;
                    ci.Command = bc.Command;
                    ci.ErrorOnTimeOut = bc.ErrorOnTimeOut;
                    ci.MaxTimeSeconds = bc.MaxTimeSeconds;
                    ci.MinTimeSeconds = bc.MinTimeSeconds;
                    ci.Path = bc.Path;

                    ret.Commands.Add(ci);
                }

                ret.ReturnResources = new List<ResourceInfo>();
                // Return resources carry only the client-side name and chunk size; the server path
                // stays on the server.
                foreach (BatchResource br in b.ReturnResources)
                {
                    ResourceInfo r = new ResourceInfo();
                    r.DestName = br.ClientPath;
                    ret.ReturnResources.Add(r);
                    r.TransferChunkSize = ServerNodeSettings.Default.TransferChunkSize;
                }

                return ret;
            }
        }
        #endregion helper functions

        #region UI Helpers

        public void AddBatchTemplate(BatchTemplate template, string comment)
        {
            if( comment == null )
                comment = string.Empty;

            // One new group is shared by every batch this call creates, and it is attached to the
            // template's BaseBatch, so the template itself is changed.
            BatchGroup bg = new BatchGroup();
            bg.Comment = comment;
            bg.StartTime = DateTime.Now;
            template.BaseBatch.BatchGroup = bg;

            Dictionary<string, string> args = new Dictionary<string, string>();
            // These starting values are replaced on every loop pass before use, so only the loop's
            // values reach a Batch.
            args["i"] = "0";
            args["j"] = "1";

            lock (batches)
            {
                // The start index is included and the end index is not. Example: Start 2 and End 5
                // create three batches with i = 2, 3, 4 and j = 3, 4, 5, and TotalBatches becomes
                // 3. When Start is not below End, no batch is added and the group stays empty.
                for (int i = template.StartConfigIndex; i < template.EndConfigIndex; i++)
                {
                    args["i"] = i.ToString();
                    args["j"] = (i + 1).ToString();
                    Batch b = new Batch(template.BaseBatch, args);
                    b.QueueAdd = DateTime.Now;
                    // Each batch starts with no owner, so it is open for GetAvailableBatchJob to
                    // hand out.
                    b.NodeId = Guid.Empty;
                    DataRow row = batches.NewRow();
                    row[BatchTableKeys.BatchId] = b.BatchId;
                    row[BatchTableKeys.BatchObject] = b;
                    batches.Rows.Add(row);
                    // Raised while the batches lock is held, the same lock CountQueuedBatches
                    // holds when it overwrites this count.
                    queuedBatches++;
                    bg.TotalBatches++;
                }
            }
        }
        #endregion UI Helpers
    }
}
