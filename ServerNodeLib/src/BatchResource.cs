namespace ServerNodeLib {
    /// <summary>
    /// A file of a batch: its name on the node and its path on the server.
    /// </summary>
    public class BatchResource {
        public string ClientPath;
        public string ServerPath;
    }
}
