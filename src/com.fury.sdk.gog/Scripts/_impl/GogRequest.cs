/*
 * Request types that carry out GOG operations through the shared AsyncRequest lifecycle. A base
 * class fails a request at start when the platform or Galaxy is not initialized. Subclasses either
 * act at once in OnStarted, as rich presence does, or poll in OnUpdate until the SDK's
 * StatsInitialized flag is set and then read or write achievements and store them. The URL request
 * stands apart: it never fails and falls back to the system browser.
 */
using System;
using System.Linq;
using UnityEngine;
using Galaxy.Api;
using DrariRel.ZennoNia.Settings;
using DrariRel.ZennoNia.Internal;

namespace DrariRel.ZennoNia.Gog
{
    internal class BaseGogRequest : AsyncRequest
    {
        /// <summary>
        /// This does not return after Fail, so subclasses call it first and then check IsCompleted
        /// before doing their own work.
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();

            if (Platform.SDK == null || !Platform.SDK.IsInitialized) {
                Fail("Platform not initialized.");
            }

            var gogSdk = Platform.SDK as GogPlatformSDK;
            if (gogSdk == null || !gogSdk.GalaxyInitialized) {
                Fail("GoG Galaxy SDK is not initialized.");
            }
        }
    }


    internal class BaseGogRequest<R> : BaseGogRequest, IAsyncRequest<R>
    {
        public R Result { get; private set; }

        /// <summary>
        /// Result is assigned before Success() so anything reacting to completion already sees the
        /// value.
        /// </summary>
        internal void Success(R result) {
            Result = result;
            Success();
        }
    }

    internal class GogRichPresenceRequest : BaseGogRequest
    {
        private readonly RichPresenceDatabase richPresenceDatabase;
        private readonly RichPresenceID richPresence;

        public GogRichPresenceRequest(RichPresenceDatabase richPresenceDatabase, RichPresenceID richPresence) {
            this.richPresenceDatabase = richPresenceDatabase;
            this.richPresence         = richPresence;
        }

        protected override void OnStarted()
        {
            base.OnStarted();

            // Stops here if the base class already failed the request.
            if (IsCompleted) {
                return;
            }

            if (richPresenceDatabase == null) {
                Fail("Rich Presence database is missing.");
                return;
            }

            // An empty key means this presence id has no GOG mapping.
            var key = richPresenceDatabase.GetGOGRichPresenceID(richPresence);
            if (string.IsNullOrEmpty(key)) {
                Fail($"Rich Presence key invalid ({key}).");
                return;
            }

            // Requires both the signed-in and the logged-on state; either one missing fails the
            // request.
            if (!GalaxyInstance.User().SignedIn() || !GalaxyInstance.User().IsLoggedOn())
            {
                Fail("User is not signed in.");
                return;
            }

            GalaxyInstance.Friends().SetRichPresence("status", key);
            Success();
        }
    }

    internal class GogAchievementUnlockedCheck : BaseGogRequest<bool>
    {
        private readonly GogPlatformSDK gog;
        private readonly System.Collections.Generic.IEnumerable<string> keys;

        /// <summary>
        /// Ids with no GOG key are dropped. Example: three ids with one unmapped leave two keys to
        /// check; if none map, the request fails at once.
        /// </summary>
        public GogAchievementUnlockedCheck(GogPlatformSDK gog, AchievementDatabase achievementDatabase, System.Collections.Generic.IEnumerable<AchievementID> achievements) {
            this.gog = gog;
            if (achievementDatabase == null) {
                Fail("Achievement Database missing.");
            } else {
                this.keys = achievements.Select(x => achievementDatabase.GetGOGAchievementID(x))
                                .Where(x => !string.IsNullOrEmpty(x))
                                .ToArray();
            }
            if (this.keys != null && !this.keys.Any()) {
                Fail("No valid achievement to check.");
            }

            // A timeout of 10 bounds how long the check may wait for stats to arrive.
            Timeout = 10;
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            if (IsCompleted) {
                return;
            }

            // wait for stats to be downloaded
            if (!gog.StatsInitialized) {
                return;
            }

            // This is an AND over all keys. Example: key A achieved and key B not gives false.
            bool areUnlocked = true;

            foreach (var key in keys) {
                bool achieved = false;
                uint unlockTime = 0;
                GalaxyInstance.Stats().GetAchievement(key, ref achieved, ref unlockTime);
                if (!achieved) {
                    areUnlocked = false;
                }
            }

            Success(areUnlocked);
        }

    }

    internal class GogAchievementProgressRequest : BaseGogRequest
    {
        private readonly GogPlatformSDK gog;
        private readonly AchievementDatabase achievementDatabase;
        private readonly AchievementID achievement;
        private readonly float progress;

        public GogAchievementProgressRequest(GogPlatformSDK gog, AchievementDatabase achievementDatabase, AchievementID achievement, float progress) {
            this.gog = gog;
            this.achievementDatabase = achievementDatabase;
            this.achievement = achievement;
            // Clamped to the range 0 to 1. Example: 1.5 becomes 1 and -0.2 becomes 0.
            this.progress = Mathf.Clamp01(progress);
            Timeout = 10;
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            if (IsCompleted) {
                return;
            }

            // wait for stats to be downloaded
            if (!gog.StatsInitialized) {
                return;
            }

            if (achievementDatabase == null) {
                Fail("Achievement Database missing.");
                return;
            }

            // Partial progress, such as 0.5, succeeds without writing anything; only a value of
            // about 1 unlocks the achievement.
            if (!Mathf.Approximately(progress, 1)) {
                Success();
                return;
            }

            var key = achievementDatabase.GetGOGAchievementID(achievement);
            if (string.IsNullOrEmpty(key)) {
                Fail(new Exception($"Achievement ({achievement}) not found in achievement database."));
                return;
            }

            // The change is set locally, then StoreStatsAndAchievements sends it to Galaxy.
            GalaxyInstance.Stats().SetAchievement(key);
            GalaxyInstance.Stats().StoreStatsAndAchievements();

            Success();
        }
    }

    internal class GogLockAchievementRequest : BaseGogRequest
    {
        private readonly GogPlatformSDK gog;
        private readonly AchievementDatabase achievementDatabase;
        private readonly AchievementID achievement;

        public GogLockAchievementRequest(GogPlatformSDK gog, AchievementDatabase achievementDatabase, AchievementID achievement) {
            this.gog = gog;
            this.achievementDatabase = achievementDatabase;
            this.achievement = achievement;
            Timeout = 10;
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            if (IsCompleted) {
                return;
            }

            // wait for stats to be downloaded
            if (!gog.StatsInitialized) {
                return;
            }

            if (achievementDatabase == null) {
                Fail("Achievement Database missing.");
                return;
            }

            var key = achievementDatabase.GetGOGAchievementID(achievement);
            if (string.IsNullOrEmpty(key)) {
                Fail(new Exception($"Achievement ({achievement}) not found in achievement database."));
                return;
            }

            // Clears the unlock, then stores it the same way the progress request does.
            GalaxyInstance.Stats().ClearAchievement(key);
            GalaxyInstance.Stats().StoreStatsAndAchievements();

            Success();
        }

    }

    /// <summary>
    /// Derives from AsyncRequest directly, so it skips the initialization checks and still works
    /// when Galaxy is down.
    /// </summary>
    internal class GogOpenURLRequest : AsyncRequest
    {
        private readonly string url;

        public GogOpenURLRequest(string url) {
            this.url = url;
        }

        protected override void OnStarted()
        {
            try {
                // The overlay is used only when the platform and Galaxy are initialized and the
                // overlay reports itself initialized; otherwise the system browser opens the URL.
                if (Platform.SDK.IsInitialized && ((Platform.SDK as GogPlatformSDK)?.GalaxyInitialized ?? false) && GalaxyInstance.Utils().GetOverlayState() == OverlayState.OVERLAY_STATE_INITIALIZED) {
                    GalaxyInstance.Utils().ShowOverlayWithWebPage(url);
                } else {
                    Application.OpenURL(url);
                }
            } catch (GalaxyInstance.Error) {
                // A Galaxy error while checking or showing the overlay also falls back to the
                // system browser.
                Application.OpenURL(url);
            }

            // Reached on every path, so this request always succeeds.
            Success();
        }

    }

}
