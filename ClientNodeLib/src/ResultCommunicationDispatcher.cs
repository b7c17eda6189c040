/*
 * Delivers finished batch results to the server and keeps them across connection failures and
 * restarts. EnqueueMessage copies each return file into a per-batch folder under CommQueueCopyDir
 * and adds a ResultQueueItem to a list saved as commqueue.xml. Once Start is called, the watcher
 * thread wakes every 10 seconds, uploads the files of unsent items in chunks, posts each
 * ResultInfo and marks the item sent. A later pass deletes the item's copy folder and drops the
 * item. Enqueueing, counting, saving and each watcher pass lock the list.
 */
using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.LogicObjects;
using System.Threading;
using ClientNodeLib.ServerNodeLib;
using System.IO;
using System.ServiceModel;
using System.Xml.Serialization;

namespace ClientNodeLib
{ 
    /// <summary>
    /// One time operation item for the result comminucation dispatcher
    /// </summary>
    [Serializable()]
    public class ResultQueueItem
    {
        /// <summary>
        /// List of local file paths to send to the server
        /// </summary>
        public List<string> Files;
        
        /// <summary>
        /// List of dummy names for local file paths
        /// </summary>
        public List<string> ClientPaths;
        
        /// <summary>
        /// BatchID for the batch that these results are associated with
        /// </summary>
        public Guid BatchId;

        /// <summary>
        /// The result information for a batch job 
        /// (this is what is used to Post a batch job to the scheduler server)
        /// </summary>
        public ResultInfo ResultInfo;

        /// <summary>
        /// Whether we have already sent this one time operation or not.
        /// </summary>
        public bool IsSent;

        /// <summary>
        /// A chunk size to use when transferring over the copied resources.
        /// </summary>
        public int ChunkSize;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to rebuild items from
        /// commqueue.xml. Files and ClientPaths are parallel lists: index i holds the copy in one
        /// and the original path in the other. ChunkSize stays 0 unless EnqueueMessage copies at
        /// least one file.
        /// </summary>
        public ResultQueueItem()
        {
            Files = new List<string>();
            ClientPaths = new List<string>();
            BatchId = Guid.Empty;
            ResultInfo = new ResultInfo();
            IsSent = false;
            ChunkSize = 0;
        }
    }

    /// <summary>
    /// Object for passing results of jobs from the client to server via a thread.
    /// </summary>
    public class ResultCommunicationDispatcher
    {
        /// <summary>
        /// Listing of one time operations to perform in communicating information to the server.
        /// </summary>
        protected List<ResultQueueItem> queue;
        /// <summary>
        /// Name of the default file to save the queue's serialization to.  Used for crash resilience.
        /// </summary>
        protected static string defaultFile = "commqueue.xml";
        /// <summary>
        /// The pause after each watcher pass; it is taken outside the lock, so enqueueing can
        /// proceed meanwhile.
        /// </summary>
        protected static TimeSpan watchDuration = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Created in the constructor but started only by Start; a Thread can be started once, so
        /// Start must not be called twice.
        /// </summary>
        private Thread queueWatcher;

        /// <summary>
        /// Restores any queue left by an earlier run, so undelivered results are resent after a
        /// restart. defaultFile is a relative path, so it resolves against the process's current
        /// directory.
        /// </summary>
        public ResultCommunicationDispatcher()
        {
            if (!Directory.Exists(ClientNodeSettings.Default.CommQueueCopyDir))
            {
                Directory.CreateDirectory(ClientNodeSettings.Default.CommQueueCopyDir);
            }
            queue = new List<ResultQueueItem>();
            this.LoadQueue();
            queueWatcher = new Thread(new ThreadStart(watchQueue));
        }

        /// <summary>
        /// On finalization the watcher is aborted and the queue is written out, which keeps unsent
        /// items for the next run.
        /// </summary>
        ~ResultCommunicationDispatcher()
        {
            this.Stop();
            this.SaveQueue();
        }

