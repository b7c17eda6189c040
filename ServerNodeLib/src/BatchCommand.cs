using CommonLib.LogicObjects;

namespace ServerNodeLib {
    /// <summary>
    /// A command of a queued batch; it holds what the node is sent as a CommandInfo.
    /// </summary>
    public class BatchCommand : CommandInfo {
    }
}
