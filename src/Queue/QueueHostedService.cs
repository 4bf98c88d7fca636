/*
 * Runs one work loop per registered background task queue, all concurrently, until the host
 * requests stop. Each loop waits for a work item, runs it with the stopping token and logs any
 * exception it throws. Subscribers to the exception event can mark an exception observed to keep
 * that loop running; otherwise the rethrow ends the loop and faults the service's task.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.QueueExtensions.Queue
{
    public class QueueHostedService : BackgroundService
    {
        private readonly ILogger _logger;
        private readonly IEnumerable<IBackgroundTaskQueue> _taskQueueList;

        public event EventHandler<UnobservedTaskExceptionEventArgs> UnobservedTaskException;

        public QueueHostedService(
            IEnumerable<IBackgroundTaskQueue> taskQueueList, 
            ILoggerFactory loggerFactory)
        {
            _taskQueueList = taskQueueList;
            _logger = loggerFactory.CreateLogger<QueueHostedService>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.WhenAll(
                _taskQueueList.Select(async taskQueue =>
                {
                    // StartNew with an async lambda returns a nested task, so Unwrap is needed to
                    // await the whole loop instead of only its first synchronous part.
                    await new TaskFactory(TaskScheduler.Current).StartNew(async () =>
                    {
                        while (!stoppingToken.IsCancellationRequested)
                        {
                            var workItem =
                                await taskQueue.DequeueBackgroundWorkItemAsync(stoppingToken);

                            try
                            {
                                await workItem(stoppingToken);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error occurred executing workItem.");

                                // Exceptions that are not already aggregates are wrapped because
                                // the event args take an AggregateException.
                                var ea = new UnobservedTaskExceptionEventArgs(ex as AggregateException ?? new AggregateException(ex));
                                UnobservedTaskException?.Invoke(this, ea);
                                // With no subscriber, Observed stays false, so any failing work
                                // item stops its queue's loop.
                                if (!ea.Observed)
                                    throw;
                            }
                        }
                    }, stoppingToken).Unwrap();
                })
            );
        }
    }
}
