/*
 * Starts the self-hosted service and then blocks the main thread forever. It builds the Autofac
 * container once, then configures Web API over that container, then starts a timer per job, then
 * listens on the "self" URL. The container is passed into the Web API setup, and it also supplies
 * the job list, so it must be built before either. BuildContainer sets the Entity Framework
 * provider once per process, guarded by a lock and a flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Threading;
using System.Web.Http;
using Autofac;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.Hosting;
using LanriZa.Infrastructure.Jobs;
using LanriZa.Infrastructure.Owin;
using Microsoft.Owin.Security.OAuth;

namespace LanriZa
{
    /// <summary>
    /// The start: configuration, container, Web API, background jobs and the listener.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The lock and the flag make the provider setup run once, even when BuildContainer is
        /// called again or from several threads.
        /// </summary>
        private static readonly object DbConfigurationLock = new object();
        private static bool dbConfigurationSet;
        /// <summary>
        /// The list keeps a reference to each timer. An unreferenced System.Threading.Timer can be
        /// garbage-collected and stop firing.
        /// </summary>
        private static readonly List<Timer> JobTimers = new List<Timer>();

        public static void Main(string[] args)
        {
            var container = BuildContainer();
            var server = new HttpServer(CreateHttpConfiguration(container));
            StartJobs(container);
            var url = ConfigurationProvider.Configuration.Urls["self"];
            using (var host = new HttpListenerHost(url, server))
            {
                host.Start();
                Console.WriteLine("Listening on " + url);
                // This keeps the process alive while the listener serves requests on other
                // threads.
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// The Autofac container from LanriZaModule, with Entity Framework pointed at PostgreSQL first.
        /// </summary>
        public static IContainer BuildContainer()
        {
            lock (DbConfigurationLock)
            {
                if (!dbConfigurationSet)
                {
                    DbConfiguration.SetConfiguration(new EntityFramework6.Npgsql.NpgsqlEFConfiguration());
                    dbConfigurationSet = true;
                }
            }
            var builder = new ContainerBuilder();
            builder.RegisterModule<LanriZaModule>();
            return builder.Build();
        }

        public static HttpConfiguration CreateHttpConfiguration(IContainer container)
        {
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes(new CustomDirectRouteProvider());
            var resolver = new AutofacDependencyResolver(container);
            config.DependencyResolver = resolver;
            // Message handlers run in the order they are added, so the request scope is set up
            // before bearer authentication reads the request.
            config.MessageHandlers.Add(new RequestScopeHandler(resolver));
            config.Filters.Add(new RequestHttpContextFilter());
            config.MessageHandlers.Add(new BearerAuthenticationHandler(
                container.Resolve<IOAuthBearerAuthenticationProvider>(), ConfigurationProvider.Configuration.AuthenticationKey));
            config.EnsureInitialized();
            return config;
        }

        /// <summary>
        /// Runs every registered job on its period; a run starts only after the previous one ended.
        /// </summary>
        public static void StartJobs(IContainer container)
        {
            foreach (var job in container.Resolve<IEnumerable<IJob>>())
            {
                Timer timer = null;
                // The variable is declared first so that the callback can reschedule its own
                // timer.
                timer = new Timer(_ =>
                {
                    job.Action();
                    // Each timer fires once per Change, so the next run is scheduled only after
                    // Action returns. With a period of one minute, runs start one minute after the
                    // previous one ends, not every minute.
                    timer.Change(job.Period, Timeout.InfiniteTimeSpan);
                }, null, job.Period, Timeout.InfiniteTimeSpan);
                JobTimers.Add(timer);
            }
        }
    }
}
