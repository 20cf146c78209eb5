using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using ExtensibleWfMA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClmWfMA.Tests
{
    /// <summary>Serves ClmMaProxy over a TcpChannel in the test process, once, on a free port.</summary>
    static class Server
    {
        public static readonly string ProxyUrl = Start();

        static string Start()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            TcpChannel channel = new TcpChannel(new Hashtable { { "port", 0 } }, null, null);
            ChannelServices.RegisterChannel(channel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ClmMaProxy), "ClmMaProxy", WellKnownObjectMode.SingleCall);
            return channel.GetUrlsForUri("ClmMaProxy")[0];
        }

        public static ClmMaProxy Proxy
        {
            get { return (ClmMaProxy)Activator.GetObject(typeof(ClmMaProxy), ProxyUrl); }
        }
    }
}
