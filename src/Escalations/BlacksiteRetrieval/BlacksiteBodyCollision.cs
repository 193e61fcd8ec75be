/*
 * Tags the capsule collider that stands for a blacksite body with a marker component that keeps a
 * reference to it. Other code can then find that capsule under a root, including inactive
 * children. It can also tell whether a hit collider is that body. AttachMarker reuses an existing
 * marker and rebinds it.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval { /// <summary>Opaque provenance marker carried on exactly the generated blacksite capsule.</summary>
[DisallowMultipleComponent] internal sealed class BlacksiteBodyCollider : MonoBehaviour { internal CapsuleCollider Capsule { get; private set; } internal void Bind(CapsuleCollider capsule) { Capsule = capsule; }}
/// <summary>Finds and tags the capsule collider that stands for a blacksite body.</summary>
internal static class BlacksiteBodyCollision { internal const string ObjectName="BlacksiteBodyCollider"; internal const float Radius=.38f,Height=1.8f,CenterY=1f;
 internal static void AttachMarker(CapsuleCollider capsule) { if(capsule==null)return; BlacksiteBodyCollider marker=capsule.GetComponent<BlacksiteBodyCollider>(); if(marker==null)marker=capsule.gameObject.AddComponent<BlacksiteBodyCollider>(); marker.Bind(capsule); }
 internal static CapsuleCollider Find(GameObject root) { if(root==null)return null; BlacksiteBodyCollider marker=root.GetComponentInChildren<BlacksiteBodyCollider>(true); return marker!=null?marker.Capsule:null; }
 /// <summary>
 /// Checks only the collider's own GameObject, so a child collider under the marked object does not
 /// count.
 /// </summary>
 internal static bool IsBody(Collider collider) { return collider!=null&&collider.GetComponent<BlacksiteBodyCollider>()!=null; }
}}
