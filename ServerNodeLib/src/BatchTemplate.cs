namespace ServerNodeLib {
    /// <summary>
    /// A batch to queue once for each index from StartConfigIndex up to, not including,
    /// EndConfigIndex.
    /// </summary>
    public class BatchTemplate {
        public Batch BaseBatch;
        public int StartConfigIndex;
        public int EndConfigIndex;
    }
}
