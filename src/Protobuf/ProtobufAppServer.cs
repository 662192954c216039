/*
 * Accepts TCP clients on a background thread, stores each as a session keyed by its SessionID, and
 * gives each session its own reading thread. Sessions call back into OnRequestReceived and
 * OnSessionClosed, so the dictionary is used from several threads at once. Start must come before
 * Port or Stop, since only Start sets _listener.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JALVINO.Server.Protobuf
{
    /// <summary>
    /// TCP server of the sessions
    /// </summary>
    public class ProtobufAppServer
    {
        TcpListener _listener;

        ConcurrentDictionary<string, ProtobufAppSession> _sessions = new();

        public event OnClientConnected NewSessionConnected;

        public event OnClientDisconnected SessionClosed;

        public event Action<ProtobufAppSession, ProtobufRequestInfo> NewRequestReceived;

        /// <summary>
        /// Raised with the content of each CallMessage
        /// </summary>
        public event CallMessageReceived CallMessageReceived;

        /// <summary>
        /// After Start with port 0, this reports the port actually bound.
        /// </summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Listens on the port; 0 picks a free one
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            // Background, so a blocked accept does not keep the process alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>
        /// Returns null when no session has that id, for example after it closed.
        /// </summary>
        public ProtobufAppSession GetSessionByID(string sessionId)
        {
            _sessions.TryGetValue(sessionId, out var session);
            return session;
        }

        void Accept()
        {
            // Stop makes AcceptTcpClient throw SocketException, which ends this loop quietly.
            try
            {
                while (true)
                {
                    var session = new ProtobufAppSession(this, _listener.AcceptTcpClient());
                    _sessions[session.SessionID] = session;
                    // Copying the delegate first means an unsubscribe on another thread cannot
                    // leave null between the check and the call.
                    var handler = NewSessionConnected;
                    if (handler != null)
                        handler(session);
                    // The session is stored and announced before its reader starts, so its first
                    // message finds it known.
                    new Thread(session.Receive) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        internal void OnRequestReceived(ProtobufAppSession session, ProtobufRequestInfo requestInfo)
        {
            var handler = NewRequestReceived;
            if (handler != null)
                handler(session, requestInfo);
            var callHandler = CallMessageReceived;
            // Every message reaches NewRequestReceived; only CallMessages also raise
            // CallMessageReceived with their content.
            if (callHandler != null && requestInfo.Type == DefeatMessage.Types.Type.CallMessage)
                callHandler(session, requestInfo.Body.CallMessage.Content);
        }

        internal void OnSessionClosed(ProtobufAppSession session)
        {
            _sessions.TryRemove(session.SessionID, out _);
            var handler = SessionClosed;
            if (handler != null)
                handler(session);
        }
    }
}
