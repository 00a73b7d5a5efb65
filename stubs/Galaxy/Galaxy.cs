// Galaxy.Api: a small working replacement for the GOG Galaxy SDK, which no registry serves.
// Written from this project's calls only; it is not GOG's SDK. The sign-in service signs in the
// local account and the overlay counts as initialized once Init succeeds: both are plain stand-ins.
// Callbacks are queued and delivered to the listeners registered then, only inside ProcessData().
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galaxy.Api
{
    public class InitParams
    {
        internal readonly string clientID;
        internal readonly string clientSecret;

        public InitParams(string clientID, string clientSecret) {
            this.clientID     = clientID;
            this.clientSecret = clientSecret;
        }
    }

    public static class GalaxyInstance
    {
        public class Error : Exception
        {
            public Error(string message) : base(message) { }
        }

        internal static readonly List<object> listeners = new List<object>();
        private static readonly List<Action> callbacks = new List<Action>();

        private static GalaxyUser user;
        private static GalaxyStats stats;
        private static GalaxyFriends friends;
        private static GalaxyUtils utils;

        public static void Init(InitParams initParams) {
            if (string.IsNullOrEmpty(initParams.clientID) || string.IsNullOrEmpty(initParams.clientSecret)) {
                throw new Error("Client ID and client secret are required.");
            }
            user    = new GalaxyUser();
            stats   = new GalaxyStats();
            friends = new GalaxyFriends();
            utils   = new GalaxyUtils();
        }

        public static void Shutdown(bool unloadModule) {
            user = null;
            stats = null;
            friends = null;
            utils = null;
            callbacks.Clear();
        }

        public static void ProcessData() {
            var pending = callbacks.ToArray();
            callbacks.Clear();
            foreach (var callback in pending) {
                callback();
            }
        }

        public static GalaxyUser User() => user ?? throw NotInitialized();
        public static GalaxyStats Stats() => stats ?? throw NotInitialized();
        public static GalaxyFriends Friends() => friends ?? throw NotInitialized();
        public static GalaxyUtils Utils() => utils ?? throw NotInitialized();

        private static Error NotInitialized() => new Error("Galaxy Peer not initialized.");

        internal static void Queue<T>(Action<T> callback) {
            callbacks.Add(() => {
                foreach (var listener in listeners.OfType<T>().ToArray()) {
                    callback(listener);
                }
            });
        }
    }

    public class GalaxyID
    {
        public const ulong UNASSIGNED_VALUE = 0;
        private readonly ulong value;

        public GalaxyID(ulong value) {
            this.value = value;
        }

        public ulong GetRealID() => value;
    }

    public class GalaxyUser
    {
        private bool signedIn;

        public void SignInGalaxy() {
            signedIn = true;
            GalaxyInstance.Queue<IAuthListener>(l => l.OnAuthSuccess());
        }

        public bool SignedIn() => signedIn;
        public bool IsLoggedOn() => signedIn;

        /// <summary>
        /// Unlike Galaxy, which gives the account's ID, this gives an ID derived from the local
        /// user name, and the unassigned value while not signed in.
        /// </summary>
        public GalaxyID GetGalaxyID() {
            if (!signedIn) {
                return new GalaxyID(GalaxyID.UNASSIGNED_VALUE);
            }
            ulong id = 14695981039346656037;
            foreach (char c in Environment.UserName) {
                id = (id ^ c) * 1099511628211;
            }
            return new GalaxyID(id);
        }
    }

    public class GalaxyStats
    {
        // the account's store, which outlives a session; the local copy is read back from it
        private static Dictionary<string, uint> store = new Dictionary<string, uint>();
        private Dictionary<string, uint> achievements = new Dictionary<string, uint>();

        public void RequestUserStatsAndAchievements() {
            var userID = GalaxyInstance.User().GetGalaxyID();
            if (!GalaxyInstance.User().SignedIn()) {
                GalaxyInstance.Queue<IUserStatsAndAchievementsRetrieveListener>(l => l.OnUserStatsAndAchievementsRetrieveFailure(userID, IUserStatsAndAchievementsRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED));
                return;
            }
            achievements = new Dictionary<string, uint>(store);
            GalaxyInstance.Queue<IUserStatsAndAchievementsRetrieveListener>(l => l.OnUserStatsAndAchievementsRetrieveSuccess(userID));
        }

        public void RequestLeaderboards() {
            if (!GalaxyInstance.User().SignedIn()) {
                GalaxyInstance.Queue<ILeaderboardsRetrieveListener>(l => l.OnLeaderboardsRetrieveFailure(ILeaderboardsRetrieveListener.FailureReason.FAILURE_REASON_UNDEFINED));
                return;
            }
            GalaxyInstance.Queue<ILeaderboardsRetrieveListener>(l => l.OnLeaderboardsRetrieveSuccess());
        }

        public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime) {
            unlocked = achievements.TryGetValue(name, out var time);
            unlockTime = time;
        }

        public void SetAchievement(string name) {
            achievements.TryAdd(name, (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        public void ClearAchievement(string name) {
            achievements.Remove(name);
        }

        /// <summary>
        /// Copies at once and queues no callback, unlike Galaxy, which stores on its servers and
        /// reports to a store listener.
        /// </summary>
        public void StoreStatsAndAchievements() {
            store = new Dictionary<string, uint>(achievements);
        }
    }

    public class GalaxyFriends
    {
        public readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();

        /// <summary>
        /// Gives the local OS user name, where Galaxy gives the account's persona name.
        /// </summary>
        public string GetPersonaName() => GalaxyInstance.User().SignedIn() ? Environment.UserName : string.Empty;

        public void SetRichPresence(string key, string value) {
            RichPresence[key] = value;
        }
    }

    public enum OverlayState
    {
        OVERLAY_STATE_INITIALIZED
    }

    public class GalaxyUtils
    {
        public string OverlayURL { get; private set; }

        public OverlayState GetOverlayState() => OverlayState.OVERLAY_STATE_INITIALIZED;
        /// <summary>
        /// Stays true once any page has been shown, since nothing resets OverlayURL; in Galaxy the
        /// visibility changes when the overlay is closed.
        /// </summary>
        public bool IsOverlayVisible() => OverlayURL != null;

        public void ShowOverlayWithWebPage(string url) {
            OverlayURL = url;
        }
    }

    public abstract class GalaxyListener : IDisposable
    {
        protected GalaxyListener() {
            GalaxyInstance.listeners.Add(this);
        }

        public void Dispose() {
            GalaxyInstance.listeners.Remove(this);
        }
    }

    public interface IAuthListener
    {
        enum FailureReason { FAILURE_REASON_GALAXY_NOT_INITIALIZED }

        void OnAuthSuccess();
        void OnAuthFailure(FailureReason failureReason);
        void OnAuthLost();
    }

    public abstract class GlobalAuthListener : GalaxyListener, IAuthListener
    {
        public abstract void OnAuthSuccess();
        public abstract void OnAuthFailure(IAuthListener.FailureReason failureReason);
        public abstract void OnAuthLost();
    }

    public interface IUserStatsAndAchievementsRetrieveListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }

        void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
        void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
    }

    public abstract class GlobalUserStatsAndAchievementsRetrieveListener : GalaxyListener, IUserStatsAndAchievementsRetrieveListener
    {
        public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
        public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason);
    }

    public interface ILeaderboardsRetrieveListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }

        void OnLeaderboardsRetrieveSuccess();
        void OnLeaderboardsRetrieveFailure(FailureReason failureReason);
    }

    public abstract class GlobalLeaderboardsRetrieveListener : GalaxyListener, ILeaderboardsRetrieveListener
    {
        public abstract void OnLeaderboardsRetrieveSuccess();
        public abstract void OnLeaderboardsRetrieveFailure(ILeaderboardsRetrieveListener.FailureReason failureReason);
    }
}
