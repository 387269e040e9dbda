using System;
using System.IO;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View.App_Start;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The program's own start of the data service (DepInjectBootstrap) over the shipped sample data.
    /// </summary>
    public static class Fixture
    {
        public static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../006_StackExchangeWeb"));
        public static readonly string SampleData = Path.Combine(WebRoot, "App_Data", "StackExchange", "Data");
        static bool started;

        /// <summary>Starts the family once and (re)loads the sample data.</summary>
        public static void LoadSample()
        {
            if (!started)
            {
                // Read the config first: once System.Web is loaded (by the first load), Mono no longer reads App.config.
                var config = new object[] { DepInjectBootstrap.ClientsSubConfig, DepInjectBootstrap.PeersSubConfig, DepInjectBootstrap.DataSourceMonitoring };
                DepInjectBootstrap.RegisterServices();
                started = true;
            }
            StackExchangeServiceImpl.RepoFamily.LoadDatabase(SampleData);
        }

        public static CallContext Cntx()
        {
            return new CallContext();
        }
    }
}
