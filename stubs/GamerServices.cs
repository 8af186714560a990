// Plain stand-in for Microsoft.Xna.Framework.GamerServices (XNA 4.0), the console's sign-in,
// Guide and marketplace services, which MonoGame does not have and which are not rebuilt here.
// ShowSignIn signs a local profile (not Live) in on each connected pad that has none ("Player 1"
// on the first pad; the setting XNA_GAMERTAG replaces "Player"); the Guide never shows; the game
// always runs as an unpaid trial (only a test may set SimulateTrialMode), and the marketplace
// never buys. Messages and invites go nowhere.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }
    }

    public enum GamerPrivilegeSetting
    {
        Blocked,
        Everyone,
        FriendsOnly,
    }

    public class GamerPrivileges
    {
        public bool AllowOnlineSessions { get; internal set; }
        public bool AllowPurchaseContent { get; internal set; }
        public GamerPrivilegeSetting AllowCommunication { get; internal set; }
    }

    public class GamerPrivilegeException : Exception
    {
        public GamerPrivilegeException(string message) : base(message)
        {
        }
    }

    public abstract class Gamer
    {
        public string Gamertag { get; protected set; }

        /// <summary>The profiles signed in on this machine, in pad order.</summary>
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();
    }

    public class SignedInGamer : Gamer
    {
        internal SignedInGamer(PlayerIndex index)
        {
            PlayerIndex = index;
            // XNA_GAMERTAG names this machine's profiles (default "Player"), so that two games on
            // one machine can show different gamertags: "<name> <pad number>".
            string name = Environment.GetEnvironmentVariable("XNA_GAMERTAG");
            Gamertag = (string.IsNullOrEmpty(name) ? "Player" : name) + " " + ((int)index + 1);
            // A local profile may play System Link and buy, but is not on Live.
            Privileges = new GamerPrivileges
            {
                AllowOnlineSessions = true,
                AllowPurchaseContent = true,
                AllowCommunication = GamerPrivilegeSetting.Everyone,
            };
        }

        public PlayerIndex PlayerIndex { get; }
        public bool IsGuest { get { return false; } }
        public bool IsSignedInToLive { get { return false; } }
        public GamerPrivileges Privileges { get; }
    }

    public class SignedInGamerCollection : IEnumerable<SignedInGamer>
    {
        readonly List<SignedInGamer> gamers = new List<SignedInGamer>();

        public int Count { get { lock (gamers) return gamers.Count; } }

        public SignedInGamer this[int index] { get { lock (gamers) return gamers[index]; } }

        internal void SignIn(PlayerIndex index)
        {
            lock (gamers)
            {
                if (gamers.Exists(g => g.PlayerIndex == index))
                {
                    return;
                }
                gamers.Add(new SignedInGamer(index));
                gamers.Sort((a, b) => a.PlayerIndex.CompareTo(b.PlayerIndex));
            }
        }

        public IEnumerator<SignedInGamer> GetEnumerator()
        {
            lock (gamers) return new List<SignedInGamer>(gamers).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class Guide
    {
        /// <summary>The Guide overlay never shows here.</summary>
        public static bool IsVisible { get { return false; } }

        /// <summary>Unpaid: true until a test's own call sets SimulateTrialMode false.</summary>
        public static bool SimulateTrialMode { get; set; } = true;

        public static bool IsTrialMode { get { return SimulateTrialMode; } }

        /// <summary>Signs a local profile in on each connected pad that has none.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            for (int pad = 0; pad < 4; pad++)
            {
                if (GamePad.GetState((PlayerIndex)pad).IsConnected)
                {
                    Gamer.SignedInGamers.SignIn((PlayerIndex)pad);
                }
            }
        }

        /// <summary>The marketplace never sells anything here, so the game stays a trial.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        public static void ShowGameInvite(PlayerIndex player, IEnumerable<Gamer> recipients)
        {
        }

        public static void ShowComposeMessage(PlayerIndex player, string text, IEnumerable<Gamer> recipients)
        {
        }
    }
}
