using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using K9_Patrol.Source.Utils;
using UnityEngine;

namespace K9_Patrol.Source.NPCs
{
    /// <summary>
    /// Lets the dog be struck by the player at all.
    ///
    /// The dog root gets a PhysicsDamageable (ForceMultiplier = 0, so a hit damages but cannot
    /// shove the dog) and a trigger BoxCollider sized from the dog's own mesh, on the game's
    /// "NPCTrigger" layer. A postfix on 'PhysicsDamageable::ReceiveImpact' hands a hit on the
    /// dog to the dog itself, which can forward it to its handler's 'NPCResponses.ImpactReceived'.
    /// </summary>
    internal static class K9DogHit
    {
        // The scene's own layer for NPC triggers, expected to be in the combat layer masks.
        // Resolved by name, never by a fixed number.
        private const string HitLayerName = "NPCTrigger";

        // Hit-zone padding over the measured mesh bounds; generous so a strike that looks like it
        // lands still registers.
        private const float Padding = 1.1f;

        /// <summary>
        /// World-size limits at the root's scale, checked in TryMeasure. A measurement outside them
        /// falls back to the fixed box.
        /// </summary>
        private static readonly Vector3 MinSize = new(0.15f, 0.15f, 0.30f);
        private static readonly Vector3 MaxSize = new(2.0f, 2.0f, 3.0f);

        // Fallback only, used when the dog's meshes cannot be measured.
        private static readonly Vector3 FallbackCentre = new(0.000f, 0.4f, 0.097f);
        /// <summary>
        /// Root-local units. The fallback box is not checked against MinSize or MaxSize.
        /// </summary>
        private static readonly Vector3 FallbackSize = new(0.38610002f, 0.88000005f, 1.1572001f);

        private static bool _patched;
        /// <summary>
        /// Once set, Install returns at once, so a failed patch is not retried this session.
        /// </summary>
        private static bool _patchFailed;
        /// <summary>
        /// The flag is set before the check runs, so a throw while reading the masks still counts
        /// as checked. Only a missing CombatManager re-arms it.
        /// </summary>
        private static bool _masksChecked;

        #region Patching --------------------------------------------------------

        /// <summary>Installs the single ReceiveImpact postfix. Never throws.</summary>
        internal static void Install(Harmony harmony)
        {
            if (_patched || _patchFailed) return;
            try
            {
                if (harmony == null)
                {
                    Logger.Warning("K9DogHit: no Harmony instance; the dog will not be hittable.");
                    _patchFailed = true;
                    return;
                }

                var target = AccessTools.Method(
                    typeof(PhysicsDamageable), "ReceiveImpact");
                if (target == null)
                {
                    Logger.Warning("K9DogHit: PhysicsDamageable.ReceiveImpact not found - the game's " +
                                   "combat API has moved. The dog will not be hittable.");
                    _patchFailed = true;
                    return;
                }

                // Harmony binds postfix parameters by name. '__instance' is the patched object,
                // and 'impact' must match the original method's parameter name or the value is not
                // injected.
                var postfix = AccessTools.Method(typeof(K9DogHit), nameof(ReceiveImpactPostfix));
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                _patched = true;
                Logger.Msg("K9DogHit: patched PhysicsDamageable.ReceiveImpact - the dog is hittable.");
            }
            catch (Exception e)
            {
                _patchFailed = true;
                Logger.Error("K9DogHit: could not patch PhysicsDamageable.ReceiveImpact (" + e.Message +
                             "). The dog will not be hittable; everything else is unaffected.");
            }
        }

        /// <summary>
        /// ReceiveImpact fires for every damageable in the scene. Only a hit on an object that
        /// carries a K9NPC is handled here.
        /// </summary>
        private static void ReceiveImpactPostfix(PhysicsDamageable __instance,
                                                 Impact impact)
        {
            // This runs inside the game's hit handling for every damageable, so no exception may
            // escape. Errors go to Debug only.
            try
            {
                if (__instance == null || impact == null) return;
                var obj = __instance.gameObject;
                if (obj == null) return;

                // Anything that is not a dog costs a miss and returns.
                var npc = obj.GetComponent<K9NPC>();
                if (npc == null) return;

                npc.OnHit(impact);
            }
            catch (Exception e)
            {
                Logger.Debug("K9DogHit postfix threw: " + e.Message);
            }
        }

