/*
 * Keeps a node in touch with the scheduler server and runs the batches it hands out. A refresh
 * thread wakes, opens a new WCF client and reports the node's status with SetStatus. It then acts
 * on the returned ActionRequest: announce for a node ID, fetch and start a batch, kill the batch,
 * or change a setting. One BatchJob is held at a time; its callbacks run on the job thread and
 * update the shared status under its lock. On completion, the result goes to
 * ResultCommunicationDispatcher, whose own thread delivers it.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.ComponentModel;
using System.IO;
using ClientNodeLib.ServerNodeLib;
using CommonLib;
using CommonLib.LogicObjects;
using System.Net;

namespace ClientNodeLib
{
    /// <summary>
    /// Main entry point to the client library.  
    /// </summary>
    public class SimpleSchedulerClient : IDisposable
    {
        /// <summary>
        /// Rebuilt on every refresh pass and released at its end. UpdateStatus, Announce and
        /// GetNextJob use whichever client the current pass built, so they depend on being called
        /// from RefreshLoop.
        /// </summary>
        SchedulerServerClient schedulerServerClient;
        Thread refreshThread;

        /// <summary>
        /// Shared by the refresh thread and the job thread; after construction it is only changed
        /// while its lock is held.
        /// </summary>
        NodeStatus myStatus;

        /// <summary>
        /// Tracks when we last sent a status update to the server.
        /// </summary>
        DateTime lastReportTime;

        ResultCommunicationDispatcher communicationQueue;

        BatchJob job;

        /// <summary>
        /// RefreshLoop calls each of these handlers without a null check, so all of them must be
        /// assigned before Start.
        /// </summary>
        public UpdateStringEvent OnNodeNameChange    = null;
        public UpdateStringEvent OnNodeIpChange      = null;
        public UpdateStringEvent OnNodeStateChange   = null;
        public UpdateStringEvent OnNodeDescriptionChange = null;
        public UpdateStringEvent OnNodeLastStatusReportChange   = null;
        public UpdateStringEvent OnNodeAcceptJobChange   = null;
        public UpdateStringEvent OnNodeServerAddressChange = null;


        /// <summary>
        /// Building the dispatcher here loads its saved queue right away; no thread runs until
        /// Start. The subscription saves settings to disk whenever a property changes.
        /// </summary>
        public SimpleSchedulerClient()
        {
            refreshThread = new Thread(new ThreadStart(this.RefreshLoop));
            myStatus = new NodeStatus();
            myStatus.State = NodeState.Idle;
            communicationQueue = new ResultCommunicationDispatcher();
            ClientNodeSettings.Default.PropertyChanged +=
                new PropertyChangedEventHandler(Default_PropertyChanged);
        }
        public void Start()
        {
            // Each Thread can be started only once, so Start may be called a single time per
            // instance.
            refreshThread.Start();
            communicationQueue.Start();
        }
        /// <summary>
        /// Aborting the refresh thread ends its loop; stopping the job still delivers an aborted
        /// result through SendResult.
        /// </summary>
        public void Stop()
        {
            if (this.refreshThread != null)
            {
                this.refreshThread.Abort();
            }
            this.communicationQueue.Stop();
            if(this.job != null)
            {
                this.job.Stop();
            }
        }
        protected void RefreshLoop()
        {
            // The first pass waits one second. After that, the wait is LongTimeout after a
            // successful pass and ShortTimeout after any failure, so an unreachable server is
            // retried sooner.
            TimeSpan refreshTimeout = TimeSpan.FromSeconds(1);
            
            while(true)
            {
                try
                {
                    Thread.Sleep(refreshTimeout);

                    this.schedulerServerClient = BuildWcfClient();
                    if(schedulerServerClient == null)
                    {
                        throw new CommunicationException(
                            "Error connecting to server: check address"
                        );
                    }

                    // Any action type other than the four handled here is ignored for this pass.
                    ActionRequest request = this.UpdateStatus();
                    if (request.ActionType == ActionRequestType.AnnounceNode)
                    {
                        Announce();
                    }
                    else if (request.ActionType == ActionRequestType.GetJob)
                    {
                        GetNextJob();
                    }
                    else if (request.ActionType == ActionRequestType.KillJob)
                    {
                        KillJob();
                    }
                    else if (request.ActionType == ActionRequestType.ChangeSetting)
                    {
                        ChangeSetting(request.PayloadKey, request.PayloadValue);
                    }
                    
                    this.OnNodeDescriptionChange( myStatus.StatusDescription );
                    this.OnNodeIpChange(myStatus.IpAddress);
                    this.OnNodeLastStatusReportChange(DateTime.Now.ToString());
                    this.OnNodeNameChange(myStatus.NodeName );
                    // The state line joins node state and request type, for example "Idle /
                    // GetJob".
                    this.OnNodeStateChange(
                        myStatus.State.ToString() + " / " + request.ActionType.ToString()
                    );
                    this.OnNodeAcceptJobChange(
                        ClientNodeSettings.Default.AcceptNewJobs.ToString()
                    );
                    this.OnNodeServerAddressChange(
                        ClientNodeSettings.Default.ServerAddress
                    );
                    
                    this.lastReportTime = DateTime.Now;

                    refreshTimeout = ClientNodeSettings.Default.LongTimeout;
                }
                catch (ThreadAbortException)
                {
                    // Stop's abort ends the loop here, and the finally block still releases the
                    // client.
                    break;
                }
                catch(CommunicationException e)
                {
                    // Failures are only shown through OnNodeStateChange, and the loop keeps
                    // running.
                    this.OnNodeStateChange("Update Comm Exception (Timeout): " + e.Message);
                    refreshTimeout = ClientNodeSettings.Default.ShortTimeout;
                }
                catch(Exception e)
                {
                    this.OnNodeStateChange("Update Exception: " + e.Message);
                    refreshTimeout = ClientNodeSettings.Default.ShortTimeout;
                }
                finally
                {
                    // Opened channels are closed and faulted ones aborted; a client in any other
                    // state is left as is.
                    if (this.schedulerServerClient != null
                        && this.schedulerServerClient.State == CommunicationState.Opened)
                    {
                        this.schedulerServerClient.Close();
                    }
                    else if (this.schedulerServerClient != null
                        && this.schedulerServerClient.State == CommunicationState.Faulted)
                    {
                        this.schedulerServerClient.Abort();
                    }
                }
            }
        }

        /// <summary>
        /// Holds the status lock across the SetStatus call, so job callbacks wait until the report
        /// is sent and the reported snapshot stays consistent.
        /// </summary>
        private ActionRequest UpdateStatus()
        {
            lock (myStatus)
            {
                myStatus.IpAddress = SimpleSchedulerClient.GetIPAddress();
                myStatus.NodeName = ClientNodeSettings.Default.NodeName;
                myStatus.AcceptNewJobs = ClientNodeSettings.Default.AcceptNewJobs;
                // Timeouts are sent as whole seconds, truncated, so 1.5 seconds becomes 1.
                myStatus.ErrorTimeout = (int)ClientNodeSettings.Default.ShortTimeout.TotalSeconds;
                myStatus.NormalTimeout = (int)ClientNodeSettings.Default.LongTimeout.TotalSeconds;

                // Reads job once into a local, because SendResult on the job thread can set the
                // field to null at any moment.
                BatchJob current = this.job;
                if (current != null)
                {
                    lock (current)
                    {
                        myStatus.BatchId = current.BatchId;
                    }
                }
                else
                {
                    myStatus.BatchId = Guid.Empty;
                }

                ActionRequest request =
                    this.schedulerServerClient.SetStatus(
                        myStatus.NodeId,
                        this.myStatus
                    );
                return request;
            }
        }

        /// <summary>
        /// Sends a message to the server to request an id.
        /// </summary>
        public void Announce()
        {
            lock (this.myStatus)
            {
                myStatus.NodeName = ClientNodeSettings.Default.NodeName;
                // Later SetStatus and GetAvailableBatchJob calls identify the node by this
                // server-assigned ID.
                myStatus.NodeId =
                    this.schedulerServerClient.AnnounceMyself(this.myStatus.NodeName);
            }
        }


        /// <summary>
        /// Returns the last address DNS lists for this host's name, or an empty string when there
        /// is none.
        /// </summary>
        public static string GetIPAddress()
        {
            IPAddress[] ipaddress =
                Dns.GetHostAddresses(Dns.GetHostName());
            if(ipaddress.Length <= 0)
            {
                return string.Empty;
            }
            return ipaddress[ipaddress.Length - 1].ToString();
        }

        public void KillJob()
        {
            if(this.job != null)
            {
                this.job.Stop();
            }
        }
        public void GetNextJob()
        {
            // Only one job may run at a time; while one is alive the server must send KillJob
            // first, and nothing is fetched.
            if (this.job != null && this.job.IsRunning())
            {
                Logger.Instance.Report(
                    LogType.Error,
                    this,
                    "A job is already running.  Server must request a kill before asking us to download a new job"
                );
                return;
            }

            // When new jobs are declined, the method returns without asking the server.
            if(!ClientNodeSettings.Default.AcceptNewJobs)
            {
                return;
            }

            // A null BatchInfo makes the BatchJob constructor throw ArgumentNullException, which
            // RefreshLoop's general catch reports.
            BatchInfo info = this.schedulerServerClient.GetAvailableBatchJob(
                this.myStatus.NodeId
             );
            this.job = new BatchJob(info);

            // Callbacks are wired before Start, since the job thread may fire them immediately.
            lock (this.job)
            {
                this.job.OnBatchJobComplete = new BatchJobCompleteEvent(this.SendResult);
                this.job.OnBatchJobStart = new BatchJobStartEvent(this.HandleBatchStart);
                this.job.OnBatchJobCommandStep = new BatchJobCommandStep(
                    this.HandleCommandStep
                );
                this.job.OnBatchJobDownloadResource = new BatchJobDownloadResource(
                    this.HandleResourceDownload
                );
                this.job.Start();
            }
            lock (this.myStatus) 
            {
                this.myStatus.StartTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Finds the public setter named set_ plus key on the settings object and invokes it with
        /// value converted to the setter's type. Supported types are string, int, double, bool and
        /// TimeSpan; an unparseable value, any other type or an unknown key changes nothing.
        /// Nothing happens unless AllowServerControl is set.
        /// </summary>
        public void ChangeSetting( string key, string value )
        {
            if(!ClientNodeSettings.Default.AllowServerControl)
            {
                return;
            }
            Type t = ClientNodeSettings.Default.GetType();
            foreach(System.Reflection.MethodInfo method in t.GetMethods())
            {
                if(method.Name.Equals("set_" + key))
                {
                    object param = null;

                    Type paramType =
                        method.GetParameters()[0].ParameterType;
                    if(paramType == typeof(string))
                    {
                        param = value;
                    }
                    else if(paramType == typeof(int))
                    {
                        int parsedValue = 0;
                        if(int.TryParse(value, out parsedValue))
                        {
                            param = parsedValue;
                        }
                    }
                    else if (paramType == typeof(double) )
                    {
                        double parsedValue = 0;
                        if (double.TryParse(value, out parsedValue))
                        {
                            param = parsedValue;
                        }
                    }
                    else if (paramType == typeof(bool))
                    {
                        bool parsedValue = false;
                        if (bool.TryParse(value, out parsedValue))
                        {
                            param = parsedValue;
                        }
                    }
                    else if (paramType == typeof(TimeSpan))
                    {
                        // TimeSpan values arrive as whole seconds and are raised to at least 1:
                        // "0" or "-5" becomes 1 second, and "30" becomes 30 seconds.
                        int parsedValue = 0;
                        if (int.TryParse(value, out parsedValue))
                        {
                            if (parsedValue < 1)
                            {
                                parsedValue = 1;
                            }
                            param = TimeSpan.FromSeconds(parsedValue);
                        }
                    }
                    if(param != null)
                    {
                        method.Invoke(
                            ClientNodeSettings.Default,
                            new object[] { param }
                        );
                    }
                    // Only the first setter with that name is considered.
                    break;
                }
            }
        }

        /// <summary>
        /// Runs on the job thread as the completion callback. Return resources are attached only to
        /// a successful batch; a failed one queues just its ResultInfo. Clearing job afterwards
        /// lets the next GetJob request start a new batch.
        /// </summary>
        public void SendResult(ResultInfo info)
        {
            if (info == null)
            {
                return;
            }
            List<ResourceInfo> returnResources = new List<ResourceInfo>();
            if (info.IsSuccess)
            {
                lock (job)
                {
                    foreach (ResourceInfo res in job.BatchInfo.ReturnResources)
                    {
                        returnResources.Add(res);
                    }
                }
            }
            communicationQueue.EnqueueMessage(info, returnResources);
            
            lock (job)
            {
                job = null;
            }
            
            lock (myStatus)
            {
                myStatus.EndTime = DateTime.Now;
                myStatus.StatusDescription =
                    ClientNodeSettings.Default.BatchIdleFormat;
                myStatus.State = NodeState.Idle;
            }
        }

        public void HandleBatchStart(Guid batchId)
        {
            lock (myStatus)
            {
                myStatus.StartTime = DateTime.Now;
                // MaxValue marks the batch as in progress until SendResult sets the real end time.
                myStatus.EndTime = DateTime.MaxValue;
                myStatus.StatusDescription =
                    ClientNodeSettings.Default.BatchStartingFormat;
                myStatus.NodeName = ClientNodeSettings.Default.NodeName;
                myStatus.State = NodeState.Running;
            }
        }

        public void HandleResourceDownload(Guid batchId, string path)
        {
            // Fired after each downloaded file is written, so the description names the file
            // fetched last.
            lock (myStatus)
            {
                myStatus.State = NodeState.DownloadingResources;
                myStatus.StatusDescription = string.Format(
                    ClientNodeSettings.Default.BatchDownloadResourceFormat,
                    Path.GetFileName(path)
                );
            }
        }

        public void HandleCommandStep(Guid batchId, string command, string arguments)
        {
            // Null parts become empty strings, so the format call shows them as blank.
            if(command == null)
            {
                command = string.Empty;
            }
            if(arguments == null)
            {
                arguments = string.Empty;
            }
            lock (myStatus)
            {
                myStatus.State = NodeState.Running;
                myStatus.StatusDescription = string.Format(
                    ClientNodeSettings.Default.BatchRunningCommandFormat,
                    command, arguments
                );
            }
        }

        public ClientNodeSettings Settings
        {
            get
            {
                return ClientNodeSettings.Default;
            }
        }

        private void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ClientNodeSettings.Default.Save();
        }

        /// <summary>
        /// Only the client from the last refresh pass is closed; the threads keep running until
        /// Stop is called.
        /// </summary>
        public void Dispose()
        {
            if (this.schedulerServerClient != null)
            {
                this.schedulerServerClient.Close();
            }
        }

        public static SchedulerServerClient BuildWcfClient()
        {
            return BuildWcfClient(
                ClientNodeSettings.Default.ServerAddress
            );
        }
        
        /// <summary>
        /// Opens a client on the configured endpoint NetTcpBinding_ISchedulerServer at the given
        /// address. Any failure, such as a bad address or an unreachable server, is logged and
        /// returns null, which callers test for. Callers own the opened client and must close it.
        /// </summary>
        public static SchedulerServerClient BuildWcfClient(string address)
        {
            try
            {
                SchedulerServerClient client =
                    new SchedulerServerClient(
                        "NetTcpBinding_ISchedulerServer",
                        address
                    );
                client.Open();

                return client;
            }
            catch (Exception e)
            {
                Logger.Instance.Report(LogType.Error,
                    new object(),
                    e.Message
                );
                return null;
            }
        }
    }
}
