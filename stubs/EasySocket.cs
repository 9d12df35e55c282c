// Stand-in for the EasySockets library, which did not come with this program: TCP, one UTF-8
// message a line in both directions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EasySockets
{
    public class EasySocket
    {
        /// <summary>The downstream clients accepted by Listen; one leaves when it disconnects.</summary>
        public static List<Socket> clients = new List<Socket>();
        private Socket socket;

        /// <summary>
        /// Connects and returns; a background thread hands every line received to onData until the
        /// peer closes or onData returns false.
        /// </summary>
        public void Connect(string ip, string port, Func<string, Socket, bool> onData)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Parse(ip), int.Parse(port));
            Start(() => ReadLines(socket, onData));
        }

        /// <summary>
        /// Binds, listens and returns; accepts clients in the background and adds each to clients.
        /// </summary>
        public void Listen(string ip, string port, Func<string, Socket, bool> onData)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Parse(ip), int.Parse(port)));
            socket.Listen(100);
            Start(() =>
            {
                while (true)
                {
                    var client = socket.Accept();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    Start(() => ReadLines(client, onData));
                }
            });
        }

        /// <summary>Sends the line to every client; one that has gone does not stop the others.</summary>
        public static void Broadcast(string data, List<Socket> clients)
        {
            var bytes = Encoding.UTF8.GetBytes(data + "\n");
            Socket[] targets;
            lock (clients)
            {
                targets = clients.ToArray();
            }
            foreach (var client in targets)
            {
                try
                {
                    client.Send(bytes);
                }
                catch (Exception)
                {
                    // The client's reader thread takes it out of the list.
                }
            }
        }

        private static void Start(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private static void ReadLines(Socket peer, Func<string, Socket, bool> onData)
        {
            try
            {
                using (var reader = new StreamReader(new NetworkStream(peer), Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null && (onData == null || onData(line, peer)))
                    {
                    }
                }
            }
            catch (IOException)
            {
                // The peer went away.
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(peer);
                }
                peer.Close();
            }
        }
    }
}
