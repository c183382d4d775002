using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using K9_Patrol.Source.Utils;
using K9_Patrol.Source.Networking;

namespace K9_Patrol.Source.NPCs
{
    public class K9NPC : MonoBehaviour
    {
        public K9NPC(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// The 0.05 floor keeps the playRate range positive when the config value is zero or
        /// negative.
        /// </summary>
        private static float AnimSpeedScale => Mathf.Max(0.05f, K9Config.DogAnimationSpeedScale.Value);

        /// <summary>
        /// Every initialized dog. Initialize adds it and OnDestroy removes it.
        /// </summary>
        internal static readonly List<K9NPC> Live = new List<K9NPC>();

        private NavMeshAgent _agent;
        private Animator _anim;

        // Hashed once so the per-frame animator calls avoid a string lookup.
        private static readonly int SpeedHash      = Animator.StringToHash(SpeedParamName);
        private static readonly int IsWalkingHash  = Animator.StringToHash(IsWalkingParamName);
        private static readonly int IsTrackingHash = Animator.StringToHash(IsTrackingParamName);
        private static readonly int BarkHash       = Animator.StringToHash(BarkParamName);
        private static readonly int SitHash        = Animator.StringToHash(SitParamName);
        private static readonly int WagHash        = Animator.StringToHash(WagParamName);
        private static readonly int AlertHash      = Animator.StringToHash(AlertParamName);
        private static readonly int PlayRateHash   = Animator.StringToHash(PlayRateParamName);

        public enum K9State
        {
            Idle,
            Following,
            Investigating
        }

        public PoliceOfficer _officer;
        public Player _pursuitTarget;
        private K9State _state = K9State.Idle;
        private float _lastWarpTime;
        private float _desiredSpeed;

        // Names expected on the model bundle's AnimatorController.
        private const string SpeedParamName = "speed";
        private const string IsWalkingParamName = "isWalking";
        private const string IsTrackingParamName = "isTracking";
        private const string BarkParamName = "bark";
        private const string SitParamName = "sit";
        private const string WagParamName = "wag";
        private const string AlertParamName = "alert";
        private const string PlayRateParamName = "playRate";
        private const string OverlayLayerName = "Overlay";

        private bool _animParamValidated = false;
        private bool _speedParamExists = false;
        private bool _isWalkingParamExists = false;
        private bool _isTrackingParamExists = false;
        private bool _barkParamExists = false;
        private bool _sitParamExists = false;
        private bool _wagParamExists = false;
        private bool _alertParamExists = false;
        private bool _playRateParamExists = false;

        // The bark plays on its own animator layer, whose weight is eased in while
        // tracking or shortly after a bark and eased out otherwise.
        private int  _overlayLayer = -1;
        private float _overlayWeight;
        /// <summary>
        /// -999 leaves the hold already expired at startup, when Time.time is near zero.
        /// </summary>
        private float _overlayHoldUntil = -999f;
        private const float ANIM_FULL_RUN_AT = 1.2f;
        private const float MIN_PLAY_RATE = 0.6f;
        private const float OVERLAY_BARK_HOLD = 1.2f;
        private const float OVERLAY_FADE = 6f;     // layer weight per second

        private float _lastLoggedMotion;

        // When the idle dog sits, and how often it wags.
        private const float SIT_AFTER_IDLE = 3.0f;
        private const float WAG_MIN_GAP = 11f;
        private const float WAG_MAX_GAP = 26f;
        private float _idleSince = -1f;
        private float _nextWagAt;

        // A suspect close to the dog switches the alert stance on. Hysteresis rather
        // than a single distance, so a suspect standing at the edge of it does not
        // flicker the stance on and off every frame.
        private const float ALERT_ENTER_DISTANCE = 3.5f;
        private const float ALERT_EXIT_DISTANCE = 4.5f;
        private bool _closedIn;

        // Throttle barks to avoid spam while a state persists.
        private float _lastBarkTime = -999f;
        private const float BARK_COOLDOWN = 3f;

        // Alert barks are throttled separately from ambient barks.
        private float _lastAlertTime = -999f;
        private const float ALERT_COOLDOWN = 6f;

        // The yelp played when the dog is hit has its own throttle.
        private const float OW_COOLDOWN = 2f;

        /// <summary>
        /// -999 lets the first yelp play at once, as with the other throttles that start at -999.
        /// </summary>
        private float _lastOwTime = -999f;

        // Relaying a yelp over P2P on every hit would spam the channel during a fight.
        private float _lastOwBroadcastAt = -999f;
        private AudioSource _audio;
        private float _nextAmbientBarkAt;

        // Barks play on the dog's own 3D audio source so they come from its position.
        private void EnsureAudioSource()
        {
            if (_audio != null)
            {
                return;
            }

            try
            {
                var existing = gameObject.GetComponent<AudioSource>();
                // An AudioSource already on the object is reused, not doubled.
                _audio = existing != null ? existing : gameObject.AddComponent<AudioSource>();
                if (_audio == null)
                {
                    Logger.Warning("K9NPC: could not attach an AudioSource to this dog; falling back to positional one-shots.");
                    return;
                }
                K9Audio.Configure3D(_audio);
            }
            catch (Exception ex)
            {
                Logger.Warning("K9NPC: could not set up an AudioSource (" + ex.Message + "); falling back to positional one-shots.");
                // With _audio null, callers fall back to PlayAt whenever PlayOn reports that
                // nothing played.
                _audio = null;
            }
        }

        public void TriggerBark() => Bark(K9Audio.BarkResource, false);

        public void TriggerAlert() => Bark(K9Audio.AlertResource, true);

        private void Bark(string resource, bool priority)
        {
            float now = Time.time;
            if (priority)
            {
                if (now - _lastAlertTime < ALERT_COOLDOWN)
                {
                    return;
                }
            }
            else
            {
                if (now - _lastBarkTime < BARK_COOLDOWN)
                {
                    return;
                }
            }

            // Ambient barks wait until the current clip has finished.
            if (!priority && _audio != null && _audio.isPlaying)
            {
                return;
            }

            EnsureAudioSource();
            bool played = K9Audio.PlayOn(_audio, resource, 1f);
            // Without a local source, fall back to a positional one-shot.
            if (!played)
            {
                played = K9Audio.PlayAt(resource, transform.position, 1f);
            }

            // The overlay layer carries the bark animation.
            try
            {
                if (!_animParamValidated)
                {
                    ValidateAnimatorParameters();
                }

                // The hold and the bark trigger are set even when no sound played, so the
                // animation does not depend on audio.
                _overlayHoldUntil = Time.time + OVERLAY_BARK_HOLD;
                if (_anim != null && _barkParamExists)
                {
                    _anim.SetTrigger(BarkHash);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("K9NPC.Bark animator failed: " + ex.Message);
            }

            // The cooldown is stamped only when something played, so a failed play lets the next
            // call try again at once.
            if (played)
            {
                if (priority)
                {
                    _lastAlertTime = now;
                }
                else
                {
                    _lastBarkTime = now;
                }
            }

            if (K9Config.DebugLogging.Value)
            {
                Logger.Debug("K9NPC.Bark '" + resource + "' priority=" + priority
                    + " haveSource=" + (_audio != null)
                    + " sourcePlaying=" + (_audio != null && _audio.isPlaying)
                    + " played=" + played);
            }
        }

        // ----------------------------------------------------------------
        // The dog taking damage yelps (Ow.mp3) and tells the handler.
        // ----------------------------------------------------------------

        /// <summary>
        /// Called when the dog is hit: plays the yelp, relays it to other players
        /// (throttled) and forwards the impact to the handler.
        /// </summary>
        internal void OnHit(Impact impact)
        {
            if (impact == null)
            {
                return;
            }

            // The local yelp has its own 2 s throttle. The broadcast below is throttled separately
            // and stamped whether or not the local yelp played.
            PlayOw();

            float now = Time.time;
            if (now - _lastOwBroadcastAt >= OW_COOLDOWN)
            {
                _lastOwBroadcastAt = now;
                K9NetSync.BroadcastDogYelp(_officer);
            }

            // The handler hears of every hit; neither throttle applies here.
            K9DogHit.ForwardToOfficer(_officer, impact);
        }

        /// <summary>
        /// Plays the yelp when another player reports that this dog was hit.
        /// </summary>
        internal void PlayRemoteYelp()
        {
            // Plays locally only and does not rebroadcast, so a relayed yelp is not sent back over
            // the network.
            PlayOw();
        }

        private void PlayOw()
        {
            float now = Time.time;
            if (now - _lastOwTime < OW_COOLDOWN)
            {
                return;
            }

            EnsureAudioSource();
            bool played = K9Audio.PlayOn(_audio, K9Audio.OwResource, 1f);
            if (!played)
            {
                played = K9Audio.PlayAt(K9Audio.OwResource, transform.position, 1f);
            }

            if (played)
            {
                _lastOwTime = now;
            }

            if (K9Config.DebugLogging.Value)
            {
                Logger.Debug("K9NPC.PlayOw haveSource=" + (_audio != null) + " played=" + played);
            }
        }

        private void ScheduleNextAmbientBark()
        {
            float minRaw = K9Config.AmbientBarkMinInterval.Value;
            float maxRaw = K9Config.AmbientBarkMaxInterval.Value;
            // The interval is at least 1 s and max is never below min. Config values 0 and 0.5
            // both become 1, a fixed 1 s gap.
            float min = Mathf.Max(1f, minRaw);
            float max = Mathf.Max(min, maxRaw);
            _nextAmbientBarkAt = Time.time + UnityEngine.Random.Range(min, max);
        }

        /// <summary>
        /// Rolls the dice for an ambient bark once an interval has elapsed. Ambient barks
        /// are gated on the dog not having a pursuit target - aggression barks from
        /// other code paths are unaffected - and on a player being within
        /// AmbientBarkRadius, so dogs do not yap at an empty warehouse corner.
        /// </summary>
        private void TryAmbientBark()
        {
            if (!K9Config.AmbientBarkEnabled.Value)
            {
                return;
            }

            if (_pursuitTarget != null)
            {
                return;
            }

            float now = Time.time;
            if (now < _nextAmbientBarkAt)
            {
                return;
            }

            float radius = K9Config.AmbientBarkRadius.Value;
            float radiusSqr = radius * radius;
            bool playerNearby = false;
            Vector3 dogPos = transform.position;
            foreach (var player in Managers.K9Manager.PlayerCache)
            {
                if (player == null || player.transform == null)
                {
                    continue;
                }

                float sqr = (dogPos - player.transform.position).sqrMagnitude;
                if (sqr <= radiusSqr)
                {
                    playerNearby = true;
                    break;
                }
            }

            if (!playerNearby)
            {
                // Nobody is listening; check again in two seconds rather than every frame.
                _nextAmbientBarkAt = now + 2f;
                return;
            }

            // Consume the schedule before barking.
            ScheduleNextAmbientBark();
            // TriggerBark can still drop this bark on cooldown or while a clip plays. The schedule
            // has already moved on, so the next try waits a full interval.
            TriggerBark();
        }

        // ----------------------------------------------------------------
        // Pathing
        // ----------------------------------------------------------------
        private const float REPATH_INTERVAL = 0.2f;
        private const float REPATH_MOVE_THRESHOLD = 0.75f;
        /// <summary>
        /// The NaN start makes the move check in RequestPath compare false, so the very first
        /// request always reaches SetDestination whatever the cooldown.
        /// </summary>
        private Vector3 _lastRequestedDestination = new Vector3(float.NaN, float.NaN, float.NaN);
        private float _nextRepathAt = 0f;

        private void RequestPath(Vector3 destination)
        {
            // An agent off the navmesh gets no destination at all. IsStalled's warning reports
            // this case.
            if (_agent == null || !_agent.isOnNavMesh)
            {
                return;
            }

            // Skip SetDestination unless there is no path, the cooldown elapsed, or the
            // target moved by more than the threshold.
            bool noPath = !_agent.hasPath;
            float sqrMove = (destination - _lastRequestedDestination).sqrMagnitude;
            if (!noPath && sqrMove < (REPATH_MOVE_THRESHOLD * REPATH_MOVE_THRESHOLD)
                && Time.time < _nextRepathAt)
            {
                return;
            }

            _nextRepathAt = Time.time + REPATH_INTERVAL;
            _lastRequestedDestination = destination;
            _agent.SetDestination(destination);
        }


        private void ChangeState(K9State next)
        {
            if (_state == next)
            {
                return;
            }

            _state = next;
            if (_state == K9State.Idle)
            {
                _idleSince = Time.time;
                ScheduleNextWag();
            }
            else
            {
                _idleSince = -1f;
            }

            Logger.Debug($"K9NPC state changed to {_state}");
        }

        private void ScheduleNextWag()
        {
            _nextWagAt = Time.time + UnityEngine.Random.Range(WAG_MIN_GAP, WAG_MAX_GAP);
        }

        private void Update()
        {
            // Until Initialize supplies both the officer and the agent, nothing runs: no movement,
            // animation, barks or warps.
            if (_officer == null || _agent == null)
            {
                return;
            }

            Vector3 officerPos = _officer.transform.position;
            float dist = Vector3.Distance(transform.position, officerPos);
            float verticalDelta = Mathf.Abs(transform.position.y - officerPos.y);
            bool handlerMoving = HandlerIsMoving(officerPos);

            // State transitions.
            if (_pursuitTarget != null)
            {
                ChangeState(K9State.Investigating);
            }
            else
            {
                switch (_state)
                {
                    case K9State.Idle:
                        // Following starts beyond 2.6 m and settles only under 1.8 m with the
                        // handler stopped, so the dog does not toggle at one distance.
                        if (dist > FOLLOW_ENTER_DISTANCE || handlerMoving)
                        {
                            ChangeState(K9State.Following);
                        }
                        break;
                    case K9State.Following:
                        if (dist < FOLLOW_EXIT_DISTANCE && !handlerMoving)
                        {
                            ChangeState(K9State.Idle);
                        }
                        break;
                    case K9State.Investigating:
                        // Without a pursuit target, Investigating drops to Idle. The
                        // Idle-to-Following rule is applied on the next frame.
                        ChangeState(K9State.Idle);
                        break;
                }
            }

            // Per-state movement.
            switch (_state)
            {
                case K9State.Investigating:
                    HandleInvestigating();
                    break;
                case K9State.Following:
                    HandleFollowing(dist, officerPos);
                    break;
                default:
                    HandleIdle(officerPos);
                    break;
            }

            UpdateAnimation();

            // Ambient (non-aggression) woof chatter while heeling; gated on no pursuit
            // target and a player within AmbientBarkRadius.
            TryAmbientBark();

            // Teleport when seriously behind or stuck.
            TryHardWarp(dist, verticalDelta);
        }

        // Idle: clear the path and ramp speed down to 0 so the animator can blend to
        // Idle, while turning to face the handler.
        private void HandleIdle(Vector3 officerPos)
        {
            if (_agent.hasPath)
            {
                _agent.ResetPath();
            }

            _desiredSpeed = Mathf.MoveTowards(_desiredSpeed, 0f, Time.deltaTime * K9DogTuning.Acceleration);
            _agent.speed = _desiredSpeed;

            Vector3 toOfficer = officerPos - transform.position;
            toOfficer.y = 0f;
            // Skips turning when the dog is within about 2 cm of the handler, where the direction
            // has no meaningful heading.
            if (toOfficer.sqrMagnitude > 0.0005f)
            {
                Quaternion look = Quaternion.LookRotation(toOfficer);
                // Each frame closes a deltaTime × 4 share of the remaining angle, so the turn
                // eases out.
                transform.rotation = Quaternion.Slerp(transform.rotation, look, Time.deltaTime * 4f);
            }
        }

        // ------------------------------------------------------------------
        // Follow speed scales with the measured gap: close to the handler it
        // matches the handler's pace (at least half of heel speed), at normal
        // spacing it runs at heel speed, and beyond CatchupStart it speeds up
        // towards CatchupMax as the gap approaches HardWarpDistance.
        // ------------------------------------------------------------------
        private float _handlerSpeed = 0f;

        private const float HANDLER_MOVING_SPEED = 0.35f;
        private const float FOLLOW_ENTER_DISTANCE = 2.6f;
        private const float FOLLOW_EXIT_DISTANCE = 1.8f;

        /// <summary>
        /// True when the handler's horizontal speed, measured from its frame-to-frame
        /// displacement and smoothed, exceeds HANDLER_MOVING_SPEED. Displacements
        /// faster than 20 m/s are treated as teleports and ignored.
        /// </summary>
        private bool HandlerIsMoving(Vector3 officerPos)
        {
            // The first call only records the position and reports "not moving", since there is no
            // previous frame to measure against.
            if (float.IsNaN(_lastHandlerPos.x))
            {
                _lastHandlerPos = officerPos;
                return false;
            }

            float dt = Time.deltaTime;
            // A zero or near-zero deltaTime, as when the game is paused, would divide by almost
            // nothing, so the speed estimate is held as it was.
            if (dt > 0.0001f)
            {
                Vector3 d = officerPos - _lastHandlerPos;
                d.y = 0f;
                float measured = d.magnitude / dt;
                // A jump this size is not walking - ignore it.
                if (measured < 20f)
                {
                    // The factor 1 - exp(-6·dt) keeps the smoothing independent of frame rate: the
                    // estimate closes about 0.095 of the gap per frame at 60 fps and 0.18 at 30
                    // fps, a time constant of roughly a sixth of a second.
                    _handlerSpeed = Mathf.Lerp(_handlerSpeed, measured, 1f - Mathf.Exp(-6f * dt));
                }
            }

            // The position is updated even when a jump was discarded, so the frame after a
            // teleport measures from the new spot and not across the jump.
            _lastHandlerPos = officerPos;
            return _handlerSpeed > HANDLER_MOVING_SPEED;
        }

        /// <summary>
        /// CatchupStart 5 gives 3.25 m. From a CatchupStart of about 6.2 upward it is capped at 4
        /// m.
        /// </summary>
        private float CloseDistance => Mathf.Min(4.0f, K9DogTuning.CatchupStart * 0.65f);

        private void HandleFollowing(float dist, Vector3 officerPos)
        {
            float heel = K9DogTuning.BaseSpeed;
            float catchupMax = K9DogTuning.CatchupMax;
            float target;
            if (dist < CloseDistance)
            {
                // With heel speed 3 and a standing handler the dog still walks at 1.5 m/s here.
                target = Mathf.Max(heel * 0.5f, _handlerSpeed);
            }
            else if (dist < K9DogTuning.CatchupStart)
            {
                target = heel;
            }
            else
            {
                // The 0.5 floor keeps the division finite and positive when HardWarpDistance is at
                // or below CatchupStart.
                float span = Mathf.Max(0.5f, K9DogTuning.HardWarpDistance - K9DogTuning.CatchupStart);
                float t = Mathf.Clamp01((dist - K9DogTuning.CatchupStart) / span);
                // With BaseSpeed 3, CatchupStart 5, HardWarpDistance 15 and CatchupMax 2, a gap of
                // 10 m gives t = 0.5 and a target of 3 × 1.5 = 4.5 m/s. At 15 m or beyond it caps
                // at 6.
                target = heel * Mathf.Lerp(1f, catchupMax, t);
            }

            _desiredSpeed = Mathf.MoveTowards(_desiredSpeed, target, Time.deltaTime * K9DogTuning.Acceleration);
            _agent.speed = Mathf.Max(0.01f, _desiredSpeed);
            RequestPath(officerPos);
        }

        private void HandleInvestigating()
        {
            if (_pursuitTarget == null)
            {
                ChangeState(K9State.Idle);
                return;
            }

            Vector3 targetPos = _pursuitTarget.transform.position;
            float dist = Vector3.Distance(transform.position, targetPos);

            // Pursue at base speed.
            float pursueSpeed = K9DogTuning.BaseSpeed;
            _desiredSpeed = Mathf.MoveTowards(_desiredSpeed, pursueSpeed, Time.deltaTime * K9DogTuning.Acceleration);
            _agent.speed = _desiredSpeed;
            RequestPath(targetPos);

            // Within stopping distance (1.25 m, set in Initialize) the path is cleared and the dog
            // turns to face the target.
            if (dist < _agent.stoppingDistance)
            {
                if (_agent.hasPath)
                {
                    _agent.ResetPath();
                }

                Vector3 toTarget = targetPos - transform.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.0005f)
                {
                    Quaternion look = Quaternion.LookRotation(toTarget);
                    transform.rotation = Quaternion.Slerp(transform.rotation, look, Time.deltaTime * 4f);
                }
            }
        }

        /// <summary>
        /// True when the dog is *trying* to move - in a navigating state at real speed, not holding a
        /// settled stand - and the NavMeshAgent is neither moving nor about to reach its destination. When that
        /// holds for a sustained window something has parked the body.
        /// </summary>
        private const float STALL_TIMEOUT = 1.5f;
        private const float STALL_SPEED = 0.05f;
        private float _stalledSince = -1f;
        private bool _stallReported = false;
        private Vector3 _lastHandlerPos = new Vector3(float.NaN, float.NaN, float.NaN);

        private bool IsStalled()
        {
            if (_agent == null)
            {
                return false;
            }

            // Idle is a deliberate stand, so it never counts as a stall.
            bool wantsToBeMoving = _state != K9State.Idle && _desiredSpeed > STALL_SPEED;

            bool bodyMoving     = _agent.velocity.sqrMagnitude > STALL_SPEED * STALL_SPEED;
            bool reachedGoal    = !_agent.pathPending
                               && _agent.remainingDistance <= _agent.stoppingDistance + 0.15f;

            if (!wantsToBeMoving || bodyMoving || reachedGoal)
            {
                // It is either succeeding, has no destination to reach, or isn't trying - the
                // window only counts a dog that wants to go and cannot.
                if (_stalledSince >= 0f)
                {
                    _stalledSince = -1f;
                    if (_stallReported)
                    {
                        _stallReported = false;
                        Logger.Debug("K9 dog is moving again.");
                    }
                }
                return false;
            }

            // The first stalled frame only stamps the start and reports false. True needs
            // STALL_TIMEOUT of unbroken stalling, and any good frame resets the window.
            if (_stalledSince < 0f)
            {
                _stalledSince = Time.time;
                return false;
            }

            if (Time.time - _stalledSince < STALL_TIMEOUT)
            {
                return false;
            }

            // The warning is logged once per stall episode and re-armed only when the dog moves
            // again.
            if (!_stallReported)
            {
                _stallReported = true;
                Logger.Warning("K9 dog is STUCK - it wants to move at "
                    + _desiredSpeed.ToString("0.0") + " m/s and is not moving at all. "
                    + "onNavMesh=" + _agent.isOnNavMesh
                    + " hasPath=" + _agent.hasPath
                    + " pathPending=" + _agent.pathPending
                    + " pathStatus=" + _agent.pathStatus
                    + " state=" + _state + ". Warping it back to its handler. "
                    + "onNavMesh=False means nothing ever set a destination; a Partial or Invalid "
                    + "pathStatus means the handler is somewhere the dog cannot walk to.");
            }
            return true;
        }

        // Hard-warp is jarring; only use it for catastrophic delays.
        private void TryHardWarp(float dist, float verticalDelta)
        {
            float horizontalLimit = K9DogTuning.HardWarpDistance;
            // IsStalled runs every frame, before the distance test, so its stall timer keeps
            // counting even on frames that return early.
            bool stalled = IsStalled();
            if (!stalled && dist < horizontalLimit && verticalDelta < K9DogTuning.HardWarpVertical)
            {
                return;
            }

            float now = Time.time;
            if (now - _lastWarpTime < K9DogTuning.WarpCooldown)
            {
                return;
            }

            _lastWarpTime = now;
            // Clearing the stall start restarts the 1.5 s window after a warp. _stallReported
            // stays set, so a dog still stuck afterwards is warped again after the cooldown
            // without a second warning.
            _stalledSince = -1f;
            Vector3 officerPos = _officer.transform.position;
            NavMeshHit hit;
            // Looks for navmesh within 3 m of the handler. With no point found, the fallback
            // writes the transform directly.
            if (NavMesh.SamplePosition(officerPos, out hit, 3f, NavMesh.AllAreas))
            {
                _agent.Warp(hit.position);
                Logger.Debug("K9 dog hard-warped (" + (stalled ? "it was stuck" : $"{dist:0.0}m behind its handler") + ").");
            }
            else
            {
                transform.position = officerPos;
                Logger.Warning("K9 dog warp fallback (no navmesh sample).");
            }
        }

        private void UpdateAnimation()
        {
            if (_anim == null || _agent == null)
            {
                return;
            }

            if (!_animParamValidated)
            {
                ValidateAnimatorParameters();
            }

            // Walking while following or investigating.
            bool moving = _state == K9State.Following || _state == K9State.Investigating;
            if (_isWalkingParamExists)
            {
                _anim.SetBool(IsWalkingHash, moving);
            }

            bool tracking = _pursuitTarget != null;

            // Hysteresis, not a single distance - see the thresholds above.
            bool nearTarget;
            if (!tracking)
            {
                _closedIn = false;
            }
            else
            {
                float sqr = (transform.position - _pursuitTarget.transform.position).sqrMagnitude;
                // Once closed in, the dog stays alert until the suspect is beyond 4.5 m, but it
                // only turns alert inside 3.5 m. Squared distances are compared, so 3.5 m is
                // 12.25.
                float limit = _closedIn ? ALERT_EXIT_DISTANCE : ALERT_ENTER_DISTANCE;
                _closedIn = sqr <= (limit * limit);
            }
            nearTarget = _closedIn;

            if (_isTrackingParamExists)
            {
                // isTracking and alert never hold together: tracking shows only while the target
                // is still outside the alert range.
                _anim.SetBool(IsTrackingHash, tracking && !nearTarget);
            }
            if (_alertParamExists)
            {
                _anim.SetBool(AlertHash, nearTarget);
            }

            // The overlay layer's weight, eased in and out rather than snapped.
            if (_overlayLayer >= 0)
            {
                bool targetContext = tracking || Time.time < _overlayHoldUntil;
                // At 6 per second a full fade takes about 0.17 s. The layer stays up while
                // tracking and for 1.2 s after any bark.
                _overlayWeight = Mathf.MoveTowards(_overlayWeight,
                    targetContext ? 1f : 0f, OVERLAY_FADE * Time.deltaTime);
                _anim.SetLayerWeight(_overlayLayer, _overlayWeight);
            }

            // `sit` is held while the dog has been idle for SIT_AFTER_IDLE seconds;
            // the wag is considered only while idle.
            bool settled = !tracking && _state == K9State.Idle && _idleSince >= 0f;
            if (_sitParamExists)
            {
                _anim.SetBool(SitHash, settled && (Time.time - _idleSince) >= SIT_AFTER_IDLE);
            }
            // The wag slot is rescheduled whenever it falls due while idle, but the trigger fires
            // only once the dog has sat. A slot landing in the first 3 s of idling is skipped.
            if (_wagParamExists && settled && Time.time >= _nextWagAt)
            {
                if ((Time.time - _idleSince) >= SIT_AFTER_IDLE)
                {
                    _anim.SetTrigger(WagHash);
                }
                ScheduleNextWag();
            }

            if (!_speedParamExists)
            {
                return;
            }

            // Normalise the body's actual speed to the pace the run clip was made at.
            float referenceSpeed = Mathf.Max(0.01f, K9DogTuning.BaseSpeed * ANIM_FULL_RUN_AT);
            // Velocity above the agent's speed setting is ignored, so the blend never reads faster
            // than the agent is asked to go.
            float actualSpeed = Mathf.Min(_agent.velocity.magnitude,
                                          Mathf.Max(0.01f, _agent.speed));
            float motion = actualSpeed / referenceSpeed;
            // Only the speed parameter is clipped to 1. The playRate below uses the unclipped
            // motion.
            float normalized = motion > 1f ? 1f : motion;

            // Damped update; fall back to the plain hash overload if it fails.
            try
            {
                // Eases the blend over 0.12 s. The fallback sets the value undamped.
                _anim.SetFloat(SpeedParamName, normalized, 0.12f, Time.deltaTime);
            }
            catch
            {
                _anim.SetFloat(SpeedHash, normalized);
            }

            // And the rate the clip itself runs at, so the legs and the body agree.
            float playRate = 1f;
            if (_playRateParamExists)
            {
                // With scale 1, motion 0.3 plays at 0.6, motion 1.5 at 1.5, and motion 3 is capped
                // at 2.
                playRate = Mathf.Clamp(AnimSpeedScale * motion, MIN_PLAY_RATE, AnimSpeedScale * 2f);
                _anim.SetFloat(PlayRateHash, playRate);
            }

            if (K9Config.DebugLogging.Value
                && Mathf.Abs(normalized - _lastLoggedMotion) > STALL_SPEED)
            {
                Logger.Debug($"AnimSpeed motion={normalized:0.00} vel={actualSpeed:0.00} "
                             + $"agentSpeed={_agent.speed:0.00} playRate={playRate:0.00} "
                             + $"(scale {AnimSpeedScale:0.00})");
                _lastLoggedMotion = normalized;
            }
        }

        private void ValidateAnimatorParameters()
        {
            // The flag is set before the checks, so a missing animator or controller is reported
            // once and not retried on every bark or frame.
            _animParamValidated = true;
            if (_anim == null)
            {
                Logger.Warning("K9NPC: Animator missing.");
                return;
            }

            if (_anim.runtimeAnimatorController == null)
            {
                Logger.Warning("K9NPC: Animator has no runtimeAnimatorController assigned.");
                return;
            }

            // Missing layers and parameters are reported rather than failing silently.
            for (int i = 0; i < _anim.layerCount; i++)
            {
                if (_anim.GetLayerName(i) == OverlayLayerName)
                {
                    _overlayLayer = i;
                    break;
                }
            }
            if (_overlayLayer < 0)
            {
                Logger.Warning("K9NPC: no '" + OverlayLayerName + "' animator layer. Sniff and growl will not play, and the bundle is older than this build.");
            }
            else
            {
                // The overlay starts at weight 0, so the bark layer shows only once
                // UpdateAnimation eases it in.
                _anim.SetLayerWeight(_overlayLayer, 0f);
            }

            var parameters = _anim.parameters;
            foreach (var p in parameters)
            {
                if (p == null)
                {
                    continue;
                }

                if (p.name == SpeedParamName) _speedParamExists = true;
                if (p.name == IsWalkingParamName) _isWalkingParamExists = true;
                if (p.name == IsTrackingParamName) _isTrackingParamExists = true;
                if (p.name == BarkParamName) _barkParamExists = true;
                if (p.name == SitParamName) _sitParamExists = true;
                if (p.name == WagParamName) _wagParamExists = true;
                if (p.name == AlertParamName) _alertParamExists = true;
                if (p.name == PlayRateParamName) _playRateParamExists = true;
            }

            if (!_speedParamExists) Logger.Warning("K9NPC: Animator parameter 'speed' not found.");
            if (!_isWalkingParamExists) Logger.Warning("K9NPC: Animator parameter 'isWalking' not found.");
            if (!_isTrackingParamExists) Logger.Warning("K9NPC: Animator parameter 'isTracking' not found.");
            if (!_barkParamExists) Logger.Warning("K9NPC: Animator parameter 'bark' not found.");

            if (!(_sitParamExists && _wagParamExists && _alertParamExists))
            {
                Logger.Warning("K9NPC: Animator is missing the b22 parameters (sit=" + _sitParamExists
                    + " wag=" + _wagParamExists + " alert=" + _alertParamExists + "). The bundle is older "
                    + "than this build - rebuild k9model.bundle from the Unity project.");
            }
            if (!_playRateParamExists)
            {
                Logger.Warning("K9NPC: Animator parameter 'playRate' not found. The bundle is older than "
                    + "this build, and the dog will appear to SLIDE - its legs run at the clip's own pace "
                    + "while its body moves at the agent's. Rebuild k9model.bundle from the Unity project.");
            }
        }

        public void Initialize(PoliceOfficer officer, NavMeshAgent agent, Animator animator)
        {
            _officer = officer;
            _agent = agent;
            _anim = animator;

            if (_agent != null)
            {
                // 1.25 m is also what IsStalled's reached-goal test and the investigate close-in
                // compare against.
                _agent.stoppingDistance = 1.25f;
                _agent.autoBraking = true;
                _agent.updateRotation = true;
            }

            // Seed desiredSpeed at BaseSpeed so the first Follow tick has no ramp.
            _desiredSpeed = K9DogTuning.BaseSpeed;

            // Idle is the field's default; leave it so the change below starts the idle clock and the wag.
            _state = K9State.Following;
            // ChangeState returns early when the state is unchanged, so starting from Following is
            // what makes this call set _idleSince and schedule a wag. With _idleSince left at -1
            // the dog would never count as settled and never sit.
            ChangeState(K9State.Idle);

            EnsureAudioSource();

            // Check which layers and parameters the bundle's controller provides.
            ValidateAnimatorParameters();

            // Schedule the first ambient "woof" so dogs don't sit in dead silence
            // between the rare aggression-state barks.
            ScheduleNextAmbientBark();

            // Hook hit handling on this dog's object.
            K9DogHit.Attach(gameObject);

            // The guard keeps a repeated Initialize from registering the same dog twice.
            if (!Live.Contains(this)) Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }
    }
}
