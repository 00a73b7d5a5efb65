/*
 * Connects the platform layer to GOG Galaxy. It registers itself at startup, initializes Galaxy
 * with the configured client credentials, and keeps running in a reduced mode when that init
 * throws. After a successful init it creates listeners that forward Galaxy callbacks into private
 * handlers, which set the user's authentication state, the pending sign-in error and the stats and
 * leaderboard readiness flags. SignIn builds a polled request that completes once those handlers
 * mark the user authenticated, then asks Galaxy for stats and leaderboards. Update pumps Galaxy
 * each frame so the callbacks arrive, and the achievement, rich presence and URL calls only build
 * request objects and hand them to schedulers.
 */
using System;
using UnityEngine;
using Galaxy.Api;
using DrariRel.ZennoNia.Settings;
using DrariRel.ZennoNia.Internal;
using DrariRel.ZennoNia.StandalonePC;

namespace DrariRel.ZennoNia.Gog
{

    /// <summary>
    /// Galaxy state lives in the static GalaxyInstance, so every member below checks
    /// GalaxyInitialized before touching it.
    /// </summary>
    public class GogPlatformSDK : StandalonePCPlatformSDK
    {
        /// <summary>
        /// These three listeners are built only on the successful init path; when init fails they
        /// stay null, which is why OnDestroy disposes them with null-conditional calls.
        /// </summary>
        private AuthenticationListener authenticationListener;
        private UserStatsRetrieveListener userStatsRetrieveListener;
        private UserLeaderboardsRetrieveListener userLeaderboardRetrieveListener;

        /// <summary>
        /// While this request is waiting or started, further SignIn calls return it instead of
        /// starting another one.
        /// </summary>
        private IAsyncRequest userSignInRequest;
        /// <summary>
        /// Set by the failure handlers and rethrown by the sign-in predicate, which fails the
        /// pending request; each new SignIn clears it first.
        /// </summary>
        private Exception userSignInError;
        /// <summary>
        /// One instance for the SDK's lifetime; only the auth handlers change its Authenticated
        /// flag.
        /// </summary>
        private readonly GogUser user = new GogUser();

        /// <summary>
        /// SubsystemRegistration runs before any scene loads, so the SDK type is registered before
        /// platform selection happens.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RegisterSelf () {
            Platform.RegisterPlatformSDK(typeof(GogPlatformSDK));
        }

        public override PlatformIdentifier platformId => PlatformIdentifier.GOG;
        public override IUser User => user;

        internal bool GalaxyInitialized { get; private set; }
        /// <summary>
        /// Set by the stats success callback; the achievement requests poll this flag and wait
        /// until it is true.
        /// </summary>
        internal bool StatsInitialized       { get; private set; }
        internal bool LeaderboardInitialized {  get; private set; }

        /// <summary>
        /// Example: if Galaxy init failed but a wishlist URL is configured, the result is the base
        /// features plus Wishlist only.
        /// </summary>
        protected override PlatformFeature supportedFeatures {
            get {
                var features = base.supportedFeatures;
                if (GalaxyInitialized){
                    features |= PlatformFeature.Achievements;
                    features |= PlatformFeature.Statistics;
                    features |= PlatformFeature.Multiplayer;
                    features |= PlatformFeature.RichPresence;
                }

                if (!string.IsNullOrWhiteSpace(Settings?.Gog.WishlistURL)) {
                    features |= PlatformFeature.Wishlist;
                }
                return features;
            }
        }

