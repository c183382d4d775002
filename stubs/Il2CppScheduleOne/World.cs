// Stand-in for Schedule I's people (Il2CppScheduleOne): players with inventory and crime data,
// NPCs that walk to their destinations, police officers with a body search, police stations
// that hold the officers inside them, and combat (impacts, damageables, the combat manager).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerCrimeData : MonoBehaviour
    {
        public bool BodySearchPending { get; set; }
    }

    public class Player : MonoBehaviour
    {
        public static Player Local { get; set; }
        public static List<Player> PlayerList { get; } = new();
        public string PlayerCode { get; set; } = string.Empty;
        public PlayerCrimeData CrimeData { get; private set; }

        private void Awake()
        {
            CrimeData = gameObject.AddComponent<PlayerCrimeData>();
            PlayerList.Add(this);
        }

        private void OnDestroy()
        {
            PlayerList.Remove(this);
            if (ReferenceEquals(Local, this)) Local = null;
        }

        /// <summary>True when the hotbar or a container under the player holds a product or an illegal item.</summary>
        internal bool CarriesIllegalItem()
        {
            var slots = GetComponentsInChildren<PlayerInventory>(true).SelectMany(i => i.hotbarSlots)
                .Concat(GetComponentsInChildren<StorageEntity>(true).SelectMany(s => s.ItemSlots));
            return slots.Any(s => s?.ItemInstance != null && (s.ItemInstance is ProductItemInstance
                || s.ItemInstance.Definition?.legalStatus != ELegalStatus.Legal));
        }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> hotbarSlots { get; } = new();
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class SpeedControl
    {
        public enum EType { Multiplicative }
        public string id;
        public float speed;
        public int priority;
        public EType type;
    }

    /// <summary>The NPC's walk speed, scaled by its highest-priority (multiplicative) speed control.</summary>
    public class NPCSpeedController : MonoBehaviour
    {
        private readonly List<SpeedControl> _controls = new();
        internal float WalkSpeed;
        public float MoveSpeed => _controls.Count == 0 ? WalkSpeed : WalkSpeed * _controls.OrderByDescending(c => c.priority).First().speed;

        public void AddSpeedControl(string id, float speed, int priority, SpeedControl.EType type)
        {
            RemoveSpeedControl(id);
            _controls.Add(new SpeedControl { id = id, speed = speed, priority = priority, type = type });
        }

        public void RemoveSpeedControl(string id) => _controls.RemoveAll(c => c.id == id);
    }

    /// <summary>Walks the NPC straight to its destination on the ground at its move speed.</summary>
    public class NPCMovement : MonoBehaviour
    {
        private Vector3? _destination;
        public NPCSpeedController SpeedController { get; private set; }
        public float DefaultWalkSpeed { get; set; } = 1.8f;
        public bool CanMove { get; set; } = true;
        public bool HasDestination => _destination.HasValue;

        private void Awake() => SpeedController = gameObject.AddComponent<NPCSpeedController>();

        public void SetDestination(Vector3 position) => _destination = position;

        public bool GetClosestReachablePoint(Vector3 target, ref Vector3 point)
        {
            if (!NavMesh.SamplePosition(target, out var hit, 5f, NavMesh.AllAreas)) return false;
            point = hit.position;
            return true;
        }

        private void Update()
        {
            SpeedController.WalkSpeed = DefaultWalkSpeed;
            if (!_destination.HasValue || !CanMove) return;
            Vector3 to = _destination.Value - transform.position;
            float step = SpeedController.MoveSpeed * Time.deltaTime;
            if (to.magnitude <= step) { transform.position = _destination.Value; _destination = null; return; }
            transform.position += to.normalized * step;
            transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
        }
    }

    public class NPCHealth : MonoBehaviour
    {
        public bool IsDead { get; set; }
    }

    public class VisionCone : MonoBehaviour
    {
        public LayerMask VisibilityBlockingLayers { get; set; } = 1 << LayerMask.NameToLayer("Default");
        public Transform VisionOrigin { get; set; }
    }

    public class NPCAwareness : MonoBehaviour
    {
        public VisionCone VisionCone { get; internal set; }
    }

    public class NPC : MonoBehaviour
    {
        public Guid GUID { get; } = Guid.NewGuid();
        public NPCMovement Movement { get; private set; }
        public NPCHealth Health { get; private set; }
        public NPCAwareness Awareness { get; private set; }
        public NPCResponses Responses { get; private set; }
        public NetworkObject NetworkObject { get; private set; }

        protected virtual void Awake()
        {
            Movement = gameObject.AddComponent<NPCMovement>();
            Health = gameObject.AddComponent<NPCHealth>();
            Responses = gameObject.AddComponent<NPCResponses>();
            NetworkObject = gameObject.AddComponent<NetworkObject>();
            gameObject.AddComponent<PhysicsDamageable>();
            Awareness = gameObject.AddComponent<NPCAwareness>();
            var eyes = new GameObject("VisionOrigin");
            eyes.transform.SetParent(transform);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Awareness.VisionCone = gameObject.AddComponent<VisionCone>();
            Awareness.VisionCone.VisionOrigin = eyes.transform;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Responses
{
    /// <summary>How the NPC reacts to what happens to it; records who hit it.</summary>
    public class NPCResponses : MonoBehaviour
    {
        public List<Impact> ImpactsReceived { get; } = new();
        public Player LastAttacker { get; private set; }

        public void ImpactReceived(Impact impact)
        {
            ImpactsReceived.Add(impact);
            Player attacker = null;
            if (impact.IsPlayerImpact(ref attacker)) LastAttacker = attacker;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    /// <summary>A body search: active for SearchDuration, then reports whether the player carried anything illegal.</summary>
    public class BodySearchBehaviour : UnityEngine.Behaviour
    {
        private float _endsAt;
        private Player _target;
        public float SearchDuration { get; set; } = 5f;
        public bool Active { get; private set; }
        public UnityEvent onSearchComplete_ItemsFound { get; } = new();
        public UnityEvent onSearchComplete_Clear { get; } = new();

        internal void Begin(string playerCode)
        {
            _target = Player.PlayerList.FirstOrDefault(p => p.PlayerCode == playerCode);
            if (!enabled || _target == null || Active) return;
            Active = true;
            _endsAt = Time.time + SearchDuration;
        }

        private void Update()
        {
            if (!Active || Time.time < _endsAt) return;
            Active = false;
            if (_target != null && _target.CarriesIllegalItem()) onSearchComplete_ItemsFound.Invoke();
            else onSearchComplete_Clear.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.Police
{
    public class PoliceOfficer : NPC
    {
        public static List<PoliceOfficer> Officers { get; } = new();
        public BodySearchBehaviour BodySearchBehaviour { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            BodySearchBehaviour = gameObject.AddComponent<BodySearchBehaviour>();
            Officers.Add(this);
        }

        private void OnDestroy() => Officers.Remove(this);

        public void BeginBodySearch_Networked(string playerCode) => BodySearchBehaviour.Begin(playerCode);
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>A police station; officers inside it are in its OfficerPool.</summary>
    public class PoliceStation : MonoBehaviour
    {
        public static List<PoliceStation> PoliceStations { get; } = new();
        public List<Police.PoliceOfficer> OfficerPool { get; } = new();
        private void Awake() => PoliceStations.Add(this);
        private void OnDestroy() => PoliceStations.Remove(this);
    }
}

namespace Il2CppScheduleOne.Combat
{
    public enum EImpactType { Punch, BluntMetal, SharpMetal, Bullet }

    public class Impact : Il2CppSystem.Object
    {
        private readonly Player _source;
        public EImpactType ImpactType { get; }
        public float ImpactDamage { get; }
        public float ImpactForce { get; }

        public Impact(EImpactType type, float damage, float force, Player source)
        { ImpactType = type; ImpactDamage = damage; ImpactForce = force; _source = source; }

        public bool IsPlayerImpact(ref Player player)
        {
            player = _source;
            return _source != null;
        }
    }

    /// <summary>Something that can be hit; the last impact it received is kept.</summary>
    public class PhysicsDamageable : MonoBehaviour
    {
        public float ForceMultiplier { get; set; } = 1f;
        public Rigidbody Rb { get; private set; }
        public Impact LastImpact { get; private set; }

        private void Awake() => Rb = GetComponent<Rigidbody>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void ReceiveImpact(Impact impact) => LastImpact = impact;
    }

    public class CombatManager : NetworkSingleton<CombatManager>
    {
        public LayerMask MeleeLayerMask { get; set; } = 1 << LayerMask.NameToLayer("NPCTrigger") | 1;
        public LayerMask RangedWeaponLayerMask { get; set; } = 1 << LayerMask.NameToLayer("NPCTrigger") | 1;
    }
}
