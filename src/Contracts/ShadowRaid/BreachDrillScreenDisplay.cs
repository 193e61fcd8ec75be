// BreachDrillScreenDisplay — runtime countdown/progress display for the
// breach-drill console screen.
//
// A dedicated Camera renders a small world-space canvas (header, countdown text
// and a progress bar) into a RenderTexture that is bound to an instance copy of
// the screen sub-mesh material, so only this console is affected. The camera is
// disabled and rendered on demand whenever the content changes.
//
// While unpowered the screen's emission is switched off; on power-on it flickers
// briefly and then holds a steady emissive intensity.
// Failures while touching renderers or materials are swallowed; the screen then
// simply stays dark.

using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Bootstrap;
using TelviVia.Experience.Fonts;

namespace TelviVia.Contracts.ShadowRaid;

/// <summary>
/// Plain class driven by its owner, which calls Tick repeatedly with the current power state,
/// countdown text and progress, and calls Dispose to release the material copy, rig and render
/// texture it created. Nothing happens for a renderer without a usable material slot.
/// </summary>
internal sealed class BreachDrillScreenDisplay
{
    private const int RenderWidth = 512;
    private const int RenderHeight = 256;
    private const float PowerOnFlickerDuration = 0.6f;
    private const float OnEmissiveIntensity = 2.1f;
    private static readonly Color ScreenTint = new Color(0.55f, 1f, 0.7f, 1f);
    private static readonly Vector3 RigBaseOrigin = new Vector3(7777f, -12000f, 7777f);

    /// <summary>
    /// Shared across all instances and incremented once per built rig, so each rig gets its own X
    /// offset. It is never decremented, so slots freed by Dispose are not reused.
    /// </summary>
    private static int _rigCounter;

    private readonly Renderer _screenRenderer;
    /// <summary>
    /// Chosen once in the constructor. A value of -1 means no slot was found, which makes IsValid
    /// false and turns Tick into a no-op.
    /// </summary>
    private readonly int _materialIndex;

    private Material _runtimeMaterial;
    /// <summary>
    /// Set once the material copy is installed, or when there is nothing to bind. It stays false
    /// when reading the renderer's materials fails or the slot is out of range, so the next Tick
    /// retries.
    /// </summary>
    private bool _materialBound;

    private GameObject _rigRoot;
    private RenderTexture _renderTexture;
    private Camera _camera;
    private TextMeshProUGUI _countdownText;
    private RectTransform _barFill;
    private bool _rigBuilt;

    /// <summary>
    /// Starts false, so a first Tick with powered false takes no transition branch;
    /// EnsureMaterialBound has already applied the off state.
    /// </summary>
    private bool _powered;
    private float _flickerUntil;
    private string _lastText;
    private bool _contentDirty;
    /// <summary>
    /// The -1 sentinels make the first comparison count as a change. For example, |-1 - 1| = 2
    /// exceeds 0.01, so the first intensity write always happens.
    /// </summary>
    private float _lastIntensity = -1f;
    private float _lastProgress = -1f;

    internal BreachDrillScreenDisplay(Renderer screenRenderer)
    {
        _screenRenderer = screenRenderer;
        _materialIndex = ResolveScreenMaterialIndex(screenRenderer);
    }

    internal bool IsValid => _screenRenderer != null && _materialIndex >= 0;

    internal void Tick(bool powered, string text, float progress01)
    {
        if (!IsValid)
            return;

        // Binding runs before the power transition so that power-on keywords and textures land on
        // the instance copy, not on the shared material.
        EnsureMaterialBound();

        // Only an actual change of power state rebuilds or blanks the screen; repeated Ticks with
        // the same state skip this block.
        if (powered != _powered)
        {
            _powered = powered;
            if (powered)
            {
                BuildRig();
                // ApplyOff disabled the emission keyword, so rebinding here re-enables the
                // keywords and refreshes the texture before the flicker starts.
                BindRenderTexture();
                // For example, powering on at Time.time 10 gives random intensities until 10.6,
                // then a steady 1.
                _flickerUntil = Time.time + PowerOnFlickerDuration;
                // Forces one render even when the text and progress match the last values, since
                // the texture may be stale after an off period.
                _contentDirty = true;
            }
            else
            {
                ApplyOff();
            }
        }

        if (!_powered)
            return;

        // The last values are only updated when a change is detected, so slow progress drift
        // accumulates until it passes the threshold. For example, 0.500 to 0.503 is skipped, while
        // 0.500 to 0.505 re-renders.
        if (!string.Equals(_lastText, text, System.StringComparison.Ordinal)
            || Mathf.Abs(_lastProgress - progress01) > 0.004f)
        {
            _lastText = text;
            _lastProgress = progress01;
            _contentDirty = true;
        }

        if (_contentDirty)
        {
            if (_countdownText != null)
                _countdownText.text = text ?? string.Empty;

            // With zero offsets, the fill spans from the bar's left edge to this fraction of its
            // width. Out-of-range input is clamped, so 1.3 draws full and -0.2 draws empty.
            if (_barFill != null)
                _barFill.anchorMax = new Vector2(Mathf.Clamp01(progress01), 1f);

            // The camera is disabled, so this explicit render is the only way the texture picks up
            // the new text and bar.
            RenderNow();
            _contentDirty = false;
        }

        // During the flicker window, k is drawn from 0.12 to 1.25 on every Tick. Afterwards it is
        // 1, giving an intensity of 2.1.
        var k = Time.time < _flickerUntil ? Random.Range(0.12f, 1.25f) : 1f;
        ApplyEmissiveIntensity(k);
    }

