// Stands in for the game server that the client talks to. It is NOT the real game server.
// Program.cs: arguments, the listener on 127.0.0.1, and one Session per TCP connection.
//
//   dotnet run --project stubs/GameServer -- [--port 29001] [--data DIR] [--heartbeat SECONDS] [--channels N]
//                                                [--first-channel 0] [--schedule NAME=START[+LENGTH],…] [--gm USER]…
//
// The login server and the first channel share the port; the Nth channel also takes agent logins on port + N (a
// channel change and the server list's other channels go there). The channels are numbered from 1, or from 0 with
// --first-channel 0 (Club Death Match registers on channel 0 only).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
    public static class Program
    {
        /// <summary>The port actually listened on (advertised in the server list).</summary>
        public static int Port { get; private set; } = 29001;
        public static double HeartbeatSeconds { get; private set; } = 30;
        public static int Channels { get; private set; } = 1;
        /// <summary>The first channel's number (--first-channel); the Nth channel's is FirstChannel + N - 1.</summary>
        public static int FirstChannel { get; private set; } = 1;
        /// <summary>Every open session; guarded by Store.Lock.</summary>
        public static readonly List<Session> Sessions = new List<Session>();
        /// <summary>The accounts that are game masters (--gm USER, once per account).</summary>
        public static readonly HashSet<string> GmUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static async Task<int> Main(string[] args)
        {
            string dataDir = "server-data";
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when next != null: Port = int.Parse(next); i++; break;
                    case "--data" when next != null: dataDir = next; i++; break;
                    case "--channels" when next != null: Channels = Math.Max(1, int.Parse(next)); i++; break;
                    case "--first-channel" when next != null: FirstChannel = Math.Max(0, int.Parse(next)); i++; break;
                    case "--heartbeat" when next != null:
                        HeartbeatSeconds = double.Parse(next, System.Globalization.CultureInfo.InvariantCulture); i++; break;
                    case "--schedule" when next != null && Schedule.Parse(next): i++; break;
                    case "--gm" when next != null: GmUsers.Add(next); i++; break;
                    default:
                        Console.Error.WriteLine("usage: GameServer [--port 29001] [--data DIR] [--heartbeat SECONDS] [--channels N] [--first-channel 0] [--schedule NAME=START[+LENGTH],…] [--gm USER]…");
                        return 2;
                }
            }

            Console.WriteLine("game server STAND-IN (not the real game server)");
            Store.Load(dataDir);
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine($"listening on 127.0.0.1:{Port}");
            var accepting = new List<Task> { AcceptAsync(listener, 0) };
            for (int channel = 1; channel <= Channels && Channels > 1; channel++)
            {
                var agent = new TcpListener(IPAddress.Loopback, Port + channel);
                agent.Start();
                Console.WriteLine($"channel {FirstChannel - 1 + channel}: agent logins on 127.0.0.1:{Port + channel}");
                accepting.Add(AcceptAsync(agent, channel));
            }
            await Task.WhenAll(accepting);
            return 0;
        }

        private static int nextId = 1;

        /// <summary>One Session per connection; channel 0 is the login port (the first channel on the same socket), N the Nth.</summary>
        private static async Task AcceptAsync(TcpListener listener, int channel)
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                var session = new Session(Interlocked.Increment(ref nextId) - 1, client, channel);
                _ = Task.Run(session.RunAsync);
            }
        }
    }
}