        #region Load/Save
        /// <summary>
        /// Loads the queue from a saved copy on the local disk.
        /// </summary>
        public void LoadQueue()
        {
            try
            {
                lock (this.queue)
                {
                    // Deserialization replaces the list object as a whole; when the file is
                    // missing, the empty list from the constructor stays.
                    if (File.Exists(defaultFile))
                    {
                        StreamReader sr = new StreamReader(defaultFile);
                        try
                        {
                            XmlSerializer formatter =
                                new XmlSerializer(typeof(List<ResultQueueItem>));
                            this.queue = (List<ResultQueueItem>)formatter.Deserialize(sr);
                            sr.Close();
                        }
                        finally
                        {
                            if (sr != null) sr.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors such as malformed XML are only logged; the finally block then makes sure
                // queue is never left null.
                Logger.Instance.Report(LogType.Error, this, e.Message);
            }
            finally
            {
                if (this.queue == null)
                {
                    this.queue = new List<ResultQueueItem>();
                }
            }
        }
        /// <summary>
        /// Saves the queue to the local disk for crash persistience.
        /// </summary>
        public void SaveQueue()
        {
            try
            {
                // The StreamWriter truncates commqueue.xml before serializing. IsSent is saved
                // too, so a restart resumes items that were sent but not yet cleaned up.
                using (StreamWriter file = new StreamWriter(defaultFile))
                {
                    lock (this.queue)
                    {
                        XmlSerializer formatter =
                            new XmlSerializer(typeof(List<ResultQueueItem>));
                        formatter.Serialize(file, this.queue);
                        file.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Report(LogType.Error, this, e.Message);
            }
        }
        #endregion

        public int QueueSize()
        {
            int size;
            lock (this.queue)
            {
                size = queue.Count;
            }
            return size;
        }

        /// <summary>
        /// Aborting raises ThreadAbortException in watchQueue, whose per-item handler returns; the
        /// outer finally still releases the client.
        /// </summary>
        public void Stop()
        {
            if (queueWatcher != null)
            {
                queueWatcher.Abort();
            }
        }

        public void Start()
        {
            this.queueWatcher.Start();
        }

        /// <summary>
        /// Watches the outgoing message queue for new messages to send to the server.
        /// </summary>
        protected void watchQueue()
        {
            // Each pass builds a fresh client and holds the queue lock for the whole pass, uploads
            // included, so EnqueueMessage and QueueSize wait until it ends. An item needs two
            // passes: one sends its files and result and sets IsSent, and the next deletes its
            // copy folder and removes it.
            SchedulerServerClient client = null;
            while (true)
            {
                if (this.queue == null)
                {
                    return;
                }
                lock (this.queue)
                {
                    try
                    {
                        // A failed connection throws into the outer catch, which skips the whole
                        // pass; nothing is dropped, and the next pass retries after the sleep.
                        client = SimpleSchedulerClient.BuildWcfClient();
                        if (client == null)
                        {
                            throw new CommunicationException(
                                "Error connecting to server: check address"
                            );
                        }

                        // Items are removed after the loop, because a List cannot be changed while
                        // foreach enumerates it.
                        List<ResultQueueItem> sentPosts = new List<ResultQueueItem>();
                        foreach (ResultQueueItem post in this.queue)
                        {
                            try
                            {
                                if (post.IsSent == false)
                                {
                                    for (int i = 0; i < post.Files.Count; i++)
                                    {
                                        string file = post.Files[i];
                                        string clientName = post.ClientPaths[i];

                                        //send the files
                                        byte[] data = new byte[0];
                                        // A copy that no longer exists is skipped without error,
                                        // and the result is still posted.
                                        if (File.Exists(file))
                                        {
                                            FileStream readStream = new FileStream(
                                                file,
                                                FileMode.Open
                                            );
                                            try
                                            {
                                                long offset = 0;
                                                int chunk = 0;
                                                int failures = 0;
                                                // The <= test makes an empty chunk follow the data.
                                                // With Length 10000 and ChunkSize 4096, chunks 0 to
                                                // 2 carry 4096, 4096 and 1808 bytes and chunk 3 is
                                                // empty; offset++ then moves to 10001 and ends the
                                                // loop. An empty file sends only an empty chunk 0.
                                                while (offset <= readStream.Length)
                                                {
                                                    int size = (int)Math.Min(
                                                        readStream.Length - offset,
                                                        post.ChunkSize
                                                    );
                                                    // Inside the loop offset never exceeds Length, so a
                                                    // negative size comes only from a negative
                                                    // ChunkSize; it counts as a failure.
                                                    if (size < 0)
                                                    {
                                                        failures++;
                                                    }
                                                    else
                                                    {
                                                        data = new byte[size];
                                                        readStream.Read(data, 0, data.Length);
                                                        // On success the offset and chunk number advance; a
                                                        // false return keeps the same chunk number and
                                                        // counts a failure.
                                                        if (client.PostResourceChunk(
                                                             post.BatchId,
                                                             clientName,
                                                             chunk,
                                                             data)
                                                        )
                                                        {
                                                            offset += size;
                                                            if (size == 0) offset++;
                                                            chunk++;
                                                        }
                                                        else
                                                        {
                                                            failures++;
                                                        }
                                                    }
                                                    // More than 25 failures on one file abandon the item
                                                    // for this pass. The per-item catch swallows the
                                                    // exception, and the next pass starts that item's
                                                    // files again from chunk 0.
                                                    if (failures > 25)
                                                    {
                                                        throw new CommunicationException(
                                                            "Error sending file: " + clientName
                                                        );
                                                    }
                                                }
                                                readStream.Close();
                                            }
                                            finally
                                            {
                                                if (readStream != null) readStream.Dispose();
                                            }
                                        }
                                    }

                                    // IsSent changes only in memory here; commqueue.xml reflects
                                    // it the next time SaveQueue runs.
                                    client.PostResult(post.BatchId, post.ResultInfo);
                                    post.IsSent = true;
                                }
                                else
                                {
                                    //remove all of our copied client resources
                                    string copyDir = Path.Combine(
                                        ClientNodeSettings.Default.CommQueueCopyDir,
                                        post.BatchId.ToString()
                                    );
                                    // The copy folder is removed one pass after a successful send,
                                    // so an upload that failed can still be retried from the
                                    // copies.
                                    if (Directory.Exists(copyDir))
                                    {
                                        Directory.Delete(copyDir, true);
                                    }
                                    sentPosts.Add(post);
                                }
                            }
                            catch (ThreadAbortException)
                            {
                                // Returning still runs the outer finally, so the client is closed
                                // or aborted.
                                return;
                            }
                            catch (Exception)
                            {
                            }
                        }
                        foreach (ResultQueueItem sentPost in sentPosts)
                        {
                            this.queue.Remove(sentPost);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // A faulted channel is aborted, because calling Close on one throws; any
                        // other client is closed normally.
                        if (client != null && client.State == CommunicationState.Faulted)
                        {
                            client.Abort();
                        }
                        else if (client != null)
                        {
                            client.Close();
                        }
                    }
                }
                Thread.Sleep(watchDuration);
            }
        }

        /// <summary>
        /// Enqueues a result back of a batch job back to the server.
        /// </summary>
        /// <remarks>Queueing the result allows us to have several files attached to result messages and also
        ///  gracefully handle bad connectivity states.
        /// </remarks>
        /// <param name="info">Resulted information to send to the server</param>
        /// <param name="returnResources">Additional resources to send with the result info</param>
        public void EnqueueMessage(ResultInfo info,
            List<ResourceInfo> returnResources)
        {
            try
            {
                // The upload reads the copies made below rather than the originals, so changes to
                // the originals after this call are not sent.
                ResultQueueItem item = new ResultQueueItem();
                item.BatchId = info.BatchId;
                item.ResultInfo = info;

                //make a dedicated copy of the file in the queue copy directory
                string rootDirectory = ClientNodeSettings.Default.CommQueueCopyDir;
                string batchDirectory = Path.Combine(
                    rootDirectory,
                    info.BatchId.ToString()
                );
                if (!Directory.Exists(batchDirectory))
                {
                    Directory.CreateDirectory(batchDirectory);
                }

                item.Files = new List<string>();
                foreach (ResourceInfo res in returnResources)
                {
                    string clientName = res.DestName;
                    // Resources missing on disk are left out, and the result is still queued.
                    if (File.Exists(clientName))
                    {
                        string rawFileName = Path.GetFileName(clientName);
                        string copyFullPath = Path.Combine(
                            batchDirectory,
                            rawFileName
                        );
                        // Copies are named by file name only, so an earlier copy with the same
                        // name is replaced.
                        if (File.Exists(copyFullPath))
                        {
                            File.Delete(copyFullPath);
                        }
                        File.Copy(clientName, copyFullPath);
                        item.Files.Add(copyFullPath);
                        item.ClientPaths.Add(clientName);
                        // An item carries a single chunk size, so the last copied resource's
                        // TransferChunkSize applies to all of its files.
                        item.ChunkSize = res.TransferChunkSize;
                    }
                }

                //enqueue the message
                lock (queue)
                {
                    queue.Add(item);
                    this.SaveQueue();
                }
            }
            catch (Exception e)
            {
                // A failure before queue.Add, such as a copy error, means the result is not queued
                // at all; it is only logged.
                Logger.Instance.Report(LogType.Error, this, e.Message);
            }
        }
    }
}