        public override void Init (PlatformSettings settings) {
            base.Init(settings);

            try {
                GalaxyInstance.Init(new InitParams(settings.Gog.ClientID, settings.Gog.ClientSecret));
            } catch (GalaxyInstance.Error e) {
                Debug.Log($"[GOG] Failed to initialize GOG Galaxy. Error = {e}", this);
                Debug.Log("[GOG] Game will run in DMR free mode with limited functionality. Achievements, leaderboards, statistics and multiplayer will be disabled.", this);

                GalaxyInitialized = false;

                IsInitialized = true;
                return;
            }

            Debug.Log("[GOG] Galaxy SDK was initialized", this);

            GalaxyInitialized = true;
            IsInitialized = true;

            userStatsRetrieveListener       = new UserStatsRetrieveListener(OnUserStatsRetrieveSuccess, OnUserStatsRetrieveFail);
            userLeaderboardRetrieveListener = new UserLeaderboardsRetrieveListener(OnUserLeaderboardRetrieveSuccess, OnUserLeaderboardRetrieveFail);
            authenticationListener          = new AuthenticationListener(OnAuthSuccess, OnAuthFailure, OnAuthLost);

            // A silent sign-in is started right away, so a running Galaxy client can authenticate
            // without a prompt.
            SignIn(SignInOptions.SilentSignIn);
        }

        /// <summary>
        /// The listener handlers below run from inside GalaxyInstance.ProcessData, which Update
        /// calls each frame.
        /// </summary>
        private void OnUserStatsRetrieveSuccess(GalaxyID userID)
        {
            Debug.Log("[GOG] User stats retrieval successfull");
            StatsInitialized = true;
        }

        private void OnUserStatsRetrieveFail(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason)
        {
            Debug.Log($"[GOG] User stats retrieval failed: {failureReason}");
        }

        private void OnUserLeaderboardRetrieveSuccess()
        {
            Debug.Log("[GOG] User leaderboard retrieval successfull");
            LeaderboardInitialized = true;
        }

        private void OnUserLeaderboardRetrieveFail(ILeaderboardsRetrieveListener.FailureReason failureReason)
        {
            Debug.Log($"[GOG] User leaderboard retrieval failed: {failureReason}");
        }

        /// <summary>
        /// Storing an error makes the pending sign-in predicate throw on its next poll, which fails
        /// the request.
        /// </summary>
        private void OnAuthLost()
        {
            Debug.Log("[GOG] User sign-in failed: Authentication terminated unexpectedly");
            user.Authenticated = false;
            userSignInError = new Exception("Authentication terminated unexpectedly");
        }

        private void OnAuthFailure(IAuthListener.FailureReason failureReason)
        {
            Debug.Log($"[GOG] User sign-in failed: {failureReason}");
            user.Authenticated = false;
            userSignInError = new Exception($"User sign-in failed: {failureReason}");
        }

        /// <summary>
        /// Overload used by SignIn when SignInGalaxy throws a Galaxy error; it stores that
        /// exception itself rather than wrapping a reason.
        /// </summary>
        private void OnAuthFailure(GalaxyInstance.Error error) {
            Debug.Log($"[GOG] User sign-in failed: {error}");
            user.Authenticated = false;
            userSignInError = error;
        }

        /// <summary>
        /// Setting Authenticated lets the sign-in predicate return true, which runs the
        /// continuation that requests stats and leaderboards.
        /// </summary>
        private void OnAuthSuccess()
        {
            Debug.Log($"[GOG] User ({user.DisplayName}) signed-in successfully.");
            user.Authenticated = true;

        }

        /// <summary>
        /// ProcessData dispatches queued Galaxy callbacks; without this call no auth or stats
        /// handler would ever fire.
        /// </summary>
        protected override void Update () {
            base.Update();

            if (GalaxyInitialized) {
                GalaxyInstance.ProcessData();

                // IsConstrained is true only when the overlay is both initialized and currently
                // visible.
                IsConstrained = (GalaxyInstance.Utils().GetOverlayState() == OverlayState.OVERLAY_STATE_INITIALIZED) &&
                    GalaxyInstance.Utils().IsOverlayVisible();
            }
        }

        protected override void OnDestroy () {
            base.OnDestroy();

            if (GalaxyInitialized) {
                GalaxyInstance.Shutdown(true);
            }

            userStatsRetrieveListener?.Dispose();
            userLeaderboardRetrieveListener?.Dispose();
            authenticationListener?.Dispose();
        }

