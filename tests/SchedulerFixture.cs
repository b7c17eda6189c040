using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;
using ServerNodeLib;

namespace SchedulerTests
{
    /// <summary>
    /// A fresh working folder made the current directory, and a RoundRobinSchedulerServer
    /// created there, whose address is a free loopback port.
    /// </summary>
    public class SchedulerFixture : IDisposable
    {
        public readonly string Address;
        public readonly RoundRobinSchedulerServer Server;

        public SchedulerFixture()
        {
            string dir = Path.Combine(Path.GetTempPath(), "scheduler-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Address = "net.tcp://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/SchedulerServer";
            listener.Stop();
            // Settings are saved whenever one changes. Under Mono, Reset() keeps saved values but
            // gives each setting a value to save (else it is saved empty); those that tests
            // change are set here.
            ServerNodeSettings.Default.Reset();
            ServerNodeSettings.Default.SchedulerServerWcfUrl = Address;
            ServerNodeSettings.Default.NodeTimeout = TimeSpan.FromMinutes(1);
            ServerNodeSettings.Default.RefreshLoopSleep = TimeSpan.FromSeconds(1);
            Server = new RoundRobinSchedulerServer();
        }

        public ISchedulerServer Channel()
        {
            return ChannelFactory<ISchedulerServer>.CreateChannel(
                new NetTcpBinding(SecurityMode.None), new EndpointAddress(Address));
        }

        /// <summary>
        /// A template of batches [start, end) that run the commands on in.txt (the server's
        /// source.txt, "input") and send back out_{i}.txt, with result_{i} as result file.
        /// </summary>
        public BatchTemplate Template(int start, int end, params BatchCommand[] commands)
        {
            File.WriteAllText("source.txt", "input");
            BatchTemplate t = new BatchTemplate();
            t.StartConfigIndex = start;
            t.EndConfigIndex = end;
            t.BaseBatch = new Batch();
            t.BaseBatch.LogFilenameFormat = "result_{i}";
            t.BaseBatch.BatchResources.Add(new BatchResource { ClientPath = "in.txt", ServerPath = "source.txt" });
            t.BaseBatch.ReturnResources.Add(new BatchResource { ClientPath = "out_{i}.txt", ServerPath = "out_{i}.txt" });
            t.BaseBatch.BatchCommands.AddRange(commands);
            return t;
        }

        public static BatchCommand Command(string command, string arguments)
        {
            return new BatchCommand { Command = command, Arguments = arguments, MaxTimeSeconds = 30 };
        }

        public static List<Batch> Batches(RoundRobinSchedulerServer server)
        {
            return server.Batches.Rows.Cast<DataRow>().Select(r => (Batch)r[BatchTableKeys.BatchObject]).ToList();
        }

        public static T Read<T>(string file)
        {
            using (StreamReader sr = new StreamReader(file))
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public virtual void Dispose()
        {
            Server.Stop();
        }
    }
}
