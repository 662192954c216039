/*
 * Wraps one accepted TcpClient: SendMsg writes length-delimited DefeatMessages, and Receive, run
 * on its own thread, parses incoming ones for the server until reading fails, then closes the
 * socket and reports the close.
 */
using Google.Protobuf;
using System;
using System.Net.Sockets;

namespace JALVINO.Server.Protobuf
{
    /// <summary>
    /// One connected client
    /// </summary>
    public class ProtobufAppSession
    {
        TcpClient _client;

        public ProtobufAppSession(ProtobufAppServer appServer, TcpClient client)
        {
            AppServer = appServer;
            _client = client;
        }

        public string SessionID { get; } = Guid.NewGuid().ToString();

        public ProtobufAppServer AppServer { get; }

        /// <summary>
        /// Puts the content into callMessage or backMessage, as the type says, and writes it
        /// </summary>
        public void SendMsg(DefeatMessage.Types.Type type, string content)
        {
            var message = new DefeatMessage { Type = type };
            // Any type other than CallMessage goes into BackMessage.
            if (type == DefeatMessage.Types.Type.CallMessage)
                message.CallMessage = new CallMessage { Content = content };
            else
                message.BackMessage = new BackMessage { Content = content };
            // Writes come from the console thread and from receive threads; the lock keeps two
            // messages from interleaving on the stream.
            lock (_client)
            {
                message.WriteDelimitedTo(_client.GetStream());
            }
        }

        /// <summary>
        /// Reads the client's messages until its connection ends
        /// </summary>
        internal void Receive()
        {
            try
            {
                while (true)
                {
                    AppServer.OnRequestReceived(this, new ProtobufRequestInfo { Body = DefeatMessage.Parser.ParseDelimitedFrom(_client.GetStream()) });
                }
            }
            catch (Exception)
            {
            }
            // The first exception ends the loop; closing then lets the server drop the session and
            // raise SessionClosed.
            _client.Close();
            AppServer.OnSessionClosed(this);
        }
    }
}
