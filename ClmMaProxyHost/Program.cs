using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace ExtensibleWfMA
{
    /// <summary>
    /// Hosts ClmMaProxy on the certificate management server for remote callers, at
    /// tcp://host:port/ClmMaProxy, until it is ended. Usage: ClmMaProxyHost.exe port
    /// </summary>
    public static class ClmMaProxyHost
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Serving ClmMaProxy at " + Serve(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Registers the channel (port 0: a free one) and the proxy; returns the proxy's URL.</summary>
        public static string Serve(int port)
        {
            TcpChannel channel = new TcpChannel(port);
            ChannelServices.RegisterChannel(channel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ClmMaProxy), "ClmMaProxy", WellKnownObjectMode.SingleCall);
            return channel.GetUrlsForUri("ClmMaProxy")[0];
        }
    }
}
