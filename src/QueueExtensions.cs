/*
 * Registers one background task queue singleton per value of an enum type, plus QueueHostedService
 * as a hosted service, and later resolves a queue by its enum name. The second registration
 * overload builds the hosted service itself so it can attach a caller's handler to its
 * UnobservedTaskException event.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using GuardNet;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Sellerix.EnumerableExtensions;
using Sellerix.QueueExtensions.Queue;

namespace Sellerix.QueueExtensions
{
    /// <summary>
    /// Describes a QueueExtensions
    /// </summary>
    public static class QueueExtensions
    {
        /// <summary>
        /// Adds the background queue.
        /// </summary>
        /// <typeparam name="TEnum">The type of the enum.</typeparam>
        /// <param name="services">The services.</param>
        /// <returns></returns>
        public static IServiceCollection AddBackgroundQueue<TEnum>(this IServiceCollection services)
            where TEnum : struct, IConvertible
        {
            // For an enum with values A and B, this registers two IBackgroundTaskQueue singletons
            // named "A" and "B", and each factory captures its own value t.
            Enum.GetValues(typeof(TEnum))
                .OfType<TEnum>()
                .ForEach(t => services.AddSingleton<IBackgroundTaskQueue, DefaultBackgroundTaskQueue<TEnum>>(
                                      serviceProvider =>
                                      {
                                          return new DefaultBackgroundTaskQueue<TEnum>(t);
                                      }));

            // Registered by type, so the container supplies the constructor arguments.
            return services.AddSingleton<IHostedService, QueueHostedService>();
        }

        /// <summary>
        /// Adds the background queue.
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <param name="services"></param>
        /// <param name="unobservedTaskExceptionHandler"></param>
        public static IServiceCollection AddBackgroundQueue<TEnum>(
            this IServiceCollection services,
            EventHandler<UnobservedTaskExceptionEventArgs> unobservedTaskExceptionHandler)
            where TEnum : struct, IConvertible
        {
            Enum.GetValues(typeof(TEnum))
                .OfType<TEnum>()
                .ForEach(t => services.AddSingleton<IBackgroundTaskQueue, DefaultBackgroundTaskQueue<TEnum>>(
                                      serviceProvider =>
                                      {
                                          return new DefaultBackgroundTaskQueue<TEnum>(t);
                                      }));

            // Built by hand rather than by type so the handler is subscribed before the container
            // hands the service out; the constructor receives every registered queue and the
            // logger factory.
            return services.AddSingleton<IHostedService, QueueHostedService>(
                serviceProvider =>
                {
                    var service = new QueueHostedService(
                        serviceProvider.GetServices<IBackgroundTaskQueue>(),
                        serviceProvider.GetService<ILoggerFactory>()
                    );

                    // A null handler leaves the event without a subscriber.
                    service.UnobservedTaskException += unobservedTaskExceptionHandler;

                    return service;
                });
        }

        /// <summary>
        /// Get backround task queue by name
        /// </summary>
        /// <typeparam name="TEnum">queue enum type</typeparam>
        /// <param name="serviceProvider">service provider</param>
        /// <param name="name">queue name</param>
        /// <returns></returns>
        public static IBackgroundTaskQueue GetBackgroundTaskQueue<TEnum>(
            this IServiceProvider serviceProvider,
            TEnum name)
            where TEnum : struct, IConvertible
        {
            // Compares the enum value's invariant-culture name with each queue's QueueName and
            // returns the first match, or null when nothing matches, including when no queues are
            // registered. Queues registered for a different enum type with the same value name
            // also match.
            return serviceProvider
                .GetServices<IBackgroundTaskQueue>()
                .FirstOrDefault(
                    x => x.QueueName == name.ToString(
                             CultureInfo.InvariantCulture)
                );
        }
    }
}
