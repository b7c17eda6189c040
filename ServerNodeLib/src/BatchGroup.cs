using System;
using System.IO;

namespace ServerNodeLib {
    /// <summary>
    /// The batches queued from one template, and how many of them are complete.
    /// </summary>
    public class BatchGroup {
        public string Comment;
        public DateTime StartTime;
        public DateTime EndTime;
        public int TotalBatches;
        public int CompleteBatches;

        /// <summary>
        /// The name of this group's folder under ResultResourceDirectory: the comment and the
        /// start time, with characters that a folder name cannot hold replaced by '_'.
        /// </summary>
        public string GetDirectoryName() {
            string name = Comment + "_" + StartTime.ToString("yyyyMMdd_HHmmss");
            foreach (char c in Path.GetInvalidFileNameChars()) {
                name = name.Replace(c, '_');
            }
            return name;
        }
    }
}
