using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using K9_Patrol.Source.Managers;
using K9_Patrol.Source.Networking;
using K9_Patrol.Source.NPCs;
using K9_Patrol.Source.Utils;
using MelonLoader;
using UnityEngine;

namespace K9_Patrol.Source.Controllers
{
    /// <summary>
    /// Drives the K9 pursuit, detection and search logic for a single spawned dog/officer pair.
    ///
    /// Station checks and dog facing run on every peer. Detection, pursuit and the officer's
    /// BeginBodySearch_Networked call are SERVER-only; the server broadcasts the unit's state.
    /// </summary>
    public sealed class K9UnitController : MonoBehaviour
    {
        public PoliceOfficer Officer { get; private set; }
        public GameObject Dog { get; private set; }
        public K9NPC K9DogNPC { get; private set; }

        private bool _ready;
        internal Player _pursuitTarget;
        private Player _currentSearchTarget;
        private float _detectionTick;
        private float _setupTimer = 0f;
        private float _stationCheckTick;
        private const float STATION_CHECK_INTERVAL = 0.5f;
        private bool _officerHasLeftStation;
        private float _outsideSince = -1f;
        private float _spawnedAt;
        private const float STATION_EXIT_GRACE = 45f;
        private const float MIN_PATROL_ARM = 10f;
        private bool _isSearchListenerActive;
        private bool _searchObservedActive;
        private float _searchBeganAt;
        private const float SEARCH_ACTIVATION_TIMEOUT = 20f;

        // Natural completion signals, cached so the exact same delegate can be removed later.
        private UnityEngine.Events.UnityAction _onItemsFound;
        private UnityEngine.Events.UnityAction _onClear;

        // Set by the body-search completion events; read once when tracking concludes.
        private enum SearchOutcome { Unknown, Clear, ItemsFound }
        private SearchOutcome _searchOutcome = SearchOutcome.Unknown;

        // Per-player cooldowns keyed by the player's instance ID, shared across units.
        private static readonly Dictionary<int, float> _lastSearchAt = new Dictionary<int, float>();

        private bool _alertAnnounced;
        private bool _speedBoostApplied;

        // ---- Multiplayer state ----
        private K9NetSync.K9NetState _lastNetState = K9NetSync.K9NetState.Following;
        private float _lastNetStateTime;

        // Guards against starting body searches in quick succession.
        private float _lastBeginSearchTime;
        private const float MIN_SEARCH_BEGIN_INTERVAL = 0.5f;

        private float _pursuitAcquireRadius = 10f; // populated when pursuit starts

        /// <summary>
        /// Ratio between the distance at which the dog LOSES its target and the distance at which it
        /// acquired it. Releasing further out than it was acquired keeps normal chase behaviour (escaping
        /// the radius still drops the target) while stopping a suspect on the boundary from flickering
        /// the unit between idle and tracking.
        /// </summary>
        private const float PURSUIT_RELEASE_HYSTERESIS = 1.35f;
        private const float INVESTIGATE_BROADCAST_DISTANCE = 6f;

        internal const string PURSUIT_SPEED_CONTROL_ID = "k9pursuit";
        private const int PURSUIT_SPEED_PRIORITY = 3;

        /// <summary>
        /// Il2CppInterop needs this pointer constructor for types injected into the Il2Cpp runtime.
        /// </summary>
        public K9UnitController(IntPtr ptr) : base(ptr) { }

        private float BodySearchStartDistance => K9Config.BodySearchStartDistance.Value;

        private static bool IsServer() => K9Net.IsServer();

        private void NetState(K9NetSync.K9NetState s, Player target = null, bool force = false)
        {
            if (!IsServer()) return;
            // Repeats of the same state within 0.25 s are dropped unless forced, so per-tick
            // callers such as the Investigating broadcast do not flood the network.
            if (!force && s == _lastNetState && Time.time - _lastNetStateTime < 0.25f) return;
            K9NetSync.ServerState(Officer, s, target);
            _lastNetState = s;
            _lastNetStateTime = Time.time;
        }

