/*
 * Starts a generic host with one background queue per ExampleQueue value, enqueues three order
 * jobs and one email job, and stops once the last job of each queue has run. The failure handler
 * given to AddBackgroundQueue prints the failed job's message and marks the failure observed, so
 * the Orders queue goes on to order 3 after order 2 throws. Queues are looked up by enum value
 * after the host has started, and the two TaskCompletionSources let Main wait for the jobs before
 * calling StopAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;

namespace Sellerix.QueueExtensions.Example
{
    /// <summary>
    /// The example's queues.
    /// </summary>
    public enum ExampleQueue
    {
        Orders,
        Emails
    }

    /// <summary>
    /// Runs a few jobs on two background queues, one of which fails and is handled.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main()
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddBackgroundQueue<ExampleQueue>((sender, e) =>
            {
                // The job's exception arrives wrapped in an AggregateException, so InnerException
                // is the exception the job threw; for order 2 this prints its missing-address
                // message.
                Console.WriteLine($"Handled failure: {e.Exception.InnerException.Message}");
                e.SetObserved();
            });

            using var host = builder.Build();
            await host.StartAsync();

            var orders = host.Services.GetBackgroundTaskQueue(ExampleQueue.Orders);
            var emails = host.Services.GetBackgroundTaskQueue(ExampleQueue.Emails);
            var ordersDone = new TaskCompletionSource();
            var emailsDone = new TaskCompletionSource();

            // Only the last job of each queue is given a completion source, because its completion
            // is what Main waits for.
            Func<CancellationToken, Task> Print(string line, TaskCompletionSource done = null) =>
                token =>
                {
                    Console.WriteLine(line);
                    done?.SetResult();
                    return Task.CompletedTask;
                };

            await orders.EnqueueBackgroundWorkItemAsync(Print($"{orders.QueueName}: order 1 shipped"), CancellationToken.None);
            await orders.EnqueueBackgroundWorkItemAsync(
                token => throw new InvalidOperationException("order 2 has no address"), CancellationToken.None);
            await orders.EnqueueBackgroundWorkItemAsync(Print($"{orders.QueueName}: order 3 shipped", ordersDone), CancellationToken.None);
            await emails.EnqueueBackgroundWorkItemAsync(Print($"{emails.QueueName}: receipt sent", emailsDone), CancellationToken.None);

            // Jobs of one queue run in the order queued, so order 3 finishing means orders 1 and 2
            // are done. Waiting here keeps StopAsync from ending the queues before their jobs run.
            await Task.WhenAll(ordersDone.Task, emailsDone.Task);
            await host.StopAsync();
            return 0;
        }
    }
}
