/*
 * Runs the back-end process until it is told to stop. It configures log4net from the app config,
 * then starts the websocket server on the configured port. Next it initialises the data maps and
 * the cache singleton, and only then starts the four background workers. The main thread then
 * blocks on a ManualResetEvent until Ctrl+C sets it. On shutdown only the analytics worker is
 * disposed, and the other three are simply kept reachable until that point.
 */
using log4net;
using System;
using System.Configuration;
using System.Threading;

namespace BackgroundService
{
    /// <summary>
    /// The back-end service: sets up logging, starts the websocket relay and the background
    /// workers, then runs until stopped (Ctrl+C).
    /// </summary>
    public class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        public static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                // Setting Cancel stops Ctrl+C from ending the process outright, so WaitOne returns
                // and the shutdown steps below still run.
                e.Cancel = true;
                stop.Set();
            };

            // int.Parse throws if the WebsocketPort setting is missing or not a whole number,
            // which ends startup before anything has started.
            int port = int.Parse(ConfigurationManager.AppSettings["WebsocketPort"]);
            new WebsocketLayer.Server(port).Start();
            log.Info("Websocket relay listening on port " + port);
            DataMapping.MapData.Initialise();
            log.Info("Data maps initialised: " + DataMapping.MapData.IsInitialised());
            CachingLayer.SingletonCacheInstance.Initialise();
            log.Info("Cache initialised, connected: " + CachingLayer.SingletonCacheInstance.IsConnected);

            var groupMembers = new BackgroundProcesses.GroupMemberWorker();
            groupMembers.Start();
            var dynamicGroups = new BackgroundProcesses.DynamicGroupRefresh();
            dynamicGroups.Start();
            var promotions = new BackgroundProcesses.PromotionCompleteRefresh();
            promotions.Start();
            var analytics = new BackgroundProcesses.ReportAnalyticsWorker();
            // Wait blocks startup until the async start completes; any failure surfaces here
            // wrapped in an AggregateException.
            analytics.StartAsync().Wait();
            log.Info("Background workers started: group members, dynamic groups, promotion completion, analytics");

            log.Info("Background service started");
            stop.WaitOne();
            analytics.Dispose();
            // Keeps the three started workers referenced until shutdown, so the garbage collector
            // cannot reclaim them while the service is waiting above.
            GC.KeepAlive(new object[] { groupMembers, dynamicGroups, promotions });
            log.Info("Background service stopped");
        }
    }
}
