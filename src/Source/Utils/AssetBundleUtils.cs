/*
 * Finds an embedded resource in the mod's assembly that matches a logical bundle name, reads it
 * whole into a byte array and loads it as an Il2Cpp asset bundle, then maps wanted asset paths
 * onto the names that bundle actually reports. LoadAssetBundle must succeed before
 * ResolveAssetName has a bundle to search. Both catch their own exceptions and return null on
 * failure. Both rely on the mod instance and its assembly held in the static fields at the end,
 * which are set when the class is first used.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace K9_Patrol.Source.Utils
{
    public static class AssetBundleUtils
    {
        public static Il2CppAssetBundle LoadAssetBundle(string logicalName)
        {
            try
            {
                // Resource names are tried in four passes, each only if the previous one found
                // nothing: exact match ignoring case, the same with spaces turned into
                // underscores, names ending in the logical name, and names ending in its last
                // dot-separated segment. Within a pass, the first name in manifest order wins.
                string[] resNames = melonAssembly.Assembly.GetManifestResourceNames();

                // Exact first, then progressively looser.
                string actualName = resNames.FirstOrDefault(n => n.Equals(logicalName, StringComparison.OrdinalIgnoreCase));
                if (actualName == null)
                {
                    // Accept the form with spaces replaced by underscores.
                    var alt = logicalName.Replace(' ', '_');
                    actualName = resNames.FirstOrDefault(n => n.Equals(alt, StringComparison.OrdinalIgnoreCase));
                }
                if (actualName == null)
                    actualName = resNames.FirstOrDefault(n => n.EndsWith(logicalName, StringComparison.OrdinalIgnoreCase));
                if (actualName == null)
                {
                    // With RemoveEmptyEntries a trailing dot adds no empty segment, so Last() sees
                    // the final non-empty piece; a name with no dot is used whole.
                    string fileOnly = logicalName.Split('.', StringSplitOptions.RemoveEmptyEntries).Last();
                    actualName = resNames.FirstOrDefault(n => n.EndsWith(fileOnly, StringComparison.OrdinalIgnoreCase));
                }

                if (actualName == null)
                {
                    // Every embedded resource is listed in the message so a misnamed resource can
                    // be spotted from the log.
                    string listed = string.Join("\n  - ", resNames);
                    mod.Unregister($"AssetBundle resource '{logicalName}' not found.\nAvailable embedded resources:\n  - {listed}\nExpected format: <RootNamespace>.Assets.k9model.bundle (RootNamespace = {typeof(Core).Namespace})");
                    return null;
                }

                using Stream resStream = melonAssembly.Assembly.GetManifestResourceStream(actualName);
                if (resStream == null)
                {
                    mod.Unregister("Found resource name '" + actualName + "' but stream was null.");
                    return null;
                }

                // The whole stream is buffered because LoadFromMemory takes a byte array; its
                // length is reused in the failure message below.
                using var ms = new MemoryStream();
                resStream.CopyTo(ms);
                byte[] bundleBytes = ms.ToArray();

                Il2CppAssetBundle bundle = Il2CppAssetBundleManager.LoadFromMemory(bundleBytes);

                // A bundle object alone does not prove the native side can read it; probe it.
                bool bundleProbeOk = false;
                // The probe has its own try, so an exception from the native call is logged and
                // treated as an unreadable bundle instead of reaching the outer catch.
                try { bundleProbeOk = bundle != null && bundle.GetAllAssetNames() != null; }
                catch (Exception probeEx)
                {
                    Logger.Error("Il2Cpp bundle probe failed: " + probeEx.Message);
                }
                if (!bundleProbeOk)
                {
                    mod.Unregister($"AssetBundle '{actualName}' ({bundleBytes.Length} bytes) loaded but the Il2Cpp runtime cannot read it.");
                    return null;
                }

                return bundle;
            }
            catch (Exception e)
            {
                mod.Unregister($"Failed to load AssetBundle. Please report to dev: {e}");
                return null;
            }
        }

        /// <summary>
        /// Resolves the bundle's real asset path for a wanted path: exact match first,
        /// case-insensitive second, file name last. Returns null when nothing matches.
        /// </summary>
        public static string ResolveAssetName(Il2CppAssetBundle bundle, string wantedPath)
        {
            if (bundle == null || string.IsNullOrEmpty(wantedPath)) return null;
            try
            {
                Il2CppStringArray all = bundle.GetAllAssetNames();
                if (all == null || all.Length == 0)
                {
                    Logger.Error("ResolveAssetName: the bundle reports no assets at all.");
                    return null;
                }

                // Three passes run and the earliest match wins: case-sensitive exact,
                // case-insensitive exact, then file name only. A wanted 'Assets/Dog/K9.prefab'
                // against a bundle holding 'assets/dog/k9.prefab' is returned by the second loop.
                foreach (string n in all)
                    if (string.Equals(n, wantedPath, StringComparison.Ordinal)) return n;
                foreach (string n in all)
                    if (string.Equals(n, wantedPath, StringComparison.OrdinalIgnoreCase)) return n;

                // LastIndexOf returns -1 when there is no slash, so adding 1 gives 0 and the whole
                // string is taken as the file name.
                string fileName = wantedPath.Substring(wantedPath.LastIndexOf('/') + 1);
                foreach (string n in all)
                {
                    string nFile = n.Substring(n.LastIndexOf('/') + 1);
                    if (string.Equals(nFile, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warning($"Asset '{wantedPath}' was not found at that path; matched '{n}' by file name instead. " +
                                       "The bundle layout has changed - update the hardcoded path.");
                        return n;
                    }
                }

                Logger.Error($"Asset '{wantedPath}' is not in the bundle. It holds {all.Length} asset(s):\n  - {string.Join("\n  - ", (string[])all)}");
                return null;
            }
            catch (Exception e)
            {
                Logger.Error("ResolveAssetName('" + wantedPath + "') threw: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Static fields initialise in textual order, so mod is found before melonAssembly reads
        /// from it.
        /// </summary>
        private static readonly Core mod = MelonAssembly.FindMelonInstance<Core>();
        private static readonly MelonAssembly melonAssembly = mod.MelonAssembly;
    }
}
