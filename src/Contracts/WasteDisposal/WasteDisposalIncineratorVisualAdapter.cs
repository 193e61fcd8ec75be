using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>
/// Puts the incinerator's look on the art-free network prefab: the bundle's native model with
/// its WasteDisposalIncineratorBindings, or a plain chamber block of the fixture size when the
/// bundle has no model. The fixture stands on its origin with its front face at +Z.
/// </summary>
internal static class WasteDisposalIncineratorVisualAdapter
{
    private const string ModelAssetName = "WasteDisposalIncinerator";

    internal static float Width => ContractsBootstrap.WasteDisposalBalance?.FixtureWidthMeters.Value ?? 2.4f;
    internal static float Height => ContractsBootstrap.WasteDisposalBalance?.FixtureHeightMeters.Value ?? 2.85f;
    internal static float Depth => ContractsBootstrap.WasteDisposalBalance?.FixtureDepthMeters.Value ?? 1.75f;

    private static GameObject Model => ContractAssetLoader.Bundle != null
        ? ContractAssetLoader.Bundle.LoadAsset<GameObject>(ModelAssetName)
        : null;

    /// <summary>
    /// The visual under parent (world root when null); bindings is null for the plain block.
    /// </summary>
    internal static GameObject BuildVisual(Transform parent, out WasteDisposalIncineratorBindings bindings)
    {
        GameObject model = Model;
        GameObject visual;
        if (model != null)
        {
            visual = Object.Instantiate(model, parent, false);
            bindings = visual.GetComponentInChildren<WasteDisposalIncineratorBindings>(true);
        }
        else
        {
            visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = new Vector3(0f, Height * 0.5f, 0f);
            visual.transform.localScale = new Vector3(Width, Height, Depth);
            bindings = null;
        }

        visual.name = "IncineratorVisual";
        return visual;
    }

    /// <summary>A free-standing copy of the visual for placement tools.</summary>
    internal static GameObject BuildPlacementPreview()
    {
        GameObject preview = BuildVisual(null, out _);
        preview.name = "WasteIncineratorPreview";
        return preview;
    }

    /// <summary>
    /// The boxes the fixture occupies in its own frame: the model's authored collision boxes,
    /// else one box of the given size standing on the origin.
    /// </summary>
    internal static WasteDisposalCollisionBoxBinding[] ResolveEffectiveCollisionBoxes(float width, float height, float depth)
    {
        GameObject model = Model;
        WasteDisposalIncineratorBindings bindings = model != null ? model.GetComponentInChildren<WasteDisposalIncineratorBindings>(true) : null;
        if (bindings != null && bindings.CollisionBoxes != null && bindings.CollisionBoxes.Length > 0)
        {
            return bindings.CollisionBoxes;
        }

        return new[]
        {
            new WasteDisposalCollisionBoxBinding
            {
                Name = "Chamber",
                Center = new Vector3(0f, height * 0.5f, 0f),
                Size = new Vector3(width, height, depth),
            }
        };
    }
}
