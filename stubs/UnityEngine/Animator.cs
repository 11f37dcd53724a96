// Engine stand-in (not Unity): the Animator keeps its parameters and the state last played, whose time runs with the clock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
    }

    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path;
        internal float m_NormalizedTime, m_Length;
        /// <summary>True for the state's own name or its path under the layer ("Base Layer.Name").</summary>
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_Name || h == m_Path; }
        public int shortNameHash => m_Name;
        public int fullPathHash => m_Path;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        internal float m_Weight;
        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    /// <summary>A controller's parameters and clips are engine data that cannot be loaded here, so it knows none; one read from a
    /// Resources file knows the names of its states (layer 0).</summary>
    public class RuntimeAnimatorController : Object
    {
        internal string[] m_states = Array.Empty<string>();
        internal virtual string[] States => m_states;
        public virtual AnimationClip[] animationClips => Array.Empty<AnimationClip>();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> m_overrides = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        internal override string[] States => runtimeAnimatorController != null ? runtimeAnimatorController.States : Array.Empty<string>();
        AnimationClip[] Originals => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : Array.Empty<AnimationClip>();

        public AnimationClip this[AnimationClip original]
        {
            get => original != null && m_overrides.TryGetValue(original, out var c) ? c : null;
            set { if (original == null) return; if (value == null) m_overrides.Remove(original); else m_overrides[original] = value; }
        }
        public AnimationClip this[string name]
        {
            get { foreach (var o in Originals) if (o != null && o.name == name) return this[o]; return null; }
            set { foreach (var o in Originals) if (o != null && o.name == name) this[o] = value; }
        }
        public int overridesCount => Originals.Length;
        /// <summary>One pair per clip of the wrapped controller: the original and its override (null when none).</summary>
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var o in Originals) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(o, this[o]));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var p in overrides) this[p.Key] = p.Value;
        }
        /// <summary>The wrapped controller's clips with the overrides put in their places.</summary>
        public override AnimationClip[] animationClips
        {
            get
            {
                var a = Originals;
                for (int i = 0; i < a.Length; i++) { var c = this[a[i]]; if (c != null) a[i] = c; }
                return a;
            }
        }
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController m_controller;
        Dictionary<int, float> m_floats = new Dictionary<int, float>();
        Dictionary<int, int> m_ints = new Dictionary<int, int>();
        Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        int m_state, m_path;
        float m_stateTime, m_transitionLeft;
        double m_last = double.NaN;
        float m_speed = 1f;

        // ---- hashes (CRC-32 of the name, as the engine hashes names) ----
        static uint[] s_crc;
        public static int StringToHash(string name)
        {
            if (s_crc == null)
            {
                var t = new uint[256];
                for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[i] = c; }
                s_crc = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) crc = s_crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set
            {
                if (m_controller == value) return;
                m_controller = value;
                Rebind();
            }
        }
        /// <summary>
        /// Stored here but never read, so no root motion is applied, unlike Unity.
        /// </summary>
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get => m_speed; set { Advance(); m_speed = value; } }
        public int layerCount => m_controller != null ? 1 : 0;
        /// <summary>
        /// Always empty here, whereas Unity lists the controller's parameters, so any lookup
        /// through this array finds none.
        /// </summary>
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();
        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && m_controller != null && Array.Exists(m_controller.States, n => StringToHash(n) == stateID);
        /// <summary>The name of the state last played, when the controller knows it (else null).</summary>
        internal string StateName => m_controller != null ? Array.Find(m_controller.States, n => StringToHash(n) == m_state) : null;

        // ---- parameters ----
        public void SetFloat(string name, float value) => m_floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        /// <summary>
        /// dampTime and deltaTime are ignored and the value is set at once, whereas Unity moves the
        /// value toward the target over the damp time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => m_ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => m_bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
        /// <summary>
        /// A trigger is stored as a plain true bool and stays set until ResetTrigger, because
        /// nothing here consumes it; in Unity, a transition that fires on a trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => m_bools[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_bools[id] = true;
        public void ResetTrigger(string name) => m_bools[StringToHash(name)] = false;
        public void ResetTrigger(int id) => m_bools[id] = false;

        // ---- states ----
        void OnEnable() => m_last = Time.timeAsDouble;
        void OnDisable() => Advance();
        void Advance()
        {
            double now = Time.timeAsDouble;
            if (!double.IsNaN(m_last) && isActiveAndEnabled) Step((float)(now - m_last));
            m_last = now;
        }
        void Step(float dt)
        {
            m_stateTime += dt * m_speed;
            m_transitionLeft = Math.Max(0f, m_transitionLeft - dt * m_speed);
        }
        /// <summary>Steps the state's time by deltaTime at once (times speed), as a manual update does.</summary>
        public void Update(float deltaTime) { Advance(); Step(deltaTime); }

        AnimationClip ClipOf(int state)
        {
            if (m_controller == null) return null;
            foreach (var c in m_controller.animationClips) if (c != null && StringToHash(c.name) == state) return c;
            return null;
        }
        float LengthOf(int state) { var c = ClipOf(state); return c != null && c.length > 0f ? c.length : 1f; }

        void Enter(int hash, int layer, float startTime, float transition)
        {
            Advance();
            // Layers above 0 are ignored because only one layer exists here, whereas Unity plays
            // states on each layer of the controller.
            if (layer > 0) return;
            m_state = hash;
            m_path = hash;
            m_stateTime = startTime;
            m_transitionLeft = transition;
        }
        void EnterByName(string name, int layer, float startTime, float transition)
        {
            Enter(StringToHash(name), layer, startTime, transition);
            m_path = StringToHash(name.Contains(".") ? name : "Base Layer." + name);
        }
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => EnterByName(stateName, layer, Norm(stateName, normalizedTime), 0f);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => Enter(stateNameHash, layer, Norm(stateNameHash, normalizedTime), 0f);
        float Norm(string name, float n) => Norm(StringToHash(name), n);
        float Norm(int hash, float n) => float.IsInfinity(n) || float.IsNaN(n) ? 0f : n * LengthOf(hash);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) =>
            EnterByName(stateName, layer, Norm(stateName, normalizedTimeOffset), normalizedTransitionDuration * LengthOf(m_state));
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) =>
            Enter(stateHashName, layer, Norm(stateHashName, normalizedTimeOffset), normalizedTransitionDuration * LengthOf(m_state));
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            EnterByName(stateName, layer, fixedTimeOffset, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) =>
            Enter(stateHashName, layer, fixedTimeOffset, fixedTransitionDuration);
        /// <summary>Back to no state played, with every parameter at its controller default.</summary>
        public void Rebind()
        {
            m_state = m_path = 0; m_stateTime = 0f; m_transitionLeft = 0f;
            m_floats.Clear(); m_ints.Clear(); m_bools.Clear();
            m_last = Time.timeAsDouble;
        }
        public bool IsInTransition(int layerIndex) { Advance(); return layerIndex == 0 && m_transitionLeft > 0f; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance();
            float len = LengthOf(m_state);
            return new AnimatorStateInfo { m_Name = m_state, m_Path = m_path, m_Length = len, m_NormalizedTime = m_stateTime / len };
        }
        /// <summary>
        /// Always default here, because a cross-fade switches the current state at once and only
        /// counts down the transition time; in Unity, this call gives the target state while a
        /// transition runs, and the current state info stays on the source until the transition
        /// ends.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var c = ClipOf(m_state);
            return c == null ? Array.Empty<AnimatorClipInfo>() : new[] { new AnimatorClipInfo { m_Clip = c, m_Weight = 1f } };
        }
        /// <summary>
        /// Always empty, unlike Unity, which returns the target state's clips during a transition.
        /// </summary>
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();

        internal protected override Object CloneObject()
        {
            var a = (Animator)base.CloneObject();
            a.m_floats = new Dictionary<int, float>(m_floats);
            a.m_ints = new Dictionary<int, int>(m_ints);
            a.m_bools = new Dictionary<int, bool>(m_bools);
            a.m_last = double.NaN;
            return a;
        }
    }
}
