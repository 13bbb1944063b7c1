// Stand-in for the game's server (its party, presence and headless-client routes): in-memory state,
// HTTP on 127.0.0.1 plus the notification and headless-requester websockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandInServer
{
    public sealed class ServerApp : IDisposable
    {
        private readonly WebApplication _app;
        private readonly GameServer _server;

        private ServerApp(WebApplication app, GameServer server)
        {
            _app = app;
            _server = server;
        }

        /// <summary>Arguments: --port N, --profiles file.json, --headless alias=sessionId (repeatable).</summary>
        public static void Main(string[] args)
        {
            using ServerApp server = Start(args);
            Console.WriteLine("Server stand-in listening on " + string.Join(", ", server._app.Urls));
            server._app.WaitForShutdown();
        }

        /// <summary>Starts the server in-process; dispose the result to stop it.</summary>
        public static ServerApp Start(params string[] args)
        {
            int port = 6969;
            GameServer server = new();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(value);
                        break;
                    case "--profiles":
                        foreach (Profile profile in JsonSerializer.Deserialize<Profile[]>(File.ReadAllText(value), GameServer.Json))
                        {
                            server.Profiles[profile.SessionId] = profile;
                        }

                        break;
                    case "--headless":
                        string[] pair = value.Split('=', 2);
                        server.Headless[pair[1]] = pair[0];
                        break;
                }
            }

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            WebApplication app = builder.Build();
            app.UseWebSockets();
            server.Map(app);
            app.Start();
            return new ServerApp(app, server);
        }

        /// <summary>Whether the session's notification websocket is open.</summary>
        public bool IsConnected(string sessionId) => _server.IsConnected(sessionId);

        public void Dispose() => ((IDisposable)_app).Dispose();
    }

    public sealed class Profile
    {
        public string SessionId { get; set; }
        public string AccountId { get; set; }
        public string ProfileId { get; set; }
        public string Nickname { get; set; }
        public int Level { get; set; }
        public string Side { get; set; }
        public string[] Friends { get; set; }
        public string VisualRepresentation { get; set; }
    }

    public sealed class Member
    {
        public string SessionId { get; set; }
        public string AccountId { get; set; }
        public string ProfileId { get; set; }
        public string Nickname { get; set; }
        public int Level { get; set; }
        public string Side { get; set; }
        public bool IsLeader { get; set; }
        public bool IsReady { get; set; }
        public bool Connected { get; set; }
        public string VisualRepresentation { get; set; }
        public string ReadyPortrait { get; set; }
    }

    public sealed class Preparation
    {
        public int Revision { get; set; }
        public string LocationId { get; set; }
        public string HeadlessLocationId { get; set; }
        public string Side { get; set; }
        public string Time { get; set; }
    }

    public sealed class Party
    {
        public string PartyId { get; set; }
        public string LeaderSessionId { get; set; }
        public List<Member> Members { get; set; } = [];
        public Preparation RaidPreparation { get; set; }
    }

    public sealed record Invite(string PartyId, string InviterSessionId, string InviterNickname);

    internal sealed record Match(string PartyId, string HeadlessSessionId, int Revision);

    /// <summary>Every field any route reads; each route uses its own few.</summary>
    internal sealed class Body
    {
        public string TargetSessionId { get; set; }
        public string AccountId { get; set; }
        public string PartyId { get; set; }
        public string LocationId { get; set; }
        public string HeadlessLocationId { get; set; }
        public string Side { get; set; }
        public string Time { get; set; }
        public bool Ready { get; set; }
        public string VisualRepresentation { get; set; }
        public string ReadyPortrait { get; set; }
        public int Revision { get; set; }
        public LaunchRequest Request { get; set; }
        public string MatchId { get; set; }
        public string Presence { get; set; }
    }

    internal sealed class LaunchRequest
    {
        public string HeadlessSessionID { get; set; }
    }

    internal sealed class GameServer
    {
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        public readonly Dictionary<string, Profile> Profiles = [];
        /// <summary>Headless clients offered: session id to alias.</summary>
        public readonly Dictionary<string, string> Headless = [];
        private readonly object _sync = new();
        private readonly List<Party> _parties = [];
        private readonly Dictionary<string, List<Invite>> _invites = [];
        private readonly Dictionary<string, WebSocket> _sockets = [];
        private readonly Dictionary<string, WebSocket> _requesterSockets = [];
        private readonly Dictionary<string, string> _presence = [];
        private readonly Dictionary<string, Match> _matches = [];
        /// <summary>Ready matches not yet told to their requester: session id to match id.</summary>
        private readonly Dictionary<string, string> _matchReady = [];
        private int _revision;

        public bool IsConnected(string session)
        {
            lock (_sync)
            {
                return _sockets.ContainsKey(session);
            }
        }

        public void Map(WebApplication app)
        {
            app.Map("/dravanix/ws", context => Listen(context, _sockets));
            app.Map("/dravanix/ws/requester", context => Listen(context, _requesterSockets));
            Get(app, "party/state", s => new { party = Fresh(PartyOf(s)), pendingInvites = InvitesOf(s) });
            Get(app, "party/eligible", s => Profile(s).Friends ?? []);
            Get(app, "headless/available", s => Headless.Where(h => _matches.Values.All(m => m.HeadlessSessionId != h.Key))
                .Select(h => new { headlessSessionID = h.Key, alias = h.Value }));
            Post(app, "party/create", (s, b) => PartyOf(s) != null ? Fail("You are already in a party.") : Ok(Create(s)));
            Post(app, "party/invite", (s, b) => Invite(s, Profiles.GetValueOrDefault(b.TargetSessionId ?? string.Empty)));
            Post(app, "party/invite-account", (s, b) => Profile(s).Friends?.Contains(b.AccountId) != true
                ? Fail("That player is not on your friends list.")
                : Invite(s, Profiles.Values.FirstOrDefault(p => p.AccountId == b.AccountId)));
            Post(app, "party/accept", Accept);
            Post(app, "party/decline", Decline);
            Post(app, "party/leave", (s, b) => Need(s, false, out Party p) ?? Leave(s, p));
            Post(app, "party/disband", (s, b) => Need(s, true, out Party p) ?? Disband(p));
            Post(app, "party/kick", (s, b) => Need(s, true, out Party p) ?? Kick(s, p, b.TargetSessionId));
            Post(app, "party/transfer", (s, b) => Need(s, true, out Party p) ?? Transfer(s, p, b.TargetSessionId));
            Post(app, "party/presentation", Presentation);
            Post(app, "party/raid/prepare", (s, b) => Need(s, true, out Party p) ?? Prepare(s, p, b));
            Post(app, "party/ready", (s, b) => NeedPreparation(s, out Party p) ?? Ready(p, Member(p, s), b));
            Post(app, "party/portrait", (s, b) => NeedPreparation(s, out Party p) ?? Ready(p, Member(p, s), new Body { Ready = Member(p, s).IsReady, ReadyPortrait = b.ReadyPortrait }));
            Post(app, "party/raid/cancel", (s, b) => NeedPreparation(s, out Party p) ?? (p.LeaderSessionId != s ? Fail("Only the party leader can do that.") : Cancel(p)));
            Post(app, "party/raid/launch", (s, b) => Need(s, true, out Party p) ?? Launch(s, p, b));
            Post(app, "party/raid/launch-ready", (s, b) => Need(s, true, out Party p) ?? LaunchReady(p, b.MatchId));
            Post(app, "match/join", Join);
            Post(app, "presence", (s, b) =>
            {
                _presence[s] = b.Presence;
                object online = _presence.Select(entry => new { accountId = Profile(entry.Key).AccountId, nickname = Profile(entry.Key).Nickname, presence = entry.Value }).ToArray();
                foreach (string session in _sockets.Keys)
                {
                    Push(session, "presence", online);
                }

                return online;
            });
        }

        private void Get(WebApplication app, string path, Func<string, object> handler)
            => app.MapGet("/dravanix/" + path, (HttpContext context) => Answer(context, null, (s, b) => handler(s)));

        private void Post(WebApplication app, string path, Func<string, Body, object> handler)
            => app.MapPost("/dravanix/" + path, async context => await Answer(context, await context.Request.ReadFromJsonAsync<Body>(Json), handler).ExecuteAsync(context));

        private IResult Answer(HttpContext context, Body body, Func<string, Body, object> handler)
        {
            string session = context.Request.Headers["SessionId"];
            lock (_sync)
            {
                // Profile() registers a session on its first call, so that others can invite it.
                object result = string.IsNullOrEmpty(session) ? Fail("No session id.") : handler(Profile(session).SessionId, body ?? new Body());
                return Results.Text(JsonSerializer.Serialize(result, Json), "application/json");
            }
        }

        private async Task Listen(HttpContext context, Dictionary<string, WebSocket> sockets)
        {
            string session = context.Request.Query["sessionId"];
            if (!context.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(session))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (_sync)
            {
                sockets[session] = socket;
                if (sockets == _requesterSockets)
                {
                    PushMatchReady(session);
                }
                else
                {
                    PushStateOf(session);
                }
            }

            try
            {
                byte[] buffer = new byte[4096];
                while (!(await socket.ReceiveAsync(buffer, context.RequestAborted)).CloseStatus.HasValue)
                {
                }

                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
            }
            catch (Exception)
            {
                // A dropped client ends the same way as a closed one.
            }

            lock (_sync)
            {
                if (sockets.GetValueOrDefault(session) == socket)
                {
                    sockets.Remove(session);
                    if (sockets == _sockets)
                    {
                        _presence.Remove(session);
                        PushStateOf(session);
                    }
                }
            }
        }

        private Profile Profile(string session)
            => Profiles.TryGetValue(session, out Profile profile) ? profile : Profiles[session] = new Profile { SessionId = session, AccountId = session, ProfileId = session, Nickname = session, Level = 1 };

        private Party PartyOf(string session) => _parties.FirstOrDefault(p => Member(p, session) != null);

        private static Member Member(Party party, string session) => party.Members.FirstOrDefault(m => m.SessionId == session);

        private List<Invite> InvitesOf(string session) => _invites.TryGetValue(session, out List<Invite> list) ? list : _invites[session] = [];

        private static object Fail(string error) => new { success = false, error };

        private object Ok(Party party) => new { success = true, party = Fresh(party) };

        private object Need(string session, bool leader, out Party party)
        {
            party = PartyOf(session);
            return party == null ? Fail("You are not in a party.") : leader && party.LeaderSessionId != session ? Fail("Only the party leader can do that.") : null;
        }

        private object NeedPreparation(string session, out Party party)
            => Need(session, false, out party) ?? (party.RaidPreparation == null ? Fail("The party is not preparing a raid.") : null);

        /// <summary>Brings the leader and connected flags up to date before a party is sent.</summary>
        private Party Fresh(Party party)
        {
            foreach (Member member in party?.Members ?? [])
            {
                member.IsLeader = member.SessionId == party.LeaderSessionId;
                member.Connected = _sockets.ContainsKey(member.SessionId);
            }

            return party;
        }

        private void Push(string session, string type, object data, Dictionary<string, WebSocket> sockets = null)
        {
            if (!(sockets ?? _sockets).TryGetValue(session, out WebSocket socket))
            {
                return;
            }

            try
            {
                byte[] message = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type, data }, Json));
                socket.SendAsync(message, WebSocketMessageType.Text, true, default).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // The listener removes a dead socket.
            }
        }

        private void PushState(Party party)
        {
            Fresh(party);
            foreach (Member member in party.Members)
            {
                Push(member.SessionId, "partyStateChanged", new { party });
            }
        }

        private void PushStateOf(string session)
        {
            if (PartyOf(session) is { } party)
            {
                PushState(party);
            }
        }

        private Party Create(string session)
        {
            Party party = new() { PartyId = Guid.NewGuid().ToString("N"), LeaderSessionId = session };
            Join(party, session);
            _parties.Add(party);
            return party;
        }

        private void Join(Party party, string session)
        {
            Profile p = Profile(session);
            party.Members.Add(new Member
            {
                SessionId = session, AccountId = p.AccountId, ProfileId = p.ProfileId, Nickname = p.Nickname, Level = p.Level, Side = p.Side,
                VisualRepresentation = p.VisualRepresentation ?? string.Empty, ReadyPortrait = string.Empty
            });
        }

        private object Invite(string session, Profile target)
        {
            Party party = PartyOf(session);
            if (target == null || target.SessionId == session)
            {
                return Fail("That player cannot be invited.");
            }

            if (party != null && party.LeaderSessionId != session)
            {
                return Fail("Only the party leader can do that.");
            }

            if (party != null && Member(party, target.SessionId) != null)
            {
                return Fail("That player is already in your party.");
            }

            party ??= Create(session);
            Invite invite = new(party.PartyId, session, Profile(session).Nickname);
            List<Invite> invites = InvitesOf(target.SessionId);
            invites.RemoveAll(i => i.PartyId == party.PartyId);
            invites.Add(invite);
            Push(target.SessionId, "partyInviteReceived", new { invite, party = Fresh(party) });
            return Ok(party);
        }

        private object Accept(string session, Body body)
        {
            Party party = _parties.FirstOrDefault(p => p.PartyId == body.PartyId);
            if (party == null || !InvitesOf(session).Any(i => i.PartyId == body.PartyId))
            {
                return Fail("That party invite is no longer available.");
            }

            if (PartyOf(session) != null)
            {
                return Fail("You are already in a party.");
            }

            Join(party, session);
            _invites.Remove(session);
            PushState(party);
            return Ok(party);
        }

        private object Decline(string session, Body body)
        {
            Invite invite = InvitesOf(session).FirstOrDefault(i => i.PartyId == body.PartyId);
            if (invite == null)
            {
                return Fail("That party invite is no longer available.");
            }

            InvitesOf(session).Remove(invite);
            Push(invite.InviterSessionId, "partyInviteDeclined", new { partyId = invite.PartyId, declinerSessionId = session, declinerNickname = Profile(session).Nickname });
            return Ok(PartyOf(session));
        }

        private object Leave(string session, Party party)
        {
            party.Members.Remove(Member(party, session));
            if (party.Members.Count == 0)
            {
                return Disband(party);
            }

            if (party.LeaderSessionId == session)
            {
                party.LeaderSessionId = party.Members[0].SessionId;
            }

            PushState(party);
            return Ok(null);
        }

        private object Disband(Party party)
        {
            _parties.Remove(party);
            IEnumerable<string> invitees = _invites.Where(entry => entry.Value.RemoveAll(i => i.PartyId == party.PartyId) > 0).Select(entry => entry.Key).ToList();
            foreach (string session in party.Members.Select(m => m.SessionId).Concat(invitees))
            {
                Push(session, "partyDisbanded", new { partyId = party.PartyId, reason = (string)null });
            }

            return Ok(null);
        }

        private object Kick(string session, Party party, string target)
        {
            Member member = target == session ? null : Member(party, target ?? string.Empty);
            if (member == null)
            {
                return Fail("That player is not in your party.");
            }

            party.Members.Remove(member);
            Push(target, "partyDisbanded", new { partyId = party.PartyId, reason = "You were removed from the party." });
            PushState(party);
            return Ok(party);
        }

        private object Transfer(string session, Party party, string target)
        {
            if (target == session || Member(party, target ?? string.Empty) == null)
            {
                return Fail("That player is not in your party.");
            }

            party.LeaderSessionId = target;
            PushState(party);
            return Ok(party);
        }

        private object Presentation(string session, Body body)
        {
            Profile(session).VisualRepresentation = body.VisualRepresentation;
            Party party = PartyOf(session);
            if (party != null)
            {
                Member(party, session).VisualRepresentation = body.VisualRepresentation ?? string.Empty;
                PushState(party);
            }

            return Ok(party);
        }

        private object Prepare(string session, Party party, Body body)
        {
            if (party.Members.Count < 2)
            {
                return Fail("A raid preparation needs a party of two or more.");
            }

            party.RaidPreparation = new Preparation { Revision = ++_revision, LocationId = body.LocationId, HeadlessLocationId = body.HeadlessLocationId, Side = body.Side, Time = body.Time };
            party.Members.ForEach(m => m.IsReady = false);
            Fresh(party);
            foreach (Member member in party.Members.Where(m => m.SessionId != session))
            {
                Push(member.SessionId, "partyRaidPreparationStarted", new { party });
            }

            return Ok(party);
        }

        private object Ready(Party party, Member member, Body body)
        {
            member.IsReady = body.Ready;
            member.VisualRepresentation = body.VisualRepresentation ?? member.VisualRepresentation;
            member.ReadyPortrait = body.ReadyPortrait ?? member.ReadyPortrait;
            PushState(party);
            return Ok(party);
        }

        private object Cancel(Party party)
        {
            party.RaidPreparation = null;
            party.Members.ForEach(m => m.IsReady = false);
            PushState(party);
            return Ok(party);
        }

        private object Launch(string session, Party party, Body body)
        {
            string headless = body.Request?.HeadlessSessionID ?? string.Empty;
            if (party.RaidPreparation?.Revision != body.Revision)
            {
                return Fail("That raid preparation is no longer current.");
            }

            if (Fresh(party).Members.Any(m => !m.Connected || !m.IsReady))
            {
                return Fail("Every member must be connected and ready.");
            }

            if (!Headless.ContainsKey(headless) || _matches.Values.Any(m => m.HeadlessSessionId == headless))
            {
                return Fail("That headless client is not available.");
            }

            // As the headless client would once its raid is loaded, the requester is told the match is ready.
            string matchId = Guid.NewGuid().ToString("N");
            _matches[matchId] = new Match(party.PartyId, headless, body.Revision);
            _matchReady[session] = matchId;
            PushMatchReady(session);

            return Ok(party);
        }

        /// <summary>Tells the requester its match is ready once its requester socket is open.</summary>
        private void PushMatchReady(string session)
        {
            if (_requesterSockets.ContainsKey(session) && _matchReady.Remove(session, out string matchId))
            {
                Push(session, "headlessMatchReady", new { matchId }, _requesterSockets);
            }
        }

        private object LaunchReady(Party party, string matchId)
        {
            if (!_matches.TryGetValue(matchId ?? string.Empty, out Match match) || match.PartyId != party.PartyId)
            {
                return Fail("No such match for this party.");
            }

            foreach (Member member in party.Members)
            {
                Push(member.SessionId, "partyRaidLaunchReady", new { matchId, revision = match.Revision });
            }

            return Ok(party);
        }

        private object Join(string session, Body body)
        {
            Party party = PartyOf(session);
            if (!_matches.TryGetValue(body.MatchId ?? string.Empty, out Match match) || party?.PartyId != match.PartyId)
            {
                return Fail("That match is not open to you.");
            }

            // The raid has started: the preparation is over, without a push (each client commits it itself).
            if (party.RaidPreparation?.Revision == match.Revision)
            {
                party.RaidPreparation = null;
                party.Members.ForEach(m => { m.IsReady = false; m.ReadyPortrait = string.Empty; });
            }

            return Ok(party);
        }
    }
}
