using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using Dravanix.Core.Networking.LiteNetLib.Utils;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.Networking.Websocket.Notifications;
using LiteNetLib.Utils;
using Profile = EFT.Profile;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPT.Common.Http;
using StandInServer;

namespace Dravanix.Core.Tests
{
    /// <summary>
    /// A fresh server stand-in on 127.0.0.1 with two sessions: the plug-in (through its manager and
    /// notification websocket) and <see cref="Other"/>, a plain HTTP + websocket client.
    /// </summary>
    internal sealed class PartyStandIn : IDisposable
    {
        /// <summary>
        /// These ids and accounts match the two profiles the constructor writes, so tests can name
        /// either side of the party by them.
        /// </summary>
        public const string A = "session-a", B = "session-b", AccountA = "1001", AccountB = "1002";
        public static readonly List<string> Events = [];
        private static bool _subscribed;
        private readonly ServerApp _server;
        private readonly string _host;
        private RawSession _otherRequester;

        /// <param name="serverArgs">More server arguments, e.g. "--headless", "alias=sessionId".</param>
        public PartyStandIn(string pluginSession, params string[] serverArgs)
        {
            string host = "http://127.0.0.1:" + FreePort();
            // The profile list goes to a new temp file that the server reads through its
            // --profiles argument.
            string profiles = Path.GetTempFileName();
            File.WriteAllText(profiles, JsonConvert.SerializeObject(new[]
            {
                new { sessionId = A, accountId = AccountA, profileId = "profile-a", nickname = "Alder", level = 10, side = "Usec", friends = new[] { AccountB } },
                new { sessionId = B, accountId = AccountB, profileId = "profile-b", nickname = "Birch", level = 20, side = "Bear", friends = new[] { AccountA } }
            }));
            // serverArgs are spread after the port and profile arguments, so a test can add
            // headless entries such as "--headless", "alpha=hs-a".
            _server = ServerApp.Start(["--port", new Uri(host).Port.ToString(), "--profiles", profiles, .. serverArgs]);
            _host = host;
            // These static settings send the plug-in's own HTTP requests to this server under the
            // given session.
            RequestHandler.Host = host;
            RequestHandler.SessionId = pluginSession;
            // The value is discarded; the read only makes sure the plug-in exists before events
            // are subscribed and the manager is used.
            _ = TestHost.Plugin;
            Subscribe();
            // The raw client takes whichever session the plug-in does not: with pluginSession B it
            // connects as A, and otherwise as B.
            Other = new RawSession(host, pluginSession == A ? B : A);
            // Both websockets must be registered on the server before the manager resyncs, so that
            // notifications reach both sides.
            Wait(() => _server.IsConnected(A) && _server.IsConnected(B));
            // The manager outlives each server: the old one's party ended with it, and the new one's state is read.
            // Waiting for that read's own status keeps its late answer from overwriting a test's first action.
            Manager.HandleDisbanded(new PartyDisbandedNotification { PartyId = Manager.CurrentParty?.PartyId });
            Manager.Resync();
            Wait(() => Manager.LastStatusMessage == "Party state synchronized.");
            // Records from the disband and resync above are dropped, so a test sees only events
            // caused by its own actions.
            ClearRecords();
        }

        /// <summary>
        /// Read anew on each access through EnsureCreated rather than stored, so the property
        /// always returns the manager that currently exists.
        /// </summary>
        public DravanixPartyManager Manager => DravanixPartyManager.EnsureCreated();

        public RawSession Other { get; }

        /// <summary>The other session's headless-requester websocket, opened on first use.</summary>
        public RawSession OtherRequester => _otherRequester ??= new RawSession(_host, RequestHandler.SessionId == A ? B : A, "ws/requester");

        /// <summary>Forgets the events and warning toasts seen so far.</summary>
        public static void ClearRecords()
        {
            lock (Events)
            {
                Events.Clear();
            }

            // Warnings is a game-side list that the plug-in's warning toasts fill; it is locked
            // the same way whenever it is read or cleared.
            lock (NotificationManagerClass.Warnings)
            {
                NotificationManagerClass.Warnings.Clear();
            }
        }

        public static bool Raised(string entry)
        {
            lock (Events)
            {
                return Events.Contains(entry);
            }
        }

        public static bool Warned(string message)
        {
            lock (NotificationManagerClass.Warnings)
            {
                return NotificationManagerClass.Warnings.Contains(message);
            }
        }

        /// <summary>Steps engine frames for that long.</summary>
        public static void Pump(int milliseconds)
        {
            // Built on Wait so frames keep stepping during the pause; because of Wait's 10 s
            // limit, a pause longer than about 10000 ms throws TimeoutException.
            Stopwatch clock = Stopwatch.StartNew();
            Wait(() => clock.ElapsedMilliseconds >= milliseconds);
        }

        /// <summary>Steps engine frames until the condition holds (10 s at most).</summary>
        public static void Wait(Func<bool> condition)
        {
            // The deadline is checked only after the condition fails, so a condition that holds at
            // the first check never times out.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Condition not reached.");
                }

                // Between checks one round of engine frames runs and the thread sleeps 10 ms, so a
                // condition is polled about every 10 ms plus frame time.
                TestHost.Frames();
                Thread.Sleep(10);
            }

