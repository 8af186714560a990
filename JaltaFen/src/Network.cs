/*
 * Runs the multiplayer side of the game over an XNA NetworkSession: it finds or creates sessions
 * keyed on the game version, hooks the session events, and exchanges small binary messages between
 * peers. Outgoing messages are built in one shared write buffer; each Send method fills it, hands
 * it to a local gamer and rewinds it. Incoming packets land in a static byte array that is read
 * through a BinaryReader, and UpdateNetworkGame dispatches them by their leading Command byte. The
 * host paces full-state packets with ServerTimer, and each client streams its own controller
 * state. Per-player arrays are indexed by a gamer's position in NetSession.AllGamers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using GameFramework;

namespace JaltaFen
{
    /// <summary>
    /// This is where all the networking stuff is done
    /// this includes:
    /// starting/joining a server
    /// synching players
    /// stuff can be sent/recieved and parsed into the game state
    /// </summary>
    public class Network
    {
        /// <summary>
        /// Options used for the frequent state packets (client input, full state and part state).
        /// They stay at the enum's default unless assigned, while one-off commands pass
        /// SendDataOptions.Reliable explicitly.
        /// </summary>
        private SendDataOptions GeneralSendOptions;

        /// <summary>
        /// Per-player lobby choices, indexed by position in NetSession.AllGamers. They are filled
        /// from ShipInfo and GameSetup messages and shifted down when a gamer leaves.
        /// </summary>
        public int[] NetworkGamePlayerShipSelection = new int[MaxPlayers];

        public int[] NetworkGamePlayerShipColourSelection = new int[MaxPlayers];

        /// <summary>
        /// Session wins are counted on the host in UpdateSessionStats and reach clients through
        /// GameSetup. Online wins come from each player's record via ShipInfo.
        /// </summary>
        public int[] NetworkGamePlayerSessionWins = new int[MaxPlayers];
        public int[] NetworkGamePlayerOnlineWins = new int[MaxPlayers];

        /// <summary>
        /// Gamertags captured in StartNetworkGame in AllGamers order. A leaver's entry is set to
        /// null rather than removed, so the remaining indices still line up with the per-player
        /// arrays.
        /// </summary>
        public List<string> NetworkGamerTags = new List<string>();

        /// <summary>
        /// Shared outgoing buffer of PACKET_SIZE bytes. Each Send method writes a Command byte and
        /// its fields, sends RawData up to DataLength, then seeks the writer back to 0; without
        /// that seek the next message would append to the previous one.
        /// </summary>
        private Data ClientMsgToSend = new Data(PACKET_SIZE);
        /// <summary>
        /// Reader over the static LastGamePacket array, which ReceiveData fills. Each received
        /// packet is read through this stream after its position is reset to 0.
        /// </summary>
        private Data msgNetRec = new Data(LastGamePacket);

        private PacketWriter PW = new PacketWriter();
        private PacketReader PR = new PacketReader();

        // simulated lag
        private TimeSpan latency = new TimeSpan(0);
        /// <summary>
        /// These are copied into a session only when InitializeServerConnection creates it, so
        /// changing the fields afterwards does not alter a session that already exists.
        /// </summary>
        public TimeSpan SimulatedLatency = new TimeSpan(0);
        public float SimulatedPacketLoss = 0;

        // Rolling average of recent clock offsets between server and client.
        private RollingAverage clockDelta = new RollingAverage(100);

        public bool ApplyPlayerSmoothing = true;

        /// <summary>
        /// IAmServer is set true when this instance creates a session. It is set false when this
        /// instance searches, or accepts an invite to a different session. Many receive handlers
        /// and the state-sending path check it.
        /// </summary>
        public bool IAmServer = false;
        public bool IsSystemLink = false;
        public bool IsPrivateServer = false;
        public bool ServerSelected = false;

        /// <summary>
        /// When set, the next UpdateNetworkServer pass on the host sends a full state packet
        /// without waiting for FULL_STATE_SEND_DELAY, and then clears the flag.
        /// </summary>
        public bool SendFullPositionChangeMessage = false;

        /// <summary>
        /// track timing of post positions
        /// </summary>
        public uint lastpartstatereceivetimestamp = 0;
        /// <summary>
        /// Receive-side marks hold the host ServerTimer value from the last accepted packet;
        /// packets with an equal or older timestamp are dropped. Accepting a full state also moves
        /// the part-state mark forward, so an older part packet that arrives later is ignored.
        /// </summary>
        public uint lastfullstatereceivetimestamp = 0;

        /// <summary>
        /// Send-side marks are in milliseconds. The host's full and part marks use ServerTimer,
        /// while the client-state mark uses total game time, so the two kinds must not be compared
        /// with each other.
        /// </summary>
        public uint lastclientstatesendtimestamp = 0;
        public uint lastfullstatesendtimestamp = 0;
        public uint lastpartstatesendtimestamp = 0;

        public uint[] LastClientStateReceivedTimestamp = new uint[MaxPlayers];

        /// <summary>
        /// Per-slot flags set when a ReadyToStartGame message arrives from the gamer at that
        /// AllGamers index. EverybodyReady requires every slot below the gamer count to be set.
        /// </summary>
        public bool[] ReadyToStartGame = new bool[MaxPlayers];

        /// <summary>
        /// Text chosen in NetworkSessionEnded. It is shown again when UpdateNetSession abandons the
        /// session after repeated failures.
        /// </summary>
        private string sessionEndMessage;

        enum OurNetworkSessionType
        {
            Game,           // start a netsession that supports racing across a network 
        }


        /// <summary>
        /// The four lines of the dialog that UpdateServerSelectMenuItems shows when its
        /// newerVersion flag is set.
        /// </summary>
        string NewerVersionAvailable1 = "One or more of the available servers";
        string NewerVersionAvailable2 = "has a newer version of the game.";
        string NewerVersionAvailable3 = "Updating before playing online is";
        string NewerVersionAvailable4 = "recommended.";

        /// <summary>
        /// Static initializers run in textual order, so PACKET_SIZE must stay above LastGamePacket,
        /// which reads it to size the receive array; below it, that array would be created empty.
        /// The delays are milliseconds: the host sends a full state once more than 100 ms of
        /// ServerTimer have passed, and clients send input once more than 30 ms of game time have
        /// passed.
        /// </summary>
        public static int PACKET_SIZE = 32768;
        public static int FULL_STATE_SEND_DELAY = 100;
        public static int PART_STATE_SEND_DELAY = 30;
        public static int CLIENT_SEND_DELAY = 30;

        /// <summary>
        /// Sessions are created with room for MaxPlayers gamers and every per-player array is sized
        /// by it, so AllGamers indices stay within those arrays.
        /// </summary>
        public static int MaxPlayers = 4;
        public static int MaxLocalPlayers = 1;

        /// <summary>
        /// The current session. It is disposed and replaced when hosting or searching again, and
        /// set to null after repeated update failures or an invite elsewhere, so most members check
        /// it before use.
        /// </summary>
        public NetworkSession NetSession;
        public AvailableNetworkSessionCollection AvailableSessions;

        /// <summary>
        /// Static receive buffer shared by every instance; each received packet overwrites it from
        /// the start.
        /// </summary>
        private static byte[] LastGamePacket = new byte[PACKET_SIZE];


        /// <summary>
        /// Sent as the first byte of each message, so an entry's value is its position in this
        /// list. Peers read the byte back with a cast, so reordering or inserting entries changes
        /// what every later command means on the wire, and all peers must build the same list.
        /// </summary>
        private enum Command
        {
            FullGameState,    // The host is describing the state of the whole game.
            PartGameState,    // The host is describing the state of the whole game.
            ServerRaceStateUpdate,  // server changing race state 

            ClientRaceStateUpdate,    // a client declares its state ;
            RaceInfo,           // host announces the track they have chosen 
            ShipInfo,           // clients announce their ship selction
            ProgresstoPostGameInGame,  // host tells all its clients to end the race 
            ClientState,          // clients move and action state 
            ServerPing,
            PingRequest,        // sent from server to client to ask it to respond with a ping return
            PingReturn,         // sent back to server , from the client to gauge latency        
            GameSetup,

            ClientRestartGameRequest,
            ClientQuitRaceRequest,
            RestartGame,
            SkipCountdown,
            ClientRaceTimeOut, // a client that ran out in race and wants to start lobby countdown
            ServerRaceTimeOut, // server telling clients to start lobby countdown
            ReadyToStartGame,  // message from client to server
            ClientReturnToLobbyRequest,  // sent from local player 1 to sever who can return all to the lobby
            Null,
        }

        /// <summary>
        /// Routing choice for SendData: eServer targets only the session host, while both other
        /// values send to all gamers in the session.
        /// </summary>
        private enum eSendTo
        {
            eEveryOne,
            eServer,
            eEveryOneIncludingMyself,
        }


        /// <summary>
        /// Counts consecutive failed session updates and is shared by all instances because it is
        /// static. Any successful update resets it to 0.
        /// </summary>
        private static int ExceptionCount = 0;

        /// <summary>
        /// Polled each frame while a search runs. It finishes a completed BeginFind here, then
        /// either calls SafeStartServerFunc(true) when nothing was found or joins a randomly picked
        /// session. Once the found list is disposed, the IsDisposed check below makes later calls
        /// return at once.
        /// </summary>
        public void UpdateServerSelectMenuItems()
        {
            // The find ends here, on the update thread, not in a thread-pool callback.
            if (FindResult != null && FindResult.IsCompleted)
            {
                // FindResult is cleared before ending the find because EndServerFindCallback calls
                // back into this method; with the field still set, that nested call would pass the
                // same handle to EndFind again.
                IAsyncResult ar = FindResult;
                FindResult = null;
                EndServerFindCallback(ar);
            }
            if ((AvailableSessions == null) || AvailableSessions.IsDisposed)
                return;

            try
            {
                bool newerVersion = false;
                if (AvailableSessions.Count == 0)
                {
                    // During the nested call from EndServerFindCallback, SearchingForServers is
                    // still true, so an empty result is left alone. The next frame's call handles
                    // it, after the flag has been cleared.
                    if (!Game.GameMan.GameNet.SearchingForServers)  // ignore haginess
                    {
                        AvailableSessions.Dispose();
                        Game.MenuMan.SafeStartServerFunc(true);
                    }
                }
                else if ((AvailableSessions != null) &&
                    ((Game.MenuMan.ServerSelectMenu.Items.Count != AvailableSessions.Count) || (Game.MenuMan.ServerSelectMenu.Items[0].SelectedFunction == DummyFunc)))
                {
                    // This branch runs when the menu list no longer matches the found sessions, or
                    // still holds the "Searching for Servers." placeholder, recognised by its
                    // DummyFunc handler. The session index comes from LevelRandom; with three
                    // found sessions, Next(3) returns 0, 1 or 2.
                    if (AvailableSessions.Count > 0)
                    {
                        int findex = Game.GameMan.LevelRandom.Next(AvailableSessions.Count);
                        Game.MenuMan.JoinThisServer(AvailableSessions[findex]);
                    }
                }

                if (newerVersion)
                {
                    Game.MenuMan.mDialogActive = FrameworkMenuManager.Dialog.eActive;
                    Game.MenuMan.mHideDialog = false;
                    Game.MenuMan.mDialogText.Clear();
                    Game.MenuMan.mDialogContinueString = " Continue";
                    Game.MenuMan.mDialogText.Add(NewerVersionAvailable1);
                    Game.MenuMan.mDialogText.Add(NewerVersionAvailable2);
                    Game.MenuMan.mDialogText.Add(NewerVersionAvailable3);
                    Game.MenuMan.mDialogText.Add(NewerVersionAvailable4);
                    Game.MenuMan.ScreenToProgressTo = null;
                }
            }
            catch (NetworkException nne)
            {
                Console.WriteLine("net 3" + nne.ToString());
            }
            catch (GamerPrivilegeException gpe)
            {
                Console.WriteLine("net 4 " + gpe.ToString());
            }
        }

        // dummy function attached to wait menuitem in select menu lobby list
        private void DummyFunc(int PI)
        {

        }

        /// <summary>
        /// Finishes the asynchronous find. On success it stores the found sessions and updates the
        /// menu before clearing SearchingForServers. On any exception it clears the flag and
        /// returns to the multiplayer menu with an error dialog, leaving AvailableSessions as it
        /// was.
        /// </summary>
        private void EndServerFindCallback(IAsyncResult ar)
        {
            try
            {
                AvailableSessions = NetworkSession.EndFind(ar);
                UpdateServerSelectMenuItems();
                SearchingForServers = false;
            }
            catch (Exception )
            {
                UpdateServerSelectMenuItems();
                SearchingForServers = false;
                Game.MenuMan.ChangeToScreen(Game.MenuMan.MPMenu);
                Game.MenuMan.PopInfoDialog("Networking Error");
            }
        }

        /// <summary>
        /// Starts an asynchronous search and returns at once; UpdateServerSelectMenuItems collects
        /// the result later. It returns false if a search is already running or no signed-in gamer
        /// matches the menu controller. Otherwise it returns true, including after a caught network
        /// or privilege exception.
        /// </summary>
        public bool InitializeClientConnection()
        {
            if (SearchingForServers)
                return false;

            IAmServer = false;
            // Any existing session and found list are disposed first, so this instance holds at
            // most one of each.
            if ((NetSession != null) && (!NetSession.IsDisposed))
            {
                NetSession.Dispose();
            }
            if ((AvailableSessions != null) && (!AvailableSessions.IsDisposed))
            {
                AvailableSessions.Dispose();
            }

            // The placeholder item carries DummyFunc, which UpdateServerSelectMenuItems looks for
            // to tell that the list has not been filled yet.
            Game.MenuMan.ServerSelectMenu.Items.Clear();
            Game.MenuMan.ServerSelectMenu.Items.Add(new MenuItem("Searching for Servers.", DummyFunc, null));

            try
            {
                SignedInGamer gamer = CurrentSignedInGamerForMenuController();
                if (gamer == null)
                    return false;
                // The flag is set only after a gamer is found, so an early false return still
                // allows a new search.
                SearchingForServers = true;

                var localGamers = new SignedInGamer[] { gamer };

                // These five properties match the ones InitializeServerConnection sets on a host,
                // so the find only returns sessions with the same major, minor, build and revision
                // numbers.
                NetworkSessionProperties SearchProperties = new NetworkSessionProperties();
                SearchProperties[0] = GameFrame.GameVersion.Major;
                SearchProperties[1] = GameFrame.GameVersion.Minor;
                SearchProperties[2] = GameFrame.GameVersion.Build;
                SearchProperties[3] = GameFrame.GameVersion.Revision;
                SearchProperties[4] = 0;

                // search for a system link server
                if (IsSystemLink)
                {
                    // System link finds sessions on the local network. Otherwise the search uses
                    // PlayerMatch, the type InitializeServerConnection creates for hosts that are
                    // not system link.
                    FindResult = NetworkSession.BeginFind(NetworkSessionType.SystemLink, localGamers, SearchProperties, null, null);
                }
                else
                {
                    FindResult = NetworkSession.BeginFind(NetworkSessionType.PlayerMatch, localGamers, SearchProperties, null, null);
                }
            }
            catch (NetworkException nne)
            {
                Console.WriteLine("icc " + nne.ToString());
                SearchingForServers = false;
            }
            catch (GamerPrivilegeException gpe)
            {
                Console.WriteLine("icc2 " + gpe.ToString());
                SearchingForServers = false;
            }
            return true;
        }

        /// <summary>
        /// True from the start of BeginFind until EndServerFindCallback finishes. It blocks new
        /// searches and hosting, and it delays the empty-result handling in
        /// UpdateServerSelectMenuItems.
        /// </summary>
        public bool SearchingForServers = false;
        /// <summary>
        /// Pending find handle. InitializeClientConnection sets it, and UpdateServerSelectMenuItems
        /// clears it before the find is ended.
        /// </summary>
        IAsyncResult FindResult;

        /// <summary>
        /// synch the local gamer index on all clients
        /// </summary>
        public void UpdateLocalControllers()
        {
            if (NetSession == null)
                return;

            // Controllers are indexed by position in AllGamers. For each local gamer at index i,
            // the matching LocalNetworkGamer is found by gamertag, and its PlayerIndex picks which
            // physical pad state is copied into Controllers[i]. For example, a local gamer at
            // session index 2 signed in on pad 0 gets pad 0's state in Controllers[2].
            for (int i = 0; i < NetSession.AllGamers.Count; ++i)
            {
                if (NetSession.AllGamers[i].IsLocal)
                {
                    // sync all controllers on all clients
                    foreach (LocalNetworkGamer g in NetSession.LocalGamers)
                    {
                        if (g.Gamertag == NetSession.AllGamers[i].Gamertag) 
                        {
                            int index = (int)g.SignedInGamer.PlayerIndex;

                            Game.GameMan.Controllers[i].PadState.UpdateStateFromPad(GameFrame.CurrentPadState[index]);
                        }
                    }
                }
            }
        }

        // called when a gamer leaves a session
        void RemoveNetworkPlayer(int plindex)
        {
        }

        // find the gamer thats leaving in our list, and remove it
        void RemoveNetworkPlayer(NetworkGamer Leaver)
        {
            // Only the host, and only during an active game, shortens the death pause and
            // unpauses, so the race ends soon after a gamer leaves.
            if (IAmServer)
            {
                if (Game.GameMan.Active)
                {
                    Game.GameMan.DeathPauseTimer = 0.1f; // end the game soon
                    Game.GameMan.Paused = false;
                }
            }

            Game.MenuMan.PopInfoDialog("Player left session");



            // remove the players online wins 
            for (int i = 0; i < NetworkGamerTags.Count; ++i)
            {
                // Example with four slots and the leaver at index 1: slots 2 and 3 move down to 1
                // and 2 in all four arrays, and the last slot's win counts are zeroed. The tag
                // entry is set to null instead of removed, so the list keeps its length and its
                // indices.
                if (NetworkGamerTags[i] == Leaver.Gamertag)
                {
                    for (int j = i; j < MaxPlayers - 1; ++j)
                    {
                        NetworkGamePlayerOnlineWins[j] = NetworkGamePlayerOnlineWins[j + 1];
                        NetworkGamePlayerSessionWins[j] = NetworkGamePlayerSessionWins[j + 1];
                        NetworkGamePlayerShipColourSelection[j] = NetworkGamePlayerShipColourSelection[j + 1];
                        NetworkGamePlayerShipSelection[j] = NetworkGamePlayerShipSelection[j + 1];
                    }
                    NetworkGamePlayerOnlineWins[MaxPlayers - 1] = 0;
                    NetworkGamePlayerSessionWins[MaxPlayers - 1] = 0;
                    NetworkGamerTags[i] = null;

                    RemoveNetworkPlayer(i);
                }
            }
        }

        // called whenever a gamer leaves the session
        public void NetworkSessionPlayerLeft(object sender, GamerLeftEventArgs e)
        {
            RemoveNetworkPlayer(e.Gamer);
        }

        public void OnClientAbandonGameAdjustStats()
        {

        }

        // called when the session ends
        public void NetworkSessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            // Each listed end reason picks the message shown to the player. Any other reason also
            // calls OnClientAbandonGameAdjustStats and then uses the generic connection text.
            switch (e.EndReason)
            {
                case NetworkSessionEndReason.ClientSignedOut:
                    sessionEndMessage = "Client has signed out";
                    break;
                case NetworkSessionEndReason.HostEndedSession:
                    sessionEndMessage = "Host ended session";
                    break;
                case NetworkSessionEndReason.RemovedByHost:
                    sessionEndMessage = "Host removed you";
                    break;
                default:
                    OnClientAbandonGameAdjustStats();
                    sessionEndMessage = "Connection Error";
                    break;
            }

            // adjust stats of others as local player is leaving now
            Game.GameMan.EndGame();
            // Whatever the reason, the game is stopped, the network flag is cleared and the menus
            // return to the game-choice screen with the message on top.
            Game.GameMan.NetworkGame = false;
            Game.MenuMan.ChangeToScreen(Game.MenuMan.GameChoiceScreen);
            Game.MenuMan.ScreenToProgressTo = Game.MenuMan.GameChoiceScreen;
            Game.MenuMan.PopInfoDialog(sessionEndMessage);
        }

        // Event handler
        private void NetworkSessionGameEnded(object sender, GameEndedEventArgs e)
        {
            // on the clients move back to the lobby
            Game.GameMan.GameNet.ClearLocalReadyFlags();

            // Local ready flags are cleared on every peer. Clients then also set a short
            // DeathPauseTimer; the host does not.
            if (!IAmServer)
            {
                Game.GameMan.DeathPauseTimer = 0.01f;
            }
        }

        /// <summary>
        /// Handles an accepted invite and ends any active game first. For another session, it drops
        /// the current session and host role, checks the gamer's profile, reloads that gamer's
        /// records and starts an asynchronous join answered by JoinInvitedCallback. For the current
        /// session, it only adds the gamer locally when no local gamer already has that gamertag.
        /// </summary>
        public void InviteAccepted(object sender, InviteAcceptedEventArgs e)
        {
            if (Game.GameMan.Active) // shutdown current game if we have accepted an invite
            {
                Game.GameMan.EndGame();
            }

            if (!e.IsCurrentSession)
                IAmServer = false;

            // shut down any current session 
            if ((Game.GameMan.GameNet.NetSession != null) && !e.IsCurrentSession)
            {
                // The old session is disposed before the profile check, so a failed check still
                // leaves it closed.
                NetSession.Dispose();
                NetSession = null;
            }

            Game.GameMan.NetworkGame = true;

            // validate the profile is a good one
            if (!Game.MenuMan.ThisPadValidProfileSignedIn(Game.GameMan.GameNet.IsSystemLink, e.Gamer.PlayerIndex))
            {
                Game.MenuMan.ShowInviteFailedSignIn();
                return;
            }

            // Are we being invited into the current session, or going elsewhere?
            if (e.IsCurrentSession)
            {
                // Try to join the session in progress.
                if (Game.GameMan.GameNet.NetSession != null)
                {
                    bool exists = false;
                    foreach (LocalNetworkGamer g in Game.GameMan.GameNet.NetSession.LocalGamers)
                    {
                        if(g.Gamertag == e.Gamer.Gamertag)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if(!exists)
                        Game.GameMan.GameNet.NetSession.AddLocalGamer(e.Gamer);
                }
            }
            else
            {
                // PlayerIndex is 0-based and the selected pad index is 1-based, so pad 0 becomes 1
                // here.
                Game.MenuMan.SelectedPadIndex = (int)e.Gamer.PlayerIndex + 1; // mLastmenucontroller index is 1 based, as agreed
                Game.GameMan.HST().InitHST();


                // setup the HST and PR for this padindex
                string tag = e.Gamer.Gamertag;
                Game.GameMan.PRecord.Clear();
                Game.GameMan.PRecord.LoadPR(false, tag); // from storage

                Game.MenuMan.UpdateTiers();

                var localGamers = new SignedInGamer[] { e.Gamer };

                Game.MenuMan.ScreenToProgressTo = Game.MenuMan.JoiningServerScreen;
                Game.MenuMan.ChangeToScreen(Game.MenuMan.JoiningServerScreen);

                try
                {
                    // If BeginJoinInvited throws, an error dialog is shown and the menu returns to
                    // the game-choice screen; the exception text is kept only in a local.
                    NetworkSession.BeginJoinInvited(localGamers, Game.MenuMan.JoinInvitedCallback, null);
                }
                catch (Exception ex)
                {
                    Game.MenuMan.PopInfoDialog("Error joining game");
                    string exm = ex.Message;
                    Game.MenuMan.ChangeToScreen(Game.MenuMan.GameChoiceScreen);
                }

            }
        }
        
        // Event handler for when a local or remote gamer joins the session.
        private void NetworkSessionGamerJoined(object sender, GamerJoinedEventArgs e)
        {
            // When a remote gamer arrives, this peer moves to the lobby and resends its ship
            // choice so the newcomer learns it.
            if (!e.Gamer.IsLocal)
            {
                Game.MenuMan.ChangeToScreen(Game.MenuMan.LobbyMenu);
                SendShipInfo();
            }

            // sync the player tag - used for race placement storage
            for (int i = 0; i < NetSession.AllGamers.Count; ++i)
            {
                // Tags are rewritten for every session slot on each join, so after every join
                // Controllers[i] carries the tag of AllGamers[i] even if the session order
                // changed.
                Game.GameMan.Controllers[i].PlayerTag = Game.GameMan.Controllers[i].SignedInName = NetSession.AllGamers[i].Gamertag; // focus for gamer pics

            }

            // The host resends map and setup on each join because a newcomer has not seen the
            // earlier broadcasts.
            if (IAmServer)
            {
                SendRaceInfo();
                SendGameSetup();
            }
        }

        /// <summary>
        /// Subscribes this instance's handlers to the session events. Call it once per new session:
        /// each call adds another subscription, and a second call would make every event be handled
        /// twice.
        /// </summary>
        public void SetCallbacks()
        {
            NetSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(NetworkSessionEnded);
            NetSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(NetworkSessionPlayerLeft);
            NetSession.GamerJoined += new EventHandler<GamerJoinedEventArgs>(NetworkSessionGamerJoined);
            NetSession.GameEnded += new EventHandler<GameEndedEventArgs>(NetworkSessionGameEnded);
        }

        /// <summary>
        /// Returns the signed-in gamer whose PlayerIndex is one less than the 1-based
        /// mLastMenuController. With mLastMenuController 2 it returns the gamer on PlayerIndex.Two
        /// (value 1), or null if nobody is signed in there.
        /// </summary>
        private SignedInGamer CurrentSignedInGamerForMenuController()
        {
            foreach (SignedInGamer g in SignedInGamer.SignedInGamers)
            {
                // MasterClearMan sets the player index for that controller at startup
                if ((int)g.PlayerIndex == Game.MenuMan.mLastMenuController - 1)
                {
                    return g;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts hosting a new multiplayer session.
        /// </summary>
        public bool InitializeServerConnection()
        {
            // Refuses while a search is running. Otherwise any existing session and found list are
            // disposed before the new session is created.
            if (SearchingForServers)
                return false;

            if ((NetSession != null) && (!NetSession.IsDisposed))
            {
                NetSession.Dispose();
            }
            if ((AvailableSessions != null) && (!AvailableSessions.IsDisposed))
            {
                AvailableSessions.Dispose();
            }

            // IAmServer is set before the gamer check, so a false return still leaves it true.
            IAmServer = true;

            SignedInGamer gamer = CurrentSignedInGamerForMenuController();
            if (gamer == null)
                return false;

            // Properties 0 to 3 carry the version and property 4 is 0, matching what
            // InitializeClientConnection searches with.
            NetworkSessionProperties CreationProperties = new NetworkSessionProperties();
            // Set some custom session properties, so other players can search
            // based on the game version.
            CreationProperties[0] = GameFrame.GameVersion.Major;
            CreationProperties[1] = GameFrame.GameVersion.Minor;
            CreationProperties[2] = GameFrame.GameVersion.Build;
            CreationProperties[3] = GameFrame.GameVersion.Revision;
            CreationProperties[4] = 0;

            var localGamers = new SignedInGamer[] { gamer } ;

            // A private server reserves MaxPlayers - 1 of the MaxPlayers slots as private, which
            // is 3 of 4 with the defaults. System link and public sessions reserve none.
            if (IsSystemLink)
                NetSession = NetworkSession.Create(NetworkSessionType.SystemLink, localGamers, MaxPlayers, 0, CreationProperties);
            else if (IsPrivateServer)
                NetSession = NetworkSession.Create(NetworkSessionType.PlayerMatch, localGamers, MaxPlayers, MaxPlayers - 1, CreationProperties);
            else
                NetSession = NetworkSession.Create(NetworkSessionType.PlayerMatch, localGamers, MaxPlayers, 0, CreationProperties);

            // The simulated values are applied once here. The client side later reads
            // NetSession.SimulatedLatency back when estimating latency.
            NetSession.SimulatedLatency = SimulatedLatency;
            NetSession.SimulatedPacketLoss = SimulatedPacketLoss;
            
            SetCallbacks();

            return true;
        }

        /// <summary>
        /// True only for a live session and an index inside AllGamers.
        /// </summary>
        public bool IsValidController(int Index)
        {
            if (NetSession == null || NetSession.IsDisposed)
                return false;
            if (Index < 0 || Index >= NetSession.AllGamers.Count)
                return false;

            return true;
        }

        public bool IsLocalGamer(int Index)
        {
            if (NetSession == null || NetSession.IsDisposed)
                return false;
            if (Index < 0 || Index >= NetSession.AllGamers.Count)
                return false;
            
            if (NetSession.AllGamers[Index].IsLocal)
                return true;

            return false;
        }

        // find LocalNetworkGamer matching 
        LocalNetworkGamer GetLocalGamerFromAllGamer(NetworkGamer Gamer)
        {
            // Matches by gamertag because AllGamers yields NetworkGamer entries, while sending
            // needs the LocalNetworkGamer. Returns null when no local gamer has that tag.
            foreach (LocalNetworkGamer g in NetSession.LocalGamers)
            {
                if (g.Gamertag == Gamer.Gamertag)
                    return g;
            }
            return null;
        }

        // client sends its controller state to the server
        private void SendClientStatePacket()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // find our controller state and send to all
            for (int i = 0; i < NetSession.AllGamers.Count; ++i)
            {
                // Each local gamer's packet holds: command byte, move vector packed as two half
                // floats in one uint, button state, right trigger, packed position and armour. The
                // ClientState handler in UpdateNetworkGame reads these in the same order, so both
                // sides must change together.
                if (NetSession.AllGamers[i].IsLocal)
                {
                    ClientMsgToSend.Writer.Write((byte)Command.ClientState);

                    // HalfVector2 stores each axis as a 16-bit float, so the vector fits in one
                    // uint at the cost of precision.
                    HalfVector2 Move = new HalfVector2(Game.GameMan.Controllers[i].PadState.MoveVec.X, Game.GameMan.Controllers[i].PadState.MoveVec.Y);

                    ClientMsgToSend.Writer.Write(Move.PackedValue);
                    ClientMsgToSend.Writer.Write(Game.GameMan.Controllers[i].PadState.ButState);
                    ClientMsgToSend.Writer.Write(Game.GameMan.Controllers[i].PadState.RightTrigger);
                    uint pos = GetPosAsInt(Game.GameMan.Players[i].Pos);
                    ClientMsgToSend.Writer.Write(pos);
                    ClientMsgToSend.Writer.Write(Game.GameMan.Players[i].ArmourLevel);

                    LocalNetworkGamer gamer = GetLocalGamerFromAllGamer(NetSession.AllGamers[i]);
                    if (gamer != null)
                    {
                        SendData(gamer, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), GeneralSendOptions, eSendTo.eEveryOne);
                        ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
                    }

                }
            }
        }

        /// <summary>
        /// Packs a 3D position's X and Y into one byte each over the range -5 to world size + 5,
        /// with X in the high byte. With WorldDims.X of 1000, X = 495 gives 255 * 500 / 1010 =
        /// 126.2, stored as 126. Values at or below -5 become 0, and values above the upper bound
        /// become 255.
        /// </summary>
        private ushort GetPosAsShort(Vector3 Pos)
        {
            byte one = 0;
            byte two = 0;
            if (Pos.X > -5)
            {
                if (Pos.X > Game.GameMan.WorldDims.X + 5)
                {
                    one = 255;
                }
                else
                    one = (byte)(255.0f * (Pos.X + 5) / (Game.GameMan.WorldDims.X + 10));
            }

            if (Pos.Y > -5)
            {
                if (Pos.Y > Game.GameMan.WorldDims.Y + 5)
                {
                    two = 255;
                }
                else
                    two = (byte)(255.0f * (Pos.Y + 5) / (Game.GameMan.WorldDims.Y + 10));
            }

            ushort data = (ushort)((one << 8) | two);
            return data;
        }

        /// <summary>
        /// Packs X and Y into 16 bits each over the range 0 to world size, with X in the high half.
        /// With WorldDims.X of 1000, X = 250 gives 65535 * 250 / 1000 = 16383.75, truncated to
        /// 16383. Zero or negative becomes 0 and anything past the edge becomes 65535, so positions
        /// outside the world are clamped.
        /// </summary>
        private uint GetPosAsInt(Vector2 Pos)
        {
            ushort one = 0;
            ushort two = 0;
            if (Pos.X > 0)
            {
                if (Pos.X > Game.GameMan.WorldDims.X)
                {
                    one = 65535;
                }
                else
                    one = (ushort)(65535.0f * (Pos.X) / Game.GameMan.WorldDims.X);
            }

            if (Pos.Y > 0)
            {
                if (Pos.Y > Game.GameMan.WorldDims.Y)
                {
                    two = 65535;
                }
                else
                    two = (ushort)(65535.0f * (Pos.Y) / Game.GameMan.WorldDims.Y);
            }

            // one is promoted to int for the shift. 65535 << 16 sets the sign bit, and the
            // unsigned cast keeps the same bits, 0xFFFF0000.
            uint data = (uint)(one << 16) | two;
            return data;
        }

        /// <summary>
        /// Inverse of GetPosAsInt: the high half scales back to X and the low half to Y, in world
        /// units. Continuing the example, 16383 / 65535 * 1000 is about 249.99, so a round trip
        /// loses up to one step of world size / 65535.
        /// </summary>
        private void GetPosFromInt(uint PosValue, ref Vector2 Pos)
        {
            uint pos1 = (PosValue & 0xffff0000) >> 16;
            uint pos2 = PosValue & 0x0000ffff;

            float p1 = (float)pos1 / 65535.0f;
            float p2 = (float)pos2 / 65535.0f;

            Pos.X = p1 * Game.GameMan.WorldDims.X;
            Pos.Y = p2 * Game.GameMan.WorldDims.Y;
        }

        /// <summary>
        /// Inverse of GetPosAsShort. It writes only X and Y, leaving Z as passed in. Byte 126 with
        /// WorldDims.X of 1000 decodes to -5 + 126 / 255 * 1010, about 494.06.
        /// </summary>
        private void GetPosFromShort(ushort PosValue, ref Vector3 Pos)
        {
            ushort pos1 = (ushort)((PosValue & 0xff00) >> 8);
            ushort pos2 = (ushort)(PosValue & 0x00ff);

            float p1 = (float)pos1 / 255.0f;
            float p2 = (float)pos2 / 255.0f;

            Pos.X = -5.0f + p1 * (Game.GameMan.WorldDims.X + 10);
            Pos.Y = -5.0f + p2 * (Game.GameMan.WorldDims.Y + 10);
        }

        /// <summary>
        /// Host only: sends the map and the setup so clients have them before the game starts.
        /// </summary>
        public void PreStartNetworkGame()
        {
            if (IAmServer)
            {
                SendRaceInfo();
                SendGameSetup();
            }
        }


        // called from GameMan on starting a network game
        // after SimpleHitPlayers has been called for all players
        public void StartNetworkGame()
        {
            // Records every gamer's tag and resets ServerTimer, the ready flags and all send and
            // receive marks. The first full state then goes out once 100 ms of ServerTimer have
            // passed, and any received timestamp above 0 is accepted.
            NetworkGamerTags.Clear();
            foreach (NetworkGamer N in NetSession.AllGamers)
            {
                NetworkGamerTags.Add(N.Gamertag);
            }
            ServerTimer = 0;
            for (int i = 0; i < MaxPlayers; ++i)
            {
                ReadyToStartGame[i] = false;
                LastClientStateReceivedTimestamp[i] = 0;
            }
            lastfullstatereceivetimestamp = 0;
            lastpartstatereceivetimestamp = 0;
            lastfullstatesendtimestamp = (uint)ServerTimer;
            lastclientstatesendtimestamp = (uint)ServerTimer;
            lastpartstatesendtimestamp = (uint)ServerTimer;
        }

        /// <summary>
        /// Clears the session-level IsReady flag of local gamers only; remote flags change when
        /// those peers clear their own.
        /// </summary>
        public void ClearLocalReadyFlags()
        {
            foreach (LocalNetworkGamer G in NetSession.LocalGamers)
            {
                G.IsReady = false;
            }
        }


        public void SetLocalReadyFlags()
        {
            foreach (LocalNetworkGamer G in NetSession.LocalGamers)
            {
                G.IsReady = true;
            }
        }
        /// <summary>
        /// Returns true when there is no session. Otherwise it first requires every gamer's
        /// IsReady. If all are ready and this host's session is still in the lobby, it calls
        /// StartGame as a side effect, so calling this check can start the game. It then requires
        /// the ReadyToStartGame flag for each session slot.
        /// </summary>
        public bool EverybodyReady()
        {
            if (NetSession == null)
                return true;

            foreach (NetworkGamer G in NetSession.AllGamers)
            {
                if (G.IsReady == false)
                    return false;
            }
            /// only the host can start the session
            if(NetSession.SessionState == NetworkSessionState.Lobby && IAmServer)
                NetSession.StartGame();

            for (int i = 0; i < NetSession.AllGamers.Count; ++i)
            {
                if (ReadyToStartGame[i] == false)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// eServer sends only to NetSession.Host. Both other values call the overload without a
        /// recipient, which sends to every gamer in the session.
        /// </summary>
        private void SendData(LocalNetworkGamer gamer, byte[] data, int offset, int count, SendDataOptions SendOptions, eSendTo SendTo)
        {
            if (SendTo == eSendTo.eServer)
            {
                gamer.SendData(data, offset, count, SendOptions, NetSession.Host);
            }
            else if (SendTo == eSendTo.eEveryOne)
            {
                gamer.SendData(data, offset, count, SendOptions);
            }
            else if (SendTo == eSendTo.eEveryOneIncludingMyself)
            {
                gamer.SendData(data, offset, count, SendOptions);
            }
        }

        /// <summary>
        /// Final part of the game countdown, send to all bar Me
        /// </summary>
        public void SendReadyForStart()
        {
            // One reliable ready message goes out per local gamer, all from the same written
            // bytes. The writer is rewound only after the loop, so every local gamer sends the
            // complete command.
            if (NetSession.AllGamers.Count == 0)
                return;

            ClientMsgToSend.Writer.Write((byte)Command.ReadyToStartGame);
            foreach (LocalNetworkGamer G in NetSession.LocalGamers)
                SendData(G, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eEveryOne);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Tells everyone to skip the countdown, with the current game time
        /// </summary>
        public void SendSkipCountDown()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // The sender's total game time in milliseconds follows the command byte. The host
            // sends this when the ready message that completes the set arrives.
            ClientMsgToSend.Writer.Write((byte)Command.SkipCountdown);
            ClientMsgToSend.Writer.Write((uint)GameFrame.CurrentGameTime.TotalGameTime.TotalMilliseconds);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eEveryOne);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        // Race over , on post game screen to lobby screen
        public void SendRestartGame()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            ClientMsgToSend.Writer.Write((byte)Command.RestartGame);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eEveryOne);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        public void SendClientRaceTimeOut()
        {
            // Does nothing outside a network game. The command goes only to the host, which
            // answers everyone with ServerRaceTimeOut.
            if (!Game.GameMan.NetworkGame)
                return;

            if (NetSession.AllGamers.Count == 0)
                return;

            ClientMsgToSend.Writer.Write((byte)Command.ClientRaceTimeOut);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eServer);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        public void SendServerRaceTimeOut()
        {
            if (!Game.GameMan.NetworkGame)
                return;

            if (NetSession.AllGamers.Count == 0)
                return;

            ClientMsgToSend.Writer.Write((byte)Command.ServerRaceTimeOut);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            // Every receiver in an active game marks its local player BurntOut if it is still
            // InProgress, and reports the new state.
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eEveryOneIncludingMyself);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        public void SendClientRestartGame()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // Asks the host to restart; the host restarts locally and broadcasts RestartGame.
            ClientMsgToSend.Writer.Write((byte)Command.ClientRestartGameRequest);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eServer);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// post race screen option on clients , to return to lobby. 
        /// </summary>
        public void SendClientReturnToLobbyRequest()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // The host acts on this only while it is on the post-game screen and its
            // DeathPauseTimer is below 0.
            ClientMsgToSend.Writer.Write((byte)Command.ClientReturnToLobbyRequest);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eServer);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        public void SendClientQuitRace()
        {
            // Unlike the other senders, this one also checks for a null or ended session, so it
            // can be called while the session is closing.
            if (NetSession == null || NetSession.AllGamers.Count == 0 || NetSession.SessionState == NetworkSessionState.Ended)
                return;

            ClientMsgToSend.Writer.Write((byte)Command.ClientQuitRaceRequest);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eServer);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }


        // colour and ship selection data
        public void SendGameSetup()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // Layout: command, a byte with the gamer count, four ints per gamer (colour, ship,
            // session wins, online wins), then the AI seed. A fresh seed is drawn on every call,
            // so each setup broadcast moves the host to a new seed that clients copy on receipt.
            ClientMsgToSend.Writer.Write((byte)Command.GameSetup);
            ClientMsgToSend.Writer.Write((byte)(NetSession.AllGamers.Count));
            for (int i = 0; i < NetSession.AllGamers.Count; ++i)
            {
                ClientMsgToSend.Writer.Write(NetworkGamePlayerShipColourSelection[i]);
                ClientMsgToSend.Writer.Write(NetworkGamePlayerShipSelection[i]);
                ClientMsgToSend.Writer.Write(NetworkGamePlayerSessionWins[i]);
                ClientMsgToSend.Writer.Write(NetworkGamePlayerOnlineWins[i]);
            }
            // seed for Z
            Game.GameMan.AIRandomSeed = Game.GameMan.LevelRandom.Next();
            ClientMsgToSend.Writer.Write(Game.GameMan.AIRandomSeed);


            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eEveryOne);

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Sends the selected map to all gamers
        /// </summary>
        public void SendRaceInfo()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // The map index follows the command byte, and receivers pass it to SetMap. This sender
            // calls the gamer's SendData directly, which sends to all gamers in the session.
            ClientMsgToSend.Writer.Write((byte)Command.RaceInfo);
            ClientMsgToSend.Writer.Write(Game.MenuMan.mapSelection);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            gamerToSendFrom.SendData(ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable);
            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Host only. The first player in Players order with FinalRacePosition 1 and a session slot
        /// gets one more session win; the updated totals are then broadcast and the loop stops. If
        /// no player finished first, nothing is sent.
        /// </summary>
        public void UpdateSessionStats()
        {
            // this is a one player wins this session event
            if (IAmServer)
            {
                for (int i = 0; i < Game.GameMan.Players.Count; ++i)
                {
                    Player P = Game.GameMan.Players[i];
                    if (P.FinalRacePosition == 1 && i < NetSession.AllGamers.Count)
                    {
                        NetworkGamePlayerSessionWins[i] += 1;
                        SendGameSetup();
                        return;
                    }
                }
            }
        }

        public void SendProgresstoPostGameInGame()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // Tells all peers to go to the in-game post-game screen; each receiver ignores the
            // copy it sent itself.
            ClientMsgToSend.Writer.Write((byte)Command.ProgresstoPostGameInGame);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            gamerToSendFrom.SendData(ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable);
            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Sent from each client as they join lobby and when they make selections
        /// </summary>
        public void SendShipInfo()
        {
            if (NetSession.AllGamers.Count == 0)
                return;

            // Sends the ship model, colour and online wins of the menu player at SelectedPadIndex.
            // Receivers store them in the slot of the sender's AllGamers index, so no index is
            // sent.
            ClientMsgToSend.Writer.Write((byte)Command.ShipInfo);
            ClientMsgToSend.Writer.Write(Game.MenuMan.MenuPlayers[Game.MenuMan.SelectedPadIndex].shipModel);
            ClientMsgToSend.Writer.Write(Game.MenuMan.MenuPlayers[Game.MenuMan.SelectedPadIndex].ColourChoice);
            ClientMsgToSend.Writer.Write(Game.GameMan.PRecord.NumOnlineWins);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            gamerToSendFrom.SendData(ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable);
            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Writes the command and the host time. Receivers use the timestamp only to refresh their
        /// clock offset and latency estimate.
        /// </summary>
        private void SendPartGameStatePacket(uint time)
        {
            ClientMsgToSend.Writer.Write((byte)Command.PartGameState);
            ClientMsgToSend.Writer.Write(time);

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), GeneralSendOptions, eSendTo.eEveryOne);

            if (!PartSizeReported)
            {
                PartSizeReported = true;
            }

            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Appends one player's packed position and armour to the shared buffer, plus AI boost time
        /// for players with a negative PadIndex. The FullGameState reader decides on that extra
        /// field with the same PadIndex test, so both peers need the same players in the same
        /// order.
        /// </summary>
        private void WriteToBuff(Player P, Data msgToSend)
        {
            uint pos = GetPosAsInt(P.Pos);
            ClientMsgToSend.Writer.Write(pos);
            ClientMsgToSend.Writer.Write(P.ArmourLevel);

            if (P.PadIndex < 0)
            {
                ClientMsgToSend.Writer.Write(P.AIBoostTime);
            }
        }

        /// <summary>
        /// Linear search by reference. Returns 0, the first player's index, when P is not in
        /// Players.
        /// </summary>
        private int GetIndexFromPlayer(Player P)
        {
            for (int i = 0; i < Game.GameMan.Players.Count; ++i)
            {
                if (Game.GameMan.Players[i] == P)
                    return i;
            }
            return 0;
        }

        // send our local player race state info for all remote players
        public void SendClientRaceStateUpdate(Player P)
        {
            // Layout: command, player index as an int, race state as a byte, and for PostGame a
            // float of seconds. Sprint races send LapTimes[0]; others send LapTimes[LapNumber -
            // 2], the slot the receiver writes after setting LapNumber to laps + 1. With 3 laps,
            // LapNumber is 4 and the index is 2.
            ClientMsgToSend.Writer.Write((byte)Command.ClientRaceStateUpdate);

            ClientMsgToSend.Writer.Write(GetIndexFromPlayer(P));
            ClientMsgToSend.Writer.Write((byte)P.PlayerRaceState);

            // if during post gameplay
            if (P.PlayerRaceState == GameManager.eGameState.PostGame)
            {
                if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                {
                    ClientMsgToSend.Writer.Write((float)P.LapTimes[0].TotalSeconds);
                }
                else
                {
                    ClientMsgToSend.Writer.Write((float)P.LapTimes[P.LapNumber - 2].TotalSeconds);
                }
            }

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), SendDataOptions.Reliable, eSendTo.eEveryOne);
            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Full snapshot: command, host ServerTimer in milliseconds, then WriteToBuff for every
        /// player in Players order.
        /// </summary>
        private void SendFullGameStatePacket(uint time)
        {
            ClientMsgToSend.Writer.Write((byte)Command.FullGameState);
            ClientMsgToSend.Writer.Write(time);
            foreach (Player P in Game.GameMan.Players)
            {
                WriteToBuff(P, ClientMsgToSend);
            }

            LocalNetworkGamer gamerToSendFrom = NetSession.LocalGamers[0];
            SendData(gamerToSendFrom, ClientMsgToSend.RawData(), 0, ClientMsgToSend.DataLength(), GeneralSendOptions, eSendTo.eEveryOne);

            if (!FullSizeReported)
            {
                FullSizeReported = true;
            }
            ClientMsgToSend.Writer.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Host clock in milliseconds. StartNetworkGame zeroes it and UpdateNetworkServer advances
        /// it by elapsed game time; send timestamps are its value cast to uint.
        /// </summary>
        public double ServerTimer = 0;

        private bool FullSizeReported = false;
        private bool ClientSizeReported = false;
        private bool PartSizeReported = false;

        /// <summary>
        /// Reference search in AllGamers. Returns -1 when the gamer is not in the session, so
        /// callers must check before indexing.
        /// </summary>
        public int GetIndexFromNetworkGamer(NetworkGamer N)
        {
            for (int i = 0; i < NetSession.AllGamers.Count; ++i)
                if (N == NetSession.AllGamers[i])
                    return i;
            return -1;
        }

        /// <summary>
        /// update netsession for host, this is server , once EUD is set. 
        /// </summary>
        public void UpdateNetSession()
        {
            if (NetSession == null || NetSession.IsDisposed)
                return;

            // Update our locally controlled gamers with their latest input data.
            bool bFailed = false;
            // The session is locked while it updates, so other code that locks the same object
            // does not run at the same time. A failed update only adds to the count; the session
            // is dropped once the count exceeds 5, on the sixth consecutive failure, and any
            // success resets the count.
            try
            {
                // Run the sessions update loop.
                lock (Game.GameMan.GameNet.NetSession)
                {
                    Game.GameMan.GameNet.NetSession.Update();
                }
            }
            catch (Exception)
            {
                ++ExceptionCount;
                bFailed = true;
            }
            if (bFailed)
            {
                if (ExceptionCount > 5)
                {
                    Game.MenuMan.PopInfoDialog("Networking Error, session ending");
                    // After this, NetSession is null. Callers such as UpdateNetworkGame recheck it
                    // after each UpdateNetSession call for that reason.
                    Game.GameMan.GameNet.NetSession.Dispose();
                    Game.GameMan.GameNet.NetSession = null;
                    Game.GameMan.EndGame();
                    Game.GameMan.NetworkGame = false;
                    Game.MenuMan.ChangeToScreen(Game.MenuMan.GameChoiceScreen);
                    Game.MenuMan.ScreenToProgressTo = Game.MenuMan.GameChoiceScreen;
                    Game.MenuMan.PopInfoDialog(sessionEndMessage);
                }
            }
            else
                ExceptionCount = 0;
        }

        /// <summary>
        /// callec from GameManager.Update 
        /// </summary>
        public void UpdateNetworkServer()
        {
            // Runs each frame on every peer: it pumps the session and advances ServerTimer. On the
            // host it then either streams state once everyone is ready or keeps sending ready
            // messages. Example: with the last full send at 400 and ServerTimer at 505, 105 > 100,
            // so a full state is sent and both host marks move to 505.
            if (NetSession == null || NetSession.IsDisposed)
                return;

            // Update our locally controlled gamers with their latest input data.

            UpdateNetSession();

            ServerTimer += GameFrame.CurrentGameTime.ElapsedGameTime.TotalMilliseconds;

            if (IAmServer)
            {
                if (EverybodyReady())
                {
                    double elapsedTime = ServerTimer;
                    if (elapsedTime - lastfullstatesendtimestamp > FULL_STATE_SEND_DELAY || SendFullPositionChangeMessage)
                    {
                        lastpartstatesendtimestamp = lastfullstatesendtimestamp = (uint)elapsedTime;
                        SendFullGameStatePacket((uint)elapsedTime);
                        SendFullPositionChangeMessage = false; // next only on explicit state changes
                    }
                    else if (elapsedTime - lastpartstatesendtimestamp > PART_STATE_SEND_DELAY && Game.GameMan.Active)
                    {
                        lastpartstatesendtimestamp = (uint)elapsedTime;
                    }
                }
                else
                {
                    // While any ready flag is missing, the host resends its ready message every
                    // frame.
                    SendReadyForStart();
                }
            }

            // Rechecked because UpdateNetSession may have disposed the session above.
            if (NetSession == null || NetSession.IsDisposed)
                return;

            UpdateNetSession();
        }

        /// <summary>
        /// True only while the game is active; most received commands are gated on it.
        /// </summary>
        private bool ReadyForGameUpdate()
        {
            if (!Game.GameMan.Active)
                return false;
            return true;
        }

        /// <summary>
        /// Runs each frame on every peer: it pumps the session, sends ready and controller state,
        /// then drains each local gamer's queue and dispatches every packet by its first byte. A
        /// packet whose guard fails is skipped without reading the rest, and the reader is reset to
        /// 0 before each receive.
        /// </summary>
        public void UpdateNetworkGame()
        {
            HalfVector2 Swap = new HalfVector2();

            if (NetSession == null || NetSession.IsDisposed)
                return;

            UpdateNetSession();

            //if we have spawned a player , and in a game, ensure he gets redispatched if we are a client and EUD
            if (!IAmServer && Game.GameMan.Active)
            {
                // Clients keep sending ready while any flag is still missing.
                if (!EverybodyReady())
                {
                    SendReadyForStart();
                }
            }

            if (Game.GameMan.Active)
            {
                // Paced by total game time: with the last send at 10000 ms, a frame at 10031 ms
                // sends and a frame at 10030 ms does not.
                if (GameFrame.CurrentGameTime.TotalGameTime.TotalMilliseconds - lastclientstatesendtimestamp > CLIENT_SEND_DELAY)
                {
                    lastclientstatesendtimestamp = (uint)GameFrame.CurrentGameTime.TotalGameTime.TotalMilliseconds;
                    SendClientStatePacket();
                }
            }

            if (NetSession == null || NetSession.IsDisposed)
                return;

            UpdateNetSession();
            if (NetSession == null || NetSession.IsDisposed)
                return;


            // Commands guarded by firstMessage are acted on only while draining the first local
            // gamer's queue. The flag becomes false after that gamer's loop, so with several local
            // gamers a broadcast that each of them receives is applied once.
            bool firstMessage = true;

            // Read any packets that have arrived from remote gamers.
            foreach (LocalNetworkGamer G in NetSession.LocalGamers)
            {
                while (G.IsDataAvailable)
                {
                    // Rewound before each receive so the reader starts at the command byte of the
                    // new packet, which ReceiveData copies into LastGamePacket.
                    msgNetRec.Reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    NetworkGamer sender;
                    G.ReceiveData(LastGamePacket, out sender);

                    Command netCommand = (Command)msgNetRec.Reader.ReadByte();

                    if (netCommand == Command.FullGameState)
                    {
                        // Only the server should send these, and we never need to handle
                        // packets that we sent ourselves.
                        if (!NetSession.IsHost && ReadyForGameUpdate())
                        {
                            uint timestamp = msgNetRec.Reader.ReadUInt32();

                            if (timestamp > lastfullstatereceivetimestamp)
                            {
                                // syncing server and client clock phase
                                // server and client may have different frame rates
                                // so we will characterise clients on receiving full state updates
                                TimeSpan servTime = GameFrame.CurrentGameTime.TotalGameTime;
                                // actualClockDelay is local game time minus host ServerTimer, so
                                // it absorbs both the clock offset and the transit time. Example:
                                // local 50000 ms and timestamp 49800 give 200. If the 100-sample
                                // average is 180, clockError is 20, and latency becomes simulated
                                // latency plus half the round trip plus 20 ms.
                                float actualClockDelay = (float)servTime.TotalMilliseconds - timestamp;

                                clockDelta.AddValue(actualClockDelay);

                                float clockError = (actualClockDelay - clockDelta.AverageValue);

                                // Accepting a full state also advances the part mark, so older
                                // part packets are discarded.
                                lastfullstatereceivetimestamp = timestamp;
                                if (timestamp > lastpartstatereceivetimestamp)
                                    lastpartstatereceivetimestamp = timestamp;

                                latency = NetSession.SimulatedLatency + TimeSpan.FromTicks(sender.RoundtripTime.Ticks / 2);

                                // take care if we correct too far
                                if (clockError < 1000)
                                {
                                    latency += TimeSpan.FromMilliseconds(clockError);
                                }

                                // A large negative clock error can pull latency below zero, so it
                                // is floored at 0.
                                if (latency.TotalSeconds < 0)
                                {
                                    latency = TimeSpan.FromMilliseconds(0);
                                }

                                TimeSpan tick = TimeSpan.FromTicks(sender.RoundtripTime.Ticks);

                                // Every player's fields are read, including local players', so the
                                // reader stays aligned with WriteToBuff. Only remote players take
                                // the received position and armour.
                                for (int pIndex = 0; pIndex < Game.GameMan.Players.Count; ++pIndex)
                                {
                                    Player P = Game.GameMan.Players[pIndex];

                                    Vector2 Pos = new Vector2();
                                    GetPosFromInt(msgNetRec.Reader.ReadUInt32(), ref Pos);
                                    float ArmourLevel = msgNetRec.Reader.ReadSingle();
                                    // The AI boost field exists only for players with a negative
                                    // PadIndex, mirroring WriteToBuff.
                                    if (P.PadIndex < 0)
                                        P.AIBoostTime = msgNetRec.Reader.ReadSingle();

                                    if (!P.IsLocal)
                                    {
                                        P.SetPos(ref Pos);
                                        P.ArmourLevel = ArmourLevel;
                                    }
                                }

                            }
                        }
                    }

                    if (netCommand == Command.ClientRaceStateUpdate)
                    {
                        if (firstMessage)
                        {
                            // The index is checked against Players before use; an out-of-range
                            // value drops the rest of the message.
                            int pindex = msgNetRec.Reader.ReadInt32();
                            if (pindex >= 0 && pindex < Game.GameMan.Players.Count)
                            {
                                Player P = Game.GameMan.Players[pindex];
                                GameManager.eGameState state = (GameManager.eGameState)msgNetRec.Reader.ReadByte();

                                P.PlayerRaceState = state;

                                switch (P.PlayerRaceState)
                                {
                                    case GameManager.eGameState.PostGame:

                                        if (Game.GameMan.GameType == GameManager.eGameType.eSprint)
                                        {
                                            P.LapTimes[0] = TimeSpan.FromSeconds(msgNetRec.Reader.ReadSingle());
                                        }
                                        else
                                        {
                                            // Non-sprint receivers set LapNumber to laps + 1 and
                                            // store the time at LapNumber - 2, matching the
                                            // sender. With 3 laps this is LapTimes[2].
                                            P.LapNumber = Game.GameMan.CurLevelInfo.NumLaps + 1;
                                            P.LapTimes[P.LapNumber - 2] = TimeSpan.FromSeconds(msgNetRec.Reader.ReadSingle());
                                        }

                                        break;
                                }
                            }
                        }
                    }

                    if (netCommand == Command.ReadyToStartGame)
                    {
                        if (firstMessage)
                        {
                            // bWasReady is taken before the sender is recorded, so the host sends
                            // SkipCountdown only on the message that completes the set, not on
                            // later repeats. EverybodyReady may also start the session game as a
                            // side effect here.
                            bool bWasReady = EverybodyReady();

                            // A sender not found in AllGamers gives -1 and is ignored.
                            int pindex = GetIndexFromNetworkGamer(sender);
                            if (pindex != -1)
                                ReadyToStartGame[pindex] = true;

                            if (IAmServer && !bWasReady && EverybodyReady()) // when the last one comes in we can send skip countdown
                            {
                                SendSkipCountDown();
                            }
                        }
                    }

                    if (netCommand == Command.PartGameState)
                    {
                        // Only the host should send these, and we shouldn't receive packets
                        // that we sent ourselves.
                        if (Game.GameMan.Active && !NetSession.IsHost && !sender.IsLocal && ReadyForGameUpdate())
                        {
                            uint timestamp = msgNetRec.Reader.ReadUInt32();

                            if (timestamp > lastpartstatereceivetimestamp)
                            {
                                TimeSpan servTime = GameFrame.CurrentGameTime.TotalGameTime;

                                float TicksMissed = 0;

                                // synching of clocks
                                float actualClockDelay = ((float)servTime.TotalMilliseconds - TicksMissed) - timestamp;

                                clockDelta.AddValue(actualClockDelay);

                                float clockError = (actualClockDelay - clockDelta.AverageValue);

                                latency = NetSession.SimulatedLatency + TimeSpan.FromTicks(sender.RoundtripTime.Ticks / 2);

                                // take care if we correct too far
                                if (clockError < 1000)
                                {
                                    latency += TimeSpan.FromMilliseconds(clockError);
                                }

                                if (latency.TotalSeconds < 0)
                                {
                                    latency = TimeSpan.FromMilliseconds(0);
                                }

                                lastpartstatereceivetimestamp = timestamp;
                            }
                        }
                    }

                    if (netCommand == Command.GameSetup)
                    {
                        if (firstMessage)
                        {
                            if (!sender.IsLocal)
                            {
                                // Entries beyond this peer's gamer count still have their four
                                // ints read, so the AI seed after them comes from the right
                                // offset. Example: a count of 4 with only 3 local slots reads slot
                                // 3's values and drops them.
                                int ngPlayers = msgNetRec.Reader.ReadByte();
                                for (int i = 0; i < ngPlayers; ++i)
                                {
                                    if (i < NetSession.AllGamers.Count)
                                    {
                                        NetworkGamePlayerShipColourSelection[i] = msgNetRec.Reader.ReadInt32();
                                        NetworkGamePlayerShipSelection[i] = msgNetRec.Reader.ReadInt32();
                                        NetworkGamePlayerSessionWins[i] = msgNetRec.Reader.ReadInt32();
                                        if (NetSession.AllGamers[i].IsLocal)
                                            msgNetRec.Reader.ReadInt32(); // disregard online wins of local player, already set in MenuMan.UpdateTier()
                                        else
                                            NetworkGamePlayerOnlineWins[i] = msgNetRec.Reader.ReadInt32(); // just use remote online wins for tier colour

                                    }
                                    else
                                    {
                                        // player who left
                                        msgNetRec.Reader.ReadInt32();
                                        msgNetRec.Reader.ReadInt32();
                                        msgNetRec.Reader.ReadInt32();
                                        msgNetRec.Reader.ReadInt32();
                                    }

                                }
                                // Clients copy the host's seed, so host and client hold the same
                                // AIRandomSeed after each setup message.
                                Game.GameMan.AIRandomSeed = msgNetRec.Reader.ReadInt32();
                            }

                        }
                    }

                    if (netCommand == Command.SkipCountdown)
                    {
                        if (ReadyForGameUpdate())
                        {
                            if (firstMessage && EverybodyReady()) // we can finish an empty server, then have someone come in
                            {
                                Game.GameMan.SkipCountDown();
                            }
                        }
                    }

                    if (netCommand == Command.RestartGame)
                    {
                        if (ReadyForGameUpdate())
                        {
                            if (firstMessage)
                            {
                                if (!sender.IsLocal) // we already did this locally
                                {
                                    Game.MenuMan.InGameMenu.IsHidden = true;
                                    Game.GameMan.Paused = false;
                                    Game.MenuMan.ChangeToScreen(Game.MenuMan.InGameMenu);
                                    Game.GameMan.RestartRace();
                                }
                            }
                        }
                    }

                    if (netCommand == Command.ClientQuitRaceRequest)
                    {
                        if (ReadyForGameUpdate())
                        {
                            if (IAmServer) // only the server gets this 
                            {
                                if (firstMessage)
                                {
                                    Game.GameMan.DeathPauseTimer = 0.01f;
                                }
                            }
                        }
                    }

                    // sent to server when a client hits return to lobby on post game screen
                    if (netCommand == Command.ClientReturnToLobbyRequest)
                    {
                        if (ReadyForGameUpdate())
                        {
                            if (IAmServer) // only the server gets this 
                            {
                                if (firstMessage)
                                {
                                    // A DeathPauseTimer below 0 is required, so once this sets it
                                    // to 0.01, repeat requests are ignored until the timer falls
                                    // below 0 again.
                                    if ((Game.MenuMan.CurrentScreen == Game.MenuMan.PostGameInGame) && (Game.GameMan.DeathPauseTimer < 0))
                                        Game.GameMan.DeathPauseTimer = 0.01f;
                                }
                            }
                        }
                    }

                    if (netCommand == Command.ClientRestartGameRequest)
                    {
                        if (ReadyForGameUpdate())
                        {
                            if (IAmServer) // only the server gets this 
                            {
                                if (firstMessage)
                                {
                                    Game.MenuMan.InGameMenu.IsHidden = true;
                                    Game.GameMan.Paused = false;
                                    Game.MenuMan.ChangeToScreen(Game.MenuMan.InGameMenu);
                                    // The broadcast goes out before the local restart. Receivers
                                    // skip their own copy because the host has already restarted
                                    // here.
                                    SendRestartGame();
                                    Game.GameMan.RestartRace();
                                }
                            }
                        }
                    }

                    if (netCommand == Command.ClientRaceTimeOut)
                    {
                        if (ReadyForGameUpdate())
                        {
                            if (IAmServer)
                            {
                                if (firstMessage)
                                {
                                    // The host relays this to all peers as ServerRaceTimeOut, so
                                    // every peer times out together.
                                    SendServerRaceTimeOut();
                                }
                            }
                        }
                    }

                    if (netCommand == Command.ServerRaceTimeOut)
                    {
                        if (ReadyForGameUpdate())
                        {
                            // The local player's index comes from GetIndexOfLocalPlayer. Only a
                            // player still InProgress moves to BurntOut, and its rumble is stopped
                            // only when it has a pad.
                            Player P = Game.GameMan.Players[Game.GameMan.FluidSim2.GetIndexOfLocalPlayer()];
                            if (P.PlayerRaceState == GameManager.eGameState.InProgress)
                            {
                                P.PlayerRaceState = (GameManager.eGameState.BurntOut);
                                if (P.PadIndex >= 0)
                                {
                                    Game.GameMan.StopRumble();
                                    P.Controller.RumbleLo = 0;
                                    P.Controller.RumbleValue = 0;
                                }
                                Game.GameMan.GameNet.SendClientRaceStateUpdate(P);
                            }
                        }
                    }

                    if (netCommand == Command.RaceInfo)
                    {
                        if (firstMessage)
                        {
                            if (!sender.IsLocal)
                            {
                                int map = msgNetRec.Reader.ReadInt32();
                                Game.MenuMan.SetMap(map);
                            }
                        }
                    }

                    if (netCommand == Command.ProgresstoPostGameInGame)
                    {
                        if (firstMessage)
                        {
                            if (!sender.IsLocal)
                            {
                                Game.GameMan.ProgressToPostGameInGame();
                            }
                        }
                    }

                    if (netCommand == Command.ShipInfo)
                    {
                        if (firstMessage)
                        {
                            int shipIndex = msgNetRec.Reader.ReadInt32();
                            int colourChoice = msgNetRec.Reader.ReadInt32();
                            int onlineWins = msgNetRec.Reader.ReadInt32();
                            int pindex = GetIndexFromNetworkGamer(sender);
                            // Guarded against -1 and MaxPlayers because the index comes from the
                            // sender's AllGamers position.
                            if (pindex >= 0 && pindex < MaxPlayers)
                            {
                                NetworkGamePlayerShipSelection[pindex] = shipIndex;
                                NetworkGamePlayerShipColourSelection[pindex] = colourChoice;
                                NetworkGamePlayerOnlineWins[pindex] = onlineWins;
                            }
                        }
                    }

                    if (netCommand == Command.ClientState)
                    {
                        /// dependant on dispatch only valid when in progress:
                        /// while we have joined the server at postgame it is not ok to be spawning cars for player zero
                        if (Game.GameMan.Active && !sender.IsLocal && ReadyForGameUpdate())
                        {
                            // The sender is found by gamertag; if no tag matches, index 0 is used.
                            int senderControllerIndex = 0;
                            int cindex = 0;
                            foreach (NetworkGamer N in NetSession.AllGamers)
                            {
                                if (N.Gamertag == sender.Gamertag)
                                    senderControllerIndex = cindex;
                                cindex++;
                            }

                            // Fields are read in the order SendClientStatePacket wrote them. The
                            // pad state, position and armour of the sender's slot are overwritten
                            // directly.
                            Swap.PackedValue = msgNetRec.Reader.ReadUInt32();
                            Game.GameMan.Controllers[senderControllerIndex].PadState.MoveVec.X = Swap.ToVector2().X;
                            Game.GameMan.Controllers[senderControllerIndex].PadState.MoveVec.Y = Swap.ToVector2().Y;
                            Game.GameMan.Controllers[senderControllerIndex].PadState.ButState = msgNetRec.Reader.ReadUInt16();
                            Game.GameMan.Controllers[senderControllerIndex].PadState.RightTrigger = msgNetRec.Reader.ReadSingle();

                            Vector2 Pos = new Vector2();
                            GetPosFromInt(msgNetRec.Reader.ReadUInt32(), ref Pos);
                            Game.GameMan.Players[senderControllerIndex].SetPos(ref Pos);

                            Game.GameMan.Players[senderControllerIndex].ArmourLevel = msgNetRec.Reader.ReadSingle();
                        }
                    }
                }
                firstMessage = false;

                // The session is pumped again after each local gamer's queue is drained.
                UpdateNetSession();
            }
            msgNetRec.Reader.BaseStream.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// keeps a running average over a fixed number of samples
        /// </summary>
        private class RollingAverage
        {
            /// <summary>
            /// Circular buffer of the most recent samples. valueSum tracks their total, and
            /// sampleCount tracks how many slots are filled, up to the buffer length.
            /// </summary>
            private float[] sampleValues;
            private int sampleCount;
            private float valueSum;
            private int currentPosition;

            /// <summary>
            /// The constructor parameter only sizes the buffer; the sampleCount field starts at 0
            /// and grows as values arrive.
            /// </summary>
            public RollingAverage(int sampleCount)
            {
                sampleValues = new float[sampleCount];
            }

            /// <summary>
            /// The value in the current slot leaves the sum before the new value enters it. Example
            /// with values 10, 20, 30: sum 60, count 3, average 20. Once the position wraps to 0
            /// the count stays at the buffer length, and the sum is rebuilt from all slots to drop
            /// accumulated float error.
            /// </summary>
            public void AddValue(float newValue)
            {
                valueSum -= sampleValues[currentPosition];
                valueSum += newValue;
                sampleValues[currentPosition] = newValue;

                currentPosition++;
                if (currentPosition > sampleCount)
                    sampleCount = currentPosition;

                if (currentPosition >= sampleValues.Length)
                {
                    currentPosition = 0;

                    // recompute the sum so rounding errors don't build up
                    valueSum = 0;
                    foreach (float value in sampleValues)
                    {
                        valueSum += value;
                    }
                }
            }

            /// <summary>
            /// Returns 0 with no samples. Callers add a value before reading, so after the first
            /// AddValue the average equals that sample and the first clockError is 0.
            /// </summary>
            public float AverageValue
            {
                get
                {
                    if (sampleCount == 0)
                        return 0;
                    return valueSum / sampleCount;
                }
            }
        }

        /// <summary>
        /// reading/writing data to PacketWriter/PacketReader 
        /// is a painful function call so we use byte arrays as a container
        /// and pull the buffer straight out of Streams
        /// using BinaryReader/BinaryWriter we have an easy memory stream interface
        /// and can use the Read/Write functions easily
        /// </summary>
        private class Data
        {
            /// <summary>
            /// bytebuf exists only for instances built by the size constructors. The reading
            /// constructor wraps the caller's array instead, so received bytes are read in place.
            /// </summary>
            private byte[] bytebuf;
            private MemoryStream MemStream;
            public BinaryReader Reader;
            public BinaryWriter Writer;

            public Data(int Size)
            {
                bytebuf = new byte[Size];
                MemStream = new MemoryStream(bytebuf);
                Writer = new BinaryWriter(MemStream);
                Reader = null;
            }

            /// <summary>
            /// Wraps the given array without copying, so later writes into that array are visible
            /// through Reader.
            /// </summary>
            public Data(byte[] data)
            {
                Writer = null;
                bytebuf = null;
                MemStream = new MemoryStream(data);
                Reader = new BinaryReader(MemStream);
            }

            /// <summary>
            /// Allocates one buffer and attaches either a reader or a writer to it, chosen by
            /// ForReading.
            /// </summary>
            public Data(int Size, bool ForReading)
            {
                bytebuf = new byte[Size];
                MemStream = new MemoryStream(bytebuf);
                if (ForReading)
                {
                    Writer = null;
                    Reader = new BinaryReader(MemStream);
                    return;
                }
                Writer = new BinaryWriter(MemStream);
                Reader = null;
            }

            /// <summary>
            /// Finalizer that closes the stream, reader and writer; it runs only when the garbage
            /// collector collects the instance.
            /// </summary>
            ~Data()
            {
                if (MemStream != null)
                    MemStream.Close();
                if (Reader != null)
                    Reader.Close();
                if (Writer != null)
                    Writer.Close();
            }

            /// <summary>
            /// Returns the whole backing array, not just the written part, so pair it with
            /// DataLength for the byte count.
            /// </summary>
            public byte[] RawData()
            {
                return bytebuf;
            }

            /// <summary>
            /// The written length is the writer's current position, found by a zero-offset Seek
            /// from Current; after a rewind to 0 it is 0 again. Instances without a writer report
            /// 0.
            /// </summary>
            public int DataLength()
            {
                if (Writer != null)
                    return (int)Writer.Seek(0, SeekOrigin.Current);
                return 0;
            }
        }
    }
}
