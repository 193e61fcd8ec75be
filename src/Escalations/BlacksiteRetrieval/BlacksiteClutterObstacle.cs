using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval { /// <summary>
/// Separates fixed level geometry from dynamic objects: a collider counts as
/// static when it has no rigidbody, belongs to no grabbable item or animated
/// hierarchy, and is either marked static or part of a dungeon tile.
/// </summary>
internal static class BlacksiteClutterObstacle {
 /// <summary>
 /// Each test climbs parents, so a collider under any grabbable item or Animator counts as dynamic
 /// even when marked static.
 /// </summary>
 internal static bool IsStaticLevelGeometry(Collider source)=>source.attachedRigidbody==null&&source.GetComponentInParent<GrabbableObject>()==null&&source.GetComponentInParent<Animator>()==null&&(source.gameObject.isStatic||source.GetComponentInParent<DunGen.Tile>()!=null);
}}
