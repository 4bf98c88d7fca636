/*
 * Tests the background queue extensions against a real host, built the way the example builds it.
 * Build attaches ErrorLog as the only logging provider, so error messages can be checked. When
 * observe is given, Build also attaches a failure handler that records each exception in _handled
 * and signals _firstHandled. Each test enqueues jobs through the Enqueue and Job helpers and waits
 * on completion sources bounded by Bound. A broken queue therefore fails with a timeout instead of
 * hanging the run.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Sellerix.QueueExtensions.Queue;

using Xunit;

namespace Sellerix.QueueExtensions.Tests
{
    /// <summary>
    /// Two names give two queues, named First and Second.
    /// </summary>
    public enum TwoQueues { First, Second }

    /// <summary>
    /// Never registered in any host here; used to show that a lookup by an unregistered value
    /// returns null.
    /// </summary>
    public enum OtherQueues { Third }

    /// <summary>
    /// Two names share the number 1; the handler test expects two queues from it, so queues follow
    /// names rather than numbers.
    /// </summary>
    public enum SharedNumber { One = 1, Uno = 1 }

    public class QueueExtensionsTests
    {
        /// <summary>
        /// Upper limit on every wait, so a job that never runs ends the test with a
        /// TimeoutException.
        /// </summary>
        private static readonly TimeSpan Bound = TimeSpan.FromSeconds(5);

        private readonly ErrorLog _errors = new ErrorLog();
        /// <summary>
        /// Every exception passed to the failure handler, in the order the handler received them.
        /// </summary>
        private readonly ConcurrentQueue<AggregateException> _handled = new ConcurrentQueue<AggregateException>();
        /// <summary>
        /// TrySetResult is used so that second and later failures do not throw.
        /// </summary>
        private readonly TaskCompletionSource _firstHandled = new TaskCompletionSource();

        /// <summary>
        /// Builds a host as the example does; with observe given, a failure handler is attached that
        /// marks failures observed or not.
        /// </summary>
        private IHost Build<TEnum>(bool? observe = null)
            where TEnum : struct, IConvertible
        {
            var builder = Host.CreateApplicationBuilder();
            // Clearing the default providers means _errors.Messages holds only what this host logs
            // at Error or above.
            builder.Logging.ClearProviders().AddProvider(_errors);
            if (observe == null)
                builder.Services.AddBackgroundQueue<TEnum>();
            else
                builder.Services.AddBackgroundQueue<TEnum>((sender, e) =>
                {
                    _handled.Enqueue(e.Exception);
                    // With observe false the failure stays unobserved, which stops that queue's
                    // loop.
                    if (observe.Value)
                        e.SetObserved();
                    _firstHandled.TrySetResult();
                });
            return builder.Build();
        }

        /// <summary>
        /// Looks the queue up by enum value and writes the job without a cancellation token.
        /// </summary>
        private static ValueTask Enqueue<TEnum>(IHost host, TEnum name, Func<CancellationToken, Task> job)
            where TEnum : struct, IConvertible =>
            host.Services.GetBackgroundTaskQueue(name).EnqueueBackgroundWorkItemAsync(job, CancellationToken.None);

        /// <summary>
        /// Wraps a synchronous action as a job that ignores its token and completes at once.
        /// </summary>
        private static Func<CancellationToken, Task> Job(Action action) =>
            token =>
            {
                action();
                return Task.CompletedTask;
            };

        [Fact]
        public async Task AddBackgroundQueue_RegistersAQueuePerValueAndAHostedServiceThatRunsJobs()
        {
            using var host = Build<TwoQueues>();
            // Queue names come out in enum order. Two queues still share a single hosted service.
            Assert.Equal(new[] { "First", "Second" }, host.Services.GetServices<IBackgroundTaskQueue>().Select(q => q.QueueName));
            Assert.IsType<QueueHostedService>(Assert.Single(host.Services.GetServices<IHostedService>()));

            await host.StartAsync();
            var ran = new TaskCompletionSource();
            await Enqueue(host, TwoQueues.Second, Job(ran.SetResult));
            await ran.Task.WaitAsync(Bound);
        }

        [Fact]
        public async Task AddBackgroundQueueWithHandler_GivesEachNameAQueueAndHandsFailuresToTheHandler()
        {
            using var host = Build<SharedNumber>(observe: true);
            // Both names have the value 1, yet each gets its own queue.
            Assert.Equal(2, host.Services.GetServices<IBackgroundTaskQueue>().Count());
            Assert.Single(host.Services.GetServices<IHostedService>());

            await host.StartAsync();
            // The job throws at once; awaiting _firstHandled proves the handler was called.
            await Enqueue(host, SharedNumber.One, token => throw new InvalidOperationException());
            await _firstHandled.Task.WaitAsync(Bound);
        }

        [Fact]
        public void GetBackgroundTaskQueue_FindsTheQueueNamedAfterTheValueOrNull()
        {
            using var host = Build<TwoQueues>();
            var queue = host.Services.GetBackgroundTaskQueue(TwoQueues.Second);
            Assert.Equal("Second", queue.QueueName);
            // Third belongs to an enum that was never registered, so no queue carries its name.
            Assert.Null(host.Services.GetBackgroundTaskQueue(OtherQueues.Third));
        }

        [Fact]
        public async Task Enqueue_JobsOfOneQueueRunInTheOrderQueued()
        {
            using var host = Build<TwoQueues>();
            await host.StartAsync();
            var ran = new ConcurrentQueue<int>();
            var done = new TaskCompletionSource();
            for (var n = 1; n <= 3; n++)
            {
                // Copies the loop variable so each lambda keeps its own number instead of sharing
                // n.
                var job = n;
                await Enqueue(host, TwoQueues.First, async token =>
                {
                    // Earlier jobs take longer, so jobs run side by side would finish out of order.
                    await Task.Delay(40 - 10 * job);
                    // The delays are 30, 20 and 10 ms, so jobs run side by side would record 3, 2,
                    // 1.
                    ran.Enqueue(job);
                    if (job == 3)
                        done.SetResult();
                });
            }

            await done.Task.WaitAsync(Bound);
            // Enumerating the ConcurrentQueue yields its items in FIFO order.
            Assert.Equal(new[] { 1, 2, 3 }, ran);
        }

        [Fact]
        public async Task FailingJob_IsLoggedAndHandedOnWrappedOnceAndAnObservedFailureLetsTheQueueGoOn()
        {
            using var host = Build<TwoQueues>(observe: true);
            await host.StartAsync();
            var failure = new InvalidOperationException();
            // Already an AggregateException, so the handler should get this exact object with no
            // further wrapping.
            var aggregate = new AggregateException();
            var next = new TaskCompletionSource();
            await Enqueue(host, TwoQueues.First, token => throw failure);
            await Enqueue(host, TwoQueues.First, token => throw aggregate);
            await Enqueue(host, TwoQueues.First, Job(next.SetResult));

            await next.Task.WaitAsync(Bound);
            // A plain exception is wrapped exactly once: the first failure handled has the thrown
            // exception as its single inner exception.
            Assert.Same(failure, Assert.Single(_handled.First().InnerExceptions));
            Assert.Same(aggregate, _handled.Last());
            // One log entry per failed job. Because both failures were observed, the third job
            // still runs.
            Assert.Equal(new[] { "Error occurred executing workItem.", "Error occurred executing workItem." }, _errors.Messages);
        }

        [Fact]
        public async Task StoppingTheHost_EndsTheWaitsOnEmptyQueuesQuietly()
        {
            using var host = Build<TwoQueues>(observe: true);
            await host.StartAsync();
            var ran = new TaskCompletionSource();
            await Enqueue(host, TwoQueues.First, Job(ran.SetResult));
            await ran.Task.WaitAsync(Bound);
            // Gives the loop time to return to waiting on the now empty queue, so StopAsync ends a
            // wait rather than a running job.
            await Task.Delay(50);
            await host.StopAsync().WaitAsync(Bound);

            var ranAfterStop = false;
            // The write after stopping does not throw, but no loop reads the job afterwards.
            await Enqueue(host, TwoQueues.First, Job(() => ranAfterStop = true));
            await Task.Delay(200);
            Assert.False(ranAfterStop);
            // Ending the waits produces neither an error log nor a handler call.
            Assert.Empty(_errors.Messages);
            Assert.Empty(_handled);
        }

        [Fact]
        public async Task Enqueue_RejectsANullJobAndACancelledWrite()
        {
            using var host = Build<TwoQueues>();
            await host.StartAsync();
            var queue = host.Services.GetBackgroundTaskQueue(TwoQueues.First);
            var error = await Assert.ThrowsAsync<ArgumentNullException>(
                () => queue.EnqueueBackgroundWorkItemAsync(null, CancellationToken.None).AsTask());
            Assert.Equal("workItem", error.ParamName);

            var cancelledRan = false;
            // A token that is already cancelled makes the write throw; ThrowsAnyAsync also accepts
            // TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queue.EnqueueBackgroundWorkItemAsync(
                Job(() => cancelledRan = true), new CancellationToken(true)).AsTask());
            var next = new TaskCompletionSource();
            await Enqueue(host, TwoQueues.First, Job(next.SetResult));
            await next.Task.WaitAsync(Bound);
            // Jobs run in order, so if the cancelled write had queued its job, it would have run
            // before next.
            Assert.False(cancelledRan);
        }

        [Fact]
        public async Task Dequeue_WaitsOnAnEmptyQueueUntilCancelled()
        {
            // The host is not started, so no loop competes for the item this test dequeues.
            using var host = Build<TwoQueues>();
            var queue = host.Services.GetBackgroundTaskQueue(TwoQueues.First);
            using var cancellation = new CancellationTokenSource();
            var waiting = queue.DequeueBackgroundWorkItemAsync(cancellation.Token).AsTask();
            await Task.Delay(50);
            Assert.False(waiting.IsCompleted);
            cancellation.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting.WaitAsync(Bound));
        }

        [Fact]
        public async Task UnobservedFailure_EndsOnlyThatQueuesLoopAndThenFailsTheService()
        {
            using var host = Build<TwoQueues>(observe: false);
            await host.StartAsync();
            var laterRan = false;
            var other = new TaskCompletionSource();
            await Enqueue(host, TwoQueues.First, token => throw new InvalidOperationException());
            // Placed behind the failing job on the same queue; an unobserved failure should keep
            // it from running.
            await Enqueue(host, TwoQueues.First, Job(() => laterRan = true));
            await _firstHandled.Task.WaitAsync(Bound);
            await Enqueue(host, TwoQueues.Second, Job(other.SetResult));

            await other.Task.WaitAsync(Bound);
            // Leaves the First loop time to run the later job if it had kept going.
            await Task.Delay(100);
            Assert.False(laterRan);
            // The unobserved failure has not stopped the application.
            Assert.False(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);

            // The failure is not lost: once the other loop ends, it fails the service.
            await host.StopAsync();
            // The only hosted service is the queue service; its task is faulted only after
            // StopAsync.
            Assert.True(((QueueHostedService)host.Services.GetRequiredService<IHostedService>()).ExecuteTask.IsFaulted);
        }

        [Fact]
        public async Task StoppingTheHost_CancelsTheTokenARunningJobWasGivenAndWaitsForTheJob()
        {
            using var host = Build<TwoQueues>(observe: true);
            await host.StartAsync();
            var started = new TaskCompletionSource<CancellationToken>();
            var finished = false;
            await Enqueue(host, TwoQueues.First, async token =>
            {
                started.SetResult(token);
                // WhenAny completes when the delay is cancelled without throwing, so the job goes
                // on after cancellation.
                await Task.WhenAny(Task.Delay(Timeout.Infinite, token));
                // Work done after cancellation; finished becomes true only if StopAsync waits for
                // the job to end.
                await Task.Delay(50);
                finished = true;
            });

            var given = await started.Task.WaitAsync(Bound);
            Assert.False(given.IsCancellationRequested);
            await host.StopAsync();
            Assert.True(given.IsCancellationRequested);
            Assert.True(finished);
        }

        /// <summary>
        /// Keeps the messages of the errors logged.
        /// </summary>
        private sealed class ErrorLog : ILoggerProvider, ILogger
        {
            /// <summary>
            /// Formatted text of each Error or Critical entry, in the order logged.
            /// </summary>
            public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

            /// <summary>
            /// The same instance serves as the logger for every category.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => this;

            /// <summary>
            /// Scopes are not recorded.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
                Func<TState, Exception, string> formatter)
            {
                // Lower levels are dropped, so Messages holds only failures.
                if (logLevel >= LogLevel.Error)
                    Messages.Enqueue(formatter(state, exception));
            }

            public void Dispose()
            {
            }
        }
    }
}
