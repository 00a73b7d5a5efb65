/*
 * Empty abstract base for PC store SDKs; it adds nothing to PlatformSDK.
 */
namespace DrariRel.ZennoNia.StandalonePC
{
    public abstract class StandalonePCPlatformSDK : PlatformSDK
    {
    }
}
