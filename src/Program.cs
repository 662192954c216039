/*
 * Runs a console host: Main starts the TCP server, then turns each typed line into a backward call
 * to a registered client and prints the result. Join must run before Start so that the handlers
 * are in place when the first client connects; the tests call Join and HandleLine directly with
 * their own writers.
 */
using JALVINO.BCP;
using JALVINO.Server.Channel;
using JALVINO.Server.Protobuf;
using System;
using System.IO;

namespace JALVINO.Server
{
    public class Program
    {
        static void Main(string[] args)
        {
            var clients = new ClientsManage();
            var server = new ProtobufAppServer();
            Join(server, clients, Console.Out);
            // A first argument that is not an integer makes int.Parse throw; with no argument the
            // port is 2012.
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 2012);
            Console.WriteLine("listening on port " + server.Port);
            string line;
            // ReadLine returns null at end of input, which ends the loop and stops the listener.
            while ((line = Console.ReadLine()) != null)
            {
                HandleLine(server, clients, line, Console.Out);
            }
            server.Stop();
        }

        /// <summary>
        /// Joins the server's events to the clients; a CallMessage registers the key it holds
        /// </summary>
        public static void Join(ProtobufAppServer server, IClientsStorage clients, TextWriter output)
        {
            server.NewSessionConnected += clients.Connected;
            server.SessionClosed += clients.DisConnected;
            server.CallMessageReceived += (session, key) =>
            {
                // Runs on the session's receive thread; the key returned may differ from the one
                // sent, and the client learns it from the BackMessage.
                var finalKey = clients.SetClientKey(session, key);
                output.WriteLine("client " + finalKey + " connected");
                session.SendMsg(DefeatMessage.Types.Type.BackMessage, finalKey);
            };
        }

        /// <summary>
        /// Makes a backward call for a typed line "KEY request data"
        /// </summary>
        public static void HandleLine(ProtobufAppServer server, IClientsStorage clients, string line, TextWriter output)
        {
            // Count 2 splits only at the first space: "alice hello world" gives key "alice" and
            // data "hello world"; a line with no space leaves the data empty.
            var parts = line.Split(new[] { ' ' }, 2);
            var sessionId = clients.GetSessionId(parts[0]);
            if (sessionId == null || !clients.CheckSession(sessionId))
            {
                output.WriteLine("no client " + parts[0]);
                return;
            }
            var request = new BackwardRequest { ClientId = parts[0], RequestData = parts.Length > 1 ? parts[1] : "" };
            using (var factory = new BackwardChannelFactory<string>(server.GetSessionByID(sessionId), request))
            {
                factory.OnTimeOut += (sender, e) => output.WriteLine("timeout");
                // Result blocks the console thread until the call ends.
                output.WriteLine(factory.BackwardInvoke().Result);
            }
        }
    }
}