        public void Initialize(PoliceOfficer officer)
        {
            Officer = officer;
            name = $"K9_ofc_{officer.GetInstanceID()}";

            _spawnedAt = Time.time;
            CreateDogFromPrefab();
            // FinalizeSetup waits 0.25 s after the dog is built; until then Update does nothing
            // else.
            _setupTimer = 0.25f;
        }

        private void Update()
        {
            if (!_ready && _setupTimer > 0f)
            {
                _setupTimer -= Time.deltaTime;
                if (_setupTimer <= 0f) FinalizeSetup();
            }

            if (!_ready || Officer == null) return;

            // Periodically verify whether the officer is in a station.
            _stationCheckTick += Time.deltaTime;
            if (_stationCheckTick >= STATION_CHECK_INTERVAL)
            {
                _stationCheckTick = 0f;
                bool inStation = K9Manager.IsOfficerInStation(Officer);
                if (!inStation)
                {
                    if (_outsideSince < 0f) _outsideSince = Time.time;
                    // The officer must stay outside a station for MIN_PATROL_ARM seconds in a row;
                    // any station check that finds them inside resets _outsideSince and restarts
                    // the count.
                    if (!_officerHasLeftStation && Time.time - _outsideSince >= MIN_PATROL_ARM)
                    {
                        _officerHasLeftStation = true;
                        Logger.Debug($"K9 unit for officer {Officer.GetInstanceID()} is on patrol "
                            + $"(officer has been out of a station for {MIN_PATROL_ARM:0}s).");
                    }
                }
                else
                {
                    _outsideSince = -1f;
                    // Once armed, the first station check that finds the officer inside ends the
                    // unit.
                    if (_officerHasLeftStation)
                    {
                        var aliveSeconds = Time.time - _spawnedAt;
                        // A unit that ends within 15 s of spawning is logged as a warning rather
                        // than a normal patrol end.
                        if (aliveSeconds < 15f)
                            Logger.Warning($"K9 unit for officer {Officer.GetInstanceID()} ended after only {aliveSeconds:0.0}s, "
                                + $"despite the {MIN_PATROL_ARM:0}s patrol arm. Something other than a normal "
                                + "patrol is moving this officer in and out of a station.");
                        else
                            Logger.Debug($"K9 unit for officer {Officer.GetInstanceID()} ended: officer returned to a station after {aliveSeconds:0.0}s.");
                        // The despawn is broadcast before Destroy, and the return skips the rest
                        // of this frame's Update, because Destroy only takes effect at the end of
                        // the frame.
                        if (IsServer()) K9NetSync.ServerDespawn(Officer);
                        UnityEngine.Object.Destroy(gameObject);
                        return;
                    }
                    // STATION_EXIT_GRACE counts from spawn, not from the last exit, so short trips
                    // outside that never arm the patrol do not extend it.
                    if (Time.time - _spawnedAt > STATION_EXIT_GRACE)
                    {
                        Logger.Debug($"Officer {Officer.GetInstanceID()} never left a station in {STATION_EXIT_GRACE}s; releasing the K9 unit.");
                        if (IsServer()) K9NetSync.ServerDespawn(Officer);
                        UnityEngine.Object.Destroy(gameObject);
                        return;
                    }
                }
            }

            // Clients only rotate the dog; the target and search state they read come from the
            // server.
            bool server = IsServer();

            if (server)
            {
                // --- Detection + search-driving: server only ---
                _detectionTick += Time.deltaTime;
                if (_detectionTick >= K9Config.RecheckInterval.Value)
                {
                    _detectionTick = 0f;
                    TryDetectAndAct();
                }

                // If the player being searched goes away, nothing is left to observe; conclude the search
                // rather than waiting for the safety timeout.
                if (_isSearchListenerActive && _currentSearchTarget == null)
                {
                    Logger.Debug("The player being searched no longer exists (disconnected or despawned); "
                        + "concluding the search so the unit is not held on a target that cannot answer.");
                    HandleSearchComplete();
                }

                if (_pursuitTarget != null)
                {
                    MaintainPursuit();

                    // While the search runs, face officer and dog toward the target.
                    if (OfficerIsSearching && _currentSearchTarget != null)
                    {
                        FaceOfficerTowardTarget(_currentSearchTarget);
                        FaceDogTowardTarget(_currentSearchTarget);
                    }

                    // A search ends by deactivation, so completion is observed rather than forced.
                    // Two failure modes are handled so the unit can never get stuck permanently:
                    //  - if it has run but is no longer active, we conclude on deactivation;
                    //  - if it has never become active at all past the timeout, we release rather than
                    //    tracking forever.
                    if (_isSearchListenerActive && _currentSearchTarget != null)
                    {
                        // A search counts as complete only after Active has been seen true and
                        // then false; a search that has not started yet is not mistaken for one
                        // that has finished.
                        if (OfficerIsSearching)
                        {
                            _searchObservedActive = true;
                        }
                        else if (_searchObservedActive)
                        {
                            HandleSearchComplete();
                        }
                        else if (Time.time - _searchBeganAt > SEARCH_ACTIVATION_TIMEOUT)
                        {
                            Logger.Debug("Body search never became active; releasing target.");
                            HandleSearchComplete();
                        }
                    }
                }
            }
            else
            {
                // Client side: only aim the dog at the search target.
                if (OfficerIsSearching && _currentSearchTarget != null)
                {
                    FaceDogTowardTarget(_currentSearchTarget);
                }
            }
        }

