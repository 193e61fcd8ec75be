/*
 * Keeps a soldier-carried prop aligned with its holder after animation by posing it in LateUpdate
 * at execution order 32000. Bind adds or reuses the component and stamps the current frame. The
 * pose is applied only in a frame where Bind was called, so the carrier must rebind every frame.
 * BeginRelease glides the prop from its last applied pose toward a target. AdvanceRelease keeps
 * the soldier's carry release going until the prop arrives, or until a dead or stunned soldier or
 * a player pickup ends it.
 */
using UnityEngine;
using TelviVia.Contracts.Survey;

namespace TelviVia.Escalations.BlacksiteRetrieval { /// <summary>Late client pose adapter for soldier-carried presentation-only props.</summary>
[DefaultExecutionOrder(32000)] internal sealed class BlacksiteCarryPresentation : MonoBehaviour {
 private GrabbableObject _item;private Transform _holder;private BlacksiteSoldierAI _soldier;private int _boundFrame=-1;private bool _releasing,_hasLastPose;private Vector3 _lastPosition,_releaseTarget;private Quaternion _lastRotation;
 internal static void BeginRelease(GrabbableObject item,Vector3 target) {
  BlacksiteCarryPresentation presentation=item!=null?item.GetComponent<BlacksiteCarryPresentation>():null;
  // With no recorded pose, or a missing, dead or stunned soldier, the prop is released at once
  // with no glide.
  if(presentation==null||!presentation._hasLastPose||presentation._soldier==null||presentation._soldier.isEnemyDead||presentation._soldier.ReplicatedStunned) { Release(item);return; }
  presentation._holder=null;presentation._boundFrame=-1;presentation._releaseTarget=target;presentation._releasing=true;
  item.transform.SetPositionAndRotation(presentation._lastPosition,presentation._lastRotation);
  // Release time assumes 6 m/s plus 0.04 s: a 1.2 m glide gives 0.24 s.
  float seconds=Vector3.Distance(presentation._lastPosition,target)/6f+.04f;presentation._soldier.BeginCarryRelease(seconds);
 }
 internal static bool IsReleasing(GrabbableObject item) { return item!=null&&item.GetComponent<BlacksiteCarryPresentation>()?._releasing==true; }
 internal static void Bind(GrabbableObject item,Transform holder) { if(item==null||holder==null)return;BlacksiteCarryPresentation presentation=item.GetComponent<BlacksiteCarryPresentation>();if(presentation==null)presentation=item.gameObject.AddComponent<BlacksiteCarryPresentation>();presentation._item=item;presentation._holder=holder;presentation._soldier=holder.GetComponentInParent<BlacksiteSoldierAI>();presentation._releasing=false;presentation._boundFrame=Time.frameCount; }
 internal static void Release(GrabbableObject item) { BlacksiteCarryPresentation presentation=item!=null?item.GetComponent<BlacksiteCarryPresentation>():null; if(presentation!=null) { presentation._boundFrame=-1;presentation._holder=null;presentation._releasing=false; } }
 internal void AdvanceRelease(float deltaSeconds) {
  if(_soldier==null||_soldier.isEnemyDead||_soldier.ReplicatedStunned||_item==null||_item.isHeld||_item.playerHeldBy!=null||_item.heldByPlayerOnServer||_item.isPocketed) { _releasing=false;return; }
  _soldier.BeginCarryRelease(.1f);
  // Moves at most 6 m/s × deltaTime, capped at 0.25 m: 0.1 m at 60 fps, while 0.3 m at 20 fps is
  // clipped to 0.25 m.
  _lastPosition=Vector3.MoveTowards(_lastPosition,_releaseTarget,Mathf.Min(.25f,6f*deltaSeconds));
  _item.transform.SetPositionAndRotation(_lastPosition,_lastRotation);
  if(Vector3.Distance(_lastPosition,_releaseTarget)<.01f) _releasing=false;
 }
 private void LateUpdate() {
  if(_releasing) { AdvanceRelease(Time.deltaTime);return; }
  if(_boundFrame!=Time.frameCount||_item==null||_holder==null||!_item.isHeldByEnemy||_item.playerHeldBy!=null||_item.heldByPlayerOnServer||_item.isPocketed)return;
  Quaternion rotation=_holder.rotation;Vector3 position=_holder.position;
  // Survey drones are posed between the soldier's two wrists when both are available; otherwise
  // the holder pose is used.
  if(_soldier!=null&&_item.GetComponent<SurveyDroneItem>()!=null&&_soldier.TryCarryWrists(out Vector3 left,out Vector3 right))SurveyBeaconCarryPose.Solve(left,right,_soldier.transform.forward,false,out position,out rotation);
  if(_item.itemProperties!=null) { position+=rotation*_item.itemProperties.positionOffset;rotation*=Quaternion.Euler(_item.itemProperties.rotationOffset); }
  _item.transform.SetPositionAndRotation(position,rotation);_lastPosition=position;_lastRotation=rotation;_hasLastPose=true;
 }
}}
