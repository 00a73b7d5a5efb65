/*
 * Tests the registered PlatformSDK through Galaxy.Api: starting with credentials or in DRM-free
 * mode, sign-in, achievements, rich presence, URLs, restart and the request scheduler. Start
 * builds fresh settings and calls Platform.Init, Frames sends Update as the engine would, Complete
 * ticks until a request ends, and Stop sends OnDestroy. Each Start stops the previous SDK first,
 * so only one is live at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Galaxy.Api;
using UnityEngine;
using Xunit;
using DrariRel.ZennoNia;
using DrariRel.ZennoNia.Internal;
using DrariRel.ZennoNia.Settings;

// Each test does the engine's part: the load-time registration, Platform's start, an Update a frame, OnDestroy at the end.
// Galaxy's state is static: the tests of this one class run one at a time.
public class GogPlatformSDKTests : IDisposable
{
    private static readonly AchievementID First   = new AchievementID("first");
    private static readonly AchievementID Second  = new AchievementID("second");
    private static readonly AchievementID Unknown = new AchievementID("unknown");
    private static readonly RichPresenceID Playing = new RichPresenceID("playing");
    private static readonly PlatformFeature GalaxyFeatures = PlatformFeature.Achievements | PlatformFeature.Statistics | PlatformFeature.Multiplayer | PlatformFeature.RichPresence;

    private readonly StringWriter log = new StringWriter();
    private readonly string account = Guid.NewGuid().ToString("N"); // GOG keys of this test's own, as the store outlives a start
    private PlatformSDK sdk;

    public GogPlatformSDKTests() {
        // Captures console output so that tests can look for the SDK's log lines, which Debug.Log
        // writes to the console.
        Console.SetOut(log);
        // xUnit builds a new instance for each test, so the registration runs before every test's
        // first Start.
        foreach (var method in typeof(Platform).Assembly.GetTypes()
                     .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                     .Where(method => method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))) {
            method.Invoke(null, null);
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// An empty clientID makes GalaxyInstance.Init throw, and the tests expect the SDK then to
    /// start in DRM-free mode.
    /// </summary>
    private PlatformSDK Start(string clientID = "client-id", string wishlistURL = null) {
        Stop();
        var settings = new PlatformSettings();
        settings.Gog.ClientID = clientID;
        settings.Gog.ClientSecret = "secret";
        settings.Gog.WishlistURL = wishlistURL;
        settings.Shared.Achievements = new AchievementDatabase();
        settings.Shared.Achievements.GogIDs[First] = "FIRST_" + account;
        settings.Shared.Achievements.GogIDs[Second] = "SECOND_" + account;
        settings.Shared.RichPresence = new RichPresenceDatabase();
        settings.Shared.RichPresence.GogIDs[Playing] = "PLAYING";
        return sdk = Platform.Init(settings);
    }

    private void Stop() {
        sdk?.SendMessage("OnDestroy");
        sdk = null;
    }

    private void Frames(Func<bool> until) {
        // Always sends at least one Update before testing until, then stops once it holds or after
        // 100 frames: for a request finished in the first tick, exactly one Update is sent.
        for (int frame = 0; frame < 100 && (frame == 0 || !until()); frame++) {
            sdk.SendMessage("Update");
        }
    }

    private T Complete<T>(T request) where T : IAsyncRequest {
        Frames(() => (request.State & AsyncRequestState.Completed) != 0);
        return request;
    }

    private static void AssertFailed(string error, IAsyncRequest request) {
        Assert.Equal(AsyncRequestState.Failed, request.State);
        // Compares the exception message, so the texts here must match the SDK's exactly.
        Assert.Equal(error, request.Error.Message);
    }

    [Fact]
    public void StartsWithGalaxyOrInDrmFreeMode() {
        Assert.True(Start().IsInitialized);
        // Wishlist is left out because it needs a URL; with several flags, IsFeatureSupported
        // needs all of them.
        Assert.True(sdk.IsFeatureSupported(GalaxyFeatures));
        Assert.Contains("[GOG] Galaxy SDK was initialized", log.ToString());

        Assert.True(Start(clientID: "").IsInitialized);
        Assert.Contains("DMR free mode", log.ToString());
        foreach (var feature in new[] { PlatformFeature.Achievements, PlatformFeature.Statistics, PlatformFeature.Multiplayer, PlatformFeature.RichPresence }) {
            Assert.False(sdk.IsFeatureSupported(feature));
        }
        // In DRM-free mode, achievement calls fail with the SDK's own message, not Galaxy's.
        AssertFailed("GoG Galaxy SDK is not initialized.", Complete(sdk.IsAchievementUnlocked(First)));
    }

    [Fact]
    public void SignsInAndRetrievesStats() {
        Start();
        // Sign-in is already in progress when Start returns, before any frame, so the user is not
        // yet authenticated.
        Assert.True(sdk.IsUserSigningIn);
        Assert.False(sdk.User.Authenticated);

        Frames(() => !sdk.IsUserSigningIn);
        Assert.True(sdk.User.Authenticated);
        Assert.Equal(Environment.UserName, sdk.User.DisplayName);
        Assert.NotEqual(0, sdk.User.UserID);
        Assert.Contains("[GOG] User stats retrieval successfull", log.ToString());

        sdk.SignIn(SignInOptions.SilentSignIn);
        Assert.True(sdk.IsUserSigningIn);

        // no session in the DRM-free mode: the sign-in fails and leaves the user unauthenticated
        Start(clientID: "");
        // The message is the error GalaxyInstance gives when its services are asked for before
        // Init.
        AssertFailed("Galaxy Peer not initialized.", Complete(sdk.SignIn(SignInOptions.SilentSignIn)));
        Assert.False(sdk.User.Authenticated);
    }

    [Fact]
    public void SupportsWishlistOnlyWithItsURL() {
        Assert.False(Start().IsFeatureSupported(PlatformFeature.Wishlist));
        Assert.True(Start(wishlistURL: "https://www.gog.com/game/example").IsFeatureSupported(PlatformFeature.Wishlist));
    }

    [Fact]
    public void ChecksAchievements() {
        Start();
        // A progress of 1 unlocks First but not Second, so the all-of check gives false.
        Complete(sdk.SetAchievementProgress(First, 1));
        Assert.False(Complete(sdk.AreAchievementsUnlocked(new[] { First, Second })).Result);

        Complete(sdk.SetAchievementProgress(Second, 1));
        // Unknown has no GOG key and is skipped, so the check rests on First and Second.
        Assert.True(Complete(sdk.AreAchievementsUnlocked(new[] { First, Second, Unknown })).Result);
        // With no known ID left there is nothing to check, and the request fails instead of
        // answering true.
        AssertFailed("No valid achievement to check.", Complete(sdk.AreAchievementsUnlocked(new[] { Unknown })));
    }

    [Fact]
    public void SetsAchievementProgressAndStoresUnlocks() {
        Start();
        Assert.Equal(AsyncRequestState.Succeeded, Complete(sdk.SetAchievementProgress(First, 0.5f)).State);
        Assert.False(Complete(sdk.IsAchievementUnlocked(First)).Result);

        Assert.Equal(AsyncRequestState.Succeeded, Complete(sdk.SetAchievementProgress(First, 1)).State);
        Assert.True(Complete(sdk.IsAchievementUnlocked(First)).Result);
        // After a restart the unlock is still reported, read back from Galaxy's static store.
        Start();
        Assert.True(Complete(sdk.IsAchievementUnlocked(First)).Result);

        AssertFailed("Achievement (unknown) not found in achievement database.", Complete(sdk.SetAchievementProgress(Unknown, 1)));
    }

    [Fact]
    public void LocksAnUnlockedAchievement() {
        Start();
        Complete(sdk.SetAchievementProgress(First, 1));
        Assert.Equal(AsyncRequestState.Succeeded, Complete(sdk.LockAchievement(First)).State);
        Assert.False(Complete(sdk.IsAchievementUnlocked(First)).Result);
    }

    [Fact]
    public void SetsRichPresence() {
        Start();
        Assert.Equal(AsyncRequestState.Succeeded, Complete(sdk.SetRichPresence(Playing)).State);
        // The GOG key is set under the rich presence key status.
        Assert.Equal("PLAYING", GalaxyInstance.Friends().RichPresence["status"]);
        AssertFailed("Rich Presence key invalid ().", Complete(sdk.SetRichPresence(new RichPresenceID("unknown"))));
    }

    [Fact]
    public void OpensURLInTheOverlayOrTheBrowser() {
        Start();
        Assert.False(sdk.IsConstrained);
        // With Galaxy up, the URL goes to the overlay, not the browser.
        Complete(sdk.OpenURL("https://www.gog.com/overlay"));
        Assert.Equal("https://www.gog.com/overlay", GalaxyInstance.Utils().OverlayURL);
        // IsConstrained is waited for over frames rather than read right after the request.
        Frames(() => sdk.IsConstrained);
        Assert.True(sdk.IsConstrained);

        Start(clientID: "");
        Complete(sdk.OpenURL("https://www.gog.com/browser"));
        // In DRM-free mode the URL goes to Application.OpenURL, which keeps it in LastOpenedURL.
        Assert.Equal("https://www.gog.com/browser", Application.LastOpenedURL);
    }

    [Fact]
    public void ShowsTheWishlist() {
        Start(wishlistURL: "https://www.gog.com/game/example");
        Complete(sdk.ShowWishlistUI());
        Assert.Equal("https://www.gog.com/game/example", GalaxyInstance.Utils().OverlayURL);
    }

    [Fact]
    public void ShutsDownAndStartsAgain() {
        Start();
        Frames(() => !sdk.IsUserSigningIn);
        Stop();
        // After OnDestroy, Galaxy's services throw until the next Init.
        Assert.Throws<GalaxyInstance.Error>(() => GalaxyInstance.User());

        Start();
        Frames(() => !sdk.IsUserSigningIn);
        Assert.True(sdk.User.Authenticated);
        // Counts the sign-in log lines: one per Start, two in all.
        Assert.Equal(2, log.ToString().Split("signed-in successfully").Length - 1);
    }

    [Fact]
    public void RequestsFailOnTimeoutAndKeepTheirFirstResult() {
        var request = AsyncRequest.WaitUntil(() => false);
        // 50 ms: the first tick starts the request, and the second, after 100 ms of sleep, times
        // it out.
        request.Timeout = 0.05f;
        var scheduler = new RequestScheduler();
        scheduler.Schedule(request);
        scheduler.Update();
        Assert.Equal(AsyncRequestState.Started, request.State);
        Thread.Sleep(100);
        scheduler.Update();
        Assert.Equal(AsyncRequestState.Failed, request.State);

        // a continuation may schedule the next request on the same scheduler during the tick
        var next = AsyncRequest.WaitUntil(() => true);
        // The first request completes in the first tick and schedules next, which starts and
        // succeeds only in the second tick.
        scheduler.Schedule(AsyncRequest.WaitUntil(() => true).ContinueWith(r => scheduler.Schedule(next)));
        scheduler.Update();
        scheduler.Update();
        Assert.Equal(AsyncRequestState.Succeeded, next.State);

        // failed in its constructor: never started, so the DRM-free check does not replace the reason
        Start(clientID: "");
        AssertFailed("No valid achievement to check.", Complete(sdk.AreAchievementsUnlocked(new[] { Unknown })));
    }
}
