using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace ArcRemote.Standalone
{
    /// <summary>
    /// The client end of the connection to the remote device. Callers lock on the sender for a
    /// whole item, so that one item's messages never interleave with another's on the socket.
    /// </summary>
    public class ArcWebSocketSender
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly Uri serverUri;
        public readonly string TargetId;

        public ArcWebSocketSender(string url, string targetId)
        {
            this.serverUri = new Uri(url);
            this.TargetId = targetId;
        }

        public void Connect()
        {
            socket.ConnectAsync(serverUri, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void SendText(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            Send(data, data.Length, WebSocketMessageType.Text);
        }

        public void Send(byte[] data, int count, WebSocketMessageType type = WebSocketMessageType.Binary)
        {
            socket.SendAsync(new ArraySegment<byte>(data, 0, count), type, true, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
