/*
 * Starts the delayer. It reads settings through Util.ReadConfig, starting from defaultConfig. It
 * connects to the upstream feed, passing each message to DelayerSender.ReceiveData, and opens a
 * listening socket. Then it polls SendData every 100 ms without end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EasySockets;
using Sentry;
using Utils;

namespace Delayer
{
    public class DelayerLauncher
    {
        private static EasySocket parserClient;
        private static EasySocket adapterServer;
        private static DelayerSender delayer;
        /// <summary>
        /// "delay" is in minutes. Both blacklists are comma-separated lists of whole entries.
        /// </summary>
        private static Dictionary<string, string> defaultConfig = new Dictionary<string, string>() { { "clientIP", "127.0.0.1" }, { "clientPort", "4000" }, { "serverIP", "127.0.0.1" }, { "serverPort", "4001" }, { "contained", "false" }, { "delay", "20" }, { "blacklistPrefix", "TickReloj,DescartadoBIVA,PP" }, { "blacklistUniqueKey", "" } };

        public static void Main(string[] args)
        {

            using (SentrySdk.Init("https://examplePublicKey@o0.ingest.sentry.io/0"))
            {
                var config = Util.ReadConfig(defaultConfig);

                delayer = new DelayerSender(config["contained"], config["blacklistPrefix"], config["blacklistUniqueKey"], config["delay"]);
                parserClient = new EasySocket();
                // ReceiveData is passed as the callback for each incoming message on this
                // connection.
                parserClient.Connect(config["clientIP"], config["clientPort"], delayer.ReceiveData);

                adapterServer = new EasySocket();
                adapterServer.Listen(config["serverIP"], config["serverPort"], null);

                LSAdapterLoggerByDate.Instance.log("Delayer started", ConsoleColor.Green);
                // Get parsed data constantly and send the right data to the client
                while (true)
                {
                    try
                    {
                        // Exceptions escaping SendData are logged here, and the loop keeps
                        // running.
                        delayer.SendData();
                    }
                    catch (Exception e)
                    {
                        LSAdapterLoggerByDate.Instance.log(e.StackTrace, ConsoleColor.Red);
                    }
                    // Because of the pause, a due message can wait up to about 100 ms past its
                    // delay before it is sent.
                    Thread.Sleep(100);
                }
            }
        }
    }
}
