namespace ServerNodeLib {
    /// <summary>
    /// What a node is doing, as it reports in its NodeStatus.
    /// </summary>
    public enum NodeState {
        Error = -1,
        Idle = 0,
        Running = 1,
        Announced = 5,
        DownloadingResources = 10,
        PostingResult = 11
    }
}
