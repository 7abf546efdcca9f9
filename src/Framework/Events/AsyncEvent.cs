using System.Linq;
using System.Threading.Tasks;

namespace Lib.Framework.Events
{
    /// <summary>
    /// Event whose subscribers run on thread-pool tasks
    /// </summary>
    public class AsyncEvent<TSender, TArg>
    {
        /// <summary>
        /// Subscribers of the event
        /// </summary>
        public event SyncEvent<TSender, TArg>.EventDelegate Event;

        /// <summary>
        /// Runs each current subscriber on its own task and returns when all of them have run
        /// </summary>
        /// <param name="_Sender">Who raises the event</param>
        /// <param name="_Arg">Event argument</param>
        /// <exception cref="System.Exception">A subscriber's exception, after all have run</exception>
        public void RaiseEvent(TSender _Sender, TArg _Arg)
        {
            var Subscribers = Event;
            if (Subscribers == null)
            {
                return;
            }

            var Tasks = Subscribers.GetInvocationList()
                .Cast<SyncEvent<TSender, TArg>.EventDelegate>()
                .Select(Subscriber => Task.Run(() => Subscriber(_Sender, _Arg)))
                .ToArray();

            // Waits for all tasks, then throws the first subscriber's exception
            Task.WhenAll(Tasks).GetAwaiter().GetResult();
        }
    }
}
