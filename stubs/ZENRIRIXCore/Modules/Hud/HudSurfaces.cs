// Stands in for the ZENRIRIXCore shared library: HUD surfaces, theme packages that render them, surface ownership, and the slot that binds a surface to a screen.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIRIXCore.Modules.Hud
{
    /// <summary>The HUD surfaces a theme package can render.</summary>
    public enum HudSurface
    {
        ContractCard = 0,
        ContractBelt = 1,
        Report = 2,
        Xp = 3,

        PerformanceReport = Report,
    }

    public enum HudMotionCue
    {
        Reset,
        Arrival,
        Appear,
        Summary,
        Escalate,
        Warning,
        Dismiss,
    }

    /// <summary>A theme package's renderer for one surface; it attaches a view to a bound screen.</summary>
    public abstract class HudSurfaceRenderer
    {
        public abstract HudSurfaceAttachment Attach(Transform root, IHudSurfaceSource source);
    }

    /// <summary>The view a renderer attached to one screen.</summary>
    public abstract class HudSurfaceAttachment
    {
        /// <summary>Plays a motion cue and returns how many seconds it runs.</summary>
        public abstract float Play(HudMotionCue cue);

        /// <summary>Redraws from the source.</summary>
        public abstract void Refresh();

        /// <summary>Removes the view from its screen.</summary>
        public abstract void Detach();
    }

    /// <summary>The renderers installed theme packages provide, one per surface.</summary>
    public static class HudThemePackages
    {
        private static readonly Dictionary<HudSurface, HudSurfaceRenderer> Renderers = new Dictionary<HudSurface, HudSurfaceRenderer>();

        /// <summary>Raised when the installed packages or their renderers change.</summary>
        public static event Action Changed;

        /// <summary>The renderer for the surface, or null when no package renders it (the stock UI draws it).</summary>
        public static HudSurfaceRenderer RendererFor(HudSurface surface)
        {
            return Renderers.TryGetValue(surface, out HudSurfaceRenderer renderer) ? renderer : null;
        }
    }

    public enum HudSurfaceOwnerKind
    {
        /// <summary>Nobody claimed the surface; the stock UI owns it.</summary>
        Stock,
        /// <summary>A package that generates the surface's content claimed it.</summary>
        GeneratedPackage,
    }

    public readonly struct HudSurfaceOwner
    {
        public HudSurfaceOwner(HudSurfaceOwnerKind kind, string ownerId)
        {
            Kind = kind;
            OwnerId = ownerId ?? string.Empty;
        }

        public HudSurfaceOwnerKind Kind { get; }

        public string OwnerId { get; }
    }

    /// <summary>Which package owns each surface; a known owner counts while its probe answers true.</summary>
    public static class HudSurfaceOwnership
    {
        private static readonly Dictionary<HudSurface, List<KeyValuePair<string, Func<bool>>>> KnownOwners =
            new Dictionary<HudSurface, List<KeyValuePair<string, Func<bool>>>>();

        public static event Action OwnershipChanged;

        /// <summary>Registering the same owner again replaces its probe.</summary>
        public static void RegisterKnownOwner(HudSurface surface, string ownerId, Func<bool> isActive)
        {
            if (string.IsNullOrEmpty(ownerId)) throw new ArgumentException("An owner id is required.", nameof(ownerId));
            if (!KnownOwners.TryGetValue(surface, out List<KeyValuePair<string, Func<bool>>> owners))
            {
                owners = new List<KeyValuePair<string, Func<bool>>>();
                KnownOwners.Add(surface, owners);
            }
            owners.RemoveAll(owner => string.Equals(owner.Key, ownerId, StringComparison.OrdinalIgnoreCase));
            owners.Add(new KeyValuePair<string, Func<bool>>(ownerId, isActive ?? (() => true)));
            OwnershipChanged?.Invoke();
        }

        /// <summary>The first registered owner whose probe is true; the stock UI when none is.</summary>
        public static HudSurfaceOwner OwnerOf(HudSurface surface)
        {
            if (KnownOwners.TryGetValue(surface, out List<KeyValuePair<string, Func<bool>>> owners))
            {
                foreach (KeyValuePair<string, Func<bool>> owner in owners)
                {
                    bool active;
                    try
                    {
                        active = owner.Value();
                    }
                    catch (Exception)
                    {
                        active = false;
                    }
                    if (active) return new HudSurfaceOwner(HudSurfaceOwnerKind.GeneratedPackage, owner.Key);
                }
            }
            return new HudSurfaceOwner(HudSurfaceOwnerKind.Stock, string.Empty);
        }
    }

    /// <summary>
    /// Binds one surface to one screen root and keeps the theme package's attachment on it
    /// while a renderer exists for the surface; without one the stock UI draws the screen.
    /// </summary>
    public sealed class HudSurfaceSlot
    {
        private IHudSurfaceSource _source;

        public HudSurfaceSlot(HudSurface surface)
        {
            Surface = surface;
        }

        public HudSurface Surface { get; }

        public Transform Root { get; private set; }

        public HudSurfaceRenderer Renderer { get; private set; }

        public HudSurfaceAttachment Attachment { get; private set; }

        public bool IsThemed => Attachment != null;

        /// <summary>The source attachments are fed from; a change of source re-attaches.</summary>
        public void SetSource(IHudSurfaceSource source)
        {
            if (ReferenceEquals(source, _source)) return;
            _source = source;
            if (Attachment != null)
            {
                Detach();
                Sync();
            }
        }

        /// <summary>Binds the slot to a screen; a different screen drops the attachment on the old one.</summary>
        public void Bind(Transform root)
        {
            if (!ReferenceEquals(root, Root)) Detach();
            Root = root;
        }

        public void Unbind()
        {
            Detach();
            Root = null;
        }

        /// <summary>Follows the current renderer: attaches, re-attaches after a renderer change, or detaches.</summary>
        public void Sync()
        {
            HudSurfaceRenderer renderer = Root != null ? HudThemePackages.RendererFor(Surface) : null;
            if (ReferenceEquals(renderer, Renderer) && (renderer == null || Attachment != null)) return;
            Detach();
            if (renderer == null) return;
            Attachment = renderer.Attach(Root, _source);
            Renderer = Attachment != null ? renderer : null;
        }

        public void Refresh()
        {
            Attachment?.Refresh();
        }

        private void Detach()
        {
            HudSurfaceAttachment attachment = Attachment;
            Attachment = null;
            Renderer = null;
            attachment?.Detach();
        }
    }
}
