/*
 * Replaces a native enemy's meshes with a jointed character model built from a loaded asset, and
 * drives that model on each late update from the enemy's movement, animator state and navigation
 * agent. Start gathers the enemy's renderers and animators, builds the joints, material and an
 * optional skinned mesh, and registers the component in a static table keyed by the animation
 * system, which static hooks and network receivers use to reach the right instance. LateUpdate
 * hides the originals, picks and samples a clip, tracks motion, places the model on the floor and
 * steps secondary motion and grab imprints. When freeze attacks are on, a capture sequence
 * replaces the native bite: AllowNativeBite hands a capture to Plugin.BroadcastCapture,
 * ReceiveCapture and ReceiveFinish route incoming messages by view id to BeginCapture and
 * FinishCapture, and the host retargets the enemy afterwards. OnDisable and Cleanup undo the
 * renderer and animator changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
namespace TorraTix; 
/// <summary>
/// Unity runs this component's Start and LateUpdate after components left at the default execution
/// order, so the model reads positions and animator state after those components have updated them.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class Replacement:MonoBehaviour
{
 /// <summary>
 /// Both are resolved in Start and read every frame; Start throws, and so disables the component,
 /// when the controller lacks its visual or animation system references.
 /// </summary>
 EnemyHeadController controller;Enemy enemy;
 /// <summary>
 /// Each kept original renderer's own forceRenderingOff value, restored when the replacement is
 /// hidden, disabled or cleaned up.
 /// </summary>
 private readonly Dictionary<Renderer,bool> originalForceOff=new Dictionary<Renderer,bool>();
 /// <summary>
 /// Original culling modes, overridden to AlwaysAnimate while replacing so native animator states
 /// keep updating with the native renderers forced off.
 /// </summary>
 private readonly Dictionary<Animator,AnimatorCullingMode> originalCulling=new Dictionary<Animator,AnimatorCullingMode>();
 private readonly Dictionary<SkinnedMeshRenderer,bool> originalOffscreen=new Dictionary<SkinnedMeshRenderer,bool>();
 /// <summary>
 /// joints follow the asset's part order; skinMatrices and grabIndentation exist only when the
 /// asset has skin weights, and secondaryMotion exists once Start gets that far.
 /// </summary>
 Transform model;Transform[] joints;Matrix4x4[] skinMatrices;SecondaryMotion secondaryMotion;GrabIndentation grabIndentation;bool headingInitialized;
 Renderer[] originals;
 /// <summary>
 /// Shin renderers in rigid mode; their lowest bounds give the sole height used to put the model on
 /// the floor.
 /// </summary>
 private readonly List<Renderer> feet=new List<Renderer>();
 Material material;
 /// <summary>
 /// An empty current means no clip has been chosen yet, which makes the first clip switch start at
 /// time zero instead of keeping phase.
 /// </summary>
 CharacterAsset asset;string current="";AttackPlayback attackPlayback=new AttackPlayback();
 /// <summary>
 /// floorHits holds at most 32 raycast hits per FindFloor call; floorY is the smoothed floor
 /// height, trusted only while floorKnown is set.
 /// </summary>
 Transform movementSource,owningRoot;NavMeshAgent navigation;MotionTracker motion=new MotionTracker();RaycastHit[] floorHits=new RaycastHit[32];float floorY;int floorMask;bool floorKnown,tracking;
 float clipTime;
 bool ready;float nextDiagnostic;
 EnemyTriggerAttack nativeAttackTrigger;EnemyVision nativeVision;float nextContactDiagnostic;
 /// <summary>
 /// capture times the freeze; capturePosition and captureYaw are where the model stands and faces
 /// during it, and lastContactPlayer is the player the contact relay most recently saw request a
 /// native attack.
 /// </summary>
 CaptureTimer capture=new CaptureTimer();PlayerAvatar capturedPlayer;Vector3 capturePosition;float captureYaw;PlayerAvatar lastContactPlayer;float lastContactAt;
 /// <summary>
 /// Static and shared by every instance; an entry is added only at the end of a successful Start
 /// and removed in Cleanup.
 /// </summary>
 static readonly Dictionary<EnemyHeadAnimationSystem,Replacement> instances=new Dictionary<EnemyHeadAnimationSystem,Replacement>();
 /// <summary>
 /// Reflected private fields; any of them may be null, and each read below treats a null field as
 /// not set.
 /// </summary>
 static readonly FieldInfo DisabledField=AccessTools.Field(typeof(PlayerAvatar),"isDisabled");static readonly FieldInfo DeadField=AccessTools.Field(typeof(PlayerAvatar),"deadSet");static readonly FieldInfo SteamField=AccessTools.Field(typeof(PlayerAvatar),"steamID");static readonly FieldInfo PlayersField=AccessTools.Field(typeof(GameDirector),"PlayerList");static readonly FieldInfo NoVisionField=AccessTools.Field(typeof(EnemyDirector),"debugNoVision");static readonly FieldInfo VisionPlayerField=AccessTools.Field(typeof(EnemyVision),"onVisionTriggeredPlayer");
 /// <summary>
 /// A player counts as alive when present, active in the hierarchy, and neither disabled nor dead;
 /// a missing reflected flag reads as false.
 /// </summary>
 static bool Alive(PlayerAvatar player){return player&&player.gameObject.activeInHierarchy&&!(bool)(DisabledField?.GetValue(player)??false)&&!(bool)(DeadField?.GetValue(player)??false);}
 int captureToken,capturedViewId;bool throwApplied;PlayerAvatar previousVictim;float ignoreVictimUntil;float tossPoseUntil;
 /// <summary>
 /// A player is ignored only while it is the previous victim, its eight-second window is running,
 /// and both the plugin and its freeze attack setting are on.
 /// </summary>
 bool Ignored(PlayerAvatar player){return player&&player==previousVictim&&Time.time<ignoreVictimUntil&&Plugin.Instance&&Plugin.Instance.Enabled.Value&&Plugin.Instance.FreezeAttack.Value;}
 /// <summary>
 /// Vision is allowed when there is no native vision component or the player it last triggered on
 /// is not being ignored.
 /// </summary>
 internal bool AllowVisionTarget(){return!nativeVision||!Ignored(VisionPlayerField?.GetValue(nativeVision) as PlayerAvatar);}
 /// <summary>
 /// Looks up the instance that owns the given enemy; an enemy with no replacement never has its
 /// chase target blocked.
 /// </summary>
 internal static bool AllowChaseTarget(Enemy source,PlayerAvatar player){foreach(Replacement item in instances.Values){if(item&&item.enemy==source)return!item.Ignored(player);}return true;}
 internal PhotonView GetAnimationView(){return controller.AnimationSystem.GetComponent<PhotonView>();}
 /// <summary>
 /// Resolves the player from its view id and starts the capture on the first ready instance whose
 /// animation system view id matches; unknown players or enemies are dropped silently.
 /// </summary>
 internal static void ReceiveCapture(int enemyId,int playerId,float duration,int token){PhotonView view=PhotonView.Find(playerId);PlayerAvatar player=view?view.GetComponent<PlayerAvatar>():null;if(!player)return;foreach(Replacement item in instances.Values){if(item&&item.ready&&item.GetAnimationView()&&item.GetAnimationView().ViewID==enemyId){item.BeginCapture(player,duration,token);return;}}}
 /// <summary>
 /// Same routing as ReceiveCapture, but the instance must also be active and enabled before the
 /// throw is applied.
 /// </summary>
 internal static void ReceiveFinish(int enemyId,int playerId,int token,Vector3 velocity){PhotonView view=PhotonView.Find(playerId);PlayerAvatar player=view?view.GetComponent<PlayerAvatar>():null;if(!player)return;foreach(Replacement item in instances.Values){if(item&&item.ready&&item.isActiveAndEnabled&&item.GetAnimationView()&&item.GetAnimationView().ViewID==enemyId){item.FinishCapture(player,token,velocity);return;}}}
 /// <summary>
 /// Returning true lets the native bite run, which happens only when no ready replacement exists or
 /// the plugin or its freeze attack setting is off. Otherwise the native attack request is cleared
 /// and the bite is always suppressed; only the host may start a capture, preferring a contact seen
 /// in the last 0.5 s over the enemy's current target. The squared horizontal distance limit of 9
 /// is a 3-unit reach, so an offset of (2, 0, 2) gives 8 and still captures.
 /// </summary>
 internal static bool AllowNativeBite(EnemyHeadAnimationSystem system){if(!instances.TryGetValue(system,out Replacement item)||!item||!item.ready||!Plugin.Instance||!Plugin.Instance.Enabled.Value||!Plugin.Instance.FreezeAttack.Value)return true;if(item.nativeAttackTrigger)AccessTools.Field(typeof(EnemyTriggerAttack),"Attack")?.SetValue(item.nativeAttackTrigger,false);if(!SemiFunc.IsMasterClientOrSingleplayer())return false;if(item.capture.Active)return false;PlayerAvatar target=item.lastContactPlayer&&Time.time-item.lastContactAt<0.5f?item.lastContactPlayer:AccessTools.Field(typeof(Enemy),"TargetPlayerAvatar")?.GetValue(item.enemy) as PlayerAvatar;if(!Alive(target)||item.Ignored(target)||!item.capture.Available||item.enemy.IsStunned()||item.enemy.FreezeTimer>0f)return false;Vector3 delta=target.transform.position-item.model.position;if(new Vector2(delta.x,delta.z).sqrMagnitude>9f)return false;Plugin.BroadcastCapture(item,target,Plugin.Instance.FreezeSeconds.Value);return false;}
 /// <summary>
 /// Damage is dealt by the host only, and only when capture.TryConsumeDamage allows it, which
 /// limits each capture's hit.
 /// </summary>
 internal void DealCaptureDamage(PlayerAvatar target){if(!SemiFunc.IsMasterClientOrSingleplayer()||!target||!target.playerHealth||!capture.TryConsumeDamage())return;target.playerHealth.HurtOther(90,target.transform.position,false,SemiFunc.EnemyGetIndex(enemy),false);Plugin.Instance?.ReportInfo("Jenny capture attack: one 90-damage hit submitted through native player health.");}
 /// <summary>
 /// The stand point is 1.15 units ahead along the player's flattened view, falling back to the
 /// body's forward when the view is nearly vertical; if a linecast at one unit of height hits the
 /// Default layer, the model stays where it is. captureYaw faces the player, so a player directly
 /// on the negative z side gives atan2(0, -1) = 180 degrees. Only the captured player's own client
 /// freezes its controller, and only the host freezes the enemy.
 /// </summary>
 internal bool BeginCapture(PlayerAvatar target,float duration,int token){if(!ready||!target||!capture.Begin(duration))return false;capturedPlayer=target;captureToken=token;capturedViewId=target.photonView?target.photonView.ViewID:0;throwApplied=false;Vector3 lookDirection=target.localCamera?target.localCamera.transform.forward:target.transform.forward;lookDirection.y=0;if(lookDirection.sqrMagnitude<0.01f)lookDirection=target.transform.forward;lookDirection.y=0;lookDirection.Normalize();Vector3 candidateTarget=target.transform.position+lookDirection*1.15f;if(Physics.Linecast(target.transform.position+Vector3.up,candidateTarget+Vector3.up,floorMask,QueryTriggerInteraction.Ignore))candidateTarget=model.position;capturePosition=new Vector3(candidateTarget.x,model.position.y,candidateTarget.z);Vector3 toward=target.transform.position-capturePosition;captureYaw=Mathf.Atan2(toward.x,toward.z)*Mathf.Rad2Deg;PlayerController local=PlayerController.instance;if(local&&local.playerAvatarScript==target)(local.GetComponent<PlayerFreeze>()??local.gameObject.AddComponent<PlayerFreeze>()).Begin(local,duration,GetInstanceID());if(SemiFunc.IsMasterClientOrSingleplayer())enemy.Freeze(duration);Plugin.Instance?.ReportInfo("Jenny freeze-and-crouch started for "+duration+" seconds.");return true;}
 /// <summary>
 /// Rejects stale tokens, repeated finishes and a different player view, so a capture is released
 /// at most once. A living player gets a 0.40 s toss pose, and motion restarts from the model's
 /// current position and yaw minus the configured yaw offset so it does not jump back.
 /// </summary>
 internal bool FinishCapture(PlayerAvatar target,int token,Vector3 velocity){if(token!=captureToken||throwApplied||!target||(target.photonView&&target.photonView.ViewID!=capturedViewId))return false;throwApplied=true;capture.Cancel();if(Alive(target))tossPoseUntil=Time.time+0.40f;if(model)motion.Reset(model.position.x,model.position.z,model.eulerAngles.y-Plugin.Instance.Yaw.Value);ReleaseCapturedPlayer();Plugin.Instance?.ReportInfo("Jenny released capture "+token+" with throw impulse "+velocity);return true;}
 /// <summary>
 /// Host only; the tumble component is read from the avatar's private field and then searched for
 /// among its children, inactive ones included.
 /// </summary>
 internal void ThrowAsBall(PlayerAvatar target,Vector3 velocity){if(!SemiFunc.IsMasterClientOrSingleplayer()||!Alive(target))return;PlayerTumble tumble=AccessTools.Field(typeof(PlayerAvatar),"tumble")?.GetValue(target) as PlayerTumble;if(!tumble)tumble=target.GetComponentInChildren<PlayerTumble>(true);
 // The target velocity is scaled by the tumble body's mass, or by 1 when no body is found, before
 // it is passed to TumbleForce.
 if(!tumble){Plugin.Instance?.ReportInfo("Jenny ball launch skipped: native PlayerTumble was not found.");return;}tumble.TumbleOverrideTime(Plugin.Instance.TumbleSeconds.Value);tumble.TumbleStunTime(Plugin.Instance.TumbleSeconds.Value);tumble.TumbleSet(true,false,false);Rigidbody body=AccessTools.Field(typeof(PlayerTumble),"rb")?.GetValue(tumble) as Rigidbody;tumble.TumbleForce(velocity*(body?body.mass:1f));Plugin.Instance?.ReportInfo("Jenny launched the player in ball form with target velocity "+velocity);}
 /// <summary>
 /// Throws horizontally from the model toward the player, falling back to the model's forward when
 /// they overlap; direction (1, 0, 0) with throw speed 8 and lift 4 gives (8, 4, 0). Retargeting
 /// runs even when the captured player is gone.
 /// </summary>
 void CompleteCapture(){PlayerAvatar target=capturedPlayer;if(target){Vector3 direction=target.transform.position-model.position;direction.y=0;if(direction.sqrMagnitude<0.01f){direction=model.forward;direction.y=0;}direction.Normalize();Vector3 velocity=direction*Plugin.Instance.ThrowSpeed.Value+Vector3.up*Plugin.Instance.ThrowLift.Value;Plugin.BroadcastFinish(this,target,captureToken,velocity);}RetargetAfter(target);}
 /// <summary>
 /// The victim is ignored for 8 s.
 /// </summary>
 void RetargetAfter(PlayerAvatar victim){previousVictim=victim;ignoreVictimUntil=Time.time+8f;lastContactPlayer=null;IEnumerable<PlayerAvatar> players=GameDirector.instance?PlayersField?.GetValue(GameDirector.instance) as IEnumerable<PlayerAvatar>:null;ICollection<string> blocked=EnemyDirector.instance?NoVisionField?.GetValue(EnemyDirector.instance) as ICollection<string>:null;PlayerAvatar selected=null;float selectedSquaredDistance=float.PositiveInfinity;if(players!=null)foreach(PlayerAvatar candidate in players){if(!Alive(candidate))continue;bool visionBlocked=blocked!=null&&blocked.Contains(SteamField?.GetValue(candidate) as string);Vector3 offset=candidate.transform.position-model.position;float squaredDistance=offset.sqrMagnitude;
 // A candidate that TargetChoice.Better prefers must also have a clear linecast at one unit of
 // height on the Default layer, and, when the agent is usable, a complete navmesh path; without a
 // usable agent, line of sight alone is enough.
 if(TargetChoice.Better(!visionBlocked,candidate==victim,squaredDistance,Plugin.Instance.RetargetRadius.Value,selectedSquaredDistance)){Vector3 from=enemy.transform.position+Vector3.up,to=candidate.transform.position+Vector3.up;NavMeshPath path=new NavMeshPath();if(!Physics.Linecast(from,to,floorMask,QueryTriggerInteraction.Ignore)&&(!navigation||!navigation.isActiveAndEnabled||!navigation.isOnNavMesh||navigation.CalculatePath(candidate.transform.position,path)&&path.status==NavMeshPathStatus.PathComplete)){selected=candidate;selectedSquaredDistance=squaredDistance;}}}
 // With no eligible candidate, the enemy's target avatar and view id are cleared through
 // reflection and it goes back to roaming.
 if(selected){enemy.SetChaseTarget(selected);enemy.SetChaseTimer();Plugin.Instance.ReportInfo("Jenny switched pursuit to another nearby player after throwing the previous victim.");}
 else{AccessTools.Field(typeof(Enemy),"TargetPlayerAvatar")?.SetValue(enemy,null);AccessTools.Field(typeof(Enemy),"TargetPlayerViewID")?.SetValue(enemy,-1);enemy.CurrentState=EnemyState.Roaming;Plugin.Instance.ReportInfo("Jenny found no other eligible nearby player; returning to roaming.");}}
 /// <summary>
 /// Releases only the freeze owned by this instance id, matching the id passed to
 /// PlayerFreeze.Begin, and always forgets the captured player.
 /// </summary>
 void ReleaseCapturedPlayer(){PlayerController local=PlayerController.instance;if(local&&capturedPlayer&&local.playerAvatarScript==capturedPlayer)local.GetComponent<PlayerFreeze>()?.ReleaseOwner(GetInstanceID());capturedPlayer=null;}
 /// <summary>
 /// Native combat events ending in "Start" trigger the attack playback unless the Attack clip is
 /// already playing.
 /// </summary>
 internal static void AttackEvent(EnemyHeadAnimationSystem system,string name){if(!instances.TryGetValue(system,out Replacement item)||!item||!item.ready)return;if(name.EndsWith("Start")&&item.current!="Attack")item.attackPlayback.Signal();Plugin.Instance?.ReportInfo("Headman combat event: "+name);}
 /// <summary>
 /// When replacing, animators always animate and skinned meshes update offscreen; when not, each
 /// one gets back the value recorded in Start.
 /// </summary>
 void PreserveAnimatorUpdates(bool replacing){foreach(KeyValuePair<Animator,AnimatorCullingMode> entry in originalCulling)if(entry.Key)entry.Key.cullingMode=replacing?AnimatorCullingMode.AlwaysAnimate:entry.Value;foreach(KeyValuePair<SkinnedMeshRenderer,bool> entry in originalOffscreen)if(entry.Key)entry.Key.updateWhenOffscreen=replacing||entry.Value;}
 /// <summary>
 /// Any exception during setup is reported, everything built so far is undone by Cleanup, and the
 /// component disables itself; without a plugin or asset it disables itself quietly.
 /// </summary>
 void Start(){try{var plugin=Plugin.Instance;if(!plugin||plugin.Asset==null){enabled=false;return;}asset=plugin.Asset;controller=GetComponent<EnemyHeadController>();enemy=controller.GetComponentInParent<Enemy>();nativeVision=enemy?AccessTools.Field(typeof(Enemy),"Vision")?.GetValue(enemy) as EnemyVision:null;if(!controller.Visual||!controller.AnimationSystem)throw new InvalidOperationException("Headman visual references are missing.");
 // The visual root is the enclosing EnemyParent, else the enemy, else the controller; it also
 // becomes owningRoot, whose colliders FindFloor skips. The navigation agent is reached through
 // two reflected fields.
 EnemyParent parent=controller.GetComponentInParent<EnemyParent>();Transform visualRoot=parent?parent.transform:enemy?enemy.transform:controller.transform;owningRoot=visualRoot;EnemyNavMeshAgent nativeNavigation=enemy?AccessTools.Field(typeof(Enemy),"NavMeshAgent")?.GetValue(enemy) as EnemyNavMeshAgent:null;if(nativeNavigation)navigation=AccessTools.Field(typeof(EnemyNavMeshAgent),"Agent")?.GetValue(nativeNavigation) as NavMeshAgent;
 // Renderers and animators are collected from several roots that may overlap, so a set removes
 // duplicates. Only mesh and skinned renderers are kept, excluding those belonging to another
 // EnemyParent and those under replacement geometry, and their original flags are recorded.
 movementSource=controller.Visual.FollowPosition?controller.Visual.FollowPosition:enemy.transform;floorMask=LayerMask.GetMask("Default");Transform[] roots={visualRoot,controller.transform,controller.Visual.transform,controller.AnimationTransform,controller.HairParent,controller.AnimationSystem.Animator?controller.AnimationSystem.Animator.transform:null};HashSet<Renderer> discovered=new HashSet<Renderer>();foreach(Transform r in roots)if(r){foreach(Renderer item in r.GetComponentsInChildren<Renderer>(true))discovered.Add(item);foreach(Animator animator in r.GetComponentsInChildren<Animator>(true))if(!originalCulling.ContainsKey(animator))originalCulling.Add(animator,animator.cullingMode);}if(controller.AnimationSystem.Animator&&!originalCulling.ContainsKey(controller.AnimationSystem.Animator))originalCulling.Add(controller.AnimationSystem.Animator,controller.AnimationSystem.Animator.cullingMode);originals=new Renderer[discovered.Count];discovered.CopyTo(originals);List<Renderer> kept=new List<Renderer>();foreach(Renderer render in originals){if(render is MeshRenderer||render is SkinnedMeshRenderer){EnemyParent owner=render.GetComponentInParent<EnemyParent>();if(parent&&owner&&owner!=parent)continue;if(render.GetComponentInParent<ReplacementGeometry>())continue;kept.Add(render);originalForceOff.Add(render,render.forceRenderingOff);if(render is SkinnedMeshRenderer skinned)originalOffscreen.Add(skinned,skinned.updateWhenOffscreen);}}originals=kept.ToArray();
 // Shader choice is Standard, then the URP Lit shader, then a copy of the first original's
 // material; the asset texture is assigned under every common main texture name the material has,
 // with alpha testing on.
 if(originals.Length==0)throw new InvalidOperationException("No original Headman meshes found.");var shader=Shader.Find("Standard")??Shader.Find("Universal Render Pipeline/Lit");material=shader?new Material(shader):originals[0].sharedMaterial?new Material(originals[0].sharedMaterial):throw new InvalidOperationException("No usable character shader found.");material.name="LandevexArmoredMaterial";foreach(string property in new[]{"_MainTex","_BaseMap","_BaseColorMap","_AlbedoTex"})if(material.HasProperty(property))material.SetTexture(property,asset.Texture);if(material.HasProperty("_Color"))material.SetColor("_Color",Color.white);if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",Color.white);if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",0);if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",0.12f);if(material.HasProperty("_Cutoff"))material.SetFloat("_Cutoff",0.05f);material.EnableKeyword("_ALPHATEST_ON");
 // The model starts inactive and carries the ReplacementGeometry marker, which keeps its renderers
 // out of the original renderer scan.
 model=new GameObject("JennyHeadmanVisual").transform;model.gameObject.AddComponent<ReplacementGeometry>();model.gameObject.SetActive(false);joints=new Transform[asset.Parts.Length];
 // A negative parent index hangs a joint off the model root; any other index must name an earlier
 // part, because later joints are still null at this point.
 for(int i=0;i<joints.Length;i++){var part=asset.Parts[i];var go=new GameObject(part.Name);joints[i]=go.transform;joints[i].SetParent(part.Parent<0?model:joints[part.Parent],false);joints[i].localPosition=part.Bind;
 // Rigid mode gives each part its own mesh renderer, and the two shin parts are remembered as
 // feet.
 if(asset.SkinWeights==null){go.AddComponent<MeshFilter>().sharedMesh=part.Mesh;var element=go.AddComponent<MeshRenderer>();element.sharedMaterial=material;if(part.Name=="ShinL"||part.Name=="ShinR")feet.Add(element);} }
 // Skinned mode draws part 0's mesh with every joint as a bone and fixed local bounds, and
 // collects grabbable objects under the root plus the enemy's rigidbody carrier so grabs can dent
 // the mesh.
 if(asset.SkinWeights!=null){var skinned=new GameObject("JennySkinnedGeometry");skinned.transform.SetParent(model,false);var smr=skinned.AddComponent<SkinnedMeshRenderer>();smr.sharedMesh=asset.Parts[0].Mesh;smr.bones=joints;smr.rootBone=joints[0];smr.sharedMaterial=material;smr.quality=SkinQuality.Bone4;smr.updateWhenOffscreen=true;smr.localBounds=new Bounds(new Vector3(0,1.1f,0),new Vector3(4,5,4));skinMatrices=new Matrix4x4[joints.Length];HashSet<PhysGrabObject> grabbable=new HashSet<PhysGrabObject>(visualRoot.GetComponentsInChildren<PhysGrabObject>(true));EnemyRigidbody rigidbody=AccessTools.Field(typeof(Enemy),"Rigidbody")?.GetValue(enemy) as EnemyRigidbody;PhysGrabObject carrier=rigidbody?AccessTools.Field(typeof(EnemyRigidbody),"physGrabObject")?.GetValue(rigidbody) as PhysGrabObject:null;if(carrier)grabbable.Add(carrier);PhysGrabObject[] grabObjects=new PhysGrabObject[grabbable.Count];grabbable.CopyTo(grabObjects);grabIndentation=new GrabIndentation(asset,joints,smr,grabObjects);plugin.ReportInfo("Grab indentation ready: "+grabIndentation.ChestVertices+" weighted chest vertices, "+grabIndentation.GrabObjects+" native grabbable objects.");}
 secondaryMotion=new SecondaryMotion(joints,asset.Parts);
 // Needs at least three parts; with fewer, the index throws and Start falls back to cleanup.
 HeadmanVoice.Attach(controller,joints[2]);
 nativeAttackTrigger=AccessTools.Field(typeof(EnemyHeadAnimationSystem),"EnemyTriggerAttack")?.GetValue(controller.AnimationSystem) as EnemyTriggerAttack;
 // The relay is a kinematic trigger capsule on the native trigger's layer, 2.34 units tall and
 // centred at 1.17 so it spans the model from feet to head at unit scale; the native OnTriggerStay
 // is bound as a delegate so the relay can feed contacts to it.
 if(nativeAttackTrigger){GameObject relay=new GameObject("JennyAttackContact");relay.transform.SetParent(model,false);relay.layer=nativeAttackTrigger.gameObject.layer;relay.tag="Enemy";CapsuleCollider capsule=relay.AddComponent<CapsuleCollider>();capsule.isTrigger=true;capsule.center=new Vector3(0,1.17f,0);capsule.height=2.34f;capsule.radius=0.65f;Rigidbody body=relay.AddComponent<Rigidbody>();body.isKinematic=true;body.useGravity=false;AttackContactRelay targetRelay=relay.AddComponent<AttackContactRelay>();System.Action<Collider> nativeStay=(System.Action<Collider>)Delegate.CreateDelegate(typeof(System.Action<Collider>),nativeAttackTrigger,AccessTools.Method(typeof(EnemyTriggerAttack),"OnTriggerStay"));FieldInfo requestedField=AccessTools.Field(typeof(EnemyTriggerAttack),"Attack");
 // After the native check runs, a set Attack flag records the touching player and time for
 // AllowNativeBite; contact diagnostics are reported at most every 3 s.
 targetRelay.Stay=other=>{nativeStay(other);bool requested=requestedField!=null&&(bool)requestedField.GetValue(nativeAttackTrigger);if(requested){PlayerTrigger trigger=other.GetComponent<PlayerTrigger>();lastContactPlayer=trigger?AccessTools.Field(typeof(PlayerTrigger),"PlayerAvatar")?.GetValue(trigger) as PlayerAvatar:null;lastContactAt=Time.time;}if(Time.time>=nextContactDiagnostic){Plugin.Instance?.ReportInfo("Jenny player contact: nativeState="+enemy.CurrentState+", nativeAttackRequested="+requested);nextContactDiagnostic=Time.time+3;}};
 // Contacts are relayed only while the plugin is on, the native trigger is active, and the enemy
 // is neither capturing, stunned nor frozen. The instance is registered only after every setup
 // step has succeeded.
 targetRelay.CanRelay=()=>ready&&Plugin.Instance&&Plugin.Instance.Enabled.Value&&nativeAttackTrigger&&nativeAttackTrigger.isActiveAndEnabled&&enemy&&!capture.Active&&!enemy.IsStunned()&&enemy.FreezeTimer<=0f;plugin.ReportInfo("Jenny body-contact sensor connected to native Headman attack checks. Native sensor position="+nativeAttackTrigger.transform.position);}else plugin.ReportInfo("Native Headman attack sensor was not found; body-contact relay unavailable.");ready=true;instances[controller.AnimationSystem]=this;PreserveAnimatorUpdates(plugin.Enabled.Value);plugin.ReportInfo("Replaced Headman under '"+visualRoot.name+"': "+originals.Length+" original mesh renderers, "+joints.Length+" Jenny joints. Grounded movement tracking enabled.");}catch(Exception ex){Plugin.Instance?.Report(ex);Cleanup();enabled=false;}}
 /// <summary>
 /// Capture completion is acted on by the host only, and only with freeze attacks on; losing the
 /// captured player cancels the capture, and any capture that ends this frame releases the freeze
 /// and restarts motion from the model.
 /// </summary>
 void LateUpdate(){if(!ready||!Plugin.Instance||!enemy)return;bool wasCapturing=capture.Active;capture.Step(Time.deltaTime);if(capture.TryConsumeCompletion()&&SemiFunc.IsMasterClientOrSingleplayer()&&Plugin.Instance.Enabled.Value&&Plugin.Instance.FreezeAttack.Value)CompleteCapture();if(capture.Active&&!capturedPlayer)capture.Cancel();if(wasCapturing&&!capture.Active&&model){ReleaseCapturedPlayer();motion.Reset(model.position.x,model.position.z,model.eulerAngles.y-Plugin.Instance.Yaw.Value);}
 // When the plugin is off, the originals get back their own flags and the model hides; when on,
 // the model is shown only while some original renderer is enabled and active, so it follows
 // native visibility.
 bool visible=Plugin.Instance.Enabled.Value;PreserveAnimatorUpdates(visible);foreach(Renderer render in originals)if(render)render.forceRenderingOff=visible||originalForceOff[render];if(!visible){model.gameObject.SetActive(false);tracking=false;capture.Cancel();ReleaseCapturedPlayer();return;}bool native=false;foreach(Renderer render in originals)if(render&&render.enabled&&render.gameObject.activeInHierarchy){native=true;break;}model.gameObject.SetActive(native);if(!native){tracking=false;capture.Cancel();ReleaseCapturedPlayer();return;}
 // Position comes from the follow point, else the usable agent, else the enemy; the first frame of
 // tracking resets motion, keeping the previous heading once one exists.
 float delta=Time.deltaTime;bool navigationUsable=navigation&&navigation.isActiveAndEnabled&&navigation.isOnNavMesh;Vector3 source=movementSource?movementSource.position:navigationUsable?navigation.transform.position:enemy.transform.position;if(!tracking){motion.Reset(source.x,source.z,headingInitialized?motion.Yaw:enemy.transform.eulerAngles.y);headingInitialized=true;floorKnown=false;tracking=true;attackPlayback.Reset();secondaryMotion?.Reset();}
 bool heldByPlayer=grabIndentation!=null&&grabIndentation.Held;
 bool stunnedOrFrozen=heldByPlayer||enemy.IsStunned()||enemy.FreezeTimer>0;
 // A velocity below a squared 0.02 (about 0.14 units per second) counts as standing still; a
 // snapped position forces a fresh floor reading.
 Vector3 velocity=navigationUsable?navigation.desiredVelocity:Vector3.zero;if(navigationUsable&&velocity.sqrMagnitude<0.02f)velocity=navigation.velocity;if(navigationUsable&&velocity.sqrMagnitude<0.02f)stunnedOrFrozen=true;motion.Step(source.x,source.z,delta,velocity.x,velocity.z,navigationUsable,stunnedOrFrozen);if(motion.Snapped)floorKnown=false;
 // During a transition the next state is checked too, so an attack counts from the moment the
 // transition starts.
 Animator animator=controller.AnimationSystem.Animator;AnimatorStateInfo state=animator?animator.GetCurrentAnimatorStateInfo(0):default(AnimatorStateInfo);bool nativeAttack=animator&&IsAttackState(state);if(animator&&!nativeAttack&&animator.IsInTransition(0)){AnimatorStateInfo nextState=animator.GetNextAnimatorStateInfo(0);if(IsAttackState(nextState)){state=nextState;nativeAttack=true;}}
 bool stunned=enemy.IsStunned();bool attacking=attackPlayback.Step(delta,nativeAttack,state.normalizedTime,asset.Clips["Attack"].Duration,enemy.FreezeTimer>0);
 if(Time.time>=nextDiagnostic){Plugin.Instance.ReportInfo("Headman combat state="+enemy.CurrentState+", stunned="+stunned+", animatorAttack="+nativeAttack+", animatorEnabled="+(animator&&animator.enabled)+", visionEnabled="+(nativeVision&&nativeVision.isActiveAndEnabled)+", body="+model.position+", nativeAttack="+(nativeAttackTrigger?nativeAttackTrigger.transform.position.ToString():"missing"));nextDiagnostic=Time.time+5;}
 // Priority is attack, then idle when stunned, held or frozen, then chase or walk while moving; a
 // capture forces Crouch and the toss window forces Attack.
 string desired=attacking?"Attack":stunned||heldByPlayer||enemy.FreezeTimer>0?"Idle":motion.Walking?enemy.CurrentState==EnemyState.Chase||enemy.CurrentState==EnemyState.ChaseSlow?"Chase":"Walk":"Idle";if(capture.Active)desired="Crouch";else if(Time.time<tossPoseUntil)desired="Attack";
 // Switching between looping clips keeps the phase: 0.6 s into a 1.2 s Walk is phase 0.5, so a 0.8
 // s Chase starts at 0.4 s; entering or leaving Attack starts at zero. Clip time stops while
 // frozen or stunned.
 if(desired!=current){bool resume=current!=""&&current!="Attack"&&desired!="Attack";clipTime=resume?Mathf.Repeat(clipTime/asset.Clips[current].Duration,1)*asset.Clips[desired].Duration:0;current=desired;}if(enemy.FreezeTimer<=0&&!enemy.IsStunned())clipTime+=delta;
 // The toss pose plays Attack from 35 % to 100 % of its length over 0.40 s; with 0.2 s left it
 // samples at Lerp(0.35, 1, 0.5) = 0.675 of the clip.
 float sampleTime=clipTime;if(attacking)sampleTime=attackPlayback.Time;if(capture.Active)sampleTime=Mathf.Min(capture.Elapsed,asset.Clips["Crouch"].Duration);else if(Time.time<tossPoseUntil)sampleTime=Mathf.Lerp(0.35f,1,1-(tossPoseUntil-Time.time)/0.40f)*asset.Clips["Attack"].Duration;
 // The blend weight 1 - exp(-20 * delta) is about 0.28 at 60 frames per second; a configured
 // height of 2.34581 gives scale 1.
 asset.Clips[current].Sample(sampleTime,joints,asset.Parts,1-Mathf.Exp(-20*delta));float scale=Plugin.Instance.Height.Value/2.34581f;model.localScale=Vector3.one*scale;Quaternion rotation=Quaternion.Euler(0,motion.Yaw+Plugin.Instance.Yaw.Value,0);Vector3 planarPosition=new Vector3(motion.X,source.y,motion.Z);
 // During a capture the model slides toward its stand point with weight 1 - exp(-15 * delta) and
 // faces the player.
 if(capture.Active){planarPosition=Vector3.Lerp(model.position,capturePosition,1-Mathf.Exp(-delta*15));rotation=Quaternion.Euler(0,captureYaw+Plugin.Instance.Yaw.Value,0);}
 // Turning is capped at 300 degrees per second. A floor hit is taken directly the first time or
 // after a snap and smoothed otherwise; with no hit and no known floor, a navmesh point within 3
 // units or the source height is used. The model is then lifted so its lowest sole sits on the
 // floor plus the vertical offset.
 model.rotation=Quaternion.RotateTowards(model.rotation,rotation,300*delta);Vector3 column=new Vector3(planarPosition.x,source.y,planarPosition.z);if(FindFloor(column,out float sampledFloor)){floorY=!floorKnown||motion.Snapped?sampledFloor:Mathf.Lerp(floorY,sampledFloor,1-Mathf.Exp(-delta*22));floorKnown=true;}else if(!floorKnown){floorY=NavMesh.SamplePosition(column,out NavMeshHit navHit,3,NavMesh.AllAreas)?navHit.position.y:source.y;floorKnown=true;}model.position=new Vector3(planarPosition.x,floorY,planarPosition.z);float soleY=float.PositiveInfinity;if(asset.SkinWeights!=null){soleY=asset.SoleHeight(joints,skinMatrices);}else foreach(Renderer element in feet)if(element)soleY=Mathf.Min(soleY,element.bounds.min.y);if(!float.IsInfinity(soleY))model.position+=Vector3.up*(floorY-soleY+Plugin.Instance.VerticalOffset.Value);
 // Walk and chase give a phase of two full cycles per clip starting at -pi, and a speed fraction
 // that reaches 1 at 0.8 units per second; other clips pass zero for both.
 bool locomotion=current=="Walk"||current=="Chase";float cyclePhase=locomotion?sampleTime/asset.Clips[current].Duration*Mathf.PI*4-Mathf.PI:0,speedFraction=locomotion?Mathf.Clamp01(motion.Speed/.80f):0;secondaryMotion?.Step(delta,Plugin.Instance.JigglePhysics.Value,Plugin.Instance.JiggleStrength.Value,Plugin.Instance.JiggleDamping.Value,cyclePhase,speedFraction,Plugin.Instance.ChestStrength.Value,Plugin.Instance.ChestDamping.Value,Plugin.Instance.ChestSquish.Value);
 grabIndentation?.Step(delta,Plugin.Instance.GrabImprint.Value,Plugin.Instance.ImprintRadius.Value,Plugin.Instance.ImprintDepth.Value);}
 /// <summary>
 /// Accepts the native bite state names both with and without the space.
 /// </summary>
 static bool IsAttackState(AnimatorStateInfo state){return state.IsName("Chase Bite")||state.IsName("Idle Bite")||state.IsName("ChaseBite")||state.IsName("IdleBite");}
 /// <summary>
 /// Casts down 8 units from 0.6 above the point on the Default layer and keeps the nearest hit,
 /// skipping surfaces steeper than a normal y of 0.55, colliders with rigidbodies, and the enemy's
 /// own hierarchy.
 /// </summary>
 bool FindFloor(Vector3 position,out float y){int hitCount=Physics.RaycastNonAlloc(position+Vector3.up*.6f,Vector3.down,floorHits,8f,floorMask,QueryTriggerInteraction.Ignore);float bestDistance=float.PositiveInfinity;y=0;for(int i=0;i<hitCount;i++){RaycastHit hit=floorHits[i];Collider collider=hit.collider;if(!collider||hit.normal.y<.55f||collider.attachedRigidbody||collider.transform.IsChildOf(owningRoot)||hit.distance>=bestDistance)continue;bestDistance=hit.distance;y=hit.point.y;}return!float.IsInfinity(bestDistance);}
 /// <summary>
 /// Clears all tracking and capture state and restores animators and renderers, so re-enabling
 /// starts from a fresh reset.
 /// </summary>
 void OnDisable(){if(model)model.gameObject.SetActive(false);tracking=false;attackPlayback.Reset();capture.Cancel();ReleaseCapturedPlayer();previousVictim=null;ignoreVictimUntil=0;tossPoseUntil=0;secondaryMotion?.Reset();grabIndentation?.Reset();PreserveAnimatorUpdates(false);foreach(KeyValuePair<Renderer,bool> entry in originalForceOff)if(entry.Key)entry.Key.forceRenderingOff=entry.Value;}
 /// <summary>
 /// Runs from both Start failures and OnDestroy; besides OnDisable's reset it unregisters the
 /// instance and destroys the model and the material it created.
 /// </summary>
 internal void Cleanup(){OnDisable();ready=false;grabIndentation?.Dispose();grabIndentation=null;if(controller is not null&&controller.AnimationSystem is not null)instances.Remove(controller.AnimationSystem);if(model)UnityEngine.Object.Destroy(model.gameObject);if(material)UnityEngine.Object.Destroy(material);}
 void OnDestroy(){Cleanup();}
}
