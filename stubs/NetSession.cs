// Small working replacement for XNA 4.0's Microsoft.Xna.Framework.Net (MonoGame has none):
// NetworkSession, System Link over loopback (TCP between processes, 127.0.0.1 by default).
// Xbox Live is not rebuilt: PlayerMatch sessions take this same path, Ranked is never found,
// invites never come.
//
// How it works. The host listens on the first free TCP port of a small fixed range; Find asks
// every port of the range for a description of its session (a short query connection); Join opens
// one connection that stays up. The host is the hub: every message between gamers goes through it,
// one TCP stream per client, so everything (unreliable packets too) arrives reliably and in order.
// Messages are length-prefixed frames: join/welcome/reject, gamer joined/left, ready flag, session
// state (lobby/playing), data packets (from a gamer to everyone or to one gamer), session end, ping.
// Network threads only queue what arrives; NetworkSession.Update applies it on the caller's thread:
// gamer lists change, events are raised and packets reach LocalNetworkGamer.ReceiveData there.
// Settings (environment variables):
//   XNA_NET_HOST   where Find looks for sessions (default 127.0.0.1)
//   XNA_NET_LISTEN the address a hosted session listens on (default 127.0.0.1; 0.0.0.0 for a LAN)
//   XNA_NET_PORT   first port of the range (default 31400); XNA_NET_PORTS its length (default 8)
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    enum NetMessage : byte { Query = 1, Info, Join, Welcome, Reject, Joined, Left, Ready, State, Data, End, AddGamer, Ping, Pong }

    /// <summary>One TCP link carrying length-prefixed frames.</summary>
    sealed class NetConnection
    {
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly BinaryReader reader;
        readonly object writeLock = new object();
        internal long RoundtripTicks;

        internal NetConnection(TcpClient client)
        {
            this.client = client;
            client.NoDelay = true;
            stream = client.GetStream();
            reader = new BinaryReader(stream);
        }

        internal int ReadTimeout { set { stream.ReadTimeout = value; } }

        /// <summary>The next whole frame, length prefix included (so it can be passed on as is).</summary>
        internal byte[] ReadFrame()
        {
            int length = reader.ReadInt32();
            if (length < 1 || length > (1 << 20)) throw new IOException("Bad frame length.");
            byte[] frame = new byte[length + 4];
            BinaryPrimitives.WriteInt32LittleEndian(frame, length);
            int read = 4;
            while (read < frame.Length)
            {
                int n = stream.Read(frame, read, frame.Length - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return frame;
        }

        internal bool Send(byte[] frame)
        {
            try
            {
                lock (writeLock) stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        internal void EndSending()
        {
            try { client.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        }

        internal void Close()
        {
            try { client.Close(); } catch (Exception) { }
        }

        internal static byte[] Frame(NetMessage message, Action<BinaryWriter> body = null)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)message);
            if (body != null) body(w);
            w.Flush();
            byte[] frame = ms.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            return frame;
        }

        internal static BinaryReader Parse(byte[] frame)
        {
            return new BinaryReader(new MemoryStream(frame, 4, frame.Length - 4));
        }
    }

    /// <summary>Something that arrived (or happened locally), applied in NetworkSession.Update.</summary>
    sealed class NetEvent
    {
        internal enum Kinds { Joined, Announce, Left, Ready, State, GameEnded, Data, Ended }
        internal Kinds Kind;
        internal byte Id;                   // the gamer (for Data: the sender)
        internal byte To;                   // Data: the recipient, or Everyone
        internal string Tag;
        internal bool Flag;                 // ready flag
        internal SignedInGamer Signed;      // Joined: set when the gamer is local
        internal NetConnection Connection;  // Joined: the link a remote gamer is reached over
        internal NetworkGamer Gamer;        // Announce
        internal byte[] Data;
        internal long Due;                  // Data: not delivered before (simulated latency)
        internal NetworkSessionState State;
        internal NetworkSessionEndReason Reason;
    }

    /// <summary>A multiplayer session: hosted here (IsHost) or joined over the network.</summary>
    public sealed class NetworkSession : IDisposable
    {
        const byte Everyone = 255;

        static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        static string SearchAddress { get { return Setting("XNA_NET_HOST", "127.0.0.1"); } }
        static string ListenAddress { get { return Setting("XNA_NET_LISTEN", "127.0.0.1"); } }
        static int FirstPort { get { return int.Parse(Setting("XNA_NET_PORT", "31400")); } }
        static int PortCount { get { return int.Parse(Setting("XNA_NET_PORTS", "8")); } }

        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static long Now { get { return Clock.Elapsed.Ticks; } }

        sealed class RosterEntry
        {
            internal byte Id;
            internal string Tag;
            internal bool Ready;
            internal NetConnection Connection;   // null: a gamer on the host's own machine
        }

        readonly object sync = new object();
        readonly Queue<NetEvent> pending = new Queue<NetEvent>();
        readonly List<NetworkGamer> all = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> locals = new List<LocalNetworkGamer>();
        readonly GamerCollection<NetworkGamer> allGamers = new GamerCollection<NetworkGamer>();
        readonly GamerCollection<LocalNetworkGamer> localGamers = new GamerCollection<LocalNetworkGamer>();
        readonly NetworkSessionProperties properties = new NetworkSessionProperties();
        readonly Random random = new Random();
        readonly NetworkSessionType type;
        NetworkSessionState state = NetworkSessionState.Lobby;
        bool disposed;
        long lastPing;
        float packetLoss;

        // Host: the wire-side view, changed by the network threads under sync.
        TcpListener listener;
        readonly List<RosterEntry> roster = new List<RosterEntry>();
        readonly List<NetConnection> clients = new List<NetConnection>();
        NetworkSessionState wireState = NetworkSessionState.Lobby;
        int privateSlots;
        byte nextId;

        // Client: the link to the host, and gamers added with AddLocalGamer awaiting their id.
        NetConnection hostConnection;
        readonly Queue<SignedInGamer> pendingAdds = new Queue<SignedInGamer>();

        NetworkSession(NetworkSessionType type, bool isHost)
        {
            this.type = type;
            IsHost = isHost;
        }

        public GamerCollection<NetworkGamer> AllGamers { get { return allGamers; } }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get { return localGamers; } }

        /// <summary>The host's (first) gamer.</summary>
        public NetworkGamer Host { get { return all.Find(g => g.Id == 0); } }

        public bool IsHost { get; }
        public bool IsDisposed { get { return disposed; } }
        public bool IsEveryoneReady { get { return all.TrueForAll(g => g.IsReady); } }
        public int MaxGamers { get; private set; }
        public NetworkSessionState SessionState { get { return state; } }

        /// <summary>Added to the packets this machine sends to others.</summary>
        public TimeSpan SimulatedLatency { get; set; }

        /// <summary>Share (0..1) of this machine's unreliable packets that are dropped.</summary>
        public float SimulatedPacketLoss
        {
            get { return packetLoss; }
            set
            {
                if (value < 0 || value > 1) throw new ArgumentOutOfRangeException("value");
                packetLoss = value;
            }
        }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        /// <summary>Live invites are not rebuilt: this never fires.</summary>
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted { add { } remove { } }

        // ---- creating, finding, joining -------------------------------------------------------

        public static NetworkSession Create(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            SignedInGamer[] gamers = CheckGamers(localGamers);
            if (maxGamers < 1 || maxGamers > 31) throw new ArgumentOutOfRangeException("maxGamers");
            if (privateGamerSlots < 0 || privateGamerSlots > maxGamers) throw new ArgumentOutOfRangeException("privateGamerSlots");
            NetworkSession session = new NetworkSession(sessionType, true) { MaxGamers = maxGamers, privateSlots = privateGamerSlots };
            if (sessionProperties != null) Array.Copy(sessionProperties.Values, session.properties.Values, 8);
            foreach (SignedInGamer gamer in gamers) session.HostAddLocal(gamer, true);
            if (sessionType != NetworkSessionType.Local) session.Listen();
            return session;
        }

        /// <summary>Asks each port of the range on XNA_NET_HOST for its session; keeps the ones of
        /// this type, in the lobby, with room for these gamers and matching the set properties.</summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            NetworkSessionProperties searchProperties)
        {
            SignedInGamer[] gamers = CheckGamers(localGamers);
            if (sessionType == NetworkSessionType.Local) throw new ArgumentException("Local sessions cannot be found.", "sessionType");
            string address = SearchAddress;
            int first = FirstPort;
            // Each probe blocks a thread of its own: on a busy machine, probes waiting on thread-pool
            // threads starve the pool that completes their connections, and they time out.
            Task<AvailableNetworkSession>[] probes = Enumerable.Range(first, PortCount)
                .Select(port => Task.Factory.StartNew(() => Probe(address, port), TaskCreationOptions.LongRunning)).ToArray();
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            foreach (Task<AvailableNetworkSession> probe in probes)
            {
                AvailableNetworkSession a = probe.Result;
                if (a != null && a.Type == sessionType && a.State == NetworkSessionState.Lobby &&
                    a.OpenPublicGamerSlots >= gamers.Length && a.SessionProperties.Matches(searchProperties))
                {
                    a.LocalGamers = gamers;
                    found.Add(a);
                }
            }
            return new AvailableNetworkSessionCollection(found);
        }

        static AvailableNetworkSession Probe(string address, int port)
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // XNA's System Link finds sessions on any machine of the local subnet. Here
                    // only the single XNA_NET_HOST address is asked, on each port of the range,
                    // and a port that does not accept within half a second counts as having no
                    // session.
                    if (!tcp.ConnectAsync(address, port).Wait(500)) return null;
                    NetConnection c = new NetConnection(tcp) { ReadTimeout = 1000 };
                    c.Send(NetConnection.Frame(NetMessage.Query));
                    BinaryReader r = NetConnection.Parse(c.ReadFrame());
                    if ((NetMessage)r.ReadByte() != NetMessage.Info) return null;
                    AvailableNetworkSession a = new AvailableNetworkSession { Address = address, Port = port };
                    a.Type = (NetworkSessionType)r.ReadByte();
                    a.State = (NetworkSessionState)r.ReadByte();
                    a.HostGamertag = r.ReadString();
                    int count = r.ReadByte(), max = r.ReadByte(), privateSlots = r.ReadByte();
                    a.CurrentGamerCount = count;
                    a.OpenPublicGamerSlots = Math.Max(0, max - privateSlots - count);
                    a.SessionProperties = new NetworkSessionProperties();
                    ReadProperties(r, a.SessionProperties);
                    return a;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Joins with the gamers given to Find.</summary>
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            if (availableSession == null) throw new ArgumentNullException("availableSession");
            AvailableNetworkSession a = availableSession;
            TcpClient tcp = new TcpClient();
            NetConnection c = null;
            try
            {
                if (!tcp.ConnectAsync(a.Address, a.Port).Wait(2000)) throw new IOException("No answer.");
                c = new NetConnection(tcp) { ReadTimeout = 5000 };
                c.Send(NetConnection.Frame(NetMessage.Join, w =>
                {
                    w.Write((byte)a.Type);
                    w.Write((byte)a.LocalGamers.Length);
                    foreach (SignedInGamer g in a.LocalGamers) w.Write(g.Gamertag);
                }));
                BinaryReader r = NetConnection.Parse(c.ReadFrame());
                NetMessage m = (NetMessage)r.ReadByte();
                if (m == NetMessage.Reject)
                {
                    NetworkSessionJoinError error = (NetworkSessionJoinError)r.ReadByte();
                    throw new NetworkSessionJoinException("The session could not be joined: " + error + ".", error);
                }
                if (m != NetMessage.Welcome) throw new IOException("Unexpected answer.");
                NetworkSession s = new NetworkSession(a.Type, false) { hostConnection = c };
                s.state = (NetworkSessionState)r.ReadByte();
                s.MaxGamers = r.ReadByte();
                ReadProperties(r, s.properties);
                int count = r.ReadByte(), mine = 0;
                for (int i = 0; i < count; i++)
                {
                    byte id = r.ReadByte();
                    string tag = r.ReadString();
                    bool ready = r.ReadBoolean();
                    NetworkGamer g = r.ReadBoolean()
                        ? new LocalNetworkGamer(s, id, tag, a.LocalGamers[mine++])
                        : new NetworkGamer(s, id, tag) { Connection = c };
                    g.Ready = ready;
                    s.AddToLists(g);
                    s.Enqueue(new NetEvent { Kind = NetEvent.Kinds.Announce, Gamer = g });
                }
                c.ReadTimeout = Timeout.Infinite;
                c.Send(NetConnection.Frame(NetMessage.Ping, w => w.Write(Now)));   // a first roundtrip time
                new Thread(s.ClientLoop) { IsBackground = true, Name = "NetworkSession client" }.Start();
                return s;
            }
            catch (NetworkException)
            {
                if (c != null) c.Close(); else tcp.Dispose();
                throw;
            }
            catch (Exception e)
            {
                if (c != null) c.Close(); else tcp.Dispose();
                throw new NetworkSessionJoinException("The session was not found (" + e.Message + ").", NetworkSessionJoinError.SessionNotFound);
            }
        }

        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers,
            NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            CheckGamers(localGamers);
            return Begin(() => Find(sessionType, localGamers, searchProperties), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result) { return End<AvailableNetworkSessionCollection>(result); }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            if (availableSession == null) throw new ArgumentNullException("availableSession");
            return Begin(() => Join(availableSession), callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result) { return End<NetworkSession>(result); }

        /// <summary>Invites are not rebuilt: there is never one to join.</summary>
        public static IAsyncResult BeginJoinInvited(IEnumerable<SignedInGamer> localGamers, AsyncCallback callback, object asyncState)
        {
            CheckGamers(localGamers);
            return Begin<NetworkSession>(() => throw new NetworkSessionJoinException("No invite has been accepted.",
                NetworkSessionJoinError.SessionNotFound), callback, asyncState);
        }

        public static NetworkSession EndJoinInvited(IAsyncResult result) { return End<NetworkSession>(result); }

        static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object asyncState)
        {
            Task<T> task = Task.Factory.StartNew(_ => work(), asyncState, CancellationToken.None,
                TaskCreationOptions.DenyChildAttach | TaskCreationOptions.LongRunning, TaskScheduler.Default);
            if (callback != null)
            {
                task.ContinueWith(t =>
                {
                    try { callback(t); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }, TaskScheduler.Default);
            }
            return task;
        }

        static T End<T>(IAsyncResult result)
        {
            Task<T> task = result as Task<T>;
            if (task == null) throw new ArgumentException("Not the result of the matching Begin call.", "result");
            return task.GetAwaiter().GetResult();
        }

        static SignedInGamer[] CheckGamers(IEnumerable<SignedInGamer> localGamers)
        {
            if (localGamers == null) throw new ArgumentNullException("localGamers");
            SignedInGamer[] gamers = localGamers.ToArray();
            if (gamers.Length < 1 || gamers.Length > 4) throw new ArgumentOutOfRangeException("localGamers");
            if (gamers.Contains(null)) throw new ArgumentNullException("localGamers");
            return gamers;
        }

        static void WriteProperties(BinaryWriter w, NetworkSessionProperties p)
        {
            foreach (int? v in p.Values) { w.Write(v.HasValue); w.Write(v ?? 0); }
        }

        static void ReadProperties(BinaryReader r, NetworkSessionProperties p)
        {
            for (int i = 0; i < p.Values.Length; i++)
            {
                bool has = r.ReadBoolean();
                int v = r.ReadInt32();
                p.Values[i] = has ? v : (int?)null;
            }
        }

        // ---- the session ----------------------------------------------------------------------

        /// <summary>Adds another gamer of this machine to the session (GamerJoined in Update).</summary>
        public void AddLocalGamer(SignedInGamer gamer)
        {
            if (disposed) throw new ObjectDisposedException("NetworkSession");
            if (gamer == null) throw new ArgumentNullException("gamer");
            if (locals.Exists(g => g.SignedInGamer == gamer)) throw new InvalidOperationException("The gamer is already in the session.");
            if (all.Count >= MaxGamers || locals.Count >= 4) throw new InvalidOperationException("The session is full.");
            if (IsHost)
            {
                HostAddLocal(gamer, false);
                return;
            }
            lock (sync) pendingAdds.Enqueue(gamer);
            hostConnection.Send(NetConnection.Frame(NetMessage.AddGamer, w => w.Write(gamer.Gamertag)));
        }

        /// <summary>Host only: from the lobby into gameplay, on every machine.</summary>
        public void StartGame()
        {
            CheckHostIn(NetworkSessionState.Lobby);
            state = NetworkSessionState.Playing;
            SetWireState(NetworkSessionState.Playing);
        }

        /// <summary>Host only: from gameplay back to the lobby; GameEnded is raised everywhere.</summary>
        public void EndGame()
        {
            CheckHostIn(NetworkSessionState.Playing);
            state = NetworkSessionState.Lobby;
            SetWireState(NetworkSessionState.Lobby);
            Enqueue(new NetEvent { Kind = NetEvent.Kinds.GameEnded });
        }

        void CheckHostIn(NetworkSessionState required)
        {
            if (disposed) throw new ObjectDisposedException("NetworkSession");
            if (!IsHost) throw new InvalidOperationException("Only the host can change the session state.");
            if (state != required) throw new InvalidOperationException("The session is not in the " + required + " state.");
        }

        void SetWireState(NetworkSessionState newState)
        {
            lock (sync)
            {
                wireState = newState;
                Broadcast(NetConnection.Frame(NetMessage.State, w => w.Write((byte)newState)), null);
            }
        }

        /// <summary>Applies what arrived since the last call: gamers join and leave, ready flags
        /// and the session state change, packets reach ReceiveData, and the events are raised.</summary>
        public void Update()
        {
            if (disposed) throw new ObjectDisposedException("NetworkSession");
            long now = Now;
            if (now - lastPing > TimeSpan.TicksPerSecond && state != NetworkSessionState.Ended)
            {
                lastPing = now;
                byte[] ping = NetConnection.Frame(NetMessage.Ping, w => w.Write(now));
                if (IsHost) lock (sync) Broadcast(ping, null);
                else hostConnection.Send(ping);
            }
            while (!disposed && state != NetworkSessionState.Ended)
            {
                NetEvent e;
                lock (sync)
                {
                    if (pending.Count == 0 || pending.Peek().Due > now) break;
                    e = pending.Dequeue();
                }
                Apply(e);
            }
        }

        void Apply(NetEvent e)
        {
            NetworkGamer g;
            switch (e.Kind)
            {
                case NetEvent.Kinds.Joined:
                    g = e.Signed != null
                        ? new LocalNetworkGamer(this, e.Id, e.Tag, e.Signed)
                        : new NetworkGamer(this, e.Id, e.Tag) { Connection = e.Connection };
                    g.Ready = e.Flag;
                    AddToLists(g);
                    if (GamerJoined != null) GamerJoined(this, new GamerJoinedEventArgs(g));
                    break;
                case NetEvent.Kinds.Announce:
                    if (all.Contains(e.Gamer) && GamerJoined != null) GamerJoined(this, new GamerJoinedEventArgs(e.Gamer));
                    break;
                case NetEvent.Kinds.Left:
                    g = all.Find(x => x.Id == e.Id);
                    if (g == null) break;
                    all.Remove(g);
                    locals.Remove(g as LocalNetworkGamer);
                    allGamers.Set(all);
                    localGamers.Set(locals);
                    if (GamerLeft != null) GamerLeft(this, new GamerLeftEventArgs(g));
                    break;
                case NetEvent.Kinds.Ready:
                    g = all.Find(x => x.Id == e.Id);
                    if (g != null && !g.IsLocal) g.Ready = e.Flag;
                    break;
                case NetEvent.Kinds.State:
                    NetworkSessionState old = state;
                    state = e.State;
                    if (old == NetworkSessionState.Playing && state == NetworkSessionState.Lobby && GameEnded != null)
                        GameEnded(this, new GameEndedEventArgs());
                    break;
                case NetEvent.Kinds.GameEnded:
                    if (GameEnded != null) GameEnded(this, new GameEndedEventArgs());
                    break;
                case NetEvent.Kinds.Data:
                    g = all.Find(x => x.Id == e.Id);
                    if (g == null) break;
                    foreach (LocalNetworkGamer l in locals)
                        if (e.To == Everyone || e.To == l.Id) l.Inbox.Enqueue(new KeyValuePair<byte[], NetworkGamer>(e.Data, g));
                    break;
                case NetEvent.Kinds.Ended:
                    state = NetworkSessionState.Ended;
                    if (SessionEnded != null) SessionEnded(this, new NetworkSessionEndedEventArgs(e.Reason));
                    break;
            }
        }

        void AddToLists(NetworkGamer g)
        {
            all.Add(g);
            if (g is LocalNetworkGamer) locals.Add((LocalNetworkGamer)g);
            allGamers.Set(all);
            localGamers.Set(locals);
        }

        void Enqueue(NetEvent e)
        {
            lock (sync) pending.Enqueue(e);
        }

        /// <summary>A packet from a local gamer: to everyone (itself included) or to one gamer.</summary>
        internal void Send(LocalNetworkGamer from, byte[] data, int offset, int count, SendDataOptions options, NetworkGamer to)
        {
            if (disposed) throw new ObjectDisposedException("NetworkSession");
            if (data == null) throw new ArgumentNullException("data");
            if (offset < 0 || count < 0 || offset + count > data.Length) throw new ArgumentOutOfRangeException("count");
            if (to != null && !all.Contains(to)) throw new ArgumentException("The recipient is not in this session.", "recipient");
            if (state == NetworkSessionState.Ended || !locals.Contains(from)) return;
            byte[] copy = new byte[count];
            Buffer.BlockCopy(data, offset, copy, 0, count);
            byte toId = to == null ? Everyone : to.Id;
            // Packets for this machine's own gamers are queued here with no due time, so
            // SimulatedLatency never delays them. Only frames sent to other machines carry the
            // latency value.
            if (to == null || to.IsLocal) Enqueue(new NetEvent { Kind = NetEvent.Kinds.Data, Id = from.Id, To = toId, Data = copy });
            if (to != null && to.IsLocal) return;
            // Simulated loss drops unreliable packets bound for other machines.
            if ((options & SendDataOptions.Reliable) == 0 && packetLoss > 0 && random.NextDouble() < packetLoss) return;
            byte[] frame = NetConnection.Frame(NetMessage.Data, w =>
            {
                w.Write(from.Id);
                w.Write(toId);
                w.Write((int)SimulatedLatency.TotalMilliseconds);
                w.Write(count);
                w.Write(copy);
            });
            if (!IsHost)
            {
                hostConnection.Send(frame);
                return;
            }
            lock (sync)
            {
                if (to == null) Broadcast(frame, null);
                else
                {
                    RosterEntry entry = roster.Find(x => x.Id == toId);
                    if (entry != null && entry.Connection != null) entry.Connection.Send(frame);
                }
            }
        }

        internal void SendReady(NetworkGamer g)
        {
            if (disposed || state == NetworkSessionState.Ended) return;
            byte[] frame = NetConnection.Frame(NetMessage.Ready, w => { w.Write(g.Id); w.Write(g.Ready); });
            if (!IsHost)
            {
                hostConnection.Send(frame);
                return;
            }
            lock (sync)
            {
                RosterEntry entry = roster.Find(x => x.Id == g.Id);
                if (entry != null) entry.Ready = g.Ready;
                Broadcast(frame, null);
            }
        }

        /// <summary>The host ends the session for everyone; a client leaves it (the others see GamerLeft).</summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                // The host always ends the session for everyone when it disposes. In XNA, with
                // AllowHostMigration set, a remaining machine could become the host and the
                // session would go on.
                byte[] end = NetConnection.Frame(NetMessage.End, w => w.Write((byte)NetworkSessionEndReason.HostEndedSession));
                foreach (NetConnection c in clients)
                {
                    // Let the client read the end before the link goes; its reader then closes it.
                    c.Send(end);
                    c.EndSending();
                    NetConnection closing = c;
                    Task.Delay(2000).ContinueWith(_ => closing.Close());
                }
                clients.Clear();
            }
            state = NetworkSessionState.Ended;
            if (listener != null) listener.Stop();
            if (hostConnection != null) hostConnection.Close();
        }

        // ---- host side --------------------------------------------------------------------------

        void Listen()
        {
            IPAddress address = IPAddress.Parse(ListenAddress);
            for (int port = FirstPort; port < FirstPort + PortCount && listener == null; port++)
            {
                TcpListener l = new TcpListener(address, port);
                try
                {
                    l.ExclusiveAddressUse = true;
                    l.Start();
                    listener = l;
                }
                catch (SocketException)
                {
                }
            }
            if (listener == null) throw new NetworkException("No free port to host a session on.");
            new Thread(AcceptLoop) { IsBackground = true, Name = "NetworkSession host" }.Start();
        }

        void AcceptLoop()
        {
            while (!disposed)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(tcp)) { IsBackground = true, Name = "NetworkSession link" }.Start();
            }
        }

        void Serve(TcpClient tcp)
        {
            NetConnection c = new NetConnection(tcp) { ReadTimeout = 5000 };
            try
            {
                BinaryReader r = NetConnection.Parse(c.ReadFrame());
                NetMessage m = (NetMessage)r.ReadByte();
                if (m == NetMessage.Query)
                {
                    lock (sync) c.Send(InfoFrame());
                }
                else if (m == NetMessage.Join && HostJoin(c, r))
                {
                    c.ReadTimeout = Timeout.Infinite;
                    while (true) HostHandle(c, c.ReadFrame());
                }
            }
            catch (Exception)
            {
            }
            HostDrop(c);
        }

        byte[] InfoFrame()
        {
            return NetConnection.Frame(NetMessage.Info, w =>
            {
                w.Write((byte)type);
                w.Write((byte)wireState);
                w.Write(roster.Count > 0 ? roster[0].Tag : "");
                w.Write((byte)roster.Count);
                w.Write((byte)MaxGamers);
                w.Write((byte)privateSlots);
                WriteProperties(w, properties);
            });
        }

        bool HostJoin(NetConnection c, BinaryReader r)
        {
            NetworkSessionType joinType = (NetworkSessionType)r.ReadByte();
            string[] tags = new string[r.ReadByte()];
            for (int i = 0; i < tags.Length; i++) tags[i] = r.ReadString();
            lock (sync)
            {
                NetworkSessionJoinError? error = null;
                // The only check on a joining client is the session type. Unlike XNA's PlayerMatch
                // and Ranked sessions, no Live sign-in or privilege is required.
                if (disposed || joinType != type) error = NetworkSessionJoinError.SessionNotFound;
                else if (wireState != NetworkSessionState.Lobby) error = NetworkSessionJoinError.SessionNotJoinable;
                else if (roster.Count + tags.Length > MaxGamers - privateSlots) error = NetworkSessionJoinError.SessionFull;
                if (error != null)
                {
                    c.Send(NetConnection.Frame(NetMessage.Reject, w => w.Write((byte)error.Value)));
                    return false;
                }
                List<RosterEntry> added = tags.Select(tag => HostAddEntry(tag, c)).ToList();
                c.Send(NetConnection.Frame(NetMessage.Welcome, w =>
                {
                    w.Write((byte)wireState);
                    w.Write((byte)MaxGamers);
                    WriteProperties(w, properties);
                    w.Write((byte)roster.Count);
                    foreach (RosterEntry e in roster)
                    {
                        w.Write(e.Id);
                        w.Write(e.Tag);
                        w.Write(e.Ready);
                        w.Write(e.Connection == c);
                    }
                }));
                foreach (RosterEntry e in added)
                {
                    Broadcast(JoinedFrame(e, false), c);
                    Enqueue(new NetEvent { Kind = NetEvent.Kinds.Joined, Id = e.Id, Tag = e.Tag, Connection = c });
                }
                clients.Add(c);
                c.Send(NetConnection.Frame(NetMessage.Ping, w => w.Write(Now)));
                return true;
            }
        }

        void HostHandle(NetConnection c, byte[] frame)
        {
            BinaryReader r = NetConnection.Parse(frame);
            NetMessage m = (NetMessage)r.ReadByte();
            if (m == NetMessage.Ping) { c.Send(NetConnection.Frame(NetMessage.Pong, w => w.Write(r.ReadInt64()))); return; }
            if (m == NetMessage.Pong) { c.RoundtripTicks = Now - r.ReadInt64(); return; }
            lock (sync)
            {
                if (disposed) return;
                if (m == NetMessage.Ready)
                {
                    byte id = r.ReadByte();
                    RosterEntry e = roster.Find(x => x.Id == id);
                    if (e == null || e.Connection != c) return;
                    e.Ready = r.ReadBoolean();
                    Broadcast(frame, c);
                    Enqueue(new NetEvent { Kind = NetEvent.Kinds.Ready, Id = e.Id, Flag = e.Ready });
                }
                else if (m == NetMessage.Data)
                {
                    byte from = r.ReadByte(), to = r.ReadByte();
                    long due = Now + TimeSpan.FromMilliseconds(r.ReadInt32()).Ticks;
                    byte[] data = r.ReadBytes(r.ReadInt32());
                    RosterEntry sender = roster.Find(x => x.Id == from);
                    RosterEntry recipient = to == Everyone ? null : roster.Find(x => x.Id == to);
                    if (sender == null || sender.Connection != c) return;
                    // In XNA a packet travels straight from the sending machine to each receiving
                    // machine. Here a client's packet always passes through the host, which
                    // forwards it to the other clients. A packet between two clients therefore
                    // crosses two TCP links, and its measured delay is about twice what one link
                    // adds.
                    if (to == Everyone) Broadcast(frame, c);
                    else if (recipient == null) return;
                    else if (recipient.Connection != null) { recipient.Connection.Send(frame); return; }
                    Enqueue(new NetEvent { Kind = NetEvent.Kinds.Data, Id = from, To = to, Data = data, Due = due });
                }
                else if (m == NetMessage.AddGamer)
                {
                    string tag = r.ReadString();
                    if (roster.Count >= MaxGamers || wireState != NetworkSessionState.Lobby) return;
                    RosterEntry e = HostAddEntry(tag, c);
                    c.Send(JoinedFrame(e, true));
                    Broadcast(JoinedFrame(e, false), c);
                    Enqueue(new NetEvent { Kind = NetEvent.Kinds.Joined, Id = e.Id, Tag = e.Tag, Connection = c });
                }
            }
        }

        /// <summary>A client's link went (it left, or its process ended): its gamers leave.</summary>
        void HostDrop(NetConnection c)
        {
            lock (sync)
            {
                if (clients.Remove(c))
                {
                    foreach (RosterEntry e in roster.FindAll(x => x.Connection == c))
                    {
                        roster.Remove(e);
                        Broadcast(NetConnection.Frame(NetMessage.Left, w => w.Write(e.Id)), null);
                        Enqueue(new NetEvent { Kind = NetEvent.Kinds.Left, Id = e.Id });
                    }
                }
            }
            c.Close();
        }

        void HostAddLocal(SignedInGamer gamer, bool atCreate)
        {
            lock (sync)
            {
                RosterEntry e = HostAddEntry(gamer.Gamertag, null);
                Broadcast(JoinedFrame(e, false), null);
                if (!atCreate)
                {
                    Enqueue(new NetEvent { Kind = NetEvent.Kinds.Joined, Id = e.Id, Tag = e.Tag, Signed = gamer });
                    return;
                }
                LocalNetworkGamer g = new LocalNetworkGamer(this, e.Id, e.Tag, gamer);
                AddToLists(g);
                Enqueue(new NetEvent { Kind = NetEvent.Kinds.Announce, Gamer = g });
            }
        }

        /// <summary>Gives the gamer an id and a gamertag no one else in the session has (two
        /// machines may both have a profile called "Player 1"; the second becomes "Player 1 (2)").</summary>
        RosterEntry HostAddEntry(string tag, NetConnection c)
        {
            string unique = tag;
            for (int k = 2; roster.Exists(x => x.Tag == unique); k++) unique = tag + " (" + k + ")";
            RosterEntry e = new RosterEntry { Id = nextId, Tag = unique, Connection = c };
            nextId = (byte)((nextId + 1) % Everyone);
            roster.Add(e);
            return e;
        }

        static byte[] JoinedFrame(RosterEntry e, bool mine)
        {
            return NetConnection.Frame(NetMessage.Joined, w => { w.Write(e.Id); w.Write(e.Tag); w.Write(e.Ready); w.Write(mine); });
        }

        void Broadcast(byte[] frame, NetConnection except)
        {
            foreach (NetConnection c in clients.ToArray())
                if (c != except) c.Send(frame);
        }

        // ---- client side ------------------------------------------------------------------------

        void ClientLoop()
        {
            NetConnection c = hostConnection;
            NetworkSessionEndReason reason = NetworkSessionEndReason.Disconnected;
            try
            {
                while (true)
                {
                    BinaryReader r = NetConnection.Parse(c.ReadFrame());
                    NetMessage m = (NetMessage)r.ReadByte();
                    if (m == NetMessage.End)
                    {
                        reason = (NetworkSessionEndReason)r.ReadByte();
                        break;
                    }
                    switch (m)
                    {
                        case NetMessage.Ping:
                            c.Send(NetConnection.Frame(NetMessage.Pong, w => w.Write(r.ReadInt64())));
                            break;
                        case NetMessage.Pong:
                            c.RoundtripTicks = Now - r.ReadInt64();
                            break;
                        case NetMessage.Joined:
                            NetEvent joined = new NetEvent { Kind = NetEvent.Kinds.Joined, Id = r.ReadByte(), Tag = r.ReadString(), Flag = r.ReadBoolean(), Connection = c };
                            if (r.ReadBoolean()) lock (sync) if (pendingAdds.Count > 0) joined.Signed = pendingAdds.Dequeue();
                            Enqueue(joined);
                            break;
                        case NetMessage.Left:
                            Enqueue(new NetEvent { Kind = NetEvent.Kinds.Left, Id = r.ReadByte() });
                            break;
                        case NetMessage.Ready:
                            Enqueue(new NetEvent { Kind = NetEvent.Kinds.Ready, Id = r.ReadByte(), Flag = r.ReadBoolean() });
                            break;
                        case NetMessage.State:
                            Enqueue(new NetEvent { Kind = NetEvent.Kinds.State, State = (NetworkSessionState)r.ReadByte() });
                            break;
                        case NetMessage.Data:
                            NetEvent data = new NetEvent { Kind = NetEvent.Kinds.Data, Id = r.ReadByte(), To = r.ReadByte() };
                            data.Due = Now + TimeSpan.FromMilliseconds(r.ReadInt32()).Ticks;
                            data.Data = r.ReadBytes(r.ReadInt32());
                            Enqueue(data);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            c.Close();
            // The host never hands its role to another machine, unlike XNA with AllowHostMigration
            // set. If the host's link drops for any reason, each client's session ends with
            // Disconnected, or with the reason the host sent when it ended the session itself.
            if (!disposed) Enqueue(new NetEvent { Kind = NetEvent.Kinds.Ended, Reason = reason });
        }
    }
}