        /// <summary>
        /// Bitmask test: the request counts as in progress if its state has either the Waiting or
        /// the Started flag.
        /// </summary>
        public override bool IsUserSigningIn => userSignInRequest != null && (userSignInRequest.State & (AsyncRequestState.Waiting | AsyncRequestState.Started)) != 0;
        public override IAsyncRequest SignIn(SignInOptions options) {
            if (IsUserSigningIn) {
                // already awaiting user interaction to complete, return the same request
                return userSignInRequest;
            }

            // Clearing the old error first keeps a stale failure from failing the new request on
            // its first poll.
            userSignInError = null;
            // The predicate is polled; it returns Authenticated while no error is stored and
            // throws once one is, so whichever handler runs first decides the outcome.
            userSignInRequest = AsyncRequest.WaitUntil(() => userSignInError == null ? user.Authenticated : throw userSignInError)
                                            .ContinueWith(r => {
                if (GalaxyInitialized && user.Authenticated) {
                    GalaxyInstance.Stats().RequestUserStatsAndAchievements();
                    GalaxyInstance.Stats().RequestLeaderboards();
                }
            });
            // The request is scheduled before SignInGalaxy, so a synchronous throw below still
            // reaches it through userSignInError on the next poll.
            systemRequestScheduler.Schedule(userSignInRequest);

            try {
                GalaxyInstance.User().SignInGalaxy();
            } catch (Exception error) {
                // Non-Galaxy exceptions are reported as the Galaxy-not-initialized reason.
                if (error is GalaxyInstance.Error gErr) {
                    OnAuthFailure(gErr);
                } else {
                    OnAuthFailure(IAuthListener.FailureReason.FAILURE_REASON_GALAXY_NOT_INITIALIZED);
                }
            }
            return userSignInRequest;
        }
        /// <summary>
        /// The result is true only if every mapped achievement is unlocked; the check waits on the
        /// stats scheduler until stats have downloaded.
        /// </summary>
        public override IAsyncRequest<bool> AreAchievementsUnlocked (System.Collections.Generic.IEnumerable<AchievementID> achievements) {
            var request = new GogAchievementUnlockedCheck(this, Settings.Shared.Achievements, achievements);
            statsRequestScheduler.Schedule(request);
            return request;
        }

        /// <summary>
        /// A single id is wrapped in an array so it shares the multi-achievement check.
        /// </summary>
        public override IAsyncRequest<bool> IsAchievementUnlocked(AchievementID achievement) {
            var request = new GogAchievementUnlockedCheck(this, Settings.Shared.Achievements, new[] { achievement });
            statsRequestScheduler.Schedule(request);
            return request;
        }

        /// <summary>
        /// Progress is clamped by the request, and only a value of about 1 actually unlocks
        /// anything.
        /// </summary>
        public override IAsyncRequest SetAchievementProgress (AchievementID achievement, float progress) {
            var request = new GogAchievementProgressRequest(this, Settings.Shared.Achievements, achievement, progress);
            statsRequestScheduler.Schedule(request);
            return request;
        }

        public override IAsyncRequest LockAchievement (AchievementID achievement) {
            var request = new GogLockAchievementRequest(this, Settings.Shared.Achievements, achievement);
            statsRequestScheduler.Schedule(request);
            return request;
        }

        /// <summary>
        /// The request maps the id to a GOG key when it starts and sends it as the "status"
        /// presence value.
        /// </summary>
        public override IAsyncRequest SetRichPresence(RichPresenceID richPresence, params string[] tokens) {
            var request = new GogRichPresenceRequest(Settings.Shared.RichPresence, richPresence);
            statsRequestScheduler.Schedule(request);
            return request;
        }

        /// <summary>
        /// Goes through the system scheduler rather than the stats one, so it does not wait on
        /// stats download.
        /// </summary>
        public override IAsyncRequest OpenURL(string url) {
            var request = new GogOpenURLRequest(url);
            systemRequestScheduler.Schedule(request);
            return request;
        }