    /// <summary>
    /// Resets the bound and built flags as well as the references, so a later Tick would build a
    /// fresh rig and material copy rather than touching destroyed objects.
    /// </summary>
    internal void Dispose()
    {
        if (_runtimeMaterial != null)
        {
            Object.Destroy(_runtimeMaterial);
            _runtimeMaterial = null;
        }

        if (_rigRoot != null)
        {
            Object.Destroy(_rigRoot);
            _rigRoot = null;
        }

        _camera = null;
        _countdownText = null;
        _barFill = null;

        if (_renderTexture != null)
        {
            // Releases the GPU surface before destroying the texture object itself.
            if (_renderTexture.IsCreated())
                _renderTexture.Release();
            Object.Destroy(_renderTexture);
            _renderTexture = null;
        }

        _materialBound = false;
        _rigBuilt = false;
    }

    private void EnsureMaterialBound()
    {
        if (_materialBound)
            return;

        // The rig is built first so that the render texture exists when BindRenderTexture runs at
        // the end of this method.
        BuildRig();

        if (_screenRenderer == null || _materialIndex < 0)
        {
            _materialBound = true;
            return;
        }

        Material[] materials;
        try
        {
            // The returned array is a copy, so replacing a slot only takes effect once the array
            // is assigned back to the renderer below.
            materials = _screenRenderer.materials;
        }
        catch
        {
            return;
        }

        // Checked again against the live array in case the material count differs from what the
        // constructor saw.
        if (_materialIndex < 0 || _materialIndex >= materials.Length || materials[_materialIndex] == null)
            return;

        var source = materials[_materialIndex];
        _runtimeMaterial = new Material(source) { name = source.name + "_LGUBreachDrill" };
        materials[_materialIndex] = _runtimeMaterial;

        try
        {
            // An assignment failure is ignored, yet binding still counts as done, so it is not
            // retried.
            _screenRenderer.materials = materials;
        }
        catch
        {
        }

        _materialBound = true;

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Drill screen countdown material bound: renderer='{_screenRenderer.name}', " +
            $"slot={_materialIndex}, sourceMaterial='{source.name}', " +
            $"shader='{(source.shader != null ? source.shader.name : "null")}'.");

        // Seeds the idle look with READY and an empty bar. The seeded last values mean an
        // unchanged READY/0 Tick is not treated as new content.
        if (_countdownText != null)
            _countdownText.text = "READY";
        if (_barFill != null)
            _barFill.anchorMax = new Vector2(0f, 1f);
        _lastText = "READY";
        _lastProgress = 0f;