        private bool OfficerIsSearching =>
            Officer != null && Officer.BodySearchBehaviour != null && Officer.BodySearchBehaviour.Active;

        internal void FinalizeSetup()
        {
            // Point the dog at the officer it is paired with.
            if (K9DogNPC != null) K9DogNPC._officer = Officer;

            _ready = true;
            // The first state is forced so clients get Following even if it matches the default
            // last state.
            if (IsServer()) NetState(K9NetSync.K9NetState.Following, null, true);
        }

        private void CreateDogFromPrefab()
        {
            K9DogNPC = K9DogFactory.Build(Officer, $"K9_Dog_{Officer.GetInstanceID()}");
            Dog = K9DogNPC != null ? K9DogNPC.gameObject : null;
        }

        /// <summary>
        /// Harness + texture materials, kept static so <c>K9DogFactory</c> can apply them.
        /// </summary>
        internal static void ApplyDogMaterialAndVisualTweaks(GameObject dogRoot)
        {
            try
            {
                if (dogRoot == null || Core.bundle == null) return;

                Texture2D tex = K9Assets.LoadTexture(K9Assets.AlbedoTexture);
                Texture2D nrm = K9Assets.LoadTexture(K9Assets.NormalTexture);
                Material bodyMat = MakeMaterial(tex, nrm);
                // With no body material, the method returns before scaling or recolouring, so the
                // dog keeps its prefab look.
                if (bodyMat == null) return;

                // --- NPC Dog Visual/Scale Tweaks ---
                dogRoot.transform.localScale = Vector3.one * 1.3f;

                // Every renderer takes the textured body material, except the harness object, whose
                // second material slot gets the gold colour and all others the dark harness colour.
                Material harnessMat = null;
                Material goldMat = null;
                foreach (var r in dogRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.gameObject.name == HarnessObjectName)
                    {
                        // The harness colours are built once per call and shared by every harness
                        // renderer.
                        if (harnessMat == null)
                        {
                            harnessMat = MakeColourMaterial(new Color(0.10f, 0.10f, 0.12f), 0.35f);
                            goldMat = MakeColourMaterial(new Color(0.90f, 0.78f, 0.16f), 0.20f);
                        }
                        // If no shader could be found, the harness renderer keeps its existing
                        // materials.
                        if (harnessMat == null) continue;
                        // sharedMaterials returns a copy of the array, so the edited array has to
                        // be assigned back.
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                            mats[i] = i == 1 ? goldMat : harnessMat;
                        r.sharedMaterials = mats;
                    }
                    else
                    {
                        r.sharedMaterial = bodyMat;
                    }
                }
            }
            catch { }
        }

