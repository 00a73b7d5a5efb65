/*
 * Holds the serializable settings a PlatformSDK receives: GOG credentials and wishlist URL, plus
 * shared databases mapping the game's achievement and rich presence IDs to GOG's keys.
 */
using System;
using System.Collections.Generic;

namespace DrariRel.ZennoNia.Settings
{
    [Serializable]
    public class PlatformSettings
    {
        public GogSettings Gog       = new GogSettings();
        /// <summary>
        /// Both databases in Shared start null; a caller must create them before use.
        /// </summary>
        public SharedSettings Shared = new SharedSettings();
    }

    [Serializable]
    public class GogSettings
    {
        public string ClientID;
        public string ClientSecret;
        public string WishlistURL;
    }

    [Serializable]
    public class SharedSettings
    {
        public AchievementDatabase Achievements;
        public RichPresenceDatabase RichPresence;
    }

    [Serializable]
    public class AchievementDatabase
    {
        public Dictionary<AchievementID, string> GogIDs = new Dictionary<AchievementID, string>();

        /// <summary>
        /// An ID with no entry gives null rather than throwing.
        /// </summary>
        public string GetGOGAchievementID (AchievementID achievement) => GogIDs.TryGetValue(achievement, out var id) ? id : null;
    }

    [Serializable]
    public class RichPresenceDatabase
    {
        public Dictionary<RichPresenceID, string> GogIDs = new Dictionary<RichPresenceID, string>();

        public string GetGOGRichPresenceID (RichPresenceID richPresence) => GogIDs.TryGetValue(richPresence, out var id) ? id : null;
    }
}
