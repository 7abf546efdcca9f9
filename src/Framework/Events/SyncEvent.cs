namespace Lib.Framework.Events
{
    /// <summary>
    /// Synchronous event of a sender with one argument
    /// </summary>
    public static class SyncEvent<TSender, TArg>
    {
        /// <summary>
        /// Subscriber of the event
        /// </summary>
        /// <param name="_Sender">Who raised the event</param>
        /// <param name="_Arg">Event argument</param>
        public delegate void EventDelegate(TSender _Sender, TArg _Arg);
    }
}
