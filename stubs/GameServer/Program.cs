// Stands in for the game server that the client talks to. It is NOT the real game server.
// Program.cs: arguments, the listener on 127.0.0.1, and one Session per TCP connection.
//
//   dotnet run --project stubs/GameServer -- [--port 29001] [--data DIR] [--heartbeat SECONDS] [--gm USER]…
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace GameServer
{
    public static class Program
    {
        /// <summary>The port actually listened on (advertised in the server list).</summary>
        public static int Port { get; private set; } = 29001;
        public static double HeartbeatSeconds { get; private set; } = 30;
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
                    case "--heartbeat" when next != null:
                        HeartbeatSeconds = double.Parse(next, System.Globalization.CultureInfo.InvariantCulture); i++; break;
                    case "--gm" when next != null: GmUsers.Add(next); i++; break;
                    default:
                        Console.Error.WriteLine("usage: GameServer [--port 29001] [--data DIR] [--heartbeat SECONDS] [--gm USER]...");
                        return 2;
                }
            }

            Console.WriteLine("game server STAND-IN (not the real game server)");
            Store.Load(dataDir);
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine($"listening on 127.0.0.1:{Port}");

            int nextId = 1;
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                var session = new Session(nextId++, client);
                _ = Task.Run(session.RunAsync);
            }
        }
    }
}
