/*
 * Platform is the static entry point. A load-time registration stores the concrete PlatformSDK
 * type, and Init builds a GameObject, adds that type as a component, initializes it with the
 * settings and keeps it in SDK. The rest declares the identifiers, feature flags and user shape
 * that SDKs report.
 */
using System;
using UnityEngine;
using DrariRel.ZennoNia.Settings;

namespace DrariRel.ZennoNia
{
    public static class Platform
    {
        private static Type platformSDKType;

        public static PlatformSDK SDK { get; private set; }

        /// <summary>
        /// Must run before Init; a later call replaces the type stored by an earlier one.
        /// </summary>
        public static void RegisterPlatformSDK (Type type) {
            platformSDKType = type;
        }

        public static PlatformSDK Init (PlatformSettings settings) {
            var gameObject = new GameObject("PlatformSDK");
            SDK = (PlatformSDK)gameObject.AddComponent(platformSDKType);
            SDK.Init(settings);
            return SDK;
        }
    }

    public enum PlatformIdentifier
    {
        GOG
    }

    [Flags]
    public enum PlatformFeature
    {
        None         = 0,
        Achievements = 1 << 0,
        Statistics   = 1 << 1,
        Multiplayer  = 1 << 2,
        RichPresence = 1 << 3,
        Wishlist     = 1 << 4
    }

    public enum SignInOptions
    {
        SilentSignIn
    }

    public interface IUser
    {
        string DisplayName { get; }
        long UserID { get; }
        bool Authenticated { get; }
    }

    [Serializable]
    public struct AchievementID
    {
        /// <summary>
        /// Struct equality compares this field, so two IDs with the same name find the same
        /// dictionary entry.
        /// </summary>
        public string Name;

        public AchievementID (string name) {
            Name = name;
        }

        public override string ToString () => Name;
    }

    [Serializable]
    public struct RichPresenceID
    {
        public string Name;

        public RichPresenceID (string name) {
            Name = name;
        }

        public override string ToString () => Name;
    }
}
