namespace ServerNodeLib {
    /// <summary>
    /// What the server asks a node to do next, answered to each SetStatus.
    /// </summary>
    public enum ActionRequestType {
        Error = -1,
        NoAction = 0,
        AnnounceNode = 1,
        ChangeSetting = 2,
        GetJob = 5,
        KillJob = 10
    }
}
