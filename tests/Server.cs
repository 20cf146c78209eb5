using System;
using ExtensibleWfMA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClmWfMA.Tests
{
    /// <summary>Serves ClmMaProxy in the test process as ClmMaProxyHost does, once, on a free port.</summary>
    static class Server
    {
        public static readonly string ProxyUrl = Start();

        static string Start()
        {
            // The certificate management stand-in reads ClmDirectory.txt from the current folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return ClmMaProxyHost.Serve(0);
        }

        public static ClmMaProxy Proxy
        {
            get { return (ClmMaProxy)Activator.GetObject(typeof(ClmMaProxy), ProxyUrl); }
        }
    }
}
