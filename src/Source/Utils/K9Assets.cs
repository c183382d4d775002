using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// The K9's asset paths in the bundle, and loaders for the dog prefab, its textures and
    /// its audio clips.
    /// </summary>
    internal static class K9Assets
    {
        internal const string Prefab = "Assets/Bublisher/3D Stylized Animated Dogs Kit/Prefabs/K9Model.prefab";
        internal const string AlbedoTexture = "Assets/Bublisher/3D Stylized Animated Dogs Kit/Textures/3D Stylized Animated Dogs Kit - BaseColor_Custom.png";
        internal const string NormalTexture = "Assets/Bublisher/3D Stylized Animated Dogs Kit/Textures/3D Stylized Animated Dogs Kit - Normal.png";

        /// <summary>
        /// Audio clip paths. They are matched against the bundle by file name at load.
        /// </summary>
        internal const string BarkClip = "Assets/ModContent/K9/Audio/Woof.mp3";
        internal const string AlertClip = "Assets/ModContent/K9/Audio/TheyHaveDrugs.mp3";
        internal const string OwClip = "Assets/ModContent/K9/Audio/ow.mp3";

        /// <summary>
        /// Loads the dog prefab, asking the bundle for the asset's real path first.
        /// </summary>
        internal static GameObject LoadPrefab()
        {
            // Unlike the other loaders, a missing bundle here is logged as an error.
            if (Core.bundle == null) { Logger.Error("LoadPrefab: bundle is null."); return null; }
            string real = AssetBundleUtils.ResolveAssetName(Core.bundle, Prefab);
            return real == null ? null : Core.bundle.LoadAsset<GameObject>(real);
        }

        internal static Texture2D LoadTexture(string path)
        {
            if (Core.bundle == null) return null;
            string real = AssetBundleUtils.ResolveAssetName(Core.bundle, path);
            return real == null ? null : Core.bundle.LoadAsset<Texture2D>(real);
        }

        /// <summary>
        /// Loads an audio clip from the bundle, matched by file name regardless of folder
        /// and case. Returns null if the clip is not found.
        /// </summary>
        internal static AudioClip LoadAudio(string path)
        {
            if (Core.bundle == null) return null;
            try
            {
                Il2CppStringArray all = Core.bundle.GetAllAssetNames();
                if (all == null) return null;
                // For example, ".../Audio/Woof.mp3" becomes "Woof.mp3". A path with no '/' is used
                // whole.
                string wantedFile = path.Substring(path.LastIndexOf('/') + 1);
                // Does not go through ResolveAssetName. Folder and case are ignored, and the first
                // asset with the same file name wins.
                foreach (string n in all)
                {
                    string nFile = n.Substring(n.LastIndexOf('/') + 1);
                    if (string.Equals(nFile, wantedFile, StringComparison.OrdinalIgnoreCase))
                        return Core.bundle.LoadAsset<AudioClip>(n);
                }
            }
            catch (Exception e) { Logger.Debug("K9Assets.LoadAudio('" + path + "') failed: " + e.Message); }
            // Reached when no file name matched or the lookup threw.
            return null;
        }
    }
}
