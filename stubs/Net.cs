// Small working replacement for XNA 4.0's Microsoft.Xna.Framework.Net, which MonoGame does not
// have: System Link over loopback (TCP on 127.0.0.1 by default), so a session hosted by one process
// is found and joined by another (protocol and settings in NetSession.cs). PlayerMatch takes the
// same path.
// Xbox Live itself is not rebuilt: no matchmaking servers, no Ranked, no invites (invited joins
// find nothing and InviteAccepted never fires). This file: the public types around NetworkSession.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }

    public enum NetworkSessionState { Lobby, Playing, Ended }

    public enum NetworkSessionEndReason { ClientSignedOut, HostEndedSession, RemovedByHost, Disconnected }

    public enum NetworkSessionJoinError { SessionNotFound, SessionNotJoinable, SessionFull }

    [Flags]
    public enum SendDataOptions { None = 0, Reliable = 1, InOrder = 2, ReliableInOrder = 3, Chat = 4 }

    public class NetworkException : Exception
    {
        public NetworkException() { }
        public NetworkException(string message) : base(message) { }
        public NetworkException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class NetworkSessionJoinException : NetworkException
    {
        public NetworkSessionJoinException(string message, NetworkSessionJoinError joinError) : base(message) { JoinError = joinError; }
        public NetworkSessionJoinError JoinError { get; }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; }
    }

    public class GameEndedEventArgs : EventArgs { }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason) { EndReason = endReason; }
        public NetworkSessionEndReason EndReason { get; }
    }

    public class InviteAcceptedEventArgs : EventArgs
    {
        public InviteAcceptedEventArgs(SignedInGamer gamer, bool isCurrentSession) { Gamer = gamer; IsCurrentSession = isCurrentSession; }
        public SignedInGamer Gamer { get; }
        public bool IsCurrentSession { get; }
    }

    /// <summary>Eight optional integers describing a session; a search matches the ones it sets.</summary>
    public class NetworkSessionProperties : IEnumerable<int?>
    {
        internal readonly int?[] Values = new int?[8];

        public int Count { get { return Values.Length; } }

        public int? this[int index] { get { return Values[index]; } set { Values[index] = value; } }

        internal bool Matches(NetworkSessionProperties search)
        {
            if (search == null) return true;
            for (int i = 0; i < Values.Length; i++)
                if (search.Values[i].HasValue && search.Values[i] != Values[i]) return false;
            return true;
        }

        public IEnumerator<int?> GetEnumerator() { return ((IEnumerable<int?>)Values).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Formats outgoing packets (the game only constructs it).</summary>
    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : this(0) { }
        public PacketWriter(int capacity) : base(new MemoryStream(capacity)) { }
    }

    /// <summary>Reads incoming packets (the game only constructs it).</summary>
    public class PacketReader : BinaryReader
    {
        public PacketReader() : this(0) { }
        public PacketReader(int capacity) : base(new MemoryStream(capacity)) { }
    }

    /// <summary>Gamers of a session. It only changes in NetworkSession.Update, and each change
    /// swaps in a new array, so walking it stays safe while Update runs inside the loop.</summary>
    public class GamerCollection<T> : IEnumerable<T> where T : Gamer
    {
        T[] items = new T[0];

        internal void Set(List<T> list) { items = list.ToArray(); }

        public int Count { get { return items.Length; } }
        public T this[int index] { get { return items[index]; } }

        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A session found by NetworkSession.Find, to pass to Join.</summary>
    public class AvailableNetworkSession
    {
        internal string Address;
        internal int Port;
        internal NetworkSessionType Type;
        internal NetworkSessionState State;
        internal SignedInGamer[] LocalGamers;

        public string HostGamertag { get; internal set; }
        public int CurrentGamerCount { get; internal set; }
        public int OpenPublicGamerSlots { get; internal set; }
        public NetworkSessionProperties SessionProperties { get; internal set; }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list) : base(list) { }

        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    /// <summary>A player in a session, on this machine or another.</summary>
    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession Session;
        internal readonly byte Id;
        internal NetConnection Connection;   // the link its packets come over (remote gamers)
        internal bool Ready;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag)
        {
            Session = session;
            Id = id;
            Gamertag = gamertag;
        }

        public virtual bool IsLocal { get { return false; } }

        /// <summary>Ready to leave the lobby; only a local gamer's flag may be set, and the
        /// change travels to every machine in the session.</summary>
        public bool IsReady
        {
            get { return Ready; }
            set
            {
                if (!IsLocal) throw new InvalidOperationException("Only a local gamer's ready flag can be set.");
                if (Ready == value) return;
                Ready = value;
                Session.SendReady(this);
            }
        }

        /// <summary>Time for a packet to reach this gamer's machine and come back.</summary>
        public TimeSpan RoundtripTime
        {
            get { return IsLocal || Connection == null ? TimeSpan.Zero : TimeSpan.FromTicks(Connection.RoundtripTicks); }
        }
    }

    /// <summary>A gamer playing on this machine: sends and receives the session's packets.</summary>
    public class LocalNetworkGamer : NetworkGamer
    {
        internal readonly Queue<KeyValuePair<byte[], NetworkGamer>> Inbox = new Queue<KeyValuePair<byte[], NetworkGamer>>();

        internal LocalNetworkGamer(NetworkSession session, byte id, string gamertag, SignedInGamer signedInGamer)
            : base(session, id, gamertag)
        {
            SignedInGamer = signedInGamer;
        }

        public override bool IsLocal { get { return true; } }
        public SignedInGamer SignedInGamer { get; }

        /// <summary>Packets are taken in during NetworkSession.Update.</summary>
        public bool IsDataAvailable { get { return Inbox.Count > 0; } }

        /// <summary>Copies the next packet into data; returns its length (0 when there is none).</summary>
        public int ReceiveData(byte[] data, out NetworkGamer sender)
        {
            if (data == null) throw new ArgumentNullException("data");
            sender = null;
            if (Inbox.Count == 0) return 0;
            KeyValuePair<byte[], NetworkGamer> packet = Inbox.Peek();
            if (packet.Key.Length > data.Length) throw new ArgumentOutOfRangeException("data", "The buffer is smaller than the packet.");
            Inbox.Dequeue();
            Buffer.BlockCopy(packet.Key, 0, data, 0, packet.Key.Length);
            sender = packet.Value;
            return packet.Key.Length;
        }

        /// <summary>Sends to every gamer in the session, this one included.</summary>
        public void SendData(byte[] data, int offset, int count, SendDataOptions options)
        {
            Session.Send(this, data, offset, count, options, null);
        }

        /// <summary>Sends to one gamer.</summary>
        public void SendData(byte[] data, int offset, int count, SendDataOptions options, NetworkGamer recipient)
        {
            if (recipient == null) throw new ArgumentNullException("recipient");
            Session.Send(this, data, offset, count, options, recipient);
        }
    }
}
