/*
 * Tests the server over loopback sockets: each test gets a fresh server on a free port joined to a
 * new ClientsManage, and TestClient plays the remote side. One test checks key registration and
 * its removal on disconnect; the other checks that a backward call completes only on a reply with
 * the matching Id and client.
 */
using Google.Protobuf;
using JALVINO.BCP;
using JALVINO.Server;
using JALVINO.Server.Channel;
using JALVINO.Server.Protobuf;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ServerTests
{
    ProtobufAppServer _server = new ProtobufAppServer();

    ClientsManage _clients = new ClientsManage();

    StringWriter _output = new StringWriter();

    public ServerTests()
    {
        // Join's handler writes from receive threads while the tests read _output, hence the
        // synchronized writer.
        Program.Join(_server, _clients, TextWriter.Synchronized(_output));
        _server.Start(0);
    }

    [Fact]
    public void RegistersKeysUntilDisconnected()
    {
        var closed = new ManualResetEventSlim();
        // Added after Join, so it runs after the clients' DisConnected handler; waiting on it
        // means alice's key is already gone.
        _server.SessionClosed += session => closed.Set();
        var anonymous = new TestClient(_server.Port);
        // An empty key is expected to come back as the session's own id.
        var sessionId = anonymous.Register("");
        Assert.Equal(sessionId, _clients.GetSessionId(sessionId));
        var alice = new TestClient(_server.Port);
        Assert.Equal("alice", alice.Register("alice"));
        Assert.Contains("client alice connected", _output.ToString());
        var lines = new StringWriter();
        Program.HandleLine(_server, _clients, "nobody hi", lines);
        alice.Dispose();
        Assert.True(closed.Wait(5000));
        Program.HandleLine(_server, _clients, "alice hi", lines);
        Assert.Equal("no client nobody\nno client alice\n", lines.ToString());
        anonymous.Dispose();
    }

    [Fact]
    public void BackwardCallReturnsOnlyTheMatchingReply()
    {
        var alice = new TestClient(_server.Port);
        alice.Register("alice");
        // Answers the first request with its own Id, so the call should complete with "re hello".
        Task.Run(() => { var request = alice.ReadRequest(); alice.Reply(request.Id, "alice", "re " + request.RequestData); });
        var lines = new StringWriter();
        Program.HandleLine(_server, _clients, "alice hello", lines);
        Assert.Equal("re hello\n", lines.ToString());

        var timeouts = 0;
        var session = _server.GetSessionByID(_clients.GetSessionId("alice"));
        // With a third argument of 500 and no proper answer, the call is expected to end by
        // timeout with an empty result.
        using (var factory = new BackwardChannelFactory<string>(session, new BackwardRequest { ClientId = "alice" }, 500))
        {
            factory.OnTimeOut += (sender, e) => timeouts++;
            var call = factory.BackwardInvoke();
            Assert.False(call.IsCompleted);
            // One reply has the wrong Id and the other the wrong client, so neither may complete
            // the call.
            Task.Run(() => { var request = alice.ReadRequest(); alice.Reply("other", "alice", "x"); alice.Reply(request.Id, "bob", "x"); });
            Assert.Equal("", call.Result);
        }
        // The timeout handler must fire exactly once.
        Assert.Equal(1, timeouts);
    }
}

class TestClient : IDisposable
{
    TcpClient _client = new TcpClient();

    public TestClient(int port)
    {
        _client.Connect(IPAddress.Loopback, port);
    }

    public void Send(DefeatMessage message)
    {
        message.WriteDelimitedTo(_client.GetStream());
    }

    public DefeatMessage Read()
    {
        return DefeatMessage.Parser.ParseDelimitedFrom(_client.GetStream());
    }

    public string Register(string key)
    {
        // Type is left at its default, so the server treats this as a call only if that default is
        // CallMessage.
        Send(new DefeatMessage { CallMessage = new CallMessage { Content = key } });
        return Read().BackMessage.Content;
    }

    public BackwardRequest ReadRequest()
    {
        // Backward requests arrive as JSON in a CallMessage's content.
        return JsonConvert.DeserializeObject<BackwardRequest>(Read().CallMessage.Content);
    }

    public void Reply(string replyId, string clientId, string data)
    {
        var response = new BackwardResponse { ReplyId = replyId, ClientId = clientId, ResponseData = data };
        Send(new DefeatMessage { Type = DefeatMessage.Types.Type.BackMessage, BackMessage = new BackMessage { Content = JsonConvert.SerializeObject(response) } });
    }

    public void Dispose()
    {
        _client.Close();
    }
}
