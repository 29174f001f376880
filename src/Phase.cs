/*
 * Lists launcher phases as int values numbered zero upward in order.
 */
namespace EvdaLin {
    internal enum Phase {
        /// <summary>
        /// Value zero, so default(Phase) reads as Checking.
        /// </summary>
        Checking,
        Verifying,
        Downloading,
        Paused,
        Stopped,
        Ready,
        Offline,
        Error,
        SelfUpdate
    }
}