        /// <summary>
        /// Reuses OpenURL, so the wishlist page opens in the Galaxy overlay when it is available
        /// and in the browser otherwise.
        /// </summary>
        public override IAsyncRequest ShowWishlistUI () {
            return OpenURL(Settings.Gog.WishlistURL);
        }

    }


    /// <summary>
    /// Each Galaxy-backed getter queries Galaxy live and swallows any exception, returning a
    /// default: the unassigned id, an empty name or false.
    /// </summary>
    internal class GogUser: IUser {
        public GalaxyID UserGalaxyID {
            get {
                try {
                    return GalaxyInstance.User().GetGalaxyID();
                } catch (Exception) {
                    return new GalaxyID(GalaxyID.UNASSIGNED_VALUE);
                }
            }
        }

        public string DisplayName {
            get {
                try {
                    return GalaxyInstance.Friends().GetPersonaName();
                } catch (Exception) {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// GetRealID is cast to long, and the unassigned value is used if the id is null.
        /// </summary>
        public long UserID => (long)(UserGalaxyID?.GetRealID() ?? GalaxyID.UNASSIGNED_VALUE);
        /// <summary>
        /// Tracks the auth callbacks handled by the SDK, separately from the live SignedInGog and
        /// LoggedInGog queries.
        /// </summary>
        public bool Authenticated { get; internal set; }
        public bool SignedInGog {
            get {
                try {
                    return GalaxyInstance.User().SignedIn();
                } catch (Exception) {
                    return false;
                }
            }
        }
        public bool LoggedInGog {
            get {
                try {
                    return GalaxyInstance.User().IsLoggedOn();
                } catch (Exception) {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Forwards the global stats callbacks to the supplied delegates; a null delegate is simply
    /// skipped.
    /// </summary>
    internal class UserStatsRetrieveListener: GlobalUserStatsAndAchievementsRetrieveListener {
        private readonly Action<GalaxyID> Success;
        private readonly Action<GalaxyID, IUserStatsAndAchievementsRetrieveListener.FailureReason> Failure;

        public UserStatsRetrieveListener(Action<GalaxyID> success, Action<GalaxyID, IUserStatsAndAchievementsRetrieveListener.FailureReason> failure) {
            Success = success;
            Failure = failure;
        }

        public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID) {
            Success?.Invoke(userID);
        }

        public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason) {
            Failure?.Invoke(userID, failureReason);
        }
    }

    /// <summary>
    /// Forwards leaderboard retrieval results to the supplied delegates.
    /// </summary>
    internal class UserLeaderboardsRetrieveListener: GlobalLeaderboardsRetrieveListener {
        private readonly Action Success;
        private readonly Action<ILeaderboardsRetrieveListener.FailureReason> Failure;

        public UserLeaderboardsRetrieveListener(Action success, Action<ILeaderboardsRetrieveListener.FailureReason> failure) {
            Success = success;
            Failure = failure;
        }

        public override void OnLeaderboardsRetrieveSuccess() {
            Success?.Invoke();
        }

        public override void OnLeaderboardsRetrieveFailure(ILeaderboardsRetrieveListener.FailureReason failureReason) {
            Failure?.Invoke(failureReason);
        }
    }

    /// <summary>
    /// All three callbacks are optional; an event with no delegate is ignored.
    /// </summary>
    internal class AuthenticationListener: GlobalAuthListener {
        private readonly Action AuthSuccess;
        private readonly Action<IAuthListener.FailureReason> AuthFailure;
        private readonly Action AuthLost;

        public AuthenticationListener(Action authSuccess = null, Action<IAuthListener.FailureReason> authFailure = null, Action authLost = null) {
            AuthSuccess = authSuccess;
            AuthFailure = authFailure;
            AuthLost    = authLost;

        }

        public override void OnAuthSuccess() {
            AuthSuccess?.Invoke();
        }

        public override void OnAuthFailure(IAuthListener.FailureReason failureReason) {
            AuthFailure?.Invoke(failureReason);
        }

        public override void OnAuthLost() {
            AuthLost?.Invoke();
        }
    }

}
