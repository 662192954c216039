/*
 * Tracks connected sessions by session ID and maps client keys to session IDs, both in concurrent
 * dictionaries so that calls from different threads can run together. Connected and DisConnected
 * add and remove sessions. SetClientKey registers a key and GetSessionId resolves it. DisConnected
 * leaves key mappings in place, so GetSessionId can return an ID that CheckSession reports as
 * absent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALVINO.BCP;
using JALVINO.Server;
using System.Collections.Concurrent;

namespace JALVINO.Server
{
    /// <summary>
    /// 收到客户端通用消息时的处理委托
    /// </summary>
    public delegate void CallMessageReceived(Protobuf.ProtobufAppSession session, string receivedMsg);

    /// <summary>
    /// 客户端连接管理器
    /// </summary>
    public interface IClientsStorage
    {
        /// <summary>
        /// 获取sessionId
        /// </summary>
        string GetSessionId(string key);

        /// <summary>
        /// 检测session是否存在
        /// </summary>
        bool CheckSession(string session);

        /// <summary>
        /// 客户端连接事件处理
        /// </summary>
        void Connected(Protobuf.ProtobufAppSession clientSession);


        /// <summary>
        /// 客户端断开连接
        /// </summary>
        void DisConnected(Protobuf.ProtobufAppSession clientSession);


        /// <summary>
        /// 设置客户端键名
        /// </summary>
        /// <returns>最终的客户端键名</returns>
        string SetClientKey(Protobuf.ProtobufAppSession clientSession, string clientKey);

    }

    /// <summary>
    /// Keeps the connected sessions and the client keys
    /// </summary>
    public class ClientsManage : IClientsStorage
    {
        /// <summary>
        /// Connected sessions keyed by their SessionID.
        /// </summary>
        ConcurrentDictionary<string, Protobuf.ProtobufAppSession> _sessions = new();

        /// <summary>
        /// The session id of each client key
        /// </summary>
        ConcurrentDictionary<string, string> _clientKeys = new();

        public string GetSessionId(string key)
        {
            // For an unknown key, TryGetValue leaves sessionId null, so null is returned.
            _clientKeys.TryGetValue(key, out var sessionId);
            return sessionId;
        }

        public bool CheckSession(string session)
        {
            return _sessions.ContainsKey(session);
        }

        public void Connected(Protobuf.ProtobufAppSession clientSession)
        {
            // The indexer replaces an existing entry with the same ID instead of throwing.
            _sessions[clientSession.SessionID] = clientSession;
        }

        public void DisConnected(Protobuf.ProtobufAppSession clientSession)
        {
            // TryRemove does nothing if the session is not present.
            _sessions.TryRemove(clientSession.SessionID, out _);
        }

        public string SetClientKey(Protobuf.ProtobufAppSession clientSession, string clientKey)
        {
            // With a null or empty key, the session ID itself becomes the key, so the stored pair
            // is that ID mapped to itself.
            if (string.IsNullOrEmpty(clientKey))
                clientKey = clientSession.SessionID;
            // A key already in use is reassigned to the newer session; the last writer wins.
            _clientKeys[clientKey] = clientSession.SessionID;
            return clientKey;
        }
    }

    /// <summary>
    /// 客户端连接时的处理委托
    /// </summary>
    public delegate void OnClientConnected(Protobuf.ProtobufAppSession clientSession);

    /// <summary>
    /// 客户端断开连接时的处理委托
    /// </summary>
    public delegate void OnClientDisconnected(Protobuf.ProtobufAppSession clientSession);
}
