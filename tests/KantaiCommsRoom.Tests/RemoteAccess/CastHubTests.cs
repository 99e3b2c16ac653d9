using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Tests.RemoteAccess;

public sealed class CastHubTests
{
    [Fact]
    public async Task LateViewerGetsTheCachedInitSegmentFirstThenTheLiveStream()
    {
        await using var hub = NewHub();
        var init = Mp4Boxes.Init();
        var sync = Mp4Boxes.Fragment(1, sync: true, [1]);
        var next = Mp4Boxes.Fragment(2, sync: false, [2]);
        hub.Publish(CastPacketKind.Init, init, Mp4Boxes.Codec);
        hub.Publish(CastPacketKind.Media, sync, Mp4Boxes.Codec);
        hub.Publish(CastPacketKind.Media, next, Mp4Boxes.Codec);
        var connections = new List<bool>();
        hub.ClientConnectionChanged += connections.Add;

        using var viewer = await ViewerConnection.AttachAsync(hub);
        var live = Mp4Boxes.Fragment(3, sync: false, [3]);
        hub.Publish(CastPacketKind.Media, live, Mp4Boxes.Codec);

        Assert.Equal((CastPacketKind.Init, 1L, Mp4Boxes.Codec, Convert.ToHexString(init)), await viewer.ReceivePacketAsync());
        Assert.Equal((CastPacketKind.Media, 2L, Mp4Boxes.Codec, Convert.ToHexString(sync)), await viewer.ReceivePacketAsync());
        Assert.Equal((CastPacketKind.Media, 3L, Mp4Boxes.Codec, Convert.ToHexString(next)), await viewer.ReceivePacketAsync());
        Assert.Equal((CastPacketKind.Media, 4L, Mp4Boxes.Codec, Convert.ToHexString(live)), await viewer.ReceivePacketAsync());
        Assert.True(hub.GetSnapshot().ClientConnected);

        await viewer.CloseAsync();
        Assert.Equal([true, false], connections);
        Assert.False(hub.GetSnapshot().ClientConnected);
    }

    [Fact]
    public async Task ViewerJoiningMidRunWaitsForTheNextSyncFragmentAfterTheInitSegment()
    {
        await using var hub = NewHub();
        var init = Mp4Boxes.Init();
        hub.Publish(CastPacketKind.Init, init, Mp4Boxes.Codec);
        hub.Publish(CastPacketKind.Media, Mp4Boxes.Fragment(1, sync: false, [1]), Mp4Boxes.Codec);

        using var viewer = await ViewerConnection.AttachAsync(hub);
        hub.Publish(CastPacketKind.Media, Mp4Boxes.Fragment(2, sync: false, [2]), Mp4Boxes.Codec);
        var sync = Mp4Boxes.Fragment(3, sync: true, [3]);
        hub.Publish(CastPacketKind.Media, sync, Mp4Boxes.Codec);
        hub.PublishAudio([9, 9]);

        Assert.Equal((CastPacketKind.Init, 1L, Mp4Boxes.Codec, Convert.ToHexString(init)), await viewer.ReceivePacketAsync());
        Assert.Equal((CastPacketKind.Media, 4L, Mp4Boxes.Codec, Convert.ToHexString(sync)), await viewer.ReceivePacketAsync());
        Assert.Equal((CastPacketKind.Audio, 5L, "opus", Convert.ToHexString(new byte[] { 9, 9 })), await viewer.ReceivePacketAsync());
    }

    private static CastHub NewHub() =>
        new(16, 1024 * 1024, null, new RemoteWindowCatalog(1, 1, 1, _ => false, () => { }));

    /// <summary>
    /// A viewer's WebSocket over a loopback TCP connection: the hub holds the server end, the test
    /// reads the client end.
    /// </summary>
    private sealed class ViewerConnection : IDisposable
    {
        private readonly TcpClient client;
        private readonly TcpClient server;
        private readonly WebSocket socket;
        private readonly Task attached;

        private ViewerConnection(TcpClient client, TcpClient server, WebSocket socket, Task attached)
        {
            this.client = client;
            this.server = server;
            this.socket = socket;
            this.attached = attached;
        }

        public static async Task<ViewerConnection> AttachAsync(CastHub hub)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var server = await listener.AcceptTcpClientAsync();
            listener.Stop();
            var hubSide = WebSocket.CreateFromStream(server.GetStream(), new WebSocketCreationOptions { IsServer = true });
            var viewerSide = WebSocket.CreateFromStream(client.GetStream(), new WebSocketCreationOptions());
            var attached = hub.AttachAsync(hubSide, CancellationToken.None);
            var connection = new ViewerConnection(client, server, viewerSide, attached);
            var hello = await connection.ReceiveAsync();
            Assert.Equal(WebSocketMessageType.Text, hello.Type);
            Assert.Contains("\"hello\"", Encoding.UTF8.GetString(hello.Data));
            return connection;
        }

        /// <summary>Kind, sequence number, codec and the data in hex.</summary>
        public async Task<(CastPacketKind Kind, long Sequence, string Codec, string Data)> ReceivePacketAsync()
        {
            var (type, message) = await ReceiveAsync();
            Assert.Equal(WebSocketMessageType.Binary, type);
            var codecLength = message[9];
            return (
                (CastPacketKind)message[0],
                BinaryPrimitives.ReadInt64BigEndian(message.AsSpan(1)),
                Encoding.ASCII.GetString(message, 10, codecLength),
                Convert.ToHexString(message, 10 + codecLength, message.Length - 10 - codecLength));
        }

        public async Task CloseAsync()
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await attached.WaitAsync(TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            socket.Dispose();
            client.Dispose();
            server.Dispose();
        }

        private async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var message = new MemoryStream();
            var buffer = new byte[64 * 1024];
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer.AsMemory(), timeout.Token);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return (result.MessageType, message.ToArray());
        }
    }
}
