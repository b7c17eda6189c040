/*
 * Checks the client node against the fixture's server: announcement and reported state, and a
 * batch run whose output file reaches the server. It checks that a ResultCommunicationDispatcher
 * delivers queued results after a restart, once the server is reachable and once the server takes
 * files. It also covers server-sent kill and setting requests, and how BatchJob handles resources,
 * command timeouts and commands that cannot start. The constructor resets the client settings for
 * each test, and Dispose stops any client a test started before the fixture cleans up. Most checks
 * poll through WaitFor, because results appear only once client and server have acted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClientNodeLib;
using CommonLib;
using CommonLib.LogicObjects;
using ServerNodeLib;
using Xunit;

namespace SchedulerTests
{
    public class ClientTests : SchedulerFixture
    {
        SimpleSchedulerClient client;
        /// <summary>
        /// Each callback's report lands here tagged with a word; a ConcurrentQueue lets callbacks
        /// enqueue while assertions enumerate it.
        /// </summary>
        readonly ConcurrentQueue<string> reported = new ConcurrentQueue<string>();

        public ClientTests()
        {
            // As for the server's settings in SchedulerFixture.
            ClientNodeSettings.Default.Reset();
            // Reset runs first so that settings a previous test changed, such as
            // AllowServerControl or NodeName, do not carry into this one.
            ClientNodeSettings.Default.ServerAddress = Address;
            ClientNodeSettings.Default.NodeName = "node1";
            ClientNodeSettings.Default.LongTimeout = TimeSpan.FromSeconds(1);
            ClientNodeSettings.Default.AcceptNewJobs = true;
            ClientNodeSettings.Default.AllowServerControl = false;
        }

        /// <summary>
        /// Builds and starts a client whose callbacks tag each value, so an assertion such as "name
        /// node1" shows which callback fired.
        /// </summary>
        void StartClient()
        {
            client = new SimpleSchedulerClient();
            client.OnNodeNameChange = value => reported.Enqueue("name " + value);
            client.OnNodeIpChange = value => reported.Enqueue("ip " + value);
            client.OnNodeStateChange = value => reported.Enqueue("state " + value);
            client.OnNodeDescriptionChange = value => reported.Enqueue("description " + value);
            client.OnNodeLastStatusReportChange = value => reported.Enqueue("report " + value);
            client.OnNodeAcceptJobChange = value => reported.Enqueue("accepts " + value);
            client.OnNodeServerAddressChange = value => reported.Enqueue("server " + value);
            client.Start();
        }

        public override void Dispose()
        {
            if (client != null)
            {
                client.Stop();
                client.Dispose();
            }
            base.Dispose();
        }

        [Fact]
        public void NodeAnnouncesItselfAndReportsItsState()
        {
            Server.Start();
            StartClient();
            Assert.True(WaitFor(() => Server.GetAllNodes().Count == 1
                && Server.GetStatus(Server.GetAllNodes()[0]).State == NodeState.Idle, 10));
            Assert.Equal("node1", Server.GetStatus(Server.GetAllNodes()[0]).NodeName);
            Assert.Contains("name node1", reported);
            Assert.Contains("server " + Address, reported);
            Assert.Contains("accepts True", reported);
            // The state report holds more than the state name, so only its "Idle / " start is
            // matched.
            Assert.Contains(reported, r => r.StartsWith("state Idle / "));
        }

        [Fact]
        public void NodeRunsABatchAndItsResultAndFileReachTheServer()
        {
            // Indices 0 up to 1 give one batch, and {i} is filled with 0, so the command
            // upper-cases in.txt into out_0.txt on the node.
            Server.AddBatchTemplate(Template(0, 1, Command("sh", "-c \"tr a-z A-Z < in.txt > out_{i}.txt\"")), "run");
            Server.Start();
            StartClient();
            Assert.True(WaitFor(() => Server.TotalBatches == 0, 30));
            // Single fails unless the run left exactly one group folder under Results.
            string dir = Directory.GetDirectories("Results").Single();
            // The served in.txt reads "input", as the resource test checks, so its upper-cased
            // copy must read INPUT.
            Assert.Equal("INPUT", File.ReadAllText(Path.Combine(dir, "out_0.txt")).Trim());
            Batch stored = Read<Batch>(Path.Combine(dir, "result_0.xml"));
            Assert.True(stored.Result.IsSuccess);
            Assert.True(stored.Result.ResourceResults.Single().TransferSuccessfully);
        }

        [Fact]
        public void QueuedResultIsSentAfterARestart()
        {
            Server.AddBatchTemplate(Template(0, 1), "run");
            // Taking the batch for a node named a yields the id that the queued result must carry;
            // no client runs this batch.
            Guid batch = Server.GetAvailableBatchJob(Server.AnnounceMyself("a")).BatchId;
            File.WriteAllText("out_0.txt", "made before the restart");
            // A dispatcher's finalizer saves its queue to the current folder, whichever it is then.
            ResultCommunicationDispatcher before = new ResultCommunicationDispatcher();
            GC.SuppressFinalize(before);
            before.EnqueueMessage(new ResultInfo { BatchId = batch, IsSuccess = true },
                new List<ResourceInfo> { new ResourceInfo { DestName = "out_0.txt", TransferChunkSize = 4 } });
            // The file is gone before delivery, yet its text must reach the server, so the
            // dispatcher has to keep its own copy of each queued file.
            File.Delete("out_0.txt");

            Server.Start();
            // A second dispatcher stands for the restarted node and must find the queue that the
            // first left behind.
            ResultCommunicationDispatcher after = new ResultCommunicationDispatcher();
            GC.SuppressFinalize(after);
            after.Start();
            try
            {
                Assert.True(WaitFor(() => Server.TotalBatches == 0, 10));
            }
            finally
            {
                after.Stop();
            }
            string dir = Directory.GetDirectories("Results").Single();
            Assert.Equal("made before the restart", File.ReadAllText(Path.Combine(dir, "out_0.txt")));
        }

        [Fact]
        public void QueuedResultIsSentOnceTheServerCanBeReached()
        {
            Server.AddBatchTemplate(Template(0, 1), "run");
            Guid batch = Server.GetAvailableBatchJob(Server.AnnounceMyself("a")).BatchId;
            ResultCommunicationDispatcher dispatcher = new ResultCommunicationDispatcher();
            GC.SuppressFinalize(dispatcher);
            dispatcher.EnqueueMessage(new ResultInfo { BatchId = batch, IsSuccess = true }, new List<ResourceInfo>());
            // The dispatcher starts while nothing listens, so it must keep retrying the queued
            // result after a failed try.
            dispatcher.Start();
            try
            {
                // Its first try finds nothing listening on the server's address.
                Thread.Sleep(2000);
                Server.Start();
                Assert.True(WaitFor(() => Server.TotalBatches == 0, 25));
            }
            finally
            {
                dispatcher.Stop();
            }
        }

        [Fact]
        public void QueuedResultIsPostedOnlyOnceItsFilesAreTaken()
        {
            Server.AddBatchTemplate(Template(0, 1), "run");
            Guid batch = Server.GetAvailableBatchJob(Server.AnnounceMyself("a")).BatchId;
            File.WriteAllText("out_0.txt", "sent at last");
            // A file where the server's results folder goes: the server takes no chunk.
            File.WriteAllText("Results", "");
            ResultCommunicationDispatcher dispatcher = new ResultCommunicationDispatcher();
            GC.SuppressFinalize(dispatcher);
            dispatcher.EnqueueMessage(new ResultInfo { BatchId = batch, IsSuccess = true },
                new List<ResourceInfo> { new ResourceInfo { DestName = "out_0.txt", TransferChunkSize = 4 } });
            // Both run while the file blocks the results folder, so the first posts cannot
            // complete.
            Server.Start();
            dispatcher.Start();
            try
            {
                Thread.Sleep(2000);
                // Once the file is gone the folder can be made; the result counts only after its
                // file is taken, and the copy must hold the original text.
                File.Delete("Results");
                Assert.True(WaitFor(() => Server.TotalBatches == 0, 25));
            }
            finally
            {
                dispatcher.Stop();
            }
            string dir = Directory.GetDirectories("Results").Single();
            Assert.Equal("sent at last", File.ReadAllText(Path.Combine(dir, "out_0.txt")));
        }

        [Fact]
        public void NodeObeysKillJobAndChangeSettingFromTheServer()
        {
            ClientNodeSettings.Default.AllowServerControl = true;
            Server.AddBatchTemplate(Template(0, 1, Command("sleep", "30")), "run");
            Server.Start();
            StartClient();
            Batch batch = Batches(Server).Single();
            // Waits until a node holds the batch; sleep 30 keeps it running while the requests
            // below arrive.
            Assert.True(WaitFor(() => !batch.IsQueued(), 10));
            Server.KillBatchOnNode(batch.NodeId);
            // The setting request goes to the same node as the kill, so the single wait below
            // checks that both took effect.
            Server.EnqueueActionRequest(batch.NodeId,
                new ActionRequest(ActionRequestType.ChangeSetting, "AcceptNewJobs", "False"));

            Assert.True(WaitFor(() => batch.IsQueued() && !ClientNodeSettings.Default.AcceptNewJobs, 20));
            // The kill is logged as a failure of that batch, with a message ending in "Batch was
            // aborted.".
            Assert.Contains(Logger.Instance.LogTable.Rows.Cast<System.Data.DataRow>(), r =>
                ((string)r["Message"]).Contains(batch.BatchId + " failed") && ((string)r["Message"]).EndsWith("Batch was aborted."));
        }

        [Fact]
        public void ChangeSettingAppliesOnlyWhileServerControlIsAllowed()
        {
            // This client is never started; ChangeSetting is called on it directly.
            client = new SimpleSchedulerClient();
            client.ChangeSetting("NodeName", "renamed");
            Assert.Equal("node1", ClientNodeSettings.Default.NodeName);

            ClientNodeSettings.Default.AllowServerControl = true;
            client.ChangeSetting("NodeName", "renamed");
            // The text "7" is read as seconds, so LongTimeout becomes TimeSpan.FromSeconds(7).
            client.ChangeSetting("LongTimeout", "7");
            // Reload drops the values held in memory and rereads the stored ones, so the asserts
            // pass only if ChangeSetting saved its changes.
            ClientNodeSettings.Default.Reload();
            Assert.Equal("renamed", ClientNodeSettings.Default.NodeName);
            Assert.Equal(TimeSpan.FromSeconds(7), ClientNodeSettings.Default.LongTimeout);
        }

        /// <summary>
        /// Runs a BatchJob directly and blocks up to 30 seconds for its completion callback, which
        /// hands the result out through a captured variable set before the event is signalled.
        /// </summary>
        static ResultInfo Run(BatchInfo info)
        {
            ResultInfo result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            BatchJob job = new BatchJob(info);
            job.OnBatchJobComplete = r => { result = r; done.Set(); };
            job.Start();
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            return result;
        }

        /// <summary>
        /// Wraps the commands in a batch with no resources to fetch, no return resources and an
        /// empty batch id.
        /// </summary>
        static ResultInfo Run(params CommandInfo[] commands)
        {
            return Run(new BatchInfo { BatchResources = new List<ResourceInfo>(), Commands = commands.ToList() });
        }

        [Fact]
        public void ResourceWhoseMd5MatchesIsNotDownloadedAgain()
        {
            Server.AddBatchTemplate(Template(0, 1), "");
            Server.Start();
            BatchInfo info = Server.GetAvailableBatchJob(Server.AnnounceMyself("a"));
            // A stale in.txt with other contents must be replaced by the first run's download.
            File.WriteAllText("in.txt", "stale");
            ResourceResult first = Run(info).ResourceResults.Single();
            Assert.Equal("input", File.ReadAllText("in.txt"));
            Assert.True(first.TransferSuccessfully);

            // Running the same batch again finds in.txt matching, so it reports AlreadyExists and
            // no transfer.
            ResourceResult second = Run(info).ResourceResults.Single();
            Assert.True(second.AlreadyExists);
            Assert.False(second.TransferSuccessfully);
        }

        [Fact]
        public void CommandOutsideItsTimesFailsTheBatchOnlyWithErrorOnTimeOut()
        {
            Server.Start();
            CommandInfo tooLong = new CommandInfo { Command = "sleep", Arguments = "5", MaxTimeSeconds = 1 };
            CommandInfo tooShort = new CommandInfo { Command = "true", MaxTimeSeconds = 5, MinTimeSeconds = 1 };
            CommandInfo inTime = new CommandInfo { Command = "true", MaxTimeSeconds = 5 };
            // sleep 5 overruns MaxTimeSeconds 1 and true ends before MinTimeSeconds 1, so those
            // two commands fail; without ErrorOnTimeOut the batch still succeeds and all three
            // run.
            ResultInfo tolerated = Run(tooLong, tooShort, inTime);
            Assert.True(tolerated.IsSuccess);
            Assert.Equal(new[] { false, false, true }, tolerated.CommandResults.Select(c => c.IsSuccess));

            tooLong.ErrorOnTimeOut = true;
            // With ErrorOnTimeOut the overrun fails the batch and ends it there, so inTime never
            // runs and one command result remains.
            ResultInfo failed = Run(tooLong, inTime);
            Assert.False(failed.IsSuccess);
            Assert.Contains("did not execute in an acceptable time", failed.SummaryMessage);
            Assert.Single(failed.CommandResults);
        }

        [Fact]
        public void CommandThatCannotStartStopsTheBatchOnlyWithBreakOnException()
        {
            Server.Start();
            CommandInfo missing = new CommandInfo { Command = "no-such-command", MaxTimeSeconds = 5 };
            CommandInfo inTime = new CommandInfo { Command = "true", MaxTimeSeconds = 5 };
            // A command that cannot start fails alone; the next one still runs and the batch
            // succeeds.
            ResultInfo tolerated = Run(missing, inTime);
            Assert.True(tolerated.IsSuccess);
            Assert.Equal(new[] { false, true }, tolerated.CommandResults.Select(c => c.IsSuccess));

            missing.BreakOnException = true;
            // With BreakOnException set, the batch fails and stops after that command.
            ResultInfo broken = Run(missing, inTime);
            Assert.False(broken.IsSuccess);
            Assert.Single(broken.CommandResults);
        }
    }
}
