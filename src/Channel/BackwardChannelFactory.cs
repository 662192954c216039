/*
 * Sends a backward call to a connected client and waits for the client's matching reply, with a
 * time limit. The constructor subscribes to the server's NewRequestReceived event. BackwardInvoke
 * runs Invoke as a task, which sends Request as JSON and then blocks on an AutoResetEvent. The
 * reply arrives either through that event handler, which filters back messages, or through a
 * direct call to BackwardResponseReceived. Both store the data, clear the timed-out flag and
 * signal the event. Dispose removes the subscription, which otherwise keeps this instance attached
 * to the server.
 */
using Newtonsoft.Json;
using JALVINO.BCP;
using JALVINO.Server.Protobuf;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JALVINO.Server.Channel
{
    /// <summary>
    /// 反向通道工厂类
    /// </summary>
    public class BackwardChannelFactory<T> : IDisposable
    {
        /// <summary>
        /// 请求对象
        /// </summary>
        public BackwardRequest Request
        {
            get;
            set;
        }

        /// <summary>
        /// 客户端连接
        /// </summary>
        ProtobufAppSession _clientSession = null;

        /// <summary>
        /// 工作线程
        /// </summary>
        Thread _workThread = null;

        /// <summary>
        /// Task wrapping Invoke, kept so Dispose can release it.
        /// </summary>
        Task<string> _commTask = null;

        /// <summary>
        /// Milliseconds, used both as the wait limit and as the window, counted from
        /// Request.BeginTime, in which a reply is still accepted.
        /// </summary>
        int _timeout = 0;

        /// <summary>
        /// Written by whichever thread handles the reply and read by Invoke after it wakes.
        /// </summary>
        string _clientResponseString = string.Empty;

        /// <summary>
        /// 等待通知
        /// </summary>
        AutoResetEvent resetEvent = null;

        /// <summary>
        /// 是否超时
        /// </summary>
        bool _timedOut = true;
        /// <summary>
        /// The default timeout of 10 * 1000 is ten seconds. Every instance subscribes to the same
        /// server-wide event, so each one sees every message the server receives.
        /// </summary>
        public BackwardChannelFactory(ProtobufAppSession session, BackwardRequest request, int timeout = 10 * 1000)
        {
            _clientSession = session;
            Request = request;
            resetEvent = new AutoResetEvent(false);
            _timeout = timeout;
            _clientSession.AppServer.NewRequestReceived += AppServer_NewRequestReceived;
        }

        /// <summary>
        /// 当超时时，触发此事件
        /// </summary>
        public event EventHandler OnTimeOut = null;


        /// <summary>
        /// 当服务端收到客户端的反向调用的返回消息时，调用此方法，标记完成
        /// </summary>
        public void BackwardResponseReceived(ProtobufAppSession session, BackwardResponse response)
        {
            // Unlike the event handler, this path checks neither the client id, the reply id nor
            // the elapsed time.
            _clientResponseString = response.ResponseData;
            System.Diagnostics.Debug.WriteLine("3 thread id:" + Thread.CurrentThread.ManagedThreadId);
            _timedOut = false;
            // An AutoResetEvent stays signaled until a wait consumes it, so a reply that arrives
            // before Invoke reaches WaitOne is not lost.
            resetEvent.Set();
        }

        /// <summary>
        /// 服务端收到客户端消息时的事件
        /// </summary>
        private void AppServer_NewRequestReceived(ProtobufAppSession session, ProtobufRequestInfo requestInfo)
        {
            //分类处理收到的消息
            switch (requestInfo.Type)
            {
                // Call messages from clients are not handled here.
                case DefeatMessage.Types.Type.CallMessage:
                    {
                        break;
                    }
                case DefeatMessage.Types.Type.BackMessage:
                    {
                        #region 返回消息
                        // The back message content is JSON that maps onto a BackwardResponse.
                        var response = JsonConvert.DeserializeObject<BackwardResponse>(requestInfo.Body.BackMessage.Content);
                        // Because every instance sees every message, these checks pass the reply
                        // only to the instance whose client id and request id match.
                        if (!string.Equals(response.ClientId, Request.ClientId))
                        {
                            return;
                        }
                        if (response.ReplyId != Request.Id)
                        {
                            return;
                        }
                        // With the default 10000 ms, a reply arriving 12000 ms after BeginTime is
                        // dropped, and Invoke has already finished with _timedOut still true.
                        if (DateTime.Now.Subtract(Request.BeginTime).TotalMilliseconds > _timeout)
                        {
                            return;
                        }
                        _clientResponseString = response.ResponseData;
                        System.Diagnostics.Debug.WriteLine("3 thread id:" + Thread.CurrentThread.ManagedThreadId);
                        _timedOut = false;
                        resetEvent.Set();
                        #endregion
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// 发起异步调用
        /// </summary>
        public async Task<string> BackwardInvoke()
        {
            System.Diagnostics.Debug.WriteLine("1 thread id:" + Thread.CurrentThread.ManagedThreadId);
            //创建异步调用
            _commTask = new Task<string>(Invoke);
            // Start runs Invoke on a thread-pool thread, so the caller is not blocked while it
            // waits up to _timeout milliseconds for the reply.
            _commTask.Start();
            return await _commTask;
        }

        /// <summary>
        /// 调用
        /// </summary>
        string Invoke()
        {
            _workThread = Thread.CurrentThread;
            System.Diagnostics.Debug.WriteLine("2 thread id:" + Thread.CurrentThread.ManagedThreadId);
            var jsonMsg = JsonConvert.SerializeObject(Request);
            // The request goes out as a CallMessage over this client's session.
            _clientSession.SendMsg(DefeatMessage.Types.Type.CallMessage, jsonMsg);
            // If a response was already stored, the wait is skipped; otherwise WaitOne returns on
            // the signal or after _timeout milliseconds.
            if (string.IsNullOrEmpty(_clientResponseString))
                resetEvent.WaitOne(_timeout);
            // _timedOut stays true until a matching reply clears it, so OnTimeOut tells an elapsed
            // wait apart from an empty or whitespace reply; both yield "".
            if (_timedOut)
            {
                // Handlers run on the worker thread before the result is returned.
                if (OnTimeOut != null)
                    OnTimeOut(this, new EventArgs());
            }
            if (string.IsNullOrWhiteSpace(_clientResponseString))
            {
                return "";
            }
            else
            {
                return _clientResponseString;
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            // Removes the handler that the constructor added and releases the wait handle.
            _clientSession.AppServer.NewRequestReceived -= AppServer_NewRequestReceived;
            resetEvent.Dispose();
            if (_commTask != null)
            {
                _commTask.Dispose();
            }
        }
        #endregion
    }
}
