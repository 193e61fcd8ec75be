using TMPro;
using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>
/// The incinerator's status screen: a world-space text laid just in front of the screen
/// renderer showing the status, the staged value and a detail line over a text progress bar.
/// </summary>
internal sealed class WasteDisposalIncineratorScreenDisplay
{
    private const int BarCells = 20;
    private static readonly Color ScreenColor = new Color(1f, 0.55f, 0.18f, 1f);

    private GameObject _root;
    private TextMeshPro _text;

    internal WasteDisposalIncineratorScreenDisplay(Renderer screenRenderer)
    {
        if (screenRenderer == null)
        {
            return;
        }

        Bounds bounds = screenRenderer.localBounds;
        _root = new GameObject("IncineratorScreenText");
        _root.transform.SetParent(screenRenderer.transform, false);
        // Just off the screen surface, on its front (+Z) side.
        _root.transform.localPosition = bounds.center + new Vector3(0f, 0f, bounds.extents.z + 0.002f);
        _root.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        _text = _root.AddComponent<TextMeshPro>();
        _text.alignment = TextAlignmentOptions.Center;
        _text.fontSize = 0.6f;
        _text.color = ScreenColor;
        _text.rectTransform.sizeDelta = new Vector2(bounds.size.x, bounds.size.y);
    }

    internal void Tick(string status, string value, string detail, float progress01)
    {
        if (_text == null)
        {
            return;
        }

        int filled = Mathf.RoundToInt(Mathf.Clamp01(progress01) * BarCells);
        _text.text = status + "\n" + value + "\n[" + new string('#', filled) + new string('-', BarCells - filled) + "]\n" + detail;
    }

    internal void Dispose()
    {
        if (_root != null)
        {
            Object.Destroy(_root);
        }

        _root = null;
        _text = null;
    }
}
