// Stands in for the Unity engine (UnityEngine): the Animator and its controllers, keeping the parameters set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        private AnimationEvent[] m_events = new AnimationEvent[0];

        public float length { get; set; }
        public bool legacy { get; set; }
        public bool humanMotion { get; set; }
        public bool isHumanMotion => humanMotion;
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;

        public AnimationEvent[] events
        {
            get => (AnimationEvent[])m_events.Clone();
            set => m_events = (AnimationEvent[])(value ?? new AnimationEvent[0]).Clone();
        }

        public void AddEvent(AnimationEvent evt)
        {
            var list = new List<AnimationEvent>(m_events) { evt };
            list.Sort((a, b) => a.time.CompareTo(b.time));
            m_events = list.ToArray();
        }
    }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public int defaultInt { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        private Dictionary<int, object> m_params = new Dictionary<int, object>();

        private Dictionary<int, float> m_layerWeights = new Dictionary<int, float>();
        private Dictionary<int, AnimatorStateInfo> m_states = new Dictionary<int, AnimatorStateInfo>();
        private AnimatorControllerParameter[] m_parameters = new AnimatorControllerParameter[0];

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;

        // The controller's layers and parameters are not read by the stand-in, so it has none.
        public int layerCount => 0;
        public int parameterCount => m_parameters.Length;
        public AnimatorControllerParameter[] parameters => (AnimatorControllerParameter[])m_parameters.Clone();
        public AnimatorControllerParameter GetParameter(int index) => m_parameters[index];
        public int GetLayerIndex(string layerName) => -1;
        public string GetLayerName(int layerIndex) => "";
        public bool HasState(int layerIndex, int stateID) => false;
        public bool IsInTransition(int layerIndex) => false;

        public float GetLayerWeight(int layerIndex) => m_layerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => m_layerWeights[layerIndex] = weight;

        // Without an avatar no bone is mapped.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_states.TryGetValue(layerIndex, out AnimatorStateInfo s) ? s : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.Clear();
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            float t = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            m_states[Math.Max(0, layer)] = new AnimatorStateInfo { m_Name = stateNameHash, m_NormalizedTime = t, m_Speed = 1f };
        }

        /// <summary>
        /// Switches at once with no blend and ignores the duration; Unity blends from the current
        /// state over the given share of it.
        /// </summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
            => Play(stateHashName, layer, normalizedTimeOffset);

        /// <summary>
        /// Starts at time 0 with no blend, whatever the offset and duration; Unity starts the state
        /// at the given offset in seconds and blends over the duration.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => Play(StringToHash(stateName), layer, 0f);

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => Play(stateHashName, layer, 0f);

        // A copy made by Instantiate starts from the controller's defaults, with parameters of its own.
        internal void ResetParameters()
        {
            m_params = new Dictionary<int, object>();
            m_layerWeights = new Dictionary<int, float>();
            m_states = new Dictionary<int, AnimatorStateInfo>();
        }

        public void Rebind()
        {
            m_states.Clear();
            m_layerWeights.Clear();
        }

        /// <summary>
        /// Does nothing here; Unity advances the animator by the given time.
        /// </summary>
        public void Update(float deltaTime) { }

        /// <summary>
        /// Does nothing here; Unity sets the IK look-at target, used during OnAnimatorIK.
        /// </summary>
        public void SetLookAtPosition(Vector3 lookAtPosition) { }
        public void SetLookAtWeight(float weight, float bodyWeight = 0f, float headWeight = 1f, float eyesWeight = 0f, float clampWeight = 0.5f) { }

        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            m_params[id] = dampTime <= 0f ? value : current + (value - current) * Mathf.Clamp01(deltaTime / dampTime);
        }

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        /// <summary>
        /// Any name or hash is stored here, even one the controller lacks; Unity warns that the
        /// parameter does not exist and ignores the call.
        /// </summary>
        public void SetBool(string name, bool value) => m_params[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_params[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_params.TryGetValue(id, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_params[id] = value;
        public float GetFloat(int id) => m_params.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_params[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_params[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_params.TryGetValue(id, out object v) && v is int i ? i : 0;
        /// <summary>
        /// The trigger stays set until ResetTrigger, since no transition consumes it here; in Unity
        /// a transition that fires on it resets it.
        /// </summary>
        public void SetTrigger(string name) => m_params[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_params[id] = true;
        public void ResetTrigger(string name) => m_params.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_params.Remove(id);
    }
}

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        Fixed = 1,
        UnscaledTime = 2,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftThumbProximal = 24,
        LeftIndexProximal = 27,
        LeftMiddleProximal = 30,
        LeftLittleProximal = 36,
        RightMiddleProximal = 45,
        UpperChest = 54,
        LastBone = 55,
    }

    public class Avatar : Object
    {
        public bool isHuman { get; internal set; }
        public bool isValid { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_Name;
        internal float m_NormalizedTime;
        internal float m_Length;

        public bool IsName(string name) => Animator.StringToHash(name) == m_Name;
        public int shortNameHash => m_Name;
        public int fullPathHash => m_Name;
        internal float m_Speed;
        internal bool m_Loop;

        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool loop => m_Loop;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        internal float m_Weight;

        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }
}
