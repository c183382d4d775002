// Stand-in for the Unity engine's built-in components (UnityEngine): box colliders and line
// casts against them, renderers and materials (no drawing), audio sources that play for their
// clip's length, an animator that keeps its parameters, and UnityEvent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Rigidbody : Component { }

    public static class Physics
    {
        /// <summary>True when the segment crosses a box collider on a layer in the mask (boxes are axis-aligned).</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal counts as Collide here, so triggers are skipped only for Ignore; in Unity,
            // UseGlobal follows the Physics.queriesHitTriggers setting instead.
            foreach (var box in Engine.Scene.SelectMany(g => g.Components).OfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                Vector3 s = box.transform.lossyScale;
                var half = new Vector3(Mathf.Abs(box.size.x * s.x), Mathf.Abs(box.size.y * s.y), Mathf.Abs(box.size.z * s.z)) * 0.5f;
                if (SegmentHitsBox(start, end, box.transform.TransformPoint(box.center), half)) return true;
            }
            return false;
        }

        private static bool SegmentHitsBox(Vector3 a, Vector3 b, Vector3 centre, Vector3 half)
        {
            float enter = 0f, exit = 1f;
            float[] from = { a.x - centre.x, a.y - centre.y, a.z - centre.z };
            float[] dir = { b.x - a.x, b.y - a.y, b.z - a.z };
            float[] ext = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (Math.Abs(from[i]) > ext[i]) return false;
                    continue;
                }
                float t1 = (-ext[i] - from[i]) / dir[i], t2 = (ext[i] - from[i]) / dir[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
                if (enter > exit) return false;
            }
            return true;
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[1];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Texture2D : Object { }

    /// <summary>A shader by name. The stand-in draws nothing, so every shader is found.</summary>
    public class Shader : Object
    {
        public static Shader Find(string name) => new() { name = name };
    }

    /// <summary>Keeps the properties set on it; this stand-in's shaders take any property.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new();
        private readonly HashSet<string> _keywords = new();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader != null;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetTexture(string name, Texture2D value) => _properties[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, MPEG = 13 }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
    }

    /// <summary>Plays a clip for the clip's length on simulated time.</summary>
    public class AudioSource : Behaviour
    {
        private float _endsAt = float.NegativeInfinity;
        private bool _oneShot;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying => clip != null && (loop || Time.time < _endsAt);

        public void Play() => _endsAt = clip == null ? float.NegativeInfinity : Time.time + clip.length;
        public void Stop() => _endsAt = float.NegativeInfinity;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source._oneShot = true;
            source.Play();
        }

        private void Update()
        {
            if (_oneShot && !isPlaying) Destroy(gameObject);
        }
    }

    public class RuntimeAnimatorController : Object { }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
    }

    /// <summary>Keeps its parameters and layer weights; it animates nothing.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _values = new();
        private readonly Dictionary<int, float> _layerWeights = new();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
        public string[] LayerNames { get; set; } = { "Base Layer" };
        public int layerCount => LayerNames.Length;
        public string GetLayerName(int index) => LayerNames[index];
        /// <summary>
        /// In this stub the id comes from string.GetHashCode, which on .NET Core changes from one
        /// process run to the next. Ids therefore hold only within one run, while Unity's
        /// StringToHash gives the same id for a name every time.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode(StringComparison.Ordinal);
        /// <summary>
        /// The trigger stays true until it is set again; Unity clears a trigger once a transition
        /// uses it.
        /// </summary>
        public void SetTrigger(int id) => _values[id] = true;
        public void SetBool(int id, bool value) => _values[id] = value;
        public void SetFloat(int id, float value) => _values[id] = value;
        /// <summary>
        /// dampTime and deltaTime are ignored and the value is set at once; Unity moves the
        /// parameter toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value);
        public void SetLayerWeight(int layer, float weight) => _layerWeights[layer] = weight;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (var l in _listeners.ToList()) l(); }
    }
}
