using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Networking;

namespace K9_Patrol.Source.Utils;

/// <summary>
/// Shared K9 audio. Owns the AudioClip resources the mod plays and the loaders for them.
///
/// Clips are loaded from the asset bundle. The embedded mp3s are not decoded on this build:
/// a clip that is missing from the bundle is marked as failed and stays silent.
///
/// <c>PlayOn</c> plays on a persistent <c>AudioSource</c>; <c>PlayAt</c> is fire-and-forget
/// for one-shots nothing needs to stop.
/// </summary>
internal static class K9Audio
{
    /// <summary>
    /// These names are the keys of the three caches below; LoadRoutine also uses them as
    /// manifest-resource and cache file names.
    /// </summary>
    internal const string BarkResource  = "K9_Patrol.Assets.Woof.mp3";
    internal const string AlertResource = "K9_Patrol.Assets.TheyHaveDrugs.mp3";
    internal const string OwResource    = "K9_Patrol.Assets.Ow.mp3";

    private static readonly Dictionary<string, AudioClip> _clips  = new();
    /// <summary>
    /// A name is in _failed for the rest of the session unless GetClip finds its cached clip
    /// destroyed.
    /// </summary>
    private static readonly HashSet<string>               _loading = new();
    private static readonly HashSet<string>               _failed  = new();

    internal const float GainDb = 3f;

    /// <summary>+3 dB as a linear multiplier (10^(3/20), about 1.41).</summary>
    internal static float GainLinear => Mathf.Pow(10f, GainDb / 20f);

    /// <summary>
    /// Sets a source up for 3D playback with logarithmic rolloff. The +3 dB gain is applied
    /// through <c>minDistance</c>, not the volume.
    /// </summary>
    internal static void Configure3D(AudioSource source)
    {
        if (source == null) return;
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        // With logarithmic rolloff the level is full inside minDistance and falls as
        // minDistance/distance beyond it, so 1.41 instead of 1 makes every point louder by 1.41x:
        // at 10 units, 0.141 rather than 0.1.
        source.minDistance = GainLinear;
        // Past maxDistance a logarithmic source stops falling off, so it stays at about 1.41/500,
        // under 0.3% of full.
        source.maxDistance = 500f;
    }

    private static string CacheDir =>
        Path.Combine(MelonEnvironment.UserDataDirectory, "NormeTo-K9Patrol", "cache");

    /// <summary>
    /// Preload the bark, alert and yelp clips.
    /// </summary>
    internal static void Preload()
    {
        EnsureLoaded(BarkResource);
        EnsureLoaded(AlertResource);
        EnsureLoaded(OwResource);
    }

    /// <summary>
    /// Loads the clip for a resource from the asset bundle, makes sure its audio data is
    /// loaded and pins it for the session.
    /// </summary>
    private static bool TryLoadFromBundle(string resourceName)
    {
        // Only these three names map to a bundle path; any other name returns false and ends up in
        // _failed.
        string path =
            resourceName == BarkResource  ? K9Assets.BarkClip  :
            resourceName == AlertResource ? K9Assets.AlertClip :
            resourceName == OwResource    ? K9Assets.OwClip    : null;
        if (path == null) return false;

        var clip = K9Assets.LoadAudio(path);
        if (clip == null) return false;

        // Load the audio data now so the first play has nothing left to do.
        try { if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData(); }
        catch (Exception ex) { Logger.Debug($"K9Audio: LoadAudioData for '{resourceName}' threw ({ex.Message}); the first play may be silent."); }

        // Keep the clip alive across scene loads and unused-asset unloading.
        try
        {
            // OR keeps the flags the clip already had. Pinning failures don't stop the clip from
            // being cached.
            clip.hideFlags = clip.hideFlags | HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(clip);
        }
        catch (Exception ex) { Logger.Debug($"K9Audio: could not pin '{resourceName}' against asset unloading ({ex.Message})."); }

        _clips[resourceName] = clip;
        Logger.Debug($"K9Audio: loaded '{resourceName}' from the asset bundle ({clip.length:0.00}s, state={clip.loadState}).");
        return true;
    }

