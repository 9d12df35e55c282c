/*
 * Runs the relay over loopback TCP. A TcpListener plays the upstream feed the relay connects to,
 * and a TcpClient plays a downstream client of the relay's EasySocket server. One test starts the
 * whole program through DelayerLauncher.Main; the other wires a DelayerSender to EasySocket by
 * hand and calls SendData itself.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Delayer;
using EasySockets;
using Xunit;

// DelayerSender and EasySocket keep static state, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Delayer.Tests
{
    public class RelayTests
    {
        [Fact]
        public void MainRelaysAcceptedMessagesTaggedInOrderWithConfigOverDefaults()
        {
            var feed = new TcpListener(IPAddress.Loopback, 0);
            feed.Start();
            var serverPort = FreePort();
            // config.json is read from the working directory, so each run gets a fresh temporary
            // one, and only these three keys override the defaults.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            File.WriteAllText("config.json", "{\"clientPort\":\"" + ((IPEndPoint)feed.LocalEndpoint).Port + "\",\"serverPort\":\"" + serverPort + "\",\"delay\":\"0\"}");
            new Thread(() => DelayerLauncher.Main(new string[0])) { IsBackground = true }.Start();

            using var upstream = Upstream(feed);
            using var downstream = Downstream(serverPort);
            // PP is in the default blacklistPrefix, which config.json leaves alone.
            upstream.WriteLine("{\"UniqueKey\":\"X.1\",\"n\":1}\n{\"UniqueKey\":\"PP.2\"}\n{\"UniqueKey\":\"Y.3\",\"n\":3}");

            // Main tags each relayed key with D., keeps the other fields and keeps the order the
            // lines were sent in.
            Assert.Equal("{\"UniqueKey\":\"D.X.1\",\"n\":1}", downstream.ReadLine());
            Assert.Equal("{\"UniqueKey\":\"D.Y.3\",\"n\":3}", downstream.ReadLine());
        }

        [Fact]
        public void ContainedRelayTagsDCAndDropsBlacklistedKeyWithoutItsTime()
        {
            var feed = new TcpListener(IPAddress.Loopback, 0);
            feed.Start();
            var serverPort = FreePort();
            var delayer = new DelayerSender("true", "", "X.Y.Z", "0");
            new EasySocket().Connect("127.0.0.1", ((IPEndPoint)feed.LocalEndpoint).Port.ToString(), delayer.ReceiveData);
            // A null onData makes the server read and discard whatever downstream clients send.
            new EasySocket().Listen("127.0.0.1", serverPort.ToString(), null);

            using var upstream = Upstream(feed);
            using var downstream = Downstream(serverPort);
            upstream.WriteLine("{\"UniqueKey\":\"X.Y.Z.09:30\"}\n{\"UniqueKey\":\"X.Y.W.09:30\"}");
            Assert.True(SpinWait.SpinUntil(() => delayer.DelayArray.Count == 1, 5000));
            // With a zero delay, SendData is called repeatedly until the held message leaves the
            // array.
            Assert.True(SpinWait.SpinUntil(() => { delayer.SendData(); return delayer.DelayArray.Count == 0; }, 5000));

            Assert.Equal("{\"UniqueKey\":\"DC.X.Y.W.09:30\"}", downstream.ReadLine());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static StreamWriter Upstream(TcpListener feed)
        {
            var client = feed.AcceptTcpClient();
            // Stopping the listener after one connection refuses any later ones, while the
            // accepted client stays open.
            feed.Stop();
            return new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>Connects once the server listens, and returns when it holds the client.</summary>
        private static StreamReader Downstream(int port)
        {
            for (var tries = 0; ; tries++)
            {
                try
                {
                    // ReceiveTimeout makes ReadLine throw instead of hanging when nothing is
                    // relayed.
                    var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
                    var local = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                    // Broadcast reaches only sockets already in EasySocket.clients, so this waits
                    // until the accept thread has added the one whose remote port is this client's
                    // local port.
                    Assert.True(SpinWait.SpinUntil(() => { lock (EasySocket.clients) return EasySocket.clients.Exists(s => ((IPEndPoint)s.RemoteEndPoint).Port == local); }, 5000));
                    return new StreamReader(client.GetStream());
                }
                catch (SocketException) when (tries < 50)
                {
                    // A refused connection means the server is not listening yet; after 50 tries
                    // the exception escapes.
                    Thread.Sleep(100);
                }
            }
        }
    }
}