        private static Material MakeColourMaterial(Color colour, float smoothness)
        {
            // Each shader name is tried in turn; the colour and smoothness are set under both the
            // URP and built-in property names so whichever shader is found picks them up.
            Shader sh =
                Shader.Find("Universal Render Pipeline/Lit") ??
                Shader.Find("Standard") ??
                Shader.Find("Unlit/Color") ??
                Shader.Find("Diffuse");
            if (sh == null) return null;
            var mat = new Material(sh);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", colour);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", colour);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
            return mat;
        }

        /// <summary>
        /// Albedo and normal map, with the smoothness the K9 body wants. Falls back through several
        /// shaders so a material is produced even when the first one is not available.
        /// </summary>
        private static Material MakeMaterial(Texture2D albedo, Texture2D normal)
        {
            Shader sh =
                Shader.Find("Universal Render Pipeline/Lit") ??
                Shader.Find("Standard") ??
                Shader.Find("Unlit/Texture") ??
                Shader.Find("Diffuse");
            if (sh == null || albedo == null) return null;
            var mat = new Material(sh);
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", albedo);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedo);
            // Unity's implicit bool is used, so a destroyed texture counts as missing; the
            // normal-map keyword is enabled only when the texture is actually bound.
            if (normal && mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", normal);
                mat.EnableKeyword("_NORMALMAP");
            }
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.1f);
            return mat;
        }

        // Cached once from an officer's own awareness config, see VisionBlockingMask.
        private static int _visionBlockingMask = -1;
        private static bool _visionMaskWarned;

        /// <summary>
        /// The layer mask the game's own vision cone stops at, read once from an officer's
        /// <c>VisionCone.VisibilityBlockingLayers</c>. Returns 0 (no occlusion) until it can be read.
        /// </summary>
        private static int VisionBlockingMask(PoliceOfficer officer)
        {
            // -1 marks "not read yet"; any value read from a cone, including 0, is cached for
            // every unit from then on.
            if (_visionBlockingMask >= 0) return _visionBlockingMask;
            try
            {
                var cone = officer != null && officer.Awareness != null ? officer.Awareness.VisionCone : null;
                if (cone != null)
                {
                    _visionBlockingMask = cone.VisibilityBlockingLayers.value;
                    Logger.Debug(
                        $"K9 occlusion will cast against the game's own VisibilityBlockingLayers ({_visionBlockingMask}).");
                    return _visionBlockingMask;
                }
            }
            catch { }
            // The warning is logged only once per session; later failures return 0 silently.
            if (!_visionMaskWarned)
            {
                _visionMaskWarned = true;
                Logger.Debug(
                    "K9 could not read VisionCone.VisibilityBlockingLayers from an officer yet; occlusion is not reducing the sniff radius until it can.");
            }
            return 0;
        }

        /// <summary>
        /// True when the line from the officer's vision origin (or head height) to the suspect's chest
        /// hits a blocking layer.
        /// </summary>
        private bool IsOccludedFrom(Player target)
        {
            try
            {
                if (target == null || target.transform == null || Officer == null) return false;
                var mask = VisionBlockingMask(Officer);
                // A zero mask means the cone has not been read yet; the suspect is treated as
                // visible rather than occluded.
                if (mask == 0) return false;

                Vector3 origin;
                var cone = Officer.Awareness != null ? Officer.Awareness.VisionCone : null;
                // Without a vision origin, the line starts 1.6 m above the officer's feet as a
                // head height and ends 1 m above the player's.
                if (cone != null && cone.VisionOrigin != null) origin = cone.VisionOrigin.position;
                else origin = Officer.transform.position + Vector3.up * 1.6f;

                Vector3 to = target.transform.position + Vector3.up * 1f;
                // Trigger colliders are ignored, so trigger volumes do not count as walls.
                return Physics.Linecast(origin, to, mask, QueryTriggerInteraction.Ignore);
            }
            catch { return false; }
        }

        /// <summary>
        /// Debug log of a detection check, rate limited per player and repeated early when the outcome
        /// changes.
        /// </summary>
        private void LogDetection(Player p, float distance, float factor, float effective, bool occluded, bool inRange)
        {
            if (!K9Config.DebugLogging.Value) return;
            try
            {
                int id = p.GetInstanceID();
                float now = Time.time;
                bool announce = true;
                // A log is written on the first check, whenever the in-range result flips, or
                // after DETECTION_LOG_INTERVAL seconds.
                if (_lastDetectionLog.TryGetValue(id, out var prev))
                    announce = prev.inRange != inRange || now - prev.at >= DETECTION_LOG_INTERVAL;
                if (!announce) return;
                _lastDetectionLog[id] = (inRange, now);

                float scent = K9ContrabandRegistry.ScentOf(p);
                Logger.Debug($"K9 detect [officer {Officer.name}] player={K9ContrabandRegistry.PlayerCodeOf(p)} "
                    + $"dist={distance:0.0}m scent={scent:0.###} -> x{factor:0.00} of SniffRadius "
                    + $"({K9Config.SniffRadius.Value:0.#}m) = {effective / (occluded ? OCCLUDED_SNIFF_FACTOR : 1f):0.0}m"
                    + (occluded ? $", OCCLUDED so x{OCCLUDED_SNIFF_FACTOR:0.00} = {effective:0.0}m" : ", clear line")
                    + " => " + (inRange ? "DETECTED" : "not detected"));
            }
            catch { }
        }

        /// <summary>
        /// Name of the harness object on the dog model.
        /// </summary>
        private const string HarnessObjectName = "K9Harness";

        /// <summary>
        /// Sniff radius multiplier once the officer's line of sight to the suspect is blocked.
        /// </summary>
        private const float OCCLUDED_SNIFF_FACTOR = 0.35f;

        /// <summary>
        /// Rate limit on the detection log, per player and per outcome.
        /// </summary>
        private const float DETECTION_LOG_INTERVAL = 5f;
        /// <summary>
        /// The log is static and keyed by the player's instance ID, so the rate limit is shared by
        /// every unit.
        /// </summary>
        private static readonly Dictionary<int, (bool inRange, float at)> _lastDetectionLog =
            new Dictionary<int, (bool inRange, float at)>();

        private void TryDetectAndAct()
        {
            // A dead or health-less officer never starts a pursuit.
            if (Officer == null || Officer.Health == null || Officer.Health.IsDead) return;

            // Don't compete with vanilla body search
            if (_pursuitTarget != null || _currentSearchTarget != null) return;

            float baseRadius = K9Config.SniffRadius.Value;

            // Players are pre-filtered by the largest radius any scent could reach.
            float detectionScanRadius = baseRadius * Mathf.Max(1f, K9Config.ScentMaxRadiusMultiplier.Value);
            float scanDistSq = detectionScanRadius * detectionScanRadius;
            // Starting the best distance at the scan radius squared means each in-range hit
            // shrinks the limit, so players farther than the current best are skipped before the
            // scent and occlusion checks. Example: SniffRadius 10 and multiplier 2 give a 20 m
            // scan and a starting limit of 400.
            float bestDistSq = scanDistSq;
            Player bestCandidate = null;
            float bestEffective = baseRadius;

            foreach (var p in K9Manager.PlayerCache)
            {
                if (p == null || p.transform == null) continue;

                float distSq = (Officer.transform.position - p.transform.position).sqrMagnitude;
                if (distSq > bestDistSq) continue;

                // The contraband check runs only after the cheap distance test has passed.
                if (!HasContraband(p)) continue;

                // The player's scent scales the sniff radius; a wall in the way shrinks it further.
                float factor = K9ContrabandRegistry.SniffRadiusFactor(p);
                float effective = baseRadius * factor;
                bool occluded = IsOccludedFrom(p);
                if (occluded) effective *= OCCLUDED_SNIFF_FACTOR;
                bool inRange = distSq <= effective * effective;
                LogDetection(p, Mathf.Sqrt(distSq), factor, effective, occluded, inRange);
                if (!inRange) continue;
                bestDistSq = distSq;
                bestCandidate = p;
                bestEffective = effective;
            }

            // When nobody is found, the speed boost is removed.
            if (bestCandidate == null) { SetTracking(false); return; }

            int candidateId = bestCandidate.GetInstanceID();
            float now = Time.time;
            // A player still on cooldown is ignored without changing tracking state.
            if (_lastSearchAt.TryGetValue(candidateId, out var lastAt) && now - lastAt < K9Config.SearchCooldown.Value) return;
            // A suspect with a body search already pending is left to that search.
            if (bestCandidate.CrimeData != null && bestCandidate.CrimeData.BodySearchPending) return;
            _pursuitTarget = bestCandidate;
            // The 0.5 m floor keeps the release radius from collapsing to zero. Example: acquired
            // at 8 m effective, the target is dropped beyond 8 × 1.35 = 10.8 m.
            _pursuitAcquireRadius = Mathf.Max(0.5f, bestEffective);

            // The dog's alert fires once per pursuit; ClearPursuit resets the flag.
            if (K9DogNPC != null) { K9DogNPC._pursuitTarget = _pursuitTarget; if (!_alertAnnounced) { _alertAnnounced = true; K9DogNPC.TriggerAlert(); } }

            SetTracking(true);
            SetOfficerDestination(bestCandidate.transform.position);
            NetState(K9NetSync.K9NetState.Tracking, _pursuitTarget, force: true);
        }

        private void SetTracking(bool tracking)
        {
            if (Officer == null || Officer.Movement == null) return;
            try
            {
                var sc = Officer.Movement.SpeedController;
                if (sc == null) return;
                // The flag is set even when no control is added, so every later SetTracking(false)
                // still runs the removal path exactly once.
                if (tracking && !_speedBoostApplied)
                {
                    _speedBoostApplied = true;
                    float mult = K9Config.PursuitSpeedMultiplier.Value;
                    // Multipliers at or barely above 1 are skipped because they would not change
                    // the speed.
                    if (mult > 1.001f)
                    {
                        // A multiplicative control: the officer's own speed times the configured boost.
                        sc.AddSpeedControl(PURSUIT_SPEED_CONTROL_ID, mult, PURSUIT_SPEED_PRIORITY, SpeedControl.EType.Multiplicative);
                    }
                }
                else if (!tracking && _speedBoostApplied)
                {
                    sc.RemoveSpeedControl(PURSUIT_SPEED_CONTROL_ID);
                    _speedBoostApplied = false;
                }
            }
            catch { }
        }

        private void SetOfficerDestination(Vector3 pos)
        {
            Vector3 snapped = default;
            try
            {
                if (Officer != null && Officer.Movement != null && Officer.Movement.CanMove)
                {
                    // A snapped point of exactly Vector3.zero is treated as failure, so the
                    // destination is left unchanged.
                    if (Officer.Movement.GetClosestReachablePoint(pos, ref snapped) && snapped != Vector3.zero)
                        Officer.Movement.SetDestination(snapped);
                }
            }
            catch { }
        }

        private void ClearPursuit(bool force = true)
        {
            _pursuitTarget = null;
            _currentSearchTarget = null;
            _searchObservedActive = false;
            _alertAnnounced = false;
            if (K9DogNPC != null) K9DogNPC._pursuitTarget = null;
            SetTracking(false);
            // RemoveSearchListeners also clears _isSearchListenerActive, which lets
            // MaintainPursuit chase again on the next pursuit.
            RemoveSearchListeners();
            NetState(K9NetSync.K9NetState.Following, force: force);
        }

        private void MaintainPursuit()
        {
            if (_pursuitTarget == null || _pursuitTarget.transform == null)
            {
                // This is not forced, so a clear that repeats within 0.25 s of the same state is
                // not re-broadcast.
                ClearPursuit(force: false);
                return;
            }
            // While a search is pending or running, leave target and destination alone.
            if (_isSearchListenerActive)
            {
                if (OfficerIsSearching && _currentSearchTarget != null) return;
            }
            else
            {
                // Release is measured against the radius the target was acquired at, not the
                // current config, so a scent or occlusion change mid-chase does not drop the
                // target early.
                float releaseRadius = _pursuitAcquireRadius * PURSUIT_RELEASE_HYSTERESIS;
                float distToTargetSq = (Officer.transform.position - _pursuitTarget.transform.position).sqrMagnitude;
                if (distToTargetSq > releaseRadius * releaseRadius) { ClearPursuit(force: false); return; }

                // Chase the suspect's current position.
                SetOfficerDestination(_pursuitTarget.transform.position);

                float distToTarget = Vector3.Distance(Officer.transform.position, _pursuitTarget.transform.position);

                // Once close, broadcast that the unit is investigating.
                if (distToTarget <= INVESTIGATE_BROADCAST_DISTANCE && distToTarget > BodySearchStartDistance && _currentSearchTarget == null) NetState(K9NetSync.K9NetState.Investigating, _pursuitTarget);

                if (distToTarget <= BodySearchStartDistance)
                {
                    int targetId = _pursuitTarget.GetInstanceID();
                    // If the cooldown has not run out, the pursuit is dropped instead of waiting
                    // beside the suspect.
                    if (!_lastSearchAt.TryGetValue(targetId, out var lastAt) || Time.time - lastAt >= K9Config.SearchCooldown.Value)
                    {
                        if (OfficerIsSearching) return;
                        // At most one search request is sent per 0.5 s across calls.
                        if (Time.time - _lastBeginSearchTime < MIN_SEARCH_BEGIN_INTERVAL) return;
                        _lastBeginSearchTime = Time.time;

                        // The search target is set before the request so TryDetectAndAct stays
                        // blocked and this branch is not re-entered on the next tick.
                        _currentSearchTarget = _pursuitTarget;
                        NetState(K9NetSync.K9NetState.Searching, _pursuitTarget, force: true);

                        Officer.BeginBodySearch_Networked(_pursuitTarget.PlayerCode);
                        // The cooldown is stamped at the request and again in
                        // HandleSearchComplete, so it effectively runs from whichever of the two
                        // happened last.
                        _lastSearchAt[_pursuitTarget.GetInstanceID()] = Time.time;
                        Logger.Debug($"Body search REQUESTED by officer {Officer.GetInstanceID()} on {_pursuitTarget.PlayerCode}.");

                        // Listen for the search to finish rather than forcing it.
                        AddSearchListeners();
                    }
                    else
                    {
                        ClearPursuit(force: false);
                    }
                }
            }
        }

        private void AddSearchListeners()
        {
            // Calling this twice would attach the listeners twice; the flag prevents that.
            if (_isSearchListenerActive) return;
            var b = Officer != null ? Officer.BodySearchBehaviour : null;
            if (b == null) return;

            // These are reset for every search so a previous search's outcome or observed activity
            // is not carried over.
            _searchOutcome = SearchOutcome.Unknown;
            _searchObservedActive = false;
            _searchBeganAt = Time.time;
            // The flag is set before subscribing, so if subscribing throws, the unit still
            // concludes the search by polling Active in Update.
            _isSearchListenerActive = true;
            try
            {
                // The converted delegates are cached because RemoveListener needs the same
                // instance that was added.
                if (_onItemsFound == null)
                    _onItemsFound = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>((Action)OnSearchFoundItems);
                if (_onClear == null)
                    _onClear = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>((Action)OnSearchClear);

                b.onSearchComplete_ItemsFound?.AddListener(_onItemsFound);
                b.onSearchComplete_Clear?.AddListener(_onClear);
            }
            catch (Exception ex)
            {
                Logger.Debug($"K9UnitController: could not subscribe to body-search events ({ex.Message}); "
                    + "falling back to polling Active.");
            }
        }

        private void RemoveSearchListeners()
        {
            if (!_isSearchListenerActive) return;
            // The flag is cleared before unsubscribing, so a throw below cannot leave the unit
            // believing listeners are still attached.
            _isSearchListenerActive = false;
            try
            {
                var b = Officer != null ? Officer.BodySearchBehaviour : null;
                if (b != null)
                {
                    if (_onItemsFound != null) b.onSearchComplete_ItemsFound?.RemoveListener(_onItemsFound);
                    if (_onClear != null) b.onSearchComplete_Clear?.RemoveListener(_onClear);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"K9UnitController: could not unsubscribe from body-search events ({ex.Message}).");
            }
        }

        private void OnSearchFoundItems()
        {
            _searchOutcome = SearchOutcome.ItemsFound;
            Logger.Debug("Body search concluded: items found.");
        }

        private void OnSearchClear()
        {
            _searchOutcome = SearchOutcome.Clear;
            Logger.Debug("Body search concluded: clear.");
        }

        private void HandleSearchComplete()
        {
            // The cooldown is restarted at completion, so a long search does not use up the
            // player's cooldown.
            if (_currentSearchTarget != null) _lastSearchAt[_currentSearchTarget.GetInstanceID()] = Time.time;
            Logger.Debug($"Search complete (outcome: {_searchOutcome}).");
            // The outcome is only logged, then reset before the next search.
            _searchOutcome = SearchOutcome.Unknown;
            ClearPursuit(force: true);
        }

        private void FaceOfficerTowardTarget(Player target)
        {
            try
            {
                if (Officer == null || Officer.transform == null || target == null || target.transform == null) return;
                Vector3 to = target.transform.position - Officer.transform.position;
                to.y = 0f;
                // 0.0004 is 0.02 m squared; this avoids LookRotation on a near-zero vector when
                // officer and target overlap.
                if (to.sqrMagnitude < 0.0004f) return;

                var look = Quaternion.LookRotation(to);
                // The turn blends a fraction of 6 × deltaTime per frame toward the target; at 60
                // fps that is 0.1 of the remaining angle.
                Officer.transform.rotation = Quaternion.Slerp(Officer.transform.rotation, look, Time.deltaTime * 6f);
            }
            catch { }
        }

        private void FaceDogTowardTarget(Player target)
        {
            if (K9DogNPC == null || target == null) return;
            Transform t = K9DogNPC.transform;
            Vector3 to = target.transform.position - t.position;
            to.y = 0;
            if (to.sqrMagnitude < 0.0004f) return;
            t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(to), Time.deltaTime * 6f);
        }

        // Detection asks the contraband registry whether the player carries contraband.
        private bool HasContraband(Player p) => K9ContrabandRegistry.HasContraband(p, Officer);

        private void OnDestroy()
        {
            // Each cleanup step is wrapped separately so one failure does not stop the others
            // during teardown.
            try { SetTracking(false); } catch { }
            try { RemoveSearchListeners(); } catch { }
            // Tell every client this K9 went away.
            if (IsServer() && Officer != null) K9NetSync.ServerDespawn(Officer);
            // The dog lives on its own object and is destroyed together with the unit.
            if (Dog != null) { try { UnityEngine.Object.Destroy(Dog); } catch { } }
        }
    }
}
