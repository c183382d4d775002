/*
 * Declares the mod's tunable values as MelonPreferences entries in one category with its own cfg
 * file. Init must run before anything reads an entry, since every field stays null until then;
 * Core calls it first in OnInitializeMelon. K9Manager and Logger read .Value on each use rather
 * than copying it, so they see an entry's current value at every read.
 */
using System.IO;
using MelonLoader;
using MelonLoader.Utils;

namespace K9_Patrol;

/// <summary>
/// The mod's settings, saved to UserData/NormeTo-K9Patrol/K9Patrol.cfg.
/// </summary>
internal static class K9Config
{
    /// <summary>
    /// Kept so that SaveToFile can run on the same category after all entries exist.
    /// </summary>
    private static MelonPreferences_Category _category;

    internal static MelonPreferences_Entry<float> DogBaseSpeed;
    internal static MelonPreferences_Entry<float> DogAcceleration;
    internal static MelonPreferences_Entry<float> DogAngularSpeed;
    internal static MelonPreferences_Entry<float> CatchupStartDistance;
    internal static MelonPreferences_Entry<float> CatchupMaxMultiplier;
    internal static MelonPreferences_Entry<float> HardWarpDistance;
    internal static MelonPreferences_Entry<float> HardWarpVerticalDelta;
    internal static MelonPreferences_Entry<float> WarpCooldown;
    internal static MelonPreferences_Entry<float> DogAnimationSpeedScale;
    internal static MelonPreferences_Entry<bool> DebugLogging;
    internal static MelonPreferences_Entry<bool> AmbientBarkEnabled;
    internal static MelonPreferences_Entry<float> AmbientBarkMinInterval;
    internal static MelonPreferences_Entry<float> AmbientBarkMaxInterval;
    internal static MelonPreferences_Entry<float> AmbientBarkRadius;
    internal static MelonPreferences_Entry<float> BodySearchStartDistance;
    internal static MelonPreferences_Entry<float> RecheckInterval;
    internal static MelonPreferences_Entry<float> SniffRadius;
    internal static MelonPreferences_Entry<float> ScentMaxRadiusMultiplier;
    internal static MelonPreferences_Entry<float> ScentFullRadiusScore;
    internal static MelonPreferences_Entry<float> SearchCooldown;
    internal static MelonPreferences_Entry<float> PursuitSpeedMultiplier;
    internal static MelonPreferences_Entry<int> MaxUnits;

    internal static void Init()
    {
        _category = MelonPreferences.CreateCategory("K9Patrol", "K9 Patrol");
        // The path is set before any entry is created, so values already saved in that file
        // replace the defaults as each entry is made.
        _category.SetFilePath(Path.Combine(MelonEnvironment.UserDataDirectory, "NormeTo-K9Patrol", "K9Patrol.cfg"));

        DogBaseSpeed = _category.CreateEntry("DogBaseSpeed", 3.5f, description: "Heel speed of the dog (m/s).");
        DogAcceleration = _category.CreateEntry("DogAcceleration", 12f, description: "How fast the dog changes speed (m/s per second).");
        DogAngularSpeed = _category.CreateEntry("DogAngularSpeed", 720f, description: "How fast the dog turns (degrees per second).");
        CatchupStartDistance = _category.CreateEntry("CatchupStartDistance", 5f, description: "Gap to the handler (m) past which the dog speeds up.");
        CatchupMaxMultiplier = _category.CreateEntry("CatchupMaxMultiplier", 2.2f, description: "Heel speed multiplier reached as the gap nears HardWarpDistance.");
        HardWarpDistance = _category.CreateEntry("HardWarpDistance", 25f, description: "Gap to the handler (m) past which the dog is warped to it.");
        HardWarpVerticalDelta = _category.CreateEntry("HardWarpVerticalDelta", 4f, description: "Height difference (m) past which the dog is warped to its handler.");
        WarpCooldown = _category.CreateEntry("WarpCooldown", 3f, description: "Seconds between two warps.");
        DogAnimationSpeedScale = _category.CreateEntry("DogAnimationSpeedScale", 1f, description: "Scale on the dog's walk and run animation rate.");
        // Logger.Debug reads this entry on every call and also checks it for null, which it is
        // before Init runs.
        DebugLogging = _category.CreateEntry("DebugLogging", false, description: "Write detailed debug lines to the log.");
        AmbientBarkEnabled = _category.CreateEntry("AmbientBarkEnabled", true, description: "Let the dog bark now and then while heeling.");
        AmbientBarkMinInterval = _category.CreateEntry("AmbientBarkMinInterval", 20f, description: "Shortest time (s) between ambient barks.");
        AmbientBarkMaxInterval = _category.CreateEntry("AmbientBarkMaxInterval", 60f, description: "Longest time (s) between ambient barks.");
        AmbientBarkRadius = _category.CreateEntry("AmbientBarkRadius", 20f, description: "Ambient barks only when a player is this close (m).");
        BodySearchStartDistance = _category.CreateEntry("BodySearchStartDistance", 2.5f, description: "Distance (m) at which the officer starts the body search.");
        RecheckInterval = _category.CreateEntry("RecheckInterval", 1f, description: "Seconds between two detection checks.");
        SniffRadius = _category.CreateEntry("SniffRadius", 8f, description: "Sniff radius (m) for a score of ScentFullRadiusScore.");
        ScentMaxRadiusMultiplier = _category.CreateEntry("ScentMaxRadiusMultiplier", 2.5f, description: "Cap on the sniff radius multiplier for a strong scent.");
        ScentFullRadiusScore = _category.CreateEntry("ScentFullRadiusScore", 5f, description: "Scent score at which the full SniffRadius applies.");
        SearchCooldown = _category.CreateEntry("SearchCooldown", 60f, description: "Seconds before the same player can be searched again.");
        PursuitSpeedMultiplier = _category.CreateEntry("PursuitSpeedMultiplier", 1.5f, description: "Officer speed multiplier while following the dog's lead.");
        // K9Manager stops spawning once its unit count reaches this value. With 2, a third officer
        // out on patrol gets no dog until a unit is dropped, and with 0 or less no dog is spawned
        // at all.
        MaxUnits = _category.CreateEntry("MaxUnits", 2, description: "How many K9 units can be on patrol at once.");

        // Every entry is written back, so a first run creates the file with all defaults, and an
        // older file gains any entry it lacked.
        _category.SaveToFile();
    }
}