    /// <summary>
    /// Point a (persistent) AudioSource at the clip and play it.
    /// </summary>
    internal static bool PlayOn(AudioSource source, string resourceName, float volume = 1f)
    {
        if (source == null) return false;
        try
        {
            var clip = GetClip(resourceName);
            if (clip == null) return false;

            // Stop first so a sound still playing on this source is cut before its clip is
            // swapped.
            source.Stop();
            source.clip = clip;
            // Volume is capped at 1, so any gain above full comes only from minDistance.
            source.volume = Mathf.Clamp01(volume);
            source.Play();
            // False when Unity did not start playback, for example on a disabled source.
            return source.isPlaying;
        }
        catch (Exception ex)
        {
            Logger.Debug($"K9Audio.PlayOn('{resourceName}') failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>One-shot at a point in world space. Fire-and-forget - use only when
    /// nothing needs to stop the sound early.</summary>
    internal static bool PlayAt(string resourceName, Vector3 position, float volume = 1f)
    {
        try
        {
            var clip = GetClip(resourceName);
            if (clip == null) return false;

            // The temporary source Unity creates here is not set up by Configure3D, so the
            // minDistance gain does not apply.
            AudioSource.PlayClipAtPoint(clip, position, Mathf.Clamp01(volume));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Debug($"K9Audio.PlayAt('{resourceName}') failed: {ex.Message}");
            return false;
        }
    }

    private static AudioClip GetClip(string resourceName)
    {
        if (_clips.TryGetValue(resourceName, out var clip))
        {
            // Unity's overloaded == makes a destroyed clip equal null even though the dictionary
            // still holds it.
            if (clip != null) return clip;

            // A clip went stale (Unity unloaded it) - drop the stale entry and try again
            // on this and future calls rather than caching the failure forever.
            _clips.Remove(resourceName);
            // Clearing _failed as well lets EnsureLoaded try the bundle again.
            _failed.Remove(resourceName);
            Logger.Debug($"K9Audio: '{resourceName}' was unloaded by the engine; reloading it.");
        }

        EnsureLoaded(resourceName);
        return (_clips.TryGetValue(resourceName, out clip) && clip != null) ? clip : null;
    }

    /// <summary>Loads the clip from the asset bundle unless it is already loaded, loading or failed.</summary>
    private static void EnsureLoaded(string resourceName)
    {
        // Failed names are never retried here, so a missing clip costs one bundle lookup and one
        // warning per session.
        if (_clips.ContainsKey(resourceName)) return;
        if (_loading.Contains(resourceName)) return;
        if (_failed.Contains(resourceName)) return;
        if (TryLoadFromBundle(resourceName)) return;

        // No fallback to decoding the embedded mp3s: the audio download handler is not
        // available in the IL2CPP interop assemblies, so the clip stays silent.
        _failed.Add(resourceName);
        Logger.Warning($"K9Audio: '{resourceName}' is not in the asset bundle, and IL2CPP cannot decode the embedded mp3 (UnityWebRequest's audio download handler is missing from the interop assemblies). Rebuild k9model.bundle with the two sounds imported into the Unity project to get audio on this build. Continuing without it.");
    }

    // Stages the embedded mp3 to the cache folder and decodes it through UnityWebRequest.
    private static IEnumerator LoadRoutine(string resourceName)
    {
        var cacheDir = CacheDir;
        string cachePath = null;
        try
        {
            Directory.CreateDirectory(cacheDir);
            // File.Create truncates, so the cached copy is rewritten on every run.
            cachePath = Path.Combine(cacheDir, resourceName);

            var coreInstance = MelonAssembly.FindMelonInstance<Core>();
            // A missing Core instance gives a null stream and is handled as a missing resource.
            var ourAssembly = coreInstance?.MelonAssembly?.Assembly;
            using Stream src = ourAssembly?.GetManifestResourceStream(resourceName);
            if (src == null)
            {
                Logger.Warning($"K9Audio: embedded resource '{resourceName}' not found; that sound will be silent.");
                _failed.Add(resourceName);
                // These early exits come before the try/finally below, so they clear _loading
                // themselves.
                _loading.Remove(resourceName);
                yield break;
            }

            using (var cacheFile = File.Create(cachePath))
                src.CopyTo(cacheFile);
        }
        catch (Exception ex)
        {
            Logger.Warning($"K9Audio: could not stage '{resourceName}' to disk ({ex.Message}); that sound will be silent.");
            _failed.Add(resourceName);
            _loading.Remove(resourceName);
            yield break;
        }

        string uri = new Uri(cachePath).AbsoluteUri;
        var req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG);
        // The yield sits outside any try: C# does not allow yield return inside a try block that
        // has a catch clause.
        yield return req.SendWebRequest();

        try
        {
            if (req.result != UnityWebRequest.Result.Success)
            {
                Logger.Warning($"K9Audio: failed to decode '{resourceName}' ({req.error}); that sound will be silent.");
                _failed.Add(resourceName);
                // A yield break here still runs the finally, so _loading is cleared and the
                // request disposed.
                yield break;
            }

            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null)
            {
                Logger.Warning($"K9Audio: '{resourceName}' decoded to a null clip; that sound will be silent.");
                _failed.Add(resourceName);
                yield break;
            }

            // Keep the decoded clip alive for the whole session.
            UnityEngine.Object.DontDestroyOnLoad(clip);
            // HideAndDontSave already contains DontSave, and that includes DontUnloadUnusedAsset.
            // Any earlier flags are replaced.
            clip.hideFlags = HideFlags.DontSave | HideFlags.HideAndDontSave;

            _clips[resourceName] = clip;
            Logger.Debug($"K9Audio: loaded '{resourceName}' ({clip.length:0.00}s)");
        }
        catch (Exception ex)
        {
            Logger.Warning($"K9Audio: error finishing '{resourceName}' ({ex.Message}); that sound will be silent.");
            _failed.Add(resourceName);
        }
        finally
        {
            _loading.Remove(resourceName);
            // Swallowed so a failing Dispose cannot escape the finally block.
            try { req.Dispose(); } catch { }
        }
    }
}