        /// <summary>
        /// Reports a hit on the dog to its handler's NPCResponses, so the officer reacts as it
        /// would to a hit on itself.
        /// </summary>
        internal static void ForwardToOfficer(PoliceOfficer officer, Impact impact)
        {
            if (officer == null || impact == null) return;
            NPCResponses responses;
            // Must be initialized because it is passed by ref. IsPlayerImpact is only evaluated
            // when debug logging is on.
            Player attacker = default;
            try
            {
                responses = officer.Responses;
                if (responses == null)
                {
                    Logger.Debug("K9DogHit: the handler has no NPCResponses; the hit was not reported.");
                    return;
                }

                // The hit is reported before any logging, so a logging failure cannot lose it.
                responses.ImpactReceived(impact);
                if (K9Config.DebugLogging.Value)
                    Logger.Debug($"K9DogHit: forwarded a {impact.ImpactType} impact " +
                                 $"(dmg={impact.ImpactDamage:0.#} force={impact.ImpactForce:0.#}) " +
                                 $"to officer {officer.name}; attacker=" +
                                 $"{(impact.IsPlayerImpact(ref attacker) && attacker != null ? attacker.PlayerCode : "not a player")}.");
            }
            catch (Exception e)
            {
                Logger.Warning("K9DogHit: forwarding the hit to the officer failed (" + e.Message + ").");
            }
        }
        #endregion

        #region Hitbox bring-up --------------------------------------------------

        /// <summary>
        /// Gives the dog root a PhysicsDamageable and a BoxCollider on the hit layer.
        /// Never throws - the dog simply stays unhittable if something is missing.
        /// </summary>
        internal static void Attach(GameObject dog)
        {
            if (dog == null) return;
            try
            {
                // NameToLayer returns -1 for an unknown name, which would make '1 << layer'
                // meaningless later.
                int layer = LayerMask.NameToLayer(HitLayerName);
                if (layer < 0)
                {
                    Logger.Warning("K9DogHit: no 'NPCTrigger' layer in this build of the game; " +
                                   "the dog will not be hittable.");
                    return;
                }

                // ---- the engine side: a target the combat code can acknowledge --------------
                var damageable = dog.GetComponent<PhysicsDamageable>();
                if (damageable == null) damageable = dog.AddComponent<PhysicsDamageable>();
                if (damageable == null)
                {
                    Logger.Warning("K9DogHit: could not attach PhysicsDamageable; the dog will not be hittable.");
                    return;
                }

                // A hit damages the dog but must never push it.
                damageable.ForceMultiplier = 0f;
                // A Rigidbody on the dog is left in place; only a warning is logged.
                if (damageable.Rb != null)
                {
                    Logger.Warning("K9DogHit: the dog has a Rigidbody, so PhysicsDamageable picked it up. " +
                                   "ForceMultiplier is 0 so a hit still cannot launch it, but the prefab has changed.");
                }

                // ---- the body shape: a measured box on the combat layer ---------------------
                var shape = dog.GetComponent<BoxCollider>();
                if (shape == null) shape = dog.AddComponent<BoxCollider>();
                if (shape == null)
                {
                    Logger.Warning("K9DogHit: could not attach a BoxCollider; the dog will not be hittable.");
                    return;
                }

                Vector3 centre, size;
                // TryMeasure also fails when the measured box lies outside MinSize/MaxSize, and
                // then the fixed fallback box is used.
                if (!TryMeasure(dog.transform, out centre, out size))
                {
                    centre = FallbackCentre;
                    size = FallbackSize;
                    Logger.Debug("K9DogHit: could not measure the dog; using the fallback hitbox.");
                }

                shape.center = centre;
                shape.size = size;
                shape.isTrigger = true; // hits land, nothing is shoved
                // Only the root's layer changes; child objects keep their own.
                dog.layer = layer;

                Logger.Debug($"K9DogHit: hitbox on '{dog.name}' layer={HitLayerName} " +
                             $"centre={centre} size={size} (local units, root scale " +
                             $"{dog.transform.localScale.x:0.00}).");

                // Runs after the layer is assigned, with the layer number actually used.
                CheckCombatMasksOnce(layer);
            }
            catch (Exception e)
            {
                Logger.Warning("K9DogHit.Attach failed (" + e.Message + "); the dog will not be hittable.");
            }
        }

