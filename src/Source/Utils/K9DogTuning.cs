/*
 * Holds the dog's movement and warp tuning, and answers each property either from values received
 * from the host or from the local K9Config entry. The host serialises its config with
 * BuildHostPayload into a pipe-separated string. A peer feeds that string to ApplyHostPayload,
 * which validates, clamps and stores it, then switches every property over to the stored values at
 * once. Clear switches them back to local config without erasing what was stored.
 */
using System;
using System.Globalization;

namespace K9_Patrol.Source.Utils
{
    /// <summary>
    /// The dog's agent tuning values.
    ///
    /// In multiplayer these can come from the host as a payload; until a host value arrives,
    /// callers read the local K9Config value instead.
    /// </summary>
    internal static class K9DogTuning
    {
        /// <summary>
        /// Sent as the first payload field. A peer accepts only a payload whose version equals its
        /// own, so changing the field layout means raising this number on both sides.
        /// </summary>
        private const int PAYLOAD_VERSION = 1;

        /// <summary>
        /// Single switch for all eight properties. While it is false, the stored fields below are
        /// ignored and may still hold stale values from an earlier host.
        /// </summary>
        private static bool _hasHost;
        private static float _baseSpeed, _accel, _angular;
        private static float _catchStart, _catchMax;
        private static float _warpDist, _warpVert, _warpCooldown;

        internal static bool UsingHostValues => _hasHost;

        internal static float BaseSpeed => _hasHost ? _baseSpeed : K9Config.DogBaseSpeed.Value;
        internal static float Acceleration => _hasHost ? _accel : K9Config.DogAcceleration.Value;
        internal static float AngularSpeed => _hasHost ? _angular : K9Config.DogAngularSpeed.Value;
        internal static float CatchupStart => _hasHost ? _catchStart : K9Config.CatchupStartDistance.Value;
        internal static float CatchupMax => _hasHost ? _catchMax : K9Config.CatchupMaxMultiplier.Value;
        internal static float HardWarpDistance => _hasHost ? _warpDist : K9Config.HardWarpDistance.Value;
        internal static float HardWarpVertical => _hasHost ? _warpVert : K9Config.HardWarpVerticalDelta.Value;
        internal static float WarpCooldown => _hasHost ? _warpCooldown : K9Config.WarpCooldown.Value;

        /// <summary>
        /// Builds the wire payload from the host's current config. 'R' round-trips
        /// floats exactly; InvariantCulture because config strings are not locale-stable.
        /// </summary>
        internal static string BuildHostPayload()
        {
            var ci = CultureInfo.InvariantCulture;
            // Field order is the version, then the eight values in the same order ApplyHostPayload
            // reads f[1] to f[8]; for example '1|3.5|8|120|10|2|40|5|3'.
            return string.Join("|",
                PAYLOAD_VERSION.ToString(ci),
                K9Config.DogBaseSpeed.Value.ToString("R", ci),
                K9Config.DogAcceleration.Value.ToString("R", ci),
                K9Config.DogAngularSpeed.Value.ToString("R", ci),
                K9Config.CatchupStartDistance.Value.ToString("R", ci),
                K9Config.CatchupMaxMultiplier.Value.ToString("R", ci),
                K9Config.HardWarpDistance.Value.ToString("R", ci),
                K9Config.HardWarpVerticalDelta.Value.ToString("R", ci),
                K9Config.WarpCooldown.Value.ToString("R", ci));
        }

        /// <summary>
        /// Parses the wire payload into effective values. Never throws - a malformed payload
        /// is ignored and the peer stays on its own config.
        /// </summary>
        internal static void ApplyHostPayload(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return;
            try
            {
                var f = payload.Split('|');
                // Nine fields are the version plus eight values, so any extra or missing separator
                // rejects the whole payload.
                if (f.Length != 9)
                {
                    Logger.Warning($"K9 tuning payload has {f.Length} fields, expected 9 - ignoring, staying on local config.");
                    return;
                }
                var ci = CultureInfo.InvariantCulture;
                if (!int.TryParse(f[0], NumberStyles.Integer, ci, out int ver) || ver != PAYLOAD_VERSION)
                {
                    Logger.Warning($"K9 tuning payload version '{f[0]}' is not {PAYLOAD_VERSION} - ignoring, staying on local config.");
                    return;
                }
                // All eight values are parsed into locals before any field is written, so one bad
                // number leaves the previous state, host or local, untouched.
                if (!(float.TryParse(f[1], NumberStyles.Float, ci, out float baseSpeed)
                    && float.TryParse(f[2], NumberStyles.Float, ci, out float accel)
                    && float.TryParse(f[3], NumberStyles.Float, ci, out float angular)
                    && float.TryParse(f[4], NumberStyles.Float, ci, out float catchStart)
                    && float.TryParse(f[5], NumberStyles.Float, ci, out float catchMax)
                    && float.TryParse(f[6], NumberStyles.Float, ci, out float warpDist)
                    && float.TryParse(f[7], NumberStyles.Float, ci, out float warpVert)
                    && float.TryParse(f[8], NumberStyles.Float, ci, out float warpCooldown)))
                {
                    Logger.Warning("K9 tuning payload did not parse - ignoring, staying on local config.");
                    return;
                }

                // Values are clamped to fixed ranges whatever the host's config says. A host
                // sending catchMax 0.5 gives 1.0 here, and an angular speed of 9000 gives 5000.
                _baseSpeed = Clamp(baseSpeed, 0.1f, 50f);
                _accel = Clamp(accel, 0.1f, 200f);
                _angular = Clamp(angular, 10f, 5000f);
                _catchStart = Clamp(catchStart, 0.5f, 200f);
                _catchMax = Clamp(catchMax, 1.0f, 10f);
                _warpDist = Clamp(warpDist, 1f, 500f);
                _warpVert = Clamp(warpVert, 0.5f, 200f);
                _warpCooldown = Clamp(warpCooldown, 0f, 60f);
                // Set only after every field is assigned, so the properties never mix new and old
                // host values.
                _hasHost = true;
                Logger.Msg($"K9 dog tuning applied from host: baseSpeed={_baseSpeed} accel={_accel} angular={_angular} " +
                           $"catchStart={_catchStart} catchMax={_catchMax} hardWarp={_warpDist} warpVert={_warpVert} warpCd={_warpCooldown}");
            }
            catch (Exception e)
            {
                Logger.Warning("K9 tuning payload threw while parsing (" + e.Message + ") - staying on local config.");
            }
        }

        /// <summary>Back to local config values.</summary>
        internal static void Clear()
        {
            if (!_hasHost) return;
            // The stored values are kept; the properties just stop reading them until a later
            // ApplyHostPayload overwrites them and turns them back on.
            _hasHost = false;
            Logger.Debug("K9 dog tuning cleared - back to local config values.");
        }

        /// <summary>
        /// Bounds are inclusive, so a value equal to lo or hi is returned unchanged.
        /// </summary>
        private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
