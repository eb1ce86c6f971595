/*
 * Registers the framework's network message types and installs each subsystem's hooks once, when
 * the BepInEx plugin wakes. FrameworkPlugin.Awake calls Framework.Init. A static flag makes any
 * later call to Init return at once, so registration and hooking happen a single time per process.
 */
using BepInEx;
using R2API.Networking;
using R2API.Utils;
using SurvivorFramework.Defense;
using SurvivorFramework.Net;

namespace SurvivorFramework
{
    // Shared state + helpers for the SurvivorFramework bundle. Every framework
    // subsystem (mastery, surface walker, substitution, …) hangs off this.
    public static class Framework
    {
        /// <summary>
        /// Passed to the BepInPlugin attribute below, so under the network compatibility rule every
        /// player must run this same version.
        /// </summary>
        public const string Version = "1.0.1";

        private static bool initialized;

        public static void Init()
        {
            if (initialized) return;
            // The flag is set before any registration, so a nested call to Init made while the
            // hooks install returns instead of registering again.
            initialized = true;
            NetworkingAPI.RegisterMessageType<SurfaceStateMessage>();
            NetworkingAPI.RegisterMessageType<KillCreditMessage>();
            NetworkingAPI.RegisterMessageType<SubstitutionMessage>();
            NetworkingAPI.RegisterMessageType<SubstitutionLogMessage>();
            NetworkingAPI.RegisterMessageType<AnimSyncMessage>();
            NetworkingAPI.RegisterMessageType<SurvivorFramework.Forms.FormRequestMessage>();
            NetworkingAPI.RegisterMessageType<SurvivorFramework.Ninja.NinjaChargeMessage>();
            NetworkingAPI.RegisterMessageType<SurvivorFramework.Ninja.NinjaChargeBroadcast>();
            SubstitutionController.InstallHooks();
            SurvivorFramework.Movement.SurfaceWalker.InstallHooks();
            SurvivorFramework.Mastery.MasteryTracker.InstallHooks();
            SurvivorFramework.UI.ResourceHud.InstallHooks();
            SurvivorFramework.UI.NinjaKeyHints.InstallHooks();
            SurvivorFramework.Forms.FormController.InstallHooks();
            SurvivorFramework.Ninja.NinjaChakra.InstallHooks();
        }
    }

    /// <summary>
    /// Both R2API modules are hard dependencies, so BepInEx will not load this plugin without them.
    /// </summary>
    [BepInPlugin(GUID, NAME, Framework.Version)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public class FrameworkPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.Brilerel.SurvivorFramework";
        public const string NAME = "SurvivorFramework";

        private void Awake()
        {
            Framework.Init();
        }
    }
}