        // Textures are bound first and emission is then blacked out, so the screen shows dark
        // until power-on.
        BindRenderTexture();
        ApplyOff();
    }

    /// <summary>
    /// Writes black to whichever emission colour properties the shader exposes and drops the
    /// emission keyword.
    /// </summary>
    private void ApplyOff()
    {
        if (_runtimeMaterial == null)
            return;

        if (_runtimeMaterial.HasProperty("_EmissiveColor"))
            _runtimeMaterial.SetColor("_EmissiveColor", Color.black);
        if (_runtimeMaterial.HasProperty("_EmissionColor"))
            _runtimeMaterial.SetColor("_EmissionColor", Color.black);
        if (_runtimeMaterial.HasProperty("_EmissiveColorLDR"))
            _runtimeMaterial.SetColor("_EmissiveColorLDR", Color.black);
        _runtimeMaterial.DisableKeyword("_EMISSION");
        // Without this reset, a power cycle would send k = 1 again, ApplyEmissiveIntensity would
        // see no change, and the screen would stay dark.
        _lastIntensity = -1f;
    }

    /// <summary>
    /// Points every texture slot the shader might sample at the render texture, covering several
    /// shader property conventions. Base colours are set to white so the texture is not tinted.
    /// </summary>
    private void BindRenderTexture()
    {
        if (_runtimeMaterial == null || _renderTexture == null)
            return;

        try
        {
            // A failure here is ignored; the named-property assignments below still run.
            _runtimeMaterial.mainTexture = _renderTexture;
        }
        catch
        {
        }

        if (_runtimeMaterial.HasProperty("_MainTex"))
            _runtimeMaterial.SetTexture("_MainTex", _renderTexture);
        if (_runtimeMaterial.HasProperty("_EmissiveColorMap"))
            _runtimeMaterial.SetTexture("_EmissiveColorMap", _renderTexture);
        if (_runtimeMaterial.HasProperty("_EmissionMap"))
            _runtimeMaterial.SetTexture("_EmissionMap", _renderTexture);
        if (_runtimeMaterial.HasProperty("_UnlitColorMap"))
            _runtimeMaterial.SetTexture("_UnlitColorMap", _renderTexture);
        if (_runtimeMaterial.HasProperty("_BaseColorMap"))
            _runtimeMaterial.SetTexture("_BaseColorMap", _renderTexture);
        if (_runtimeMaterial.HasProperty("_BaseColor"))
            _runtimeMaterial.SetColor("_BaseColor", Color.white);
        if (_runtimeMaterial.HasProperty("_Color"))
            _runtimeMaterial.SetColor("_Color", Color.white);

        // HDRP Lit screens run with the emission feature stripped out, so
        // assigning emission colour does nothing without these keywords.
        _runtimeMaterial.EnableKeyword("_EMISSION");
        _runtimeMaterial.EnableKeyword("_EMISSIVE_COLOR_MAP");
        _runtimeMaterial.EnableKeyword("_MATERIAL_FEATURE_EMISSION");

        // Renders once so that the freshly bound texture holds current content rather than
        // uninitialised data.
        RenderNow();
    }

    /// <summary>
    /// Changes smaller than 0.01 are skipped to avoid rewriting material properties on every Tick.
    /// For example, k = 1 gives an emissive colour of the tint times 2.1, which is (1.155, 2.1,
    /// 1.47). The LDR colour gets the unscaled tint, and the intensity float gets 2.1 times k.
    /// </summary>
    private void ApplyEmissiveIntensity(float k)
    {
        if (Mathf.Abs(_lastIntensity - k) < 0.01f)
            return;

        _lastIntensity = k;

        var emissive = ScreenTint * (OnEmissiveIntensity * k);

        if (_runtimeMaterial != null)
        {
            // Keywords are re-enabled on every write because ApplyOff may have removed _EMISSION
            // since the last call.
            _runtimeMaterial.EnableKeyword("_EMISSION");
            _runtimeMaterial.EnableKeyword("_EMISSIVE_COLOR_MAP");
            _runtimeMaterial.EnableKeyword("_MATERIAL_FEATURE_EMISSION");

            if (_runtimeMaterial.HasProperty("_EmissiveColor"))
                _runtimeMaterial.SetColor("_EmissiveColor", emissive);
            if (_runtimeMaterial.HasProperty("_EmissionColor"))
                _runtimeMaterial.SetColor("_EmissionColor", emissive);
            if (_runtimeMaterial.HasProperty("_EmissiveColorLDR"))
                _runtimeMaterial.SetColor("_EmissiveColorLDR", ScreenTint);
            if (_runtimeMaterial.HasProperty("_EmissiveIntensity"))
                _runtimeMaterial.SetFloat("_EmissiveIntensity", OnEmissiveIntensity * k);
            if (_runtimeMaterial.HasProperty("_BaseColor"))
                _runtimeMaterial.SetColor("_BaseColor", Color.white);
            if (_runtimeMaterial.HasProperty("_Color"))
                _runtimeMaterial.SetColor("_Color", Color.white);
        }
    }

    /// <summary>
    /// Writes the colour only when both the material exists and its shader has the property, so
    /// missing properties are skipped silently.
    /// </summary>
    private static void SetMaterialColorIfPresent(Material material, string property, Color value)
    {
        if (material != null && material.HasProperty(property))
            material.SetColor(property, value);
    }

    private static void SetMaterialFloatIfPresent(Material material, string property, float value)
    {
        if (material != null && material.HasProperty(property))
            material.SetFloat(property, value);
    }

    /// <summary>
    /// Does nothing until BuildRig has created the camera and texture. A render exception is
    /// ignored, leaving the previous texture contents on screen.
    /// </summary>
    private void RenderNow()
    {
        if (_camera == null || _renderTexture == null)
            return;

        try
        {
            _camera.Render();
        }
        catch
        {
        }
    }

    /// <summary>
    /// _rigBuilt is set before any object is created, so a failure partway through is not retried.
    /// </summary>
    private void BuildRig()
    {
        if (_rigBuilt)
            return;
        _rigBuilt = true;

        // Isolated rig far from the world origin, one slot per display.
        _rigRoot = new GameObject("LGU_BreachDrillScreenRig");
        // The rig survives scene loads, so only Dispose removes it.
        Object.DontDestroyOnLoad(_rigRoot);
        // The first rig sits at X 7777, the second at 12777, and so on. With a 512 by 256 view and
        // a 30-unit far plane, no camera reaches another rig's canvas.
        _rigRoot.transform.position = RigBaseOrigin + new Vector3(_rigCounter++ * 5000f, 0f, 0f);

        _renderTexture = new RenderTexture(RenderWidth, RenderHeight, 0, RenderTextureFormat.ARGB32)
        {
            name = "LGU_BreachDrillScreenRT",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            antiAliasing = 1
        };
        _renderTexture.Create();

        var camGo = new GameObject("ScreenCamera");
        camGo.transform.SetParent(_rigRoot.transform, false);
        // The camera sits 10 units behind the canvas at local Z 0, inside the 0.1 to 30 clip
        // range.
        camGo.transform.localPosition = new Vector3(0f, 0f, -10f);
        _camera = camGo.AddComponent<Camera>();
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.010f, 0.040f, 0.030f, 1f);
        _camera.orthographic = true;
        // Orthographic size is half the view height: 128 gives 256 units tall and, with aspect 2,
        // 512 wide. This matches the canvas size at scale 1, so one canvas unit maps to one
        // texture pixel.
        _camera.orthographicSize = RenderHeight / 2f;
        _camera.aspect = (float)RenderWidth / RenderHeight;
        _camera.nearClipPlane = 0.1f;
        _camera.farClipPlane = 30f;
        // This bit matches the layer that SetLayerRecursive applies to the whole rig at the end of
        // BuildRig; both must change together.
        _camera.cullingMask = 1 << 5;
        _camera.targetTexture = _renderTexture;
        // Rendered explicitly from RenderNow(), never by the render loop.
        _camera.enabled = false;
        // Makes the pipeline clear to the same solid background colour instead of its own clear
        // mode.
        var additional = camGo.AddComponent<HDAdditionalCameraData>();
        additional.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        additional.backgroundColorHDR = _camera.backgroundColor;

        var canvasGo = new GameObject("ScreenCanvas", typeof(RectTransform));
        canvasGo.transform.SetParent(_rigRoot.transform, false);
        canvasGo.transform.localPosition = Vector3.zero;
        var canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = _camera;
        var canvasRect = canvasGo.GetComponent<RectTransform>();
        canvasRect.sizeDelta = new Vector2(RenderWidth, RenderHeight);

        var panel = canvasGo.AddComponent<UnityEngine.UI.Image>();
        panel.color = new Color(0.02f, 0.07f, 0.05f, 1f);

        // A top strip inset 18 units from the sides and running from 8 to 54 units below the top
        // edge.
        var header = CreateText(canvasRect, "Header", 30f, TextAlignmentOptions.Center, new Color(0.45f, 0.95f, 0.6f, 1f));
        header.fontStyle = FontStyles.Bold;
        header.rectTransform.anchorMin = new Vector2(0f, 1f);
        header.rectTransform.anchorMax = new Vector2(1f, 1f);
        header.rectTransform.pivot = new Vector2(0.5f, 1f);
        header.rectTransform.offsetMin = new Vector2(18f, -54f);
        header.rectTransform.offsetMax = new Vector2(-18f, -8f);
        header.text = "BLACKSITE";

        // Fills the area between 45 units above the bottom and 58 below the top, clearing both the
        // header and the bar. Auto-sizing shrinks long strings from 112 down to 52.
        _countdownText = CreateText(canvasRect, "Countdown", 112f, TextAlignmentOptions.Center, new Color(0.85f, 1f, 0.9f, 1f));
        _countdownText.fontStyle = FontStyles.Bold;
        _countdownText.enableAutoSizing = true;
        _countdownText.fontSizeMin = 52f;
        _countdownText.fontSizeMax = 112f;
        _countdownText.rectTransform.anchorMin = new Vector2(0f, 0f);
        _countdownText.rectTransform.anchorMax = new Vector2(1f, 1f);
        _countdownText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        _countdownText.rectTransform.offsetMin = new Vector2(18f, 45f);
        _countdownText.rectTransform.offsetMax = new Vector2(-18f, -58f);
        _countdownText.text = string.Empty;

        // Bar track 18 units tall, from 18 to 36 units above the bottom edge.
        var barBackGo = new GameObject("BarBack", typeof(RectTransform));
        barBackGo.transform.SetParent(canvasRect, false);
        var barBack = barBackGo.GetComponent<RectTransform>();
        barBack.anchorMin = new Vector2(0f, 0f);
        barBack.anchorMax = new Vector2(1f, 0f);
        barBack.pivot = new Vector2(0.5f, 0f);
        barBack.offsetMin = new Vector2(18f, 18f);
        barBack.offsetMax = new Vector2(-18f, 36f);
        var backImage = barBackGo.AddComponent<UnityEngine.UI.Image>();
        backImage.color = new Color(0.05f, 0.14f, 0.10f, 1f);

        // Anchored to the left of the track with zero width; Tick widens it by moving anchorMax.x.
        var barFillGo = new GameObject("BarFill", typeof(RectTransform));
        barFillGo.transform.SetParent(barBack, false);
        _barFill = barFillGo.GetComponent<RectTransform>();
        _barFill.anchorMin = new Vector2(0f, 0f);
        _barFill.anchorMax = new Vector2(0f, 1f);
        _barFill.pivot = new Vector2(0f, 0.5f);
        _barFill.offsetMin = Vector2.zero;
        _barFill.offsetMax = Vector2.zero;
        var fillImage = barFillGo.AddComponent<UnityEngine.UI.Image>();
        fillImage.color = new Color(0.45f, 1f, 0.55f, 1f);

        // Runs after every child exists, so all of them fall inside the camera's culling mask.
        SetLayerRecursive(_rigRoot, 5);
    }

    /// <summary>
    /// The new text stretches to fill its parent; callers then override the anchors and offsets for
    /// their own layout.
    /// </summary>
    private static TextMeshProUGUI CreateText(Transform parent, string name, float size, TextAlignmentOptions alignment, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.fontSize = size;
        tmp.alignment = alignment;
        tmp.enableWordWrapping = false;
        tmp.richText = true;
        tmp.color = color;
        AssignVanillaFont(tmp);
        return tmp;
    }

    /// <summary>
    /// Tries the fonts in order: the named HUD font, the HUD clock's font, the TMP default, then
    /// the first loaded font asset. Any exception leaves the font unchanged.
    /// </summary>
    private static void AssignVanillaFont(TextMeshProUGUI tmp)
    {
        try
        {
            if (VanillaFonts.TryGetHud3270Sdf(out var hud))
            {
                tmp.font = hud;
                return;
            }

            if (HUDManager.Instance != null && HUDManager.Instance.clockNumber != null && HUDManager.Instance.clockNumber.font != null)
            {
                tmp.font = HUDManager.Instance.clockNumber.font;
                return;
            }

            if (TMP_Settings.defaultFontAsset != null)
            {
                tmp.font = TMP_Settings.defaultFontAsset;
                return;
            }

            var fontsLoaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (var f = 0; f < fontsLoaded.Length; f++)
            {
                if (fontsLoaded[f] != null)
                {
                    tmp.font = fontsLoaded[f];
                    return;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Depth-first, so every descendant of the rig root gets the layer.
    /// </summary>
    private static void SetLayerRecursive(GameObject go, int layer)
    {
        if (go == null)
            return;
        go.layer = layer;
        for (var i = 0; i < go.transform.childCount; i++)
            SetLayerRecursive(go.transform.GetChild(i).gameObject, layer);
    }

    /// <summary>
    /// Picks the first material whose name contains "screen" in any case, then the first with
    /// _EmissiveColorMap, then slot 0. It returns -1 for a null renderer, a read failure or an
    /// empty array. For example, materials [Metal, ConsoleScreen] give 1.
    /// </summary>
    private static int ResolveScreenMaterialIndex(Renderer renderer)
    {
        if (renderer == null)
            return -1;

        Material[] shared;
        try
        {
            shared = renderer.sharedMaterials;
        }
        catch
        {
            return -1;
        }

        for (var i = 0; i < shared.Length; i++)
        {
            var candidate = shared[i];
            if (candidate != null && candidate.name.IndexOf("screen", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return i;
        }

        for (var i = 0; i < shared.Length; i++)
        {
            if (shared[i] != null && shared[i].HasProperty("_EmissiveColorMap"))
                return i;
        }

        return shared.Length > 0 ? 0 : -1;
    }
}
