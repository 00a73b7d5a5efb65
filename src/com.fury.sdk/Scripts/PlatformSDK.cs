/*
 * PlatformSDK is the base component each platform implements. Init stores the settings, and the
 * engine's per-frame Update ticks two request schedulers, one for system requests and one for
 * statistics, so requests that subclasses schedule advance only while Update is sent. Subclasses
 * declare their features and implement sign-in, achievements, rich presence and URL opening as
 * async requests.
 */
using System.Collections.Generic;
using UnityEngine;
using DrariRel.ZennoNia.Settings;
using DrariRel.ZennoNia.Internal;

namespace DrariRel.ZennoNia
{
    public abstract class PlatformSDK : MonoBehaviour
    {
        protected readonly RequestScheduler systemRequestScheduler = new RequestScheduler();
        protected readonly RequestScheduler statsRequestScheduler  = new RequestScheduler();

        public PlatformSettings Settings { get; private set; }
        public bool IsInitialized { get; protected set; }
        public bool IsConstrained { get; protected set; }

        public abstract PlatformIdentifier platformId { get; }
        public abstract IUser User { get; }

        protected virtual PlatformFeature supportedFeatures => PlatformFeature.None;

        /// <summary>
        /// True only when every flag in feature is supported: with Achievements|Statistics
        /// supported, Achievements gives true, Achievements|Wishlist false, and None always true.
        /// </summary>
        public bool IsFeatureSupported (PlatformFeature feature) => (supportedFeatures & feature) == feature;

        public virtual void Init (PlatformSettings settings) {
            Settings = settings;
        }

        /// <summary>
        /// Overrides should call this base, or scheduled requests never start.
        /// </summary>
        protected virtual void Update () {
            systemRequestScheduler.Update();
            statsRequestScheduler.Update();
        }

        protected virtual void OnDestroy () {
        }

        public abstract bool IsUserSigningIn { get; }
        public abstract IAsyncRequest SignIn (SignInOptions options);
        public abstract IAsyncRequest<bool> AreAchievementsUnlocked (IEnumerable<AchievementID> achievements);
        public abstract IAsyncRequest<bool> IsAchievementUnlocked (AchievementID achievement);
        public abstract IAsyncRequest SetAchievementProgress (AchievementID achievement, float progress);
        public abstract IAsyncRequest LockAchievement (AchievementID achievement);
        public abstract IAsyncRequest SetRichPresence (RichPresenceID richPresence, params string[] tokens);
        public abstract IAsyncRequest OpenURL (string url);
        public abstract IAsyncRequest ShowWishlistUI ();
    }
}
