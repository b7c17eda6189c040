/*
 * Runs one batch on its own thread. AsyncDoBatch fires the start callback. LoadResources then
 * fetches each resource whose local copy is missing or fails its MD5 check, and ExecuteCommands
 * runs the commands in order with time limits. Both steps write into the shared result field. The
 * finally block always passes that result to the completion callback, whether the batch succeeded,
 * failed or was aborted by Stop. Jobs compare equal and hash by batch ID alone.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ClientNodeLib.ServerNodeLib;
using CommonLib;
using CommonLib.LogicObjects;
using System.Security.Cryptography;

namespace ClientNodeLib
{
    /// <summary>
    /// Callbacks are public delegate fields invoked on the batch thread, not on the thread that
    /// called Start; each is skipped when null.
    /// </summary>
    public class BatchJob
    {
        BatchInfo info;

        Thread batchThread;
        /// <summary>
        /// Replaced at the start of every run, so it only holds the latest run's outcome;
        /// LoadResources and ExecuteCommands append to its lists.
        /// </summary>
        ResultInfo result;

        public BatchJobCompleteEvent OnBatchJobComplete;
        public BatchJobStartEvent OnBatchJobStart;
        public BatchJobDownloadResource OnBatchJobDownloadResource;
        public BatchJobCommandStep OnBatchJobCommandStep;

        /// <summary>
        /// A null info throws here, so every other member can dereference info without a check.
        /// </summary>
        public BatchJob(BatchInfo info)
        {
            if( info == null )
            {
                throw new ArgumentNullException(
                    "info", 
                    ExceptionMessages.ArgumentNull
                );
            }
            this.info = info;
        }
        public Guid BatchId
        {
            get
            {
                return info.BatchId;
            }
        }
        public BatchInfo BatchInfo
        {
            get
            {
                return info;
            }
        }
        public bool IsRunning()
        {
            return batchThread != null && batchThread.IsAlive;
        }
        /// <summary>
        /// Identity is the batch ID alone, matching GetHashCode, so two jobs built from different
        /// BatchInfo objects with the same ID are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            BatchJob other = obj as BatchJob;
            if(other == null)
            {
                return false;
            }
            return other.info.BatchId.Equals(info.BatchId);
        }
        public override int GetHashCode()
        {
            return info.BatchId.GetHashCode();
        }
        public override string ToString()
        {
            return string.Format(
                ClientNodeSettings.Default.JobNameFormat,
                info.BatchId.ToString()
            );
        }
        /// <summary>
        /// Only a live thread blocks a restart; a job whose earlier run has finished can be started
        /// again, which recreates result.
        /// </summary>
        public void Start()
        {
            if( this.IsRunning() )
            {
                throw new InvalidOperationException(
                    ExceptionMessages.BatchAlreadyRunning
                );
            }
            batchThread = new Thread( new ThreadStart(AsyncDoBatch) );
            batchThread.Start();
        }

        /// <summary>
        /// Aborting raises ThreadAbortException inside AsyncDoBatch, whose handler marks the result
        /// as aborted and whose finally block still sends it to OnBatchJobComplete. Calling Stop
        /// before Start does nothing.
        /// </summary>
        public void Stop()
        {
            if(batchThread != null)
            {
                batchThread.Abort();
            }
        }

        protected void AsyncDoBatch()
        {
            result = new ResultInfo();
    
            try
            {
                result.StartTime = DateTime.Now;
                result.BatchId = info.BatchId;
                result.CommandResults = new List<CommandResult>();
                result.ResourceResults = new List<ResourceResult>();

                if(this.OnBatchJobStart != null)
                {
                    this.OnBatchJobStart(info.BatchId);
                }

                // A false return means no server connection could be built; the commands are then
                // skipped and the batch fails.
                if(this.LoadResources())
                {
                    // The return value is not used; a failing command fails the batch only by
                    // throwing, which reaches the general catch and becomes the summary message.
                    this.ExecuteCommands();
                    result.IsSuccess = true;
                    result.SummaryMessage = ExceptionMessages.BatchCompleted;
                }
                else
                {
                    result.IsSuccess = false;
                    result.SummaryMessage = ExceptionMessages.FailedDownloadResources;
                }
            }
            catch(ThreadAbortException)
            {
                result.IsSuccess = false;
                result.SummaryMessage = ExceptionMessages.BatchAbortMessage;
            }
            catch(Exception e)
            {
                result.IsSuccess = false;
                result.SummaryMessage = e.Message;
            }
            finally
            {
                // This block runs on every path, so OnBatchJobComplete is called once per run,
                // even after an abort.
                result.EndTime = DateTime.Now;
                if(this.OnBatchJobComplete != null)
                {
                    this.OnBatchJobComplete(result);
                }
            }
        }

        /// <summary>
        /// Returns true once every resource is handled, and false only if the WCF client could not
        /// be built; file or server exceptions propagate to AsyncDoBatch.
        /// </summary>
        protected bool LoadResources()
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            SchedulerServerClient client = SimpleSchedulerClient.BuildWcfClient();

            if(client == null)
            {
                return false;
            }

            foreach(ResourceInfo res in info.BatchResources)
            {
                bool downloadResource = true;
                // This local shadows the job's result field, which is why the append below goes
                // through this.result explicitly.
                ResourceResult result = new ResourceResult();
                result.Path = res.DestName;

                if(File.Exists(res.DestName))
                {
                    //need to check hash
                    FileStream fs = new FileStream(res.DestName, FileMode.Open);
                    try
                    {
                        byte[] hash = md5.ComputeHash(fs);
                        // The hash is compared as a Base64 string against Md5Hash; any difference,
                        // including a null Md5Hash, causes a fresh download.
                        if(Convert.ToBase64String(hash).Equals(res.Md5Hash))
                        {
                            result.AlreadyExists = true;
                            downloadResource = false;//good hash = no download
                        }
                    }
                    finally
                    {
                        if (fs != null) fs.Dispose();
                    }
                }
                if(downloadResource)
                {
                    long bytesRead = 0;
                    // FileMode.Create truncates a stale copy before the chunks are written.
                    FileStream writeStream = new FileStream(res.DestName, FileMode.Create);
                    try
                    {
                        int chunk = 0;
                        // Chunks are requested by increasing index until at least DestSize bytes
                        // have arrived. If the server returned 4096 bytes per chunk, a 10000-byte
                        // resource would take chunks 0, 1 and 2. A DestSize of 0 requests nothing
                        // and leaves an empty file.
                        while(bytesRead < res.DestSize)
                        {
                            byte[] data = client.GetResourceChunk(
                                 this.info.BatchId,
                                 res.DestName, 
                                 chunk++
                            );
                            bytesRead += data.Length;
                            writeStream.Write(data, 0, data.Length);
                        }
                        writeStream.Close();
                    }
                    finally
                    {
                        if (writeStream != null) writeStream.Dispose();
                    }
                    result.TransferSuccessfully = true;

                    // The callback fires once per downloaded resource, after the file is fully
                    // written; reused files skip it.
                    if(this.OnBatchJobDownloadResource != null)
                    {
                        this.OnBatchJobDownloadResource(
                            this.info.BatchId,
                            res.DestName
                        );
                    }
                }

                this.result.ResourceResults.Add(result);
            }
            client.Close();
            return true;
        }

        /// <summary>
        /// Runs each command in list order and appends one CommandResult per attempted command. A
        /// failing command moves on to the next, unless ErrorOnTimeOut or BreakOnException makes it
        /// rethrow; that stops the remaining commands and fails the batch.
        /// </summary>
        protected bool ExecuteCommands()
        {
            result.StartTime = DateTime.Now;
            Process process = null;
            foreach(CommandInfo command in info.Commands)
            {
                CommandResult cmdResult = new CommandResult();
                cmdResult.Command = command.Command;
                cmdResult.Arguments = command.Arguments;
                cmdResult.StartTime = DateTime.Now;

                // Limits are counted in tenths of a second to match the 100 ms polling below, so
                // MaxTimeSeconds 5 gives 50.
                int maxTenths = command.MaxTimeSeconds * 10;
                int minTenths = command.MinTimeSeconds * 10;

                try
                {
                    if(this.OnBatchJobCommandStep != null)
                    {
                        this.OnBatchJobCommandStep(
                            this.info.BatchId, 
                            command.Command,
                            command.Arguments 
                        );
                    }
                    process = null;
                    ProcessStartInfo startInfo = new ProcessStartInfo(
                        command.Command,
                        command.Arguments
                    );
                    startInfo.WorkingDirectory = command.Path;
                    process = Process.Start(startInfo);
                    int timeout = maxTenths;
                    // Polls about every 100 ms, up to maxTenths + 1 checks. With maxTenths 50, a
                    // process that exits at the fourth check breaks with timeout 47; one that
                    // never exits leaves timeout at -1.
                    while(timeout >= 0)
                    {
                        process.Refresh();
                        if (process.HasExited)
                        {
                            break;
                        }
                        timeout--;
                        Thread.Sleep(100);
                    }

                    // Polls spent waiting: 50 - 47 = 3 in the quick case, and 50 - (-1) = 51 when
                    // the limit ran out.
                    int tenthsExecuted = maxTenths - timeout;

                    // A process still running first gets up to maxTenths + 1 requests to close its
                    // main window, 100 ms apart, and is killed only if it ignores them.
                    if(!process.HasExited)
                    {
                        timeout = maxTenths;
                        while(!process.HasExited && timeout >= 0)
                        {
                            process.Refresh();
                            process.CloseMainWindow();
                            timeout--;
                            Thread.Sleep(100);
                        }
                        if(!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    // Running to the limit and finishing sooner than MinTimeSeconds both count as
                    // timeouts; with minTenths 20, an exit after 10 tenths throws. The message
                    // reports whole seconds, so 51 / 10 gives 5.
                    if(tenthsExecuted >= maxTenths || tenthsExecuted < minTenths)
                    {
                        throw new TimeoutException(
                            string.Format(
                                ExceptionMessages.ProcessTimeoutMessage,
                                command.Command,
                                command.Arguments,
                                tenthsExecuted / 10
                            )
                        );
                    }
                    cmdResult.IsSuccess = true;
                }
                catch(TimeoutException)
                {
                    // Without ErrorOnTimeOut, a timed-out command is only marked failed and the
                    // next command runs.
                    cmdResult.IsSuccess = false;
                    if(command.ErrorOnTimeOut)
                    {
                        throw;
                    }
                }
                catch(ThreadAbortException)
                {
                    cmdResult.IsSuccess = false;
                    throw;
                }
                catch(Exception)
                {
                    // Any other failure, such as a command that cannot be started, kills a live
                    // process and stops the batch only when BreakOnException is set.
                    if(process != null && !process.HasExited)
                    {
                        process.Kill();
                    }
                    cmdResult.IsSuccess = false;
                    if( command.BreakOnException )
                    {
                        throw;
                    }

                }
                finally
                {
                    // No process outlives its step, and each attempted command is recorded with
                    // its end time whether it succeeded or not.
                    if(process != null && !process.HasExited)
                    {
                        process.Kill();
                    }
                    cmdResult.EndTime = DateTime.Now;
                    result.CommandResults.Add( cmdResult );
                    if(process != null)
                    {
                        process.Dispose();
                    }
                }
            }
            return true;
        }
    }
}
