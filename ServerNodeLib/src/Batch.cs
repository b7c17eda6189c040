using System;
using System.Collections.Generic;
using CommonLib.LogicObjects;

namespace ServerNodeLib {
    /// <summary>
    /// A batch in the server's queue: the files and commands for a node, the node that holds
    /// it and, once posted, its result.
    /// </summary>
    public class Batch {
        public Guid BatchId;
        public Guid NodeId;
        public DateTime QueueAdd;
        public DateTime NodeBegin;
        public DateTime NodeEnd;
        public ResultInfo Result;
        public BatchGroup BatchGroup;
        /// <summary>
        /// Name of the result file in the group's folder; ".xml" is added where it is missing.
        /// </summary>
        public string LogFilenameFormat;
        public List<BatchResource> BatchResources;
        public List<BatchResource> ReturnResources;
        public List<BatchCommand> BatchCommands;

        public Batch() {
            BatchId = Guid.NewGuid();
            LogFilenameFormat = "{i}";
            BatchResources = new List<BatchResource>();
            ReturnResources = new List<BatchResource>();
            BatchCommands = new List<BatchCommand>();
        }

        /// <summary>
        /// A new batch of the template's group. Each "{key}" in the template's commands,
        /// resources and LogFilenameFormat is replaced by the value of that key in args.
        /// </summary>
        public Batch(Batch template, Dictionary<string, string> args) : this() {
            BatchGroup = template.BatchGroup;
            LogFilenameFormat = Fill(template.LogFilenameFormat, args);
            FillResources(template.BatchResources, BatchResources, args);
            FillResources(template.ReturnResources, ReturnResources, args);
            foreach (BatchCommand bc in template.BatchCommands) {
                BatchCommand c = new BatchCommand();
                c.Command = Fill(bc.Command, args);
                c.Arguments = Fill(bc.Arguments, args);
                c.Path = Fill(bc.Path, args);
                c.MaxTimeSeconds = bc.MaxTimeSeconds;
                c.MinTimeSeconds = bc.MinTimeSeconds;
                c.ErrorOnTimeOut = bc.ErrorOnTimeOut;
                c.BreakOnException = bc.BreakOnException;
                c.CaptureOutput = bc.CaptureOutput;
                BatchCommands.Add(c);
            }
        }

        /// <summary>
        /// No node holds the batch and it has no result yet.
        /// </summary>
        public bool IsQueued() {
            return NodeId == Guid.Empty && Result == null;
        }

        static void FillResources(List<BatchResource> from, List<BatchResource> to, Dictionary<string, string> args) {
            foreach (BatchResource br in from) {
                BatchResource r = new BatchResource();
                r.ClientPath = Fill(br.ClientPath, args);
                r.ServerPath = Fill(br.ServerPath, args);
                to.Add(r);
            }
        }

        static string Fill(string format, Dictionary<string, string> args) {
            if (format == null)
                return null;
            foreach (KeyValuePair<string, string> arg in args) {
                format = format.Replace("{" + arg.Key + "}", arg.Value);
            }
            return format;
        }
    }
}
