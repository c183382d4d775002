/*
 * Hooks the mod into MelonLoader's lifecycle. Settings and the two injected types come first. A
 * missing embedded bundle then stops start-up before audio, the hit patch on HarmonyInstance and
 * networking are set up. Every frame the network is pumped and post-processed before K9Manager's
 * tick, and every scene initialisation clears the server and client network tables before the
 * manager's.
 */
using Il2CppInterop.Runtime.Injection;
using K9_Patrol.Source.Controllers;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using MelonLoader;

[assembly: MelonInfo(typeof(K9_Patrol.Core), "K9 Patrol", K9_Patrol.BuildVersion.Value, "NormeTo")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace K9_Patrol;

/// <summary>
/// The mod's entry: starts every part at load, pumps the network each frame and resets the
/// unit tables on a scene change.
/// </summary>
public class Core : MelonMod
{
    internal static Il2CppAssetBundle bundle;

    public override void OnInitializeMelon()
    {
        K9Config.Init();
        ClassInjector.RegisterTypeInIl2Cpp<K9NPC>();
        ClassInjector.RegisterTypeInIl2Cpp<K9UnitController>();

        bundle = AssetBundleUtils.LoadAssetBundle("K9_Patrol.Assets.k9model.bundle");
        // Returning here keeps the mod loaded: OnUpdate and the scene hook still run, and only the
        // later start-up steps are skipped.
        if (bundle == null) return;
        Logger.Msg($"K9 asset bundle loaded ({bundle.GetAllAssetNames().Length} assets).");

        K9Audio.Preload();
        K9DogHit.Install(HarmonyInstance);
        K9NetSync.InitializeIfNeeded();
        Logger.Msg($"K9 Patrol {BuildVersion.Value} initialised.");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        K9NetSync.ServerClearAll();
        K9NetSync.ClientClearAll();
        K9Manager.Reset();
    }

    public override void OnUpdate()
    {
        K9NetSync.Pump();
        K9NetSync.PostPump();
        K9Manager.Tick();
    }

    public override void OnApplicationQuit() => K9SteamLink.Shutdown();
}
