/*
 * Contract for a named queue of token-taking work delegates, where producers enqueue them and
 * consumers dequeue them, both cancellable by token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.QueueExtensions.Queue
{
    public interface IBackgroundTaskQueue
    {
        string QueueName { get; }

        ValueTask EnqueueBackgroundWorkItemAsync(
            Func<CancellationToken, Task> workItem,
            CancellationToken cancellationToken);

        ValueTask<Func<CancellationToken, Task>> DequeueBackgroundWorkItemAsync(
            CancellationToken cancellationToken);
    }
}
