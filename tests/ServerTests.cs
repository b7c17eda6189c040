/*
 * Tests of RoundRobinSchedulerServer, called directly and through a WCF channel to the fixture's
 * loopback address. They cover start and stop, expanding a template into queued batches, node
 * announcement, the order in which SetStatus answers (queued requests, then jobs, then kills),
 * handing out batches with their resource details, chunked file transfer both ways, results and
 * retries, operator controls, node timeouts, and saving and loading state. Two tests race calls on
 * separate tasks and pass only if both finish within 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.LogicObjects;
using ServerNodeLib;
using Xunit;

namespace SchedulerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, port and server
    /// from the fixture constructor, and Dispose stops that server.
    /// </summary>
    public class ServerTests : SchedulerFixture
    {
        [Fact]
        public void StartServesItsAddressUntilStop()
        {
            int toggles = 0;
            // Start and Stop each raise OnServerToggled once, giving 2.
            Server.OnServerToggled = () => toggles++;
            Server.Start();
            Assert.True(Server.IsRunning());
            Assert.NotEqual(Guid.Empty, Channel().AnnounceMyself("a"));
            Server.Stop();
            Assert.False(Server.IsRunning());
            Assert.Equal(2, toggles);
            // After Stop nothing listens on the address, so a new channel's call throws.
            Assert.ThrowsAny<Exception>(() => Channel().AnnounceMyself("b"));
        }

        [Fact]
        public void AddBatchTemplateQueuesOneBatchPerIndexInOneGroup()
        {
            // The end index is exclusive, so 2..5 gives batches 2, 3 and 4; {i} becomes the index
            // and {j} the next one, so index 2 gives "2 3".
            Server.AddBatchTemplate(Template(2, 5, Command("echo", "{i} {j}")), "group");
            List<Batch> batches = Batches(Server);
            Assert.Equal(new[] { "2 3", "3 4", "4 5" }, batches.Select(b => b.BatchCommands[0].Arguments));
            Assert.Equal(new[] { "out_2.txt", "out_3.txt", "out_4.txt" }, batches.Select(b => b.ReturnResources[0].ServerPath));
            Assert.Equal("result_2", batches[0].LogFilenameFormat);
            // All three share one group object that carries the count and the comment.
            Assert.All(batches, b => Assert.Same(batches[0].BatchGroup, b.BatchGroup));
            Assert.Equal(3, batches[0].BatchGroup.TotalBatches);
            Assert.Equal("group", batches[0].BatchGroup.Comment);
            Assert.True(batches.All(b => b.IsQueued()));
            Assert.Equal(3, Server.QueuedBatches);
        }

        [Fact]
        public void NodesAnnounceReportAndLeaveOverTheWire()
        {
            Server.Start();
            ISchedulerServer channel = Channel();
            Guid id = channel.AnnounceMyself("alpha");
            // Announcing the same name again gives back the same id.
            Assert.Equal(id, channel.AnnounceMyself("alpha"));
            Assert.Equal(new List<Guid> { id }, channel.GetAllNodes());
            Assert.Equal(NodeState.Announced, channel.GetStatus(id).State);
            NodeStatus running = new NodeStatus { NodeName = "alpha", State = NodeState.Running };
            Assert.Equal(ActionRequestType.NoAction, channel.SetStatus(id, running).ActionType);
            Assert.Equal(NodeState.Running, channel.GetStatus(id).State);
            // Only the first removal succeeds; a removed node that reports again is told to
            // announce itself.
            Assert.True(channel.UnAnnounceMyself(id));
            Assert.False(channel.UnAnnounceMyself(id));
            Assert.Equal(ActionRequestType.AnnounceNode, channel.SetStatus(id, running).ActionType);
        }

        [Fact]
        public void SetStatusAnswersQueuedRequestsInOrderThenJobsAndKills()
        {
            Guid a = Server.AnnounceMyself("a");
            Guid b = Server.AnnounceMyself("b");
            NodeStatus idle = new NodeStatus { State = NodeState.Idle, AcceptNewJobs = true };
            // With nothing queued, an idle node that accepts jobs gets NoAction.
            Assert.Equal(ActionRequestType.NoAction, Server.SetStatus(a, idle).ActionType);

            Server.AddBatchTemplate(Template(0, 1), "");
            // Requests queued for a node come before any job, one per SetStatus in the order
            // queued; only then does the idle node get GetJob.
            Server.EnqueueActionRequest(a, new ActionRequest(ActionRequestType.ChangeSetting, "NodeName", "c"));
            Server.EnqueueActionRequest(a, new ActionRequest(ActionRequestType.KillJob));
            Assert.Equal("NodeName", Server.SetStatus(a, idle).PayloadKey);
            Assert.Equal(ActionRequestType.KillJob, Server.SetStatus(a, idle).ActionType);
            Assert.Equal(ActionRequestType.GetJob, Server.SetStatus(a, idle).ActionType);
            // A running node, and an idle node that does not accept new jobs, are not offered the
            // queued batch.
            Assert.Equal(ActionRequestType.NoAction,
                Server.SetStatus(b, new NodeStatus { State = NodeState.Running, AcceptNewJobs = true }).ActionType);
            Assert.Equal(ActionRequestType.NoAction, Server.SetStatus(b, new NodeStatus { State = NodeState.Idle }).ActionType);

            Guid batch = Server.GetAvailableBatchJob(a).BatchId;
            // A node reporting a batch handed to another node is told to kill it, while the node
            // holding it gets NoAction; an unknown id is told to announce.
            Assert.Equal(ActionRequestType.KillJob, Server.SetStatus(b, new NodeStatus { BatchId = batch }).ActionType);
            Assert.Equal(ActionRequestType.NoAction,
                Server.SetStatus(a, new NodeStatus { BatchId = batch, State = NodeState.Running }).ActionType);
            Assert.Equal(ActionRequestType.AnnounceNode, Server.SetStatus(Guid.NewGuid(), idle).ActionType);
        }

        [Fact]
        public void GetAvailableBatchJobHandsOutTheNextQueuedBatchOverTheWire()
        {
            Server.AddBatchTemplate(Template(0, 1, Command("cat", "in.txt")), "");
            Server.Start();
            ISchedulerServer channel = Channel();
            Guid node = channel.AnnounceMyself("a");
            // An unknown node gets no batch.
            Assert.Null(channel.GetAvailableBatchJob(Guid.NewGuid()));

            BatchInfo info = channel.GetAvailableBatchJob(node);
            ResourceInfo resource = Assert.Single(info.BatchResources);
            Assert.Equal("in.txt", resource.DestName);
            // Size and hash describe the server file: the 5 bytes of "input", and the Base64 MD5
            // of its bytes.
            Assert.Equal(5, resource.DestSize);
            Assert.Equal(Convert.ToBase64String(MD5.Create().ComputeHash(File.ReadAllBytes("source.txt"))), resource.Md5Hash);
            Assert.Equal("cat", Assert.Single(info.Commands).Command);
            Assert.Equal("out_0.txt", Assert.Single(info.ReturnResources).DestName);
            // Handing out records the node as the batch's runner, and with the only batch taken
            // the next request gets null.
            Assert.Equal(node, Server.GetNodeRunningBatch(info.BatchId));
            Assert.Null(channel.GetAvailableBatchJob(node));
        }

        [Fact]
        public void HandingOutBatchesWhileNodesReportAndReadTheFilesDoesNotBlock()
        {
            // Node a takes all 300 batches while node b keeps reporting the last one, which a may
            // not hold yet; source.txt is held open for reading with read sharing, so any access
            // by the server has to coexist with that open handle.
            Server.AddBatchTemplate(Template(0, 300), "");
            Guid a = Server.AnnounceMyself("a");
            Guid b = Server.AnnounceMyself("b");
            Guid last = Batches(Server).Last().BatchId;
            using (new FileStream("source.txt", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Task handOut = Task.Run(() => { for (int k = 0; k < 300; k++) Assert.NotNull(Server.GetAvailableBatchJob(a)); });
                Task report = Task.Run(() => { while (!handOut.IsCompleted) Server.SetStatus(b, new NodeStatus { BatchId = last }); });
                Assert.True(Task.WaitAll(new[] { handOut, report }, 30000));
            }
        }

        [Fact]
        public void GetResourceChunkRebuildsTheFileOverTheWire()
        {
            Server.AddBatchTemplate(Template(0, 1), "");
            // 40000 bytes from a fixed seed, which fill exactly three chunks.
            byte[] content = new byte[40000];
            new Random(1).NextBytes(content);
            File.WriteAllBytes("source.txt", content);
            Server.Start();
            ISchedulerServer channel = Channel();
            Guid batch = Batches(Server)[0].BatchId;

            List<byte> rebuilt = new List<byte>();
            using (new FileStream("source.txt", FileMode.Open, FileAccess.Read, FileShare.Read))
                for (int chunk = 0; chunk < 3; chunk++)
                    rebuilt.AddRange(channel.GetResourceChunk(batch, "IN.TXT", chunk));
            Assert.Equal(content, rebuilt.ToArray());
            // A chunk index past the end, or a name the batch does not list, gives null.
            Assert.Null(channel.GetResourceChunk(batch, "in.txt", 3));
            Assert.Null(channel.GetResourceChunk(batch, "other.txt", 0));
        }

        [Fact]
        public void PostedResultAndFilesLandInTheGroupFolderOverTheWire()
        {
            Server.AddBatchTemplate(Template(0, 2), "run");
            Server.Start();
            ISchedulerServer channel = Channel();
            Guid batch = channel.GetAvailableBatchJob(channel.AnnounceMyself("a")).BatchId;
            // Chunks 0 and 1 are appended in order to the returned file.
            Assert.True(channel.PostResourceChunk(batch, "out_0.txt", 0, Encoding.ASCII.GetBytes("part1 ")));
            Assert.True(channel.PostResourceChunk(batch, "out_0.txt", 1, Encoding.ASCII.GetBytes("part2")));
            Assert.NotEqual(Guid.Empty, channel.PostResult(batch, new ResultInfo { BatchId = batch, IsSuccess = true }));

            // Results go to one folder under Results, named from the group comment and an
            // underscore.
            string dir = Directory.GetDirectories("Results").Single();
            Assert.StartsWith("run_", Path.GetFileName(dir));
            Assert.Equal("part1 part2", File.ReadAllText(Path.Combine(dir, "out_0.txt")));
            // The batch is stored as XML under its LogFilenameFormat, result_0.xml for index 0,
            // together with the posted result.
            Batch stored = Read<Batch>(Path.Combine(dir, "result_0.xml"));
            Assert.Equal(batch, stored.BatchId);
            Assert.True(stored.Result.IsSuccess);
            BatchGroup group = Read<BatchGroup>(Path.Combine(dir, "group.xml"));
            Assert.Equal(1, group.CompleteBatches);
            // One of two batches done leaves the group's EndTime unset, and the finished batch
            // leaves the table.
            Assert.Equal(default(DateTime), group.EndTime);
            Assert.Equal(1, Server.TotalBatches);
        }

        [Fact]
        public void PostResultQueuesAFailureAgainAndClosesTheGroupOnTheLastSuccess()
        {
            Server.AddBatchTemplate(Template(0, 1), "run");
            Guid node = Server.AnnounceMyself("a");
            Guid batch = Server.GetAvailableBatchJob(node).BatchId;
            // A failure puts the batch back in the queue and logs a warning holding the summary
            // message, without writing any results folder.
            Server.PostResult(batch, new ResultInfo { IsSuccess = false, SummaryMessage = "broke " + batch });
            Assert.True(Batches(Server).Single().IsQueued());
            Assert.Contains(Logger.Instance.LogTable.Rows.Cast<DataRow>(), r =>
                (LogType)r["LogType"] == LogType.Warning && ((string)r["Message"]).Contains("broke " + batch));
            Assert.False(Directory.Exists("Results"));

            // The requeued batch is handed out again; its success removes the group's only batch,
            // and the group file then has an EndTime.
            Assert.Equal(batch, Server.GetAvailableBatchJob(node).BatchId);
            Server.PostResult(batch, new ResultInfo { IsSuccess = true });
            Assert.Equal(0, Server.TotalBatches);
            BatchGroup group = Read<BatchGroup>(Path.Combine(Directory.GetDirectories("Results").Single(), "group.xml"));
            Assert.Equal(1, group.CompleteBatches);
            Assert.NotEqual(default(DateTime), group.EndTime);
        }

        [Fact]
        public void OperatorControlsKillResetAndQueueRequests()
        {
            Server.AddBatchTemplate(Template(0, 2), "");
            Guid a = Server.AnnounceMyself("a");
            Guid b = Server.AnnounceMyself("b");
            NodeStatus running = new NodeStatus { State = NodeState.Running };
            Server.SetStatus(a, running);
            Guid batch = Server.GetAvailableBatchJob(a).BatchId;
            Assert.Equal(a, Server.GetNodeRunningBatch(batch));

            // KillBatchOnNode queues a KillJob for a, given at its next report; ResetBatch clears
            // the runner and again leads to a KillJob for a.
            Server.KillBatchOnNode(a);
            Assert.Equal(ActionRequestType.KillJob, Server.SetStatus(a, running).ActionType);
            Server.ResetBatch(batch);
            Assert.Equal(Guid.Empty, Server.GetNodeRunningBatch(batch));
            Assert.Equal(ActionRequestType.KillJob, Server.SetStatus(a, running).ActionType);
            // A queued setting change is passed on with its value.
            Server.EnqueueActionRequest(a, new ActionRequest(ActionRequestType.ChangeSetting, "NodeName", "z"));
            Assert.Equal("z", Server.SetStatus(a, running).PayloadValue);

            // KillBatch drops the batch from the table, and KillNode drops the node.
            Server.KillBatch(batch);
            Assert.DoesNotContain(batch, Batches(Server).Select(x => x.BatchId));
            Assert.Equal(1, Server.TotalBatches);
            Server.KillNode(b);
            Assert.Equal(new List<Guid> { a }, Server.GetAllNodes());
        }

        [Fact]
        public void ResettingABatchWhileItsNodeLeavesDoesNotBlock()
        {
            Server.AddBatchTemplate(Template(0, 1), "");
            // 300 nodes are announced first; then one task repeatedly announces a node, gives it
            // the batch, reports it running and removes it, while the other task keeps resetting
            // that batch.
            for (int k = 0; k < 300; k++)
                Server.AnnounceMyself("n" + k);
            Guid batch = Batches(Server)[0].BatchId;
            Task leave = Task.Run(() =>
            {
                for (int k = 0; k < 300; k++)
                {
                    Guid u = Server.AnnounceMyself("u");
                    Server.GetAvailableBatchJob(u);
                    Server.SetStatus(u, new NodeStatus { BatchId = batch, State = NodeState.Running });
                    Server.UnAnnounceMyself(u);
                }
            });
            Task reset = Task.Run(() => { while (!leave.IsCompleted) Server.ResetBatch(batch); });
            Assert.True(Task.WaitAll(new[] { reset, leave }, 30000));
        }

        [Fact]
        public void SilentNodesTimeOutAndFreeTheirBatch()
        {
            // Silent nodes time out after one second, and RefreshLoopSleep is shortened to 100 ms.
            ServerNodeSettings.Default.NodeTimeout = TimeSpan.FromSeconds(1);
            ServerNodeSettings.Default.RefreshLoopSleep = TimeSpan.FromMilliseconds(100);
            Server.AddBatchTemplate(Template(0, 2), "");
            int changes = 0;
            Server.OnStateChanged = () => changes++;
            Server.Start();
            Guid a = Server.AnnounceMyself("a");
            Server.AnnounceMyself("b");
            Guid batch = Server.GetAvailableBatchJob(a).BatchId;
            Server.SetStatus(a, new NodeStatus { BatchId = batch, State = NodeState.Running });

            // First the counters show a's batch out, one batch queued and one node idle; once both
            // nodes have been silent past NodeTimeout they are dropped and a's batch is queued
            // again with no runner.
            Assert.True(WaitFor(() => Server.QueuedBatches == 1 && Server.IdleNodes == 1, 5));
            Assert.Equal(2, Server.TotalNodes);
            Assert.Equal(2, Server.TotalBatches);
            Assert.True(WaitFor(() => Server.TotalNodes == 0 && Server.QueuedBatches == 2, 5));
            Assert.Equal(Guid.Empty, Server.GetNodeRunningBatch(batch));
            // OnStateChanged must have fired at least once along the way.
            Assert.True(changes > 0);
        }

        [Fact]
        public void LoadStateGivesBackTheSavedNodesAndBatches()
        {
            Server.AddBatchTemplate(Template(0, 2, Command("echo", "{i}")), "");
            Guid a = Server.AnnounceMyself("a");
            // A new server's LoadState gives back what SaveState saved: nodes with their names,
            // and batches in the same order with {i} already filled in, "1" for index 1.
            Server.SaveState();

            RoundRobinSchedulerServer loaded = new RoundRobinSchedulerServer();
            loaded.LoadState();
            Assert.Equal(new List<Guid> { a }, loaded.GetAllNodes());
            Assert.Equal("a", loaded.GetStatus(a).NodeName);
            Assert.Equal(Batches(Server).Select(b => b.BatchId), Batches(loaded).Select(b => b.BatchId));
            Assert.Equal("1", Batches(loaded)[1].BatchCommands[0].Arguments);
            // The loaded node is known, so its report gets NoAction instead of AnnounceNode.
            Assert.Equal(ActionRequestType.NoAction, loaded.SetStatus(a, new NodeStatus()).ActionType);
        }
    }
}
