/*
 * Measures a cargo prefab's footprint and looks for a ground spot to set it down near a ship,
 * clear of reserved lanes. Each lane is a segment with a radius. Reserve or CableLanes builds the
 * lane list first. TrySite samples ring bearings around the rendezvous point, filters them by
 * floor, occupancy, hull footprint, lanes and reachability, then tests the nearest few for
 * loading. TryCableSite checks one fixed touchdown point instead. Later attempts loosen the search
 * by widening rings, rotating bearings and ignoring low-tier lanes.
 */
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Contracts.Survey;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval {
/// <summary>Shared model of the cargo footprint, reserved lanes, loading
/// approaches and routes used for placing the container near the ship.</summary>
internal static class BlacksiteCargoLayout {
 /// <summary>
 /// Lifts the occupancy box off the floor so the ground itself is not counted as an obstruction;
 /// doubled, it is the tolerance for the cable-site corner probes.
 /// </summary>
 internal const float GroundSkin=.08f;
 internal const float AccessRing=.8f;          // measured body access beyond the shared crate footprint
 internal const int AccessApproaches=8;        // sampled bearings at that ring
 internal const int MinAccessApproaches=3;
 internal const int CandidateLanes=12;
 internal const int MaxAttempts=10;
 /// <summary>
 /// Only the six candidates nearest the rendezvous point get the loading-approach test, and TrySite
 /// fails if none of them passes.
 /// </summary>
 internal const int ShortlistSize=6;
 /// <summary>
 /// On attempts after the first, a second pass adds attempt × RingWiden to each base ring, capped
 /// at MaxRing: on attempt 9 the 6 m ring becomes 12.75 m, clipped to 12.
 /// </summary>
 internal const float RingWiden=.75f, MaxRing=12f;       // degraded late bearings
 internal const float RetrySeconds=.5f,DeferredRetrySeconds=10f;
 internal const float AgentRadius=.45f;
 /// <summary>
 /// Serves both as the snap tolerance for moving probes onto navigable floor and as the margin
 /// Reserved adds around the footprint.
 /// </summary>
 internal const float LaneClearance=.6f;
 internal const float CartClearance=.95f;
 internal const float LoadingReach=1.25f;      // loader stands outside the measured footprint

 /// <summary>Lowest lane tier that still blocks placement on the given attempt;
 /// later attempts give up cart staging, then ladder staging.</summary>
 internal static int SacrificedFrom(int attempt) { return attempt>=6 ? (attempt>=8 ?  1 : 2) : 3; }
 /// <summary>
 /// Lanes whose Tier is below SacrificedFrom still block. Attempts 0–5 give 3, so every tier
 /// blocks. Attempts 6–7 give 2, so cart staging (tier 2) is ignored. From attempt 8 the result is
 /// 1, so only tier-0 lanes block. The label names the ignored tiers for the same ranges.
 /// </summary>
 internal static string Sacrificed(int attempt) { int first=SacrificedFrom(attempt); return first>1 ? (first>2 ? "none" : "cart staging") : "cart staging, ladder staging"; }

 /// <summary>Cargo measurement from authored colliders, with transformed mesh
 /// bounds as the only fallback.</summary>
 internal static bool TryFootprint(GameObject prefab,out Vector3 center,out Vector3 half) {
  center=default(Vector3);half=default(Vector3); if(prefab==null)return false;
  // Starting min at +∞ and max at −∞ means min.x > max.x afterwards shows that no source
  // contributed a corner.
  Vector3 min=Vector3.one*float.PositiveInfinity,max=-min;
  // Counts only enabled, non-trigger colliders, including those on inactive children.
  foreach(Collider source in prefab.GetComponentsInChildren<Collider>(true)) { if(source==null||source.isTrigger||!source.enabled)continue; Accumulate(prefab.transform,source.transform,LocalSource(source),ref min,ref max); }
  // Rendered meshes are a fallback used only when no collider contributed; a MeshFilter with no
  // Renderer on the same object is skipped.
  if(min.x>max.x) foreach(MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true)) { if(mesh==null||mesh.sharedMesh==null||mesh.GetComponent<Renderer>()==null)continue; Accumulate(prefab.transform,mesh.transform,mesh.sharedMesh.bounds,ref min,ref max); }
  if(min.x>max.x) return false;
  // Results are in prefab-root space: min (−0.6,0,−0.4) and max (0.6,0.57,0.4) give centre
  // (0,0.285,0) and half (0.6,0.285,0.4).
  center=(min+max)*.5f;half=(max-min)*.5f;return true;
 }
 private static Bounds LocalSource(Collider collider) {
  BoxCollider box=collider as BoxCollider; if(box!=null)return new Bounds(box.center,box.size);
  SphereCollider sphere=collider as SphereCollider; if(sphere!=null)return new Bounds(sphere.center,Vector3.one*sphere.radius*2f);
  // A capsule spans its diameter on every axis, and on its direction axis the larger of height and
  // diameter. A height under 2r therefore still yields a sphere-sized box.
  CapsuleCollider capsule=collider as CapsuleCollider; if(capsule!=null) { Vector3 size=Vector3.one*capsule.radius*2f; size[capsule.direction]=Mathf.Max(capsule.height,capsule.radius*2f); return new Bounds(capsule.center,size); }
  MeshCollider mesh=collider as MeshCollider; if(mesh!=null&&mesh.sharedMesh!=null)return mesh.sharedMesh.bounds;
  return new Bounds(Vector3.zero,Vector3.zero);
 }
 private static void Accumulate(Transform root,Transform source,Bounds local,ref Vector3 min,ref Vector3 max) {
  if(local.size.sqrMagnitude<=0f)return;
  // Bits 0, 1 and 2 of i choose min or max on x, y and z, giving all eight corners. Each corner
  // goes from source space to world to root space, so a rotated part widens the box enough to
  // enclose it.
  for(int i=0;i<8;i++) { Vector3 point=new Vector3((i&1)==0?local.min.x:local.max.x,(i&2)==0?local.min.y:local.max.y,(i&4)==0?local.min.z:local.max.z); Vector3 vehicle=root.InverseTransformPoint(source.TransformPoint(point)); min=Vector3.Min(min,vehicle);max=Vector3.Max(max,vehicle); }
 }
 /// <summary>Reserved lanes around the ship: drop landing, passage, ladder feet
 /// and staging, plus the shared lanes.</summary>
 internal static List<BlacksiteCargoLane> Reserve(Transform ship,in BlacksiteLandingAccess access,Vector3 rendezvous,Vector3 exit,Vector3[] groundRoute,Vector3 cartStaging,Vector3 entrance) {
  List<BlacksiteCargoLane> lanes=new List<BlacksiteCargoLane>();
  Vector3 drop=ship.TransformPoint(access.DropLandingLocal),forward=Vector3.ProjectOnPlane(ship.forward,Vector3.up).normalized;
  // The drop landing reserves 0.9 m ahead of the landing point at a 1.3 m radius. The passage
  // joins the landing to the exit. Both are tier 0.
  lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.DropLanding,"lip-drop landing",drop,drop+forward*.9f,1.3f,0));
  lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.Passage,"passage corridor",drop,exit,1.2f,0));
  // Each ladder foot sits 1.2 m outward on its side at drop-landing height. The tier-0 foot lane
  // covers the next 1.2 m, and the tier-1 staging lane runs from 1.2 to 3.2 m out, so staging
  // stops blocking from attempt 8.
  for(int i=0;i<BlacksiteLandingGearPolicy.Ladders.Length;i++) { (string id,float x,float z,float side)=BlacksiteLandingGearPolicy.Ladders[i]; Vector3 foot=ship.TransformPoint(new Vector3(x+side*1.2f,access.DropLandingLocal.y,z)),toward=Vector3.ProjectOnPlane(ship.right*side,Vector3.up).normalized; lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.LadderFoot,"ladder "+id+" foot",foot,foot+toward*1.2f,1.05f,0)); lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.LadderStaging,"ladder "+id+" staging",foot+toward*1.2f,foot+toward*3.2f,1.6f,1)); }
  AddSharedLanes(lanes,forward,rendezvous,exit,groundRoute,cartStaging,entrance);
  return lanes;
 }
 /// <summary>Conservative OBB-to-segment rejection.</summary>
 internal static bool Intrudes(in BlacksiteCargoLane lane,Vector3 center,Quaternion rotation,Vector3 half) {
  // Samples are at most 0.25 m apart, so a 1 m lane gives 5 samples. A point lane gives one step
  // that samples the same point twice. Lanes over 60 m reach the 240 cap and are sampled more
  // coarsely.
  int sampleCount=Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(lane.A,lane.B)/.25f),1,240);
  Quaternion inverse=Quaternion.Inverse(rotation);
  // Each sample is rotated into box space and clamped onto the box to find its nearest point. The
  // lane intrudes if the gap is under its radius; a sample inside the box has zero gap.
  for(int s=0;s<=sampleCount;s++) { Vector3 local=inverse*(Vector3.Lerp(lane.A,lane.B,s/(float)sampleCount)-center); Vector3 closest=new Vector3(Mathf.Clamp(local.x,-half.x,half.x),Mathf.Clamp(local.y,-half.y,half.y),Mathf.Clamp(local.z,-half.z,half.z)); if((local-closest).sqrMagnitude<lane.Radius*lane.Radius)return true; }
  return false;
 }
 /// <summary>Footprint widened by the agent radius plus a small seam margin.</summary>
 internal static Vector3 SweptFootprint(Vector3 footHalf) { return new Vector3(footHalf.x+AgentRadius+.05f,footHalf.y,footHalf.z+AgentRadius+.05f); }
 /// <summary>Plan-segment versus swept-footprint check for the body's full route.</summary>
 internal static bool RouteCrossesFootprint(Vector3[] corners,Vector3 center,Quaternion rotation,Vector3 half) { if(corners==null||corners.Length<2)return false; Quaternion inverse=Quaternion.Inverse(rotation); for(int i=1;i<corners.Length;i++) if(PlanGeometry.SegmentCrossesBox(inverse*(corners[i-1]-center),inverse*(corners[i]-center),half))return true; return false; }
 /// <summary>Places the cargo at the shared cable touchdown if the footprint
 /// clears the reserved lanes, is supported, unoccupied and loadable.</summary>
 internal static bool TryCableSite(Vector3 touchdown,Quaternion rotation,Vector3 rendezvous,List<BlacksiteCargoLane> lanes,Vector3 footCenter,Vector3 footHalf,int mask,out Vector3 position,out string reason) {
  // Raises the pivot so the footprint bottom (footCenter.y − footHalf.y) sits at touchdown height.
  position=touchdown+Vector3.up*(footHalf.y-footCenter.y);string blocked;
  // Treats the footprint as a circle of its plan half-diagonal, which encloses the box, so this
  // rejects more than TrySite's box test.
  if(!CableSiteClear(touchdown+rotation*footCenter,Diagonal(footHalf),lanes,out blocked)) { reason="the rope-foot cargo footprint blocks "+blocked;return false; }
  // Probes the four corners of the footprint grown by AccessRing on x and z; bit 0 of i picks the
  // −x or +x side and bit 1 the −z or +z side. One failed probe rejects the site.
  for(int i=0;i<4;i++) { RaycastHit hit;if(!BlacksiteLandingGeometry.Ground(touchdown+rotation*new Vector3(footCenter.x+((i&1)==0?-(footHalf.x+AccessRing):footHalf.x+AccessRing),0f,footCenter.z+((i&2)==0?-(footHalf.z+AccessRing):footHalf.z+AccessRing)),GroundSkin*2f,mask,null,out hit)) { reason="shared cable touchdown does not support the cargo footprint";return false; } }
  if(Physics.CheckBox(position+rotation*footCenter+Vector3.up*GroundSkin,footHalf+Vector3.one*.05f,rotation,mask,QueryTriggerInteraction.Ignore)) { reason="shared cable touchdown is occupied";return false; }
  // Null lanes skip the tier-0 check on the loading point, and sharedCable places the loading
  // point in front of the container instead of behind it.
  return LoadingUsable(position,rotation,null,footCenter,footHalf,mask,rendezvous,true,out reason);
 }
 /// <summary>Deterministic on-mesh loading approach for a measured footprint.</summary>
 internal static Vector3 LoadingPoint(Vector3 site,Quaternion rotation,bool sharedCable) { return site+rotation*(sharedCable?Vector3.forward:Vector3.back)*LoadingReach; }

 /// <summary>Attempt-dependent placement over the shared floor sampler. Candidates
 /// are ranked by closeness to the rendezvous point while staying out of reserved
 /// lanes, the carved hull footprint, and off unreachable ground.</summary>
 internal static bool TrySite(Transform ship,Quaternion rotation,Vector3 rendezvous,List<BlacksiteCargoLane> lanes,Vector3 footCenter,Vector3 footHalf,int mask,int attempt,out Vector3 floor,out string sacrificed,out string reason) {
  // Each rejection overwrites reason, so on failure it describes the last rejected bearing or
  // shortlisted site.
  floor=default(Vector3);sacrificed=Sacrificed(attempt);reason="no ground within the widened rings";
  int sacrificedFrom=SacrificedFrom(attempt);
  // Lane tests use the footprint widened by LaneClearance, while the occupancy box uses only a
  // 0.05 m inflation.
  Vector3 half=Reserved(footHalf),inflatedHalf=footHalf+Vector3.one*.05f;
  float diagonal=Diagonal(footHalf);
  List<(Vector3 floor,float score)> candidates=new List<(Vector3 floor,float score)>();
  // Attempt 0 walks the four base rings once; later attempts also walk a widened second pass.
  for(int ring=0;ring<Rings.Length*(attempt==0?1:2);ring++) for(int lane=0;lane<CandidateLanes;lane++) {
   float radius=Mathf.Min(MaxRing,Rings[ring%Rings.Length]+(ring<Rings.Length?0f:attempt*RingWiden));
   // There are twelve bearings 30° apart, turned by the cargo rotation and offset by attempt ×
   // 7.5°. Attempts 1–3 fall between earlier bearings, and attempt 4 lines up with attempt 0
   // again.
   Vector3 raw=rendezvous+rotation*Quaternion.Euler(0f,lane*30f+attempt*7.5f,0f)*Vector3.forward*radius,candidate;
   if(!BlacksiteLandingGeometry.TryFloorNav(raw,mask,out candidate,1f))continue;
   Vector3 queriedCenter=candidate+rotation*footCenter;
   if(Physics.CheckBox(queriedCenter+Vector3.up*GroundSkin,inflatedHalf,rotation,mask,QueryTriggerInteraction.Ignore)) { reason="no ring bearing has room for the measured container";continue; }
   // The hull test uses the floor point with a clearance of half-diagonal plus 0.3 m.
   if(BlacksiteHullBlockers.InsideGroundFootprint(ship.position,ship.rotation,candidate,diagonal+.3f)) { reason="the reachable bearings lie inside the carved hull footprint";continue; }
   bool blocked=false;
   foreach(BlacksiteCargoLane reserved in lanes) if(reserved.Tier<sacrificedFrom&&Intrudes(in reserved,queriedCenter,rotation,half)) { blocked=true;reason="every ring bearing intrudes into a reserved lane (last: "+reserved.Label+")";break; }
   if(blocked)continue;
   BlacksiteTraveller soldier=BlacksiteTraveller.Soldier(true,-33554433);
   if(!BlacksiteReachability.Walk(in soldier,rendezvous,candidate,null).Reachable) { reason="no complete route from the rendezvous point to the site";continue; }
   // Scores are negated distances, so the descending sort puts the nearest candidate first.
   candidates.Add((candidate,-Vector3.Distance(candidate,rendezvous)));
  }
  candidates.Sort((a,b)=>b.score.CompareTo(a.score));
  for(int i=0;i<candidates.Count&&i<ShortlistSize;i++) if(LoadingUsable(candidates[i].floor,rotation,lanes,footCenter,footHalf,mask,rendezvous,false,out reason)) { floor=candidates[i].floor;reason="shortlist="+i; return true; }
  if(candidates.Count>0&&reason==null)reason="shortlisted sites have no usable loading approach"; return false;
 }
 private static bool LoadingUsable(Vector3 site,Quaternion rotation,List<BlacksiteCargoLane> lanes,Vector3 footCenter,Vector3 footHalf,int mask,Vector3 rendezvous,bool sharedCable,out string reason) {
  Vector3 loading=LoadingPoint(site,rotation,sharedCable);
  if(!BlacksiteLandingGeometry.TryFloorNav(loading,mask,out loading,LaneClearance)) { reason="loading approach has no navigable floor";return false; }
  Collider blocker;if(!BlacksitePhysicalStep.CanOccupy(BlacksitePhysicalStep.ProbeTransform,loading,mask,out blocker)) { reason="loading approach obstructed by "+(blocker!=null?blocker.name:"saturated query");return false; }
  // Only tier-0 lanes are checked here, with the loading point treated as a cube of half size
  // AgentRadius.
  if(lanes!=null)foreach(BlacksiteCargoLane lane in lanes) if(lane.Tier==0&&Intrudes(in lane,loading,rotation,Vector3.one*AgentRadius)) { reason="loading approach stands in "+lane.Label;return false; }
  // Keeps the route corners for the footprint-crossing test that follows.
  Vector3[] corners;if(!BlacksiteLandingGeometry.WalkRoute(BlacksitePhysicalStep.ProbeTransform,rendezvous,loading,mask,out corners,out reason,false)) { reason="loading approach unreachable from the rendezvous point: "+reason;return false; }
  // A route passing within AgentRadius plus 0.05 m of the box in plan fails.
  if(RouteCrossesFootprint(corners,site+rotation*footCenter,rotation,SweptFootprint(footHalf))) { reason="loading approach crosses the container footprint";return false; }
  if(CountApproaches(site,rotation,footHalf,mask)<MinAccessApproaches) { reason="fewer than "+MinAccessApproaches+" open approaches around the container";return false; }
  reason=null;return true;
 }
 /// <summary>
 /// Eight bearings 45° apart on a ring at half-diagonal plus AccessRing, about 1.52 m for the
 /// shipped crate. A bearing is open if it snaps to navigable floor and a probe can stand there.
 /// </summary>
 internal static int CountApproaches(Vector3 site,Quaternion rotation,Vector3 footHalf,int mask) { int open=0;float ring=Diagonal(footHalf)+AccessRing;for(int i=0;i<AccessApproaches;i++) { Vector3 floor;if(BlacksiteLandingGeometry.TryFloorNav(site+rotation*Quaternion.Euler(0f,i*45f,0f)*Vector3.forward*ring,mask,out floor,LaneClearance)&&BlacksitePhysicalStep.CanOccupy(BlacksitePhysicalStep.ProbeTransform,floor,mask))open++; }return open; }
 /// <summary>
 /// Ignores y: for (0.6, 0.283, 0.394) the result is √(0.36 + 0.155) ≈ 0.72.
 /// </summary>
 internal static float Diagonal(Vector3 half) { return Mathf.Sqrt(half.x*half.x+half.z*half.z); }
 internal static readonly float[] Rings={3f,4f,5f,6f};
 internal static readonly Vector3 ShippedCrateHalf=new Vector3(.6f,.283f,.394f);
 /// <summary>The footprint widened by the lane clearance on x and z.</summary>
 internal static Vector3 Reserved(Vector3 half) { return new Vector3(half.x+LaneClearance,half.y,half.z+LaneClearance); }
 /// <summary>Lanes every extraction path reserves: egress staging, cart staging,
 /// the entrance door and the entrance route near the rendezvous point.</summary>
 internal static void AddSharedLanes(List<BlacksiteCargoLane> lanes,Vector3 forward,Vector3 rendezvous,Vector3 exit,Vector3[] groundRoute,Vector3 cartStaging,Vector3 entrance) {
  // Egress staging runs from 1 m to 3.6 m ahead of the exit along the flattened ship forward.
  lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.Egress,"egress staging",exit+forward,exit+forward*3.6f,1.45f,0));
  // Cart staging and the entrance door are point lanes, so each reserves a disc. Cart staging is
  // tier 2 and stops blocking from attempt 6.
  lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.CartStaging,"cart staging",cartStaging,cartStaging,1.75f,2));
  lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.EntranceRoute,"entrance door",entrance,entrance,2f,0));
  if(groundRoute==null||groundRoute.Length<2)return;
  lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.EntranceRoute,"route entry",exit,groundRoute[0],1.05f,0));
  // One lane per route segment within 20 m of the rendezvous point, at most 24.
  for(int i=1;i<groundRoute.Length&&i<=24;i++) {if((groundRoute[i-1]-rendezvous).sqrMagnitude>20f*20f&&(groundRoute[i]-rendezvous).sqrMagnitude>20f*20f)continue;lanes.Add(new BlacksiteCargoLane(BlacksiteCargoLaneKind.EntranceRoute,"entrance route "+i,groundRoute[i-1],groundRoute[i],1.05f,0));}
 }
 /// <summary>Reserved lanes for the cable path: only the shared lanes, with no
 /// floor staging or ladder service lanes.</summary>
 internal static List<BlacksiteCargoLane> CableLanes(Vector3 forward,Vector3 rendezvous,Vector3 exit,Vector3[] groundRoute,Vector3 cartStaging,Vector3 entrance) {
  List<BlacksiteCargoLane> lanes=new List<BlacksiteCargoLane>();
  AddSharedLanes(lanes,forward,rendezvous,exit,groundRoute,cartStaging,entrance);
  return lanes;
 }
 /// <summary>
 /// Blocks when the plan gap to the segment is under the lane radius plus the footprint's
 /// half-diagonal.
 /// </summary>
 internal static bool FootprintBlocks(in BlacksiteCargoLane lane,Vector3 centre,float diagonal) { return PlanDistance(centre,lane.A,lane.B)<lane.Radius+diagonal; }
 internal static bool FootprintContains(Vector3 centre,float diagonal,Vector3 point) { return PlanDistance(centre,point,point)<diagonal+LaneClearance; }
 /// <summary>Plan-distance footprint rejection against every reserved lane.</summary>
 internal static bool CableSiteClear(Vector3 footprintCentre,float diagonal,List<BlacksiteCargoLane> lanes,out string blocked) { blocked=null;if(lanes==null)return true;foreach(BlacksiteCargoLane lane in lanes)if(FootprintBlocks(in lane,footprintCentre,diagonal)) { blocked=lane.Label;return false; }return true; }
 /// <summary>
 /// Projects the point onto AB in the x–z plane with t clamped to [0,1]; a degenerate segment
 /// measures from A. For point (1,0,1), A (0,0,0) and B (2,0,0), t is 0.5 and the distance is 1.
 /// </summary>
 private static float PlanDistance(Vector3 point,Vector3 a,Vector3 b) { float dx=b.x-a.x,dz=b.z-a.z,px=point.x-a.x,pz=point.z-a.z,lengthSquared=dx*dx+dz*dz,t=lengthSquared>1e-8f?Mathf.Clamp((px*dx+pz*dz)/lengthSquared,0f,1f):0f,ex=px-dx*t,ez=pz-dz*t; return Mathf.Sqrt(ex*ex+ez*ez); }
}

/// <summary>One reserved lane: a world-space segment with a clearance radius and
/// a tier that decides when it may be sacrificed.</summary>
internal readonly struct BlacksiteCargoLane { internal readonly BlacksiteCargoLaneKind Kind; internal readonly string Label; internal readonly Vector3 A,B;internal readonly float Radius; internal readonly int Tier;
 /// <summary>
 /// Tier 0 blocks on every attempt and is the only tier the loading-point check uses; Reserve gives
 /// ladder staging tier 1 and AddSharedLanes gives cart staging tier 2.
 /// </summary>
 internal BlacksiteCargoLane(BlacksiteCargoLaneKind kind,string label,Vector3 a,Vector3 b,float radius,int tier) { Kind=kind;Label=label;A=a;B=b;Radius=radius;Tier=tier; }
}}
