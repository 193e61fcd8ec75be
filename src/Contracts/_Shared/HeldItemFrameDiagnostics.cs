/*
 * Writes one info log line describing where a held item sits relative to the transform it is
 * attached to. Log reads the holder and the parent anchor from the item, then appends the anchor's
 * position and axes as seen from the holder's camera and body, and the combined renderer bounds of
 * the given visual. Nothing is written back to any object. A missing anchor cuts the line short
 * after the holder and anchor are named. DescribeAnchor and F only format text.
 */
using System.Text;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Read-only diagnostics for held-item mesh/offset alignment. This logger
    /// reports the holder, which attach anchor, the item/mesh transforms
    /// relative to the anchor AND in camera and body frames, and the raw offsets,
    /// so both clients' logs can be compared; it changes nothing.
    /// </summary>
    internal static class HeldItemFrameDiagnostics
    {
        internal static void Log(
            string prefix, GrabbableObject prop, Transform visual, string context)
        {
            // A null item produces no log line at all.
            if (prop == null) return;

            PlayerControllerB holder = prop.playerHeldBy;
            Transform anchor = prop.parentObject;

            StringBuilder sb = new StringBuilder(640);
            sb.Append(prefix).Append(" Held frame (").Append(context).Append("): holder=")
              .Append(holder != null ? holder.playerUsername : "null")
              .Append(holder != null && holder.IsOwner ? " (local)" : " (remote)")
              .Append(", anchor=").Append(DescribeAnchor(holder, anchor));

            // Every later section measures against the anchor, so without one only the holder and
            // anchor name are logged.
            if (anchor == null)
            {
                ContractsBootstrap.Log?.LogInfo(sb.ToString());
                return;
            }

            sb.Append(", anchorPos=").Append(F(anchor.position))
              .Append(", itemPos=").Append(F(prop.transform.position))
              .Append(", item-anchor(anchorLocal)=")
              .Append(F(anchor.InverseTransformPoint(prop.transform.position)))
              .Append(", positionOffset=")
              .Append(prop.itemProperties != null ? F(prop.itemProperties.positionOffset) : "null")
              .Append(", rotationOffset=")
              .Append(prop.itemProperties != null ? F(prop.itemProperties.rotationOffset) : "null");

            // The camera section is skipped when there is no holder or the holder has no gameplay
            // camera.
            Camera cam = holder != null ? holder.gameplayCamera : null;
            if (cam != null)
            {
                Transform camT = cam.transform;
                sb.Append(" | camera frame: anchorPos=").Append(F(camT.InverseTransformPoint(anchor.position)))
                  .Append(", anchorRight=").Append(F(camT.InverseTransformDirection(anchor.right)))
                  .Append(", anchorUp=").Append(F(camT.InverseTransformDirection(anchor.up)))
                  .Append(", anchorForward=").Append(F(camT.InverseTransformDirection(anchor.forward)))
                  .Append(", itemViewport=").Append(F(cam.WorldToViewportPoint(prop.transform.position)));
            }

            if (holder != null)
            {
                Transform body = holder.transform;
                sb.Append(" | body frame: anchorPos=").Append(F(body.InverseTransformPoint(anchor.position)))
                  .Append(", anchorRight=").Append(F(body.InverseTransformDirection(anchor.right)))
                  .Append(", anchorUp=").Append(F(body.InverseTransformDirection(anchor.up)))
                  .Append(", anchorForward=").Append(F(body.InverseTransformDirection(anchor.forward)))
                  .Append(", eyeToAnchor=")
                  .Append(holder.playerEye != null ? F(anchor.position - holder.playerEye.position) : "n/a");
            }

            if (visual != null)
            {
                // includeInactive is true, so renderers on disabled children are measured too.
                Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
                bool has = false;
                Bounds combined = default;
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    // Particle renderers are left out, and the first valid renderer seeds the box
                    // so the default zero-size box at the origin is never encapsulated.
                    if (r == null || r is ParticleSystemRenderer) continue;
                    if (!has) { combined = r.bounds; has = true; }
                    else combined.Encapsulate(r.bounds);
                }

                sb.Append(" | mesh: localScale=").Append(F(visual.localScale));
                // With no usable renderer only the visual's local scale is logged.
                if (has)
                {
                    sb.Append(", boundsCenter-anchor=").Append(F(combined.center - anchor.position))
                      .Append(", boundsSize=").Append(F(combined.size))
                      .Append(", bottomBelowAnchor=").Append((anchor.position.y - combined.min.y).ToString("0.00"))
                      .Append(", topAboveAnchor=").Append((combined.max.y - anchor.position.y).ToString("0.00"));
                }
            }

            ContractsBootstrap.Log?.LogInfo(sb.ToString());
        }

        private static string DescribeAnchor(PlayerControllerB holder, Transform anchor)
        {
            if (anchor == null) return "none";
            // The holder's two item holders are matched by reference before falling back to the
            // transform's own name.
            if (holder != null && anchor == holder.localItemHolder) return "localItemHolder";
            if (holder != null && anchor == holder.serverItemHolder) return "serverItemHolder";
            return anchor.name;
        }

        /// <summary>
        /// Two decimals per axis, comma-separated: 1.234 prints as 1.23 and -0.5 as -0.50.
        /// </summary>
        private static string F(Vector3 v) => $"{v.x:0.00},{v.y:0.00},{v.z:0.00}";
    }
}
