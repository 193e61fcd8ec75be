// Stands in for the Unity engine (UnityEngine): Time, Debug, Random, Application, LayerMask and the inspector attributes.
using System;

namespace UnityEngine
{
    public static class Time
    {
        private static double s_time;
        private static double s_unscaledTime;

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        // Real time is the stand-in's frame clock too, so that real-time waits move with the frames the host runs.
        public static float realtimeSinceStartup => (float)s_unscaledTime;
        public static double realtimeSinceStartupAsDouble => s_unscaledTime;

        // Moves the stand-in's clock one frame on (the frame loop, EngineLoop.RunFrame, calls it).
        internal static void MoveClock(float unscaledDelta)
        {
            unscaledDeltaTime = unscaledDelta;
            deltaTime = unscaledDelta * timeScale;
            s_unscaledTime += unscaledDelta;
            s_time += deltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(null, message);
        /// <summary>
        /// The context object is dropped here, whereas Unity uses it to link the logged message to
        /// that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(null, message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);

        // Nothing is drawn by the stand-in.
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }

        private static void Write(string level, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (level == null) Console.WriteLine(text);
            else Console.Error.WriteLine("[" + level + "] " + text);
        }
    }

    public static class Random
    {
        private static System.Random s_rng = new System.Random();

        /// <summary>
        /// The seed feeds System.Random, so a given seed yields a different sequence of values from
        /// the one Unity's generator gives for it.
        /// </summary>
        public static void InitState(int seed) { s_rng = new System.Random(seed); }

        /// <summary>
        /// NextDouble stays below 1, so value never reaches 1 here, whereas Unity's value can
        /// return 1.
        /// </summary>
        public static float value => (float)s_rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return s_rng.Next(minInclusive, maxExclusive);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do v = insideUnitSphere;
                while (v.sqrMagnitude < 1e-6f);
                return v.normalized;
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 v;
                do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is true in every case here, whereas Unity gives false in the editor outside play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public struct LayerMask
    {
        // The engine's built-in layers and the host game's project layers that callers name.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", "Props", null, "Room", "InteractableObject",
            null, "Colliders", null, null, "MapRadar", null, null, null, null, "Enemies"
        };

        private int m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public abstract class PropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : PropertyAttribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : PropertyAttribute
    {
        public MinAttribute(float min) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// The order is dropped and nothing here reads it, so it has no effect on when scripts run,
        /// unlike in Unity, where it sets their execution order.
        /// </summary>
        public DefaultExecutionOrder(int order) { }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