        /// <summary>
        /// Reads the two LayerMasks every weapon filters on and reports once whether the layer the
        /// dog now sits on counts as combat-relevant. Deferred until NetworkSingleton&lt;CombatManager&gt;
        /// exists, and re-armed whenever the instance is not there yet.
        /// </summary>
        private static void CheckCombatMasksOnce(int layer)
        {
            if (_masksChecked) return;
            _masksChecked = true;
            try
            {
                if (!NetworkSingleton<CombatManager>.InstanceExists)
                {
                    _masksChecked = false;
                    return;
                }
                var combat = NetworkSingleton<CombatManager>.Instance;
                if (combat == null)
                {
                    _masksChecked = false;
                    return;
                }

                // The layer is 0 to 31 here because Attach rejected a negative result. For
                // example, layer 9 gives the bit 0x200.
                int bit = 1 << layer;
                bool melee = (combat.MeleeLayerMask.value & bit) != 0;
                bool ranged = (combat.RangedWeaponLayerMask.value & bit) != 0;
                if (melee && ranged)
                    Logger.Debug($"K9DogHit: '{HitLayerName}' (layer {layer}) is in both combat masks - " +
                                 "punches, melee weapons and gunfire all reach the dog.");
                else
                    Logger.Warning($"K9DogHit: '{HitLayerName}' (layer {layer}) is NOT in " +
                                   $"{(melee ? "" : "MeleeLayerMask")}" +
                                   $"{(melee || ranged ? "" : " and ")}" +
                                   $"{(ranged ? "" : "RangedWeaponLayerMask")}. " +
                                   "The dog will not be hittable by those, and the assumption this mod makes " +
                                   "about the game's own NPC hit layer no longer holds.");
            }
            catch (Exception e)
            {
                Logger.Debug("K9DogHit: could not read the combat layer masks (" + e.Message + ").");
            }
        }
        #endregion

        #region Mesh measurement -------------------------------------------------

        /// <summary>
        /// Measures every renderer's mesh under the dog root in root-local space and returns the
        /// largest one's box, padded and checked against sane sizes. Works through
        /// Renderer + Mesh.bounds only; no material or shader is touched.
        /// </summary>
        private static bool TryMeasure(Transform root, out Vector3 centre, out Vector3 size)
        {
            centre = Vector3.zero;
            size = Vector3.zero;

            // 'true' includes renderers on inactive children.
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return false;

            bool any = false;
            float bestVolume = 0f;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;

                Mesh mesh = null;
                // A skinned mesh is read from the renderer itself. Other renderers need a
                // MeshFilter on the same object.
                var skinned = K9Cast.AsSkinnedMesh(renderer);
                if (skinned != null) mesh = skinned.sharedMesh;
                else
                {
                    var mf = renderer.GetComponent<MeshFilter>();
                    if (mf != null) mesh = mf.sharedMesh;
                }
                if (mesh == null) continue;

                Bounds b = mesh.bounds;
                Vector3 extents = b.extents;
                Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 hi = new(float.MinValue, float.MinValue, float.MinValue);
                // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z, giving all 8
                // corners. Each corner goes mesh-local to world to root-local, so a rotated or
                // scaled child part still yields the right box in root space.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 localCorner = b.center + new Vector3(
                        (corner & 1) == 0 ? -extents.x : extents.x,
                        (corner & 2) == 0 ? -extents.y : extents.y,
                        (corner & 4) == 0 ? -extents.z : extents.z);
                    Vector3 p = root.InverseTransformPoint(renderer.transform.TransformPoint(localCorner));
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }

                // Largest part wins: the body, not a collar buckle or an ear tip.
                Vector3 ext = hi - lo;
                float volume = ext.x * ext.y * ext.z;
                // bestVolume starts at 0, so a flat mesh with zero volume is never chosen. A later
                // mesh must be strictly larger to replace the current one.
                if (volume <= bestVolume) continue;
                bestVolume = volume;
                centre = (lo + hi) * 0.5f;
                size = ext;
                any = true;
            }
            if (!any) return false;

            // Only the size is padded; the centre stays where measured. For example, 0.4 x 0.9 x
            // 1.2 becomes 0.44 x 0.99 x 1.32.
            size *= Padding;

            // Reject a measurement whose size at the root's scale is implausibly small or large.
            Vector3 scale = root.localScale;
            // The box is in root-local units, so it is scaled by the root's absolute scale before
            // comparing. For example, size.z 1.32 at scale 2 gives 2.64, inside the 3.0 limit.
            Vector3 worldSize = new(
                size.x * Mathf.Abs(scale.x),
                size.y * Mathf.Abs(scale.y),
                size.z * Mathf.Abs(scale.z));
            if (worldSize.x < MinSize.x || worldSize.y < MinSize.y || worldSize.z < MinSize.z) return false;
            if (worldSize.x > MaxSize.x || worldSize.y > MaxSize.y || worldSize.z > MaxSize.z) return false;
            return true;
        }
        #endregion
    }
}
