/*
 * Keeps one websocket open to a server path for the local session. Connect starts a single
 * background loop that connects, reads whole messages, parses each {type, data} envelope and hands
 * it to the subclass's OnMessage. OnMessage therefore runs on a worker thread, which is why the
 * subclasses pass main-thread work through AsyncWorker. Any error, including one thrown by
 * OnMessage or by parsing, is logged, the socket is disposed, and the loop reconnects after
 * ReconnectDelay. Close cancels the loop's token, which ends it at the next await.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravanix.Core.Main.Utils;
using Newtonsoft.Json.Linq;
using SPT.Common.Http;

namespace Dravanix.Core.Networking.Websocket
{
    /// <summary>
    /// A websocket to one of the server's paths for the local session. Each text message is a
    /// {"type": "...", "data": {...}} envelope. A dropped connection is retried after a short delay
    /// until <see cref="Close"/>.
    /// </summary>
    public abstract class DravanixWebSocketClient
    {
        /// <summary>
        /// The wait before every new attempt, whether the last one failed or the server closed
        /// normally.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);
        private readonly string _path;
        /// <summary>
        /// Non-null while a loop has been started and not closed; this is what makes Connect a
        /// no-op.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set only while a connected socket is being read, so Connected is false during reconnect
        /// delays.
        /// </summary>
        private ClientWebSocket _socket;

        protected DravanixWebSocketClient(string path)
        {
            _path = path;
        }

        public bool Connected => _socket?.State == WebSocketState.Open;

        public void Connect()
        {
            // A second Connect call while a loop is running starts nothing.
            if (_cts != null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            // The token is captured locally so the loop keeps watching its own token after Close
            // resets _cts and a later Connect creates a new one.
            CancellationToken token = _cts.Token;
            // The loop is not awaited; it handles and logs its own failures.
            Task.Run(() => RunAsync(token));
        }

        public void Close()
        {
            _cts?.Cancel();
            // Clearing the field lets a later Connect start a fresh loop.
            _cts = null;
        }

        protected abstract void OnMessage(string type, JToken data);

        /// <summary>Built for each attempt from the request handler's current backend URL and session.</summary>
        private Uri BuildUri()
        {
            // The URI is rebuilt from RequestHandler's current host and session; a null session id
            // becomes an empty sessionId value.
            UriBuilder uri = new(RequestHandler.Host) { Path = _path, Query = "sessionId=" + Uri.EscapeDataString(RequestHandler.SessionId ?? string.Empty) };
            // An https host maps to wss, and any other scheme maps to ws.
            uri.Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
            return uri.Uri;
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using ClientWebSocket socket = new();
                    // Building the URI inside the loop means each reconnect picks up a changed
                    // host or session id.
                    await socket.ConnectAsync(BuildUri(), token);
                    _socket = socket;
                    string message;
                    // A null message means the server sent a Close frame; the loop then falls
                    // through to the delay and reconnects.
                    while ((message = await ReceiveAsync(socket, token)) != null)
                    {
                        JObject envelope = JObject.Parse(message);
                        // A missing "type" or "data" key reaches OnMessage as null, and
                        // JObject.Parse throws on text that is not a JSON object.
                        OnMessage((string)envelope["type"], envelope["data"]);
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // The filter sends errors to this catch only while the loop is still wanted;
                    // cancellation skips it.
                    DravanixGlobals.LogWarning($"[Dravanix Websocket] {_path}: {ex.Message}");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Close ends the loop instead of reconnecting.
                    return;
                }
                finally
                {
                    // Runs on every exit, so Connected turns false as soon as the socket is gone.
                    _socket = null;
                }

                try
                {
                    await Task.Delay(ReconnectDelay, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private static async Task<string> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
        {
            // Reads in 8 KB chunks; longer messages are assembled across several receives.
            byte[] buffer = new byte[8192];
            using MemoryStream message = new();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                // A Close frame returns null even if part of a message was already read.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // GetBuffer can be longer than the data written, so only Length bytes are decoded.
            return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }
}
