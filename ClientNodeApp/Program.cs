/*
 * Runs one client node from the console until Enter is pressed. It starts the log file, creates a
 * SimpleSchedulerClient and gives each of its change callbacks a handler that prints a label and
 * the new value. It then starts the client, and after Enter it stops the client and then disposes
 * it.
 */
using System;
using ClientNodeLib;
using CommonLib;

namespace ClientNodeApp
{
    /// <summary>
    /// Starts a client node; its server and name come from this program's .config file.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Logger.Instance.Start("ClientNode.log");
            SimpleSchedulerClient client = new SimpleSchedulerClient();
            client.OnNodeNameChange = value => Console.WriteLine("Name: " + value);
            client.OnNodeIpChange = value => Console.WriteLine("IP: " + value);
            client.OnNodeStateChange = value => Console.WriteLine("State: " + value);
            client.OnNodeDescriptionChange = value => Console.WriteLine("Description: " + value);
            client.OnNodeLastStatusReportChange = value => Console.WriteLine("Last status report: " + value);
            client.OnNodeAcceptJobChange = value => Console.WriteLine("Accepts jobs: " + value);
            client.OnNodeServerAddressChange = value => Console.WriteLine("Server: " + value);

            // The handlers are assigned before Start, so reports made from Start onward reach the
            // console.
            client.Start();
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            client.Stop();
            client.Dispose();
        }
    }
}
