// The start of a game, doing the engine's part and no more:
// dotnet run --project example -- [CLIENT_ID CLIENT_SECRET [WISHLIST_URL]]
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using DrariRel.ZennoNia;
using DrariRel.ZennoNia.Settings;

// Does the engine's startup outside Unity: it runs each load-time registration method found by
// reflection, starts the Platform with GOG credentials from the arguments, ticks Update while
// sign-in lasts, then sends OnDestroy.
var loadMethods = AppDomain.CurrentDomain.GetAssemblies()
    .SelectMany(assembly => assembly.GetTypes())
    .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
    .Where(method => method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
foreach (var method in loadMethods.ToArray()) {
    method.Invoke(null, null);
}

var settings = new PlatformSettings();
settings.Gog.ClientID     = args.ElementAtOrDefault(0);
settings.Gog.ClientSecret = args.ElementAtOrDefault(1);
settings.Gog.WishlistURL  = args.ElementAtOrDefault(2);

var sdk = Platform.Init(settings);
// At most 600 frames of 16 ms each, so about ten seconds, even if the sign-in never ends.
for (int frame = 0; frame < 600 && sdk.IsUserSigningIn; frame++) {
    sdk.SendMessage("Update");
    Thread.Sleep(16);
}
sdk.SendMessage("OnDestroy");
