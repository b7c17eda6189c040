namespace ServerNodeLib {
    /// <summary>
    /// Column names of the server's nodes table.
    /// </summary>
    public class NodesTableKeys {
        private NodesTableKeys() { }
        public static string BatchId = "BatchId";
        public static string Status = "Status";
        public static string LastSeen = "LastSeen";
        public static string NextAction = "NextAction";
        public static string NodeId = "NodeId";
    }
}
