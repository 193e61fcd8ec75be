// Stands in for the ZENRIRIXCore shared library: the outline halo host that draws outlines on a camera's targets.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering.Outlines
{
    /// <summary>The outline host on a camera: the renderers it outlines, each with its mode and opacity.</summary>
    public sealed class OutlineEffect : MonoBehaviour
    {
        public string LeaseName { get; private set; }
        public readonly Dictionary<Renderer, KeyValuePair<int, float>> Targets = new Dictionary<Renderer, KeyValuePair<int, float>>();

        /// <summary>Puts a host object named <paramref name="hostName"/> under the camera, leased to one owner.</summary>
        public static OutlineEffect AttachRegistryHost(Camera camera, string hostName, string leaseName)
        {
            if (camera == null) return null;
            var host = new GameObject(hostName);
            host.transform.SetParent(camera.transform, false);
            var effect = host.AddComponent<OutlineEffect>();
            effect.LeaseName = leaseName;
            return effect;
        }

        public void SetTarget(Renderer renderer, int mode, float opacity)
        {
            if (renderer == null) return;
            Targets[renderer] = new KeyValuePair<int, float>(mode, Mathf.Clamp01(opacity));
        }

        public void RemoveTarget(Renderer renderer)
        {
            if (!ReferenceEquals(renderer, null)) Targets.Remove(renderer);
        }
    }

    /// <summary>The halo's opacity over time: a pop-in, a hold, then a fade after the hold ends.</summary>
    public static class OutlineHaloStyle
    {
        public const float PopInSeconds = 0.25f;
        public const float FadeSeconds = 0.6f;

        public static float Opacity(float now, float shownAt, float holdUntil)
        {
            float popIn = Mathf.Clamp01((now - shownAt) / PopInSeconds);
            float fade = now <= holdUntil ? 1f : Mathf.Clamp01(1f - (now - holdUntil) / FadeSeconds);
            return Mathf.Min(popIn, fade);
        }

        /// <summary>How long after showing the pop-in reaches the given opacity.</summary>
        public static float InversePopIn(float opacity)
        {
            return Mathf.Clamp01(opacity) * PopInSeconds;
        }

        public static bool FadeFinished(float now, float holdUntil)
        {
            return now >= holdUntil + FadeSeconds;
        }
    }

    /// <summary>The outline shaders, which come from the library's asset bundle beside its assembly (read once).</summary>
    public static class OutlineRuntimeAssets
    {
        private const string BundleFile = "zenririx-outlinehalo.bundle";
        private static Shader[] _shaders;

        public static bool HasShaders()
        {
            if (_shaders == null)
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(OutlineRuntimeAssets).Assembly.Location) ?? string.Empty, BundleFile);
                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                _shaders = bundle != null ? bundle.LoadAllAssets<Shader>() : new Shader[0];
            }
            return _shaders.Length > 0;
        }
    }
}
