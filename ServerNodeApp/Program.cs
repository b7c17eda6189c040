/*
 * Runs the round-robin scheduler server from the console. It restores saved state and adds each
 * command-line file, deserialized as a BatchTemplate, under its file name. It then hooks console
 * output to the toggle and state-change callbacks and starts the server. If the server is not
 * running afterwards it returns 1; otherwise it serves until Enter, stops, saves its state and
 * returns 0.
 */
using System;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using CommonLib;
using ServerNodeLib;

namespace ServerNodeApp
{
    /// <summary>
    /// Starts the scheduler server and queues each BatchTemplate XML file named on the command line.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            Logger.Instance.Start("ServerNode.log");
            RoundRobinSchedulerServer server = new RoundRobinSchedulerServer();
            server.LoadState();

            XmlSerializer templateReader = new XmlSerializer(typeof(BatchTemplate));
            foreach (string file in args)
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    // A file that fails to open or deserialize throws out of Main before the
                    // server starts; the label keeps only the file name, without its folder.
                    server.AddBatchTemplate((BatchTemplate)templateReader.Deserialize(sr), Path.GetFileName(file));
                }
            }

            server.OnServerToggled = () => Console.WriteLine("Server running: " + server.IsRunning());
            string lastState = null;
            server.OnStateChanged = () =>
            {
                string state = string.Empty;
                lock (server.Nodes)
                {
                    foreach (DataRow dr in server.Nodes.Rows)
                        state += dr[NodesTableKeys.Status] + Environment.NewLine;
                }
                state += string.Format("Idle nodes: {0}, batches: {1}, queued: {2}",
                    server.IdleNodes, server.TotalBatches, server.QueuedBatches);
                // The snapshot is printed only when its text differs from the previous one, which
                // the closure keeps in lastState, so repeated identical states stay silent.
                if (state != lastState)
                    Console.WriteLine(state);
                lastState = state;
            };

            server.Start();
            if (!server.IsRunning())
            {
                Console.Error.WriteLine("The server did not start; see ServerNode.log.");
                return 1;
            }
            Console.WriteLine("Listening on " + server.Settings.SchedulerServerWcfUrl + ". Press Enter to stop.");
            Console.ReadLine();
            server.Stop();
            server.SaveState();
            return 0;
        }
    }
}