            // One more round of frames always runs after the condition holds, even when it held at
            // the first check.
            TestHost.Frames();
        }

        /// <summary>A member's looks as published: the profile's NetData bytes in base64.</summary>
        public static string Encode(Profile profile)
        {
            // PutProfile writes the profile and CopyData takes only the written bytes; Decode
            // reverses this, so Decode(Encode(p)).Id equals p.Id.
            NetDataWriter writer = new();
            writer.PutProfile(profile);
            return Convert.ToBase64String(writer.CopyData());
        }

        public static Profile Decode(string payload) => new NetDataReader(Convert.FromBase64String(payload)).GetProfile();

        public void Dispose()
        {
            // The clients close before the server; a socket abort makes RawSession's receive loop
            // end quietly.
            Other.Dispose();
            _otherRequester?.Dispose();
            _server.Dispose();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port; the listener stops at once, so the
            // number is only read here and the server binds it later.
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Subscribe()
        {
            if (_subscribed)
            {
                return;
            }

            _subscribed = true;
            DravanixEventDispatcher.SubscribeEvent<DravanixPartyInviteReceivedEvent>(e => Record("InviteReceived", e.Invite.PartyId));
            DravanixEventDispatcher.SubscribeEvent<DravanixPartyInviteAcceptedEvent>(e => Record("InviteAccepted", e.Party.PartyId));
            DravanixEventDispatcher.SubscribeEvent<DravanixPartyInviteDeclinedEvent>(e => Record("InviteDeclined", e.PartyId));
            DravanixEventDispatcher.SubscribeEvent<DravanixPartyUpdatedEvent>(e => Record("Updated", e.Party.PartyId));
            DravanixEventDispatcher.SubscribeEvent<DravanixPartyLeftEvent>(e => Record("Left", e.PartyId));
            DravanixEventDispatcher.SubscribeEvent<DravanixPartyDisbandedEvent>(e => Record("Disbanded", e.PartyId));
        }

        /// <summary>
        /// Each event becomes "Name:partyId", for example "Left:" followed by the id, which is the
        /// form Raised looks for.
        /// </summary>
        private static void Record(string name, string partyId)
        {
            lock (Events)
            {
                Events.Add(name + ":" + partyId);
            }
        }
    }

    /// <summary>The second session: raw HTTP calls and the notifications its websocket receives.</summary>
    internal sealed class RawSession : IDisposable
    {
        private readonly HttpClient _http = new();
        private readonly ClientWebSocket _socket = new();
        /// <summary>
        /// Filled by the background receive loop and drained by Next; the blocking collection lets
        /// Next wait for messages that arrive later.
        /// </summary>
        private readonly BlockingCollection<JObject> _messages = [];
        private readonly string _host;

        public RawSession(string host, string sessionId, string socketPath = "ws")
        {
            // The base address ends in "/dravanix/", so Post and State take paths such as
            // "party/ready".
            _host = host + "/dravanix/";
            _http.DefaultRequestHeaders.Add("SessionId", sessionId);
            _socket.ConnectAsync(new Uri("ws" + host.Substring(4) + "/dravanix/" + socketPath + "?sessionId=" + sessionId), default).GetAwaiter().GetResult();
            // Receiving starts on a thread-pool task right after connecting, so notifications
            // queue up before any test calls Next.
            Task.Run(ReceiveAsync);
        }

        /// <summary>
        /// A null body goes out as "{}"; the call blocks on .Result, and the response must be a
        /// JSON object or JObject.Parse throws.
        /// </summary>
        public JObject Post(string path, object body = null)
            => JObject.Parse(_http.PostAsync(_host + path, new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        public JObject State() => JObject.Parse(_http.GetStringAsync(_host + "party/state").Result);

        /// <summary>The data of the next notification of that type; earlier ones of other types are dropped.</summary>
        public JToken Next(string type)
        {
            // Each take waits up to 10 s, so the timeout counts from the last message taken; every
            // message of another type is consumed and lost.
            while (_messages.TryTake(out JObject message, TimeSpan.FromSeconds(10)))
            {
                if ((string)message["type"] == type)
                {
                    return message["data"];
                }
            }

            throw new TimeoutException("No " + type + " notification.");
        }

        public void Dispose()
        {
            _socket.Abort();
            _http.Dispose();
        }

        private async Task ReceiveAsync()
        {
            // A notification is gathered into this 64 KiB buffer from as many frames as it takes.
            byte[] buffer = new byte[1 << 16];
            try
            {
                while (true)
                {
                    int count = 0;
                    WebSocketReceiveResult result;
                    do
                    {
                        // Each read goes after the bytes already received, so a message split over
                        // several frames ends up in one piece.
                        result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), default);
                        count += result.Count;
                    }
                    while (!result.EndOfMessage);

                    // A close frame from the server stops the loop without parsing anything.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    // The text is parsed as one JSON object with "type" and "data", which is the
                    // shape Next reads.
                    _messages.Add(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count)));
                }
            }
            catch (Exception)
            {
                // Aborted at the end of the test.
            }
        }
    }
}
