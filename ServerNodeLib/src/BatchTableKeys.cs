namespace ServerNodeLib {
    /// <summary>
    /// Column names of the server's batches table.
    /// </summary>
    public class BatchTableKeys {
        private BatchTableKeys() { }
        public static string BatchId = "BatchId";
        public static string BatchObject = "BatchObject";
        public static string BatchDuration = "BatchDuration";
    }
}
