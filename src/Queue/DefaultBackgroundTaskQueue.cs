/*
 * Holds one named in-memory queue of work items, each a delegate that takes a cancellation token.
 * Producers write through EnqueueBackgroundWorkItemAsync and consumers read through
 * DequeueBackgroundWorkItemAsync, and both share a single unbounded channel.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using GuardNet;

namespace Sellerix.QueueExtensions.Queue
{
    internal class DefaultBackgroundTaskQueue<TEnum> : IBackgroundTaskQueue
        where TEnum : struct, IConvertible
    {
        private readonly TEnum _name;

        /// <summary>
        /// Unbounded, so writes never wait for space and the number of waiting items has no cap.
        /// </summary>
        private readonly Channel<Func<CancellationToken, Task>> _queue =
            Channel.CreateUnbounded<Func<CancellationToken, Task>>();

        internal DefaultBackgroundTaskQueue(TEnum name)
        {
            _name = name;
        }

        public string QueueName
        {
            get
            {
                return _name.ToString();
            }
        }

        async ValueTask IBackgroundTaskQueue.EnqueueBackgroundWorkItemAsync(
            Func<CancellationToken, Task> workItem,
            CancellationToken cancellationToken)
        {
            Guard.NotNull(workItem, nameof(workItem));

            await _queue.Writer.WriteAsync(workItem, cancellationToken);
        }

        async ValueTask<Func<CancellationToken, Task>> IBackgroundTaskQueue.DequeueBackgroundWorkItemAsync(
            CancellationToken cancellationToken)
        {
            // Waits until an item has been written; canceling the token ends the wait with an
            // exception.
            return await _queue.Reader.ReadAsync(cancellationToken);
        }
    }
}
