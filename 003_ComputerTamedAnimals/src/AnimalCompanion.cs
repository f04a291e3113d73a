/*
 * Turns configured creatures into tamed companions that can carry a bareback rider and pull carts,
 * with all state kept in networked objects. A Harmony postfix on MonsterAI.Start calls AddTo,
 * which filters creatures, adds a Tameable with a configured diet when needed, and attaches
 * AnimalCompanion, which may build its own seat. Hitching is a handshake. RequestCart sends an RPC
 * to the animal's owner, who reserves the cart in the animal's ZDO and sends Connect to the cart's
 * owner. The cart owner writes the animal and driver ids and sends Follow back. On the cart owner,
 * CartHarness.FixedUpdate then drives a joint to a kinematic anchor that tracks the animal, and
 * calls Disconnect when any condition fails.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace Computer.TamedAnimals
{
    public sealed class AnimalCompanion : MonoBehaviour
    {
        /// <summary>
        /// These strings are both ZDO keys and RPC names, and the cart side reads them too, so both
        /// sides must use the same values.
        /// </summary>
        internal const string CartKey = "CTA.Cart", RequestRpc = "CTA.RequestCart", ReleaseRpc = "CTA.ReleaseCart", FollowRpc = "CTA.Follow";
        /// <summary>
        /// Process-wide set of prefixed keys such as "food:" or "ready:". Because HashSet.Add
        /// returns false for a duplicate, each warning or info line is written at most once.
        /// </summary>
        private static readonly HashSet<string> Reported = new();
        /// <summary>
        /// OwnSaddle is set only by CreateSeat. The riding and drop patches use it to tell this
        /// mod's seat apart from a real saddle.
        /// </summary>
        internal Character Character; internal MonsterAI Ai; internal Tameable Tame; internal ZNetView View; internal string Prefab; internal bool OwnSaddle;
        /// <summary>
        /// _nextCheck limits Update to one pass per second. _reservationUntil opens an 8-second
        /// window after a request is accepted, during which new requests are refused and stale-link
        /// cleanup waits.
        /// </summary>
        private float _reservationUntil, _nextCheck;

        internal static void AddTo(MonsterAI ai){
            // Returning early when a companion already exists keeps a repeated Start from adding a
            // second component.
            if(!Plugin.Settings.Enabled || ai.GetComponent<AnimalCompanion>()) return;
            if(!ai.TryGetComponent(out Humanoid character)||!ai.TryGetComponent(out ZNetView view)) return;
            // Players, bosses, flyers and creatures that avoid land are never enhanced, whatever
            // the lists say.
            if(character.IsPlayer()||character.IsBoss()||character.m_flying||ai.m_randomFly||ai.m_avoidLand||!view.IsValid()) return;
            string prefab=Utils.GetPrefabName(ai.gameObject); var c=Plugin.Settings;
            // A prefab qualifies by appearing in any one of the Extra, Riders or Pullers lists.
            bool eligible=c.Extra.Contains(prefab)||c.Riders.Contains(prefab)||c.Pullers.Contains(prefab);
            if(!eligible) return; Tameable tame=ai.GetComponent<Tameable>();
            // Creatures without their own Tameable get one only when listed in Extra and when at
            // least one configured food resolves.
            if(!tame){
                if(!c.Extra.Contains(prefab)) return;
                // Food names are looked up in ObjectDB, and only prefabs that carry an ItemDrop
                // are kept. A missing name is warned about once, and the other foods are still
                // used.
                List<ItemDrop> foods=new(); if(c.Foods.TryGetValue(prefab,out var names))foreach(string name in names){var item=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(name):null;if(item&&item.GetComponent<ItemDrop>())foods.Add(item.GetComponent<ItemDrop>());else if(Reported.Add("food:"+name))Plugin.Warn("Food prefab not found: "+name);}
                if(foods.Count==0){if(Reported.Add("diet:"+prefab))Plugin.Warn($"No valid food configured for {prefab}; taming was not added.");return;}
                // The consume search range is raised to at least 10, so a prefab with 4 ends up
                // with 10.
                ai.m_consumeItems=foods;ai.m_consumeSearchRange=Mathf.Max(10,ai.m_consumeSearchRange);tame=ai.gameObject.AddComponent<Tameable>();
                tame.m_tamingTime=c.TamingTime;tame.m_fedDuration=c.FedTime;
                // Tamed, soothe and pet effects are copied from the Boar prefab's Tameable when
                // that prefab exists. Otherwise they stay at their defaults.
                var boar=ZNetScene.instance.GetPrefab("Boar");var source=boar?boar.GetComponent<Tameable>():null;
                if(source){tame.m_tamedEffect=source.m_tamedEffect;tame.m_sootheEffect=source.m_sootheEffect;tame.m_petEffect=source.m_petEffect;}
            }
            // The new or existing Tameable is assigned to MonsterAI's own field through the
            // GameApi accessor and marked commandable.
            GameApi.AiTame.Invoke(ai)=tame;tame.m_commandable=true;
            var companion=ai.gameObject.AddComponent<AnimalCompanion>();
            companion.Character=character;companion.Ai=ai;companion.Tame=tame;companion.View=view;companion.Prefab=prefab;companion.Initialize();
        }
        private void Initialize(){
            // RPCs are registered on every peer's instance. Each handler checks ownership itself
            // before it acts.
            View.Register<ZDOID,ZDOID>(RequestRpc,RequestCartRpc);View.Register<ZDOID>(ReleaseRpc,ReleaseCartRpc);View.Register<ZDOID,ZDOID>(FollowRpc,FollowCartRpc);
            // A seat is built only when riding is enabled, the prefab is in Riders, and the
            // Tameable has no saddle of its own.
            if(Plugin.Settings.Riding&&Plugin.Settings.Riders.Contains(Prefab)&&!Tame.m_saddle)CreateSeat();
            if(Reported.Add("ready:"+Prefab))Plugin.Log.LogInfo("Enabled creature: "+Prefab);
        }
        private void CreateSeat(){
            // The seat object starts inactive, so its components are configured before Unity runs
            // their Awake and OnEnable. It is activated last, at the end of CreateSeat.
            var seatGo=new GameObject("CTA_BarebackSeat");seatGo.SetActive(false);seatGo.transform.SetParent(transform,false);
            var attach=new GameObject("AttachPoint").transform;attach.SetParent(seatGo.transform,false);
            if(Plugin.Settings.Offsets.TryGetValue(Prefab,out var offset))attach.localPosition=new Vector3(offset[0],offset[1],offset[2]);
            else{var collider=GetComponent<CapsuleCollider>();attach.localPosition=collider?collider.center+Vector3.up*collider.height*.35f:Vector3.up;}
            // The detach offset sets the dismounting rider down one unit beyond the creature's
            // radius to the side, half a unit up.
            var seat=seatGo.AddComponent<Sadle>();seat.m_attachPoint=attach;seat.m_hoverText=Character.m_name;seat.m_maxUseRange=10;seat.m_detachOffset=new Vector3(Character.GetRadius()+1f,.5f,0f);
            // The mount animation and icon are borrowed from the Lox prefab's saddle when it is
            // found.
            var loxPrefab=ZNetScene.instance.GetPrefab("Lox");var donor=loxPrefab?loxPrefab.GetComponent<Tameable>()?.m_saddle:null;if(donor){seat.m_attachAnimation=donor.m_attachAnimation;seat.m_mountIcon=donor.m_mountIcon;}
            // Turning off saddle drop on death, together with the DropSaddle prefix, keeps this
            // seat from ever being dropped as an item.
            Tame.m_saddle=seat;Tame.m_dropSaddleOnDeath=false;OwnSaddle=true;seatGo.SetActive(true);
        }
        private void Update(){
            // Only the owner edits the ZDO, and at most once per second.
            if(!View||!View.IsValid()||!View.IsOwner()||Time.time<_nextCheck)return;_nextCheck=Time.time+1;
            // The non-hunting, non-despawning, non-event flags are reapplied on every check while
            // the creature is tamed.
            if(Character.IsTamed()){Ai.SetHuntPlayer(false);Ai.SetDespawnInDay(false);Ai.SetEventCreature(false);}
            // Cleanup of a stale cart link waits until the reservation expires, which gives the
            // cart owner time to write its back-reference.
            ZDOID cartId=View.GetZDO().GetZDOID(CartKey);if(cartId.IsNone()||Time.time<_reservationUntil)return;
            // The link is dropped when the cart's ZDO is gone or no longer names this animal in
            // "CTA.Animal".
            var z=ZDOMan.instance.GetZDO(cartId);if(z==null||z.GetZDOID("CTA.Animal")!=Character.GetZDOID())View.GetZDO().Set(CartKey,ZDOID.None);
        }
        internal bool CanPull=>Plugin.Settings.Carts&&Character&&!Character.IsDead()&&Character.IsTamed()&&Plugin.Settings.Pullers.Contains(Prefab)&&!Character.IsFlying()&&!Ai.m_avoidLand;
        internal bool CanRide=>Plugin.Settings.Riding&&Character&&!Character.IsDead()&&Character.IsTamed()&&Plugin.Settings.Riders.Contains(Prefab)&&Tame&&Tame.m_saddle&&Tame.m_saddle.isActiveAndEnabled;
        /// <summary>
        /// Linear scan of every live cart, so this is true on any peer whose cart ZDO names this
        /// animal.
        /// </summary>
        internal bool IsHauling=>View&&View.IsValid()&&CartHarness.FindFor(Character.GetZDOID())!=null;
        /// <summary>
        /// Sent with the cart's ZDO id and the player's id. Only the animal's owner acts on it,
        /// because the handler returns otherwise.
        /// </summary>
        internal void RequestCart(CartHarness cart,Player player){View.InvokeRPC(RequestRpc,cart.View.GetZDO().m_uid,player.GetZDOID());}
        private void RequestCartRpc(long sender,ZDOID cartId,ZDOID playerId){
            // The player comes from GameApi.Requester, with the sender, the player id, this
            // animal's position and a 10 m radius. A null player or an invalid cart aborts
            // silently.
            if(!View.IsValid()||!View.IsOwner()||!CanPull)return;var player=GameApi.Requester(sender,playerId,transform.position,10f);var prefab=ZNetScene.instance.FindInstance(cartId);var cart=prefab?prefab.GetComponent<CartHarness>():null;if(!player||!cart||!cart.View.IsValid())return;
            // Refused while reserved, while already linked to a cart that names this animal, while
            // the cart is linked or in use, when the player is more than 10 m from the cart, or
            // when the cart's attach point is beyond HitchRange from HitchPosition.
            var oldZ=View.GetZDO().GetZDOID(CartKey);var old=oldZ.IsNone()?null:ZDOMan.instance.GetZDO(oldZ);bool reserved=Time.time<_reservationUntil||(old!=null&&old.GetZDOID("CTA.Animal")==Character.GetZDOID())||cart.HasLink||cart.Cart.InUse()||Vector3.Distance(player.transform.position,cart.transform.position)>10||Vector3.Distance(cart.Cart.m_attachPoint.position,HitchPosition)>Plugin.Settings.HitchRange;
            if(reserved){cart.Reply(sender,"Cannot hitch: move the cart shafts closer, and detach any existing hitch first.");return;}
            // The cart id is written and the reservation started before Connect is sent, so a
            // second request arriving meanwhile is refused.
            View.GetZDO().Set(CartKey,cartId);_reservationUntil=Time.time+8;cart.View.InvokeRPC(CartHarness.ConnectRpc,Character.GetZDOID(),playerId);
        }
        /// <summary>
        /// Accepted only for the currently reserved cart, and, when its ZDO exists, only from that
        /// cart's owner. Clearing _reservationUntil lets a new request proceed at once.
        /// </summary>
        private void ReleaseCartRpc(long sender,ZDOID cartId){if(!View.IsValid()||!View.IsOwner()||View.GetZDO().GetZDOID(CartKey)!=cartId)return;var z=ZDOMan.instance.GetZDO(cartId);if(z!=null&&z.GetOwner()!=sender)return;View.GetZDO().Set(CartKey,ZDOID.None);_reservationUntil=0;}
        private void FollowCartRpc(long sender,ZDOID cartId,ZDOID playerId){
            // Only the owner of the reserved cart can trigger following, which ties this RPC to
            // the Connect that succeeded.
            if(!View.IsValid()||!View.IsOwner()||!CanPull)return;var z=ZDOMan.instance.GetZDO(cartId);if(z==null||z.GetOwner()!=sender||View.GetZDO().GetZDOID(CartKey)!=cartId)return;
            // The player must be alive and within 12 m of the animal.
            var prefab=ZNetScene.instance.FindInstance(playerId);var player=prefab?prefab.GetComponent<Player>():null;if(!player||player.IsDead()||Vector3.Distance(player.transform.position,transform.position)>12)return;
            // Follow state is stored in the ZDO's follow field as the player's name.
            Ai.ResetPatrolPoint();Ai.SetFollowTarget(player.gameObject);View.GetZDO().Set(ZDOVars.s_follow,player.GetPlayerName());
        }
        /// <summary>
        /// A point behind the animal at 35% of its height, clamped to 0.45–1.6, and at least 0.6
        /// back. For example, height 2 and radius 0.5 give local (0, 0.7, -0.6), while height 6
        /// gives a y of 1.6.
        /// </summary>
        internal Vector3 HitchPosition=>transform.TransformPoint(new Vector3(0,Mathf.Clamp(Character.GetHeight()*.35f,.45f,1.6f),-Mathf.Max(.6f,Character.GetRadius())));
        /// <summary>
        /// A local player still riding this creature's saddle is taken off it before the creature
        /// goes away.
        /// </summary>
        private void OnDestroy(){var player=Player.m_localPlayer;if(player&&player.GetDoodadController() is Sadle seat&&seat==Tame?.m_saddle)player.StopDoodadControl();}
    }
    public sealed class CartHarness : MonoBehaviour
    {
        internal const string AnimalKey="CTA.Animal", DriverKey="CTA.Driver", ConnectRpc="CTA.Connect";
        private const string DetachRpc="CTA.Detach", MessageRpc="CTA.Message";
        /// <summary>
        /// Registry read by FindFor. Entries are added only in a valid Awake and removed in
        /// OnDestroy.
        /// </summary>
        private static readonly HashSet<CartHarness> Instances=new();
        /// <summary>
        /// Collider pairs whose collisions this harness turned off, kept so ClearLocal can turn
        /// exactly those back on.
        /// </summary>
        private readonly List<(Collider,Collider)> _ignored=new List<(Collider, Collider)>();
        internal Vagon Cart;internal ZNetView View;private AnimalCompanion _animal;private Rigidbody _anchor;private ConfigurableJoint _joint;private float _missingSince;
        /// <summary>
        /// Reads only the shared ZDO, so it holds on every peer. IsConnected also needs the local
        /// joint, which exists only on the cart's owner.
        /// </summary>
        internal bool HasLink{get{return View&&View.IsValid()&&!View.GetZDO().GetZDOID(AnimalKey).IsNone();}}
        internal bool IsConnected=>HasLink&&_joint&&_anchor&&_joint.connectedBody==_anchor&&_animal&&_animal.CanPull&&Vector3.Distance(Cart.m_attachPoint.position,_animal.HitchPosition)<Plugin.Settings.BreakDistance;
        internal bool Protects=>Plugin.Settings.Protection&&IsConnected;
        internal bool IsOurAnchor(GameObject go)=>_anchor&&go==_anchor.gameObject;
        /// <summary>
        /// Carts missing a Vagon or a valid view are disabled and never registered.
        /// </summary>
        private void Awake(){Cart=GetComponent<Vagon>();View=GetComponent<ZNetView>();if(!Cart||!View||!View.IsValid()){enabled=false;return;}
            Instances.Add(this);View.Register<ZDOID,ZDOID>(ConnectRpc,Connect);View.Register<ZDOID>(DetachRpc,DetachRequest);View.Register<string>(MessageRpc,ReceiveMessage);}
        internal static CartHarness FindFor(ZDOID animalId){foreach(var cart in Instances) if(cart&&cart.HasLink&&cart.View.GetZDO().GetZDOID(AnimalKey)==animalId)return cart;return null;}
        internal void RequestDetach(Player player){View.InvokeRPC(DetachRpc,player.GetZDOID());}
        internal void Reply(long peer,string message){View.InvokeRPC(peer,MessageRpc,message);}
        /// <summary>
        /// Messages longer than 240 characters are ignored.
        /// </summary>
        private void ReceiveMessage(long sender,string message){if(message.Length<=240)Plugin.Say(message);}
        private void Connect(long sender,ZDOID animalId,ZDOID playerId){
            if(!View.IsValid()||!View.IsOwner())return;var prefab=ZNetScene.instance.FindInstance(animalId);var animal=prefab?prefab.GetComponent<AnimalCompanion>():null;var playerPrefab=ZNetScene.instance.FindInstance(playerId);var player=playerPrefab?playerPrefab.GetComponent<Player>():null;
            // The animal's owner must be the sender, since that peer sends Connect after
            // reserving.
            if(!animal||!animal.View.IsValid()||animal.Character.GetOwner()!=sender)return;
            // Any failed check releases the animal's reservation and, when the player resolved,
            // tells them why.
            if(!player||player.IsDead()||player.IsTeleporting()||!animal.CanPull||HasLink||Cart.InUse()||FindFor(animalId)!=null||Vector3.Distance(player.transform.position,transform.position)>10||Vector3.Distance(player.transform.position,animal.transform.position)>10||Vector3.Distance(Cart.m_attachPoint.position,animal.HitchPosition)>Plugin.Settings.HitchRange){animal.View.InvokeRPC(AnimalCompanion.ReleaseRpc,View.GetZDO().m_uid);if(player)Reply(player.GetOwner(),"The cart could not connect. Move closer or detach its existing user.");return;}
            // The animal and driver ids are written before Follow is sent, so the animal's Update
            // already sees the back-reference.
            View.GetZDO().Set(AnimalKey,animalId);View.GetZDO().Set(DriverKey,playerId);
            animal.View.InvokeRPC(AnimalCompanion.FollowRpc,View.GetZDO().m_uid,playerId);Reply(player.GetOwner(),"Cart hitched. Your animal will follow; pet it to toggle follow/stay.");
        }
        /// <summary>
        /// Detach needs a requester within 10 m of the cart and is handled only by the cart's
        /// owner.
        /// </summary>
        private void DetachRequest(long sender,ZDOID playerId){if(!View.IsValid()||!View.IsOwner()||!GameApi.Requester(sender,playerId,transform.position,10f))return;Disconnect();Reply(sender,"Cart detached. Normal cart damage is restored.");}
        private void FixedUpdate(){
            if(!View||!View.IsValid()){ClearLocal();return;}
            if(!HasLink){ClearLocal();return;}ZDOID animalId=View.GetZDO().GetZDOID(AnimalKey);
            // The cached animal is resolved again whenever it is missing or its id no longer
            // matches the ZDO.
            if(!_animal||_animal.Character.GetZDOID()!=animalId){var animalObj=ZNetScene.instance.FindInstance(animalId);_animal=animalObj?animalObj.GetComponent<AnimalCompanion>():null;}
            // Non-owners never hold a joint.
            if(!View.IsOwner()){ClearLocal();return;}
            // An animal that cannot be found is given 5 seconds before the link is dropped. A
            // value of 0 in _missingSince means not missing.
            if(!_animal){ClearLocal();if(_missingSince==0)_missingSince=Time.time;if(Time.time-_missingSince>5)Disconnect();return;}_missingSince=0;
            var driverObj=ZNetScene.instance.FindInstance(View.GetZDO().GetZDOID(DriverKey));var driver=driverObj?driverObj.GetComponent<Player>():null;
            // The link breaks when the animal can no longer pull, when the driver dies, teleports
            // or strays more than 64 m, when there is neither a driver nor a rider, when the hitch
            // stretches beyond BreakDistance, or when the cart tips until its up vector's y falls
            // below 0.1.
            if(!_animal.CanPull||(driver&&(driver.IsDead()||driver.IsTeleporting()||Vector3.Distance(driver.transform.position,_animal.transform.position)>64))||(!driver&&!TameHasRider())||Vector3.Distance(Cart.m_attachPoint.position,_animal.HitchPosition)>Plugin.Settings.BreakDistance||transform.up.y<.1f){Disconnect();return;}
            // Cart ownership moves to the animal's owner, and the joint is dropped here, so the
            // new owner runs the physics next.
            long animalOwner=_animal.Character.GetOwner();if(animalOwner!=0&&animalOwner!=View.GetZDO().GetOwner()){ClearLocal();View.GetZDO().SetOwner(animalOwner);return;}
            // The joint is created lazily. The kinematic anchor is moved to HitchPosition every
            // physics step, and the joint pulls the cart after it.
            if(!_joint)CreateJoint();if(_anchor){_anchor.MovePosition(_animal.HitchPosition);_anchor.MoveRotation(_animal.transform.rotation);}
        }
        private bool TameHasRider()=>_animal&&_animal.Tame&&_animal.Tame.HaveRider();
        private void CreateJoint(){
            // ClearLocal runs first, so a harness never holds two joints or anchors.
            if(!_animal)return;ClearLocal();var go=new GameObject("CTA_CartHitch");go.transform.SetPositionAndRotation(_animal.HitchPosition,_animal.transform.rotation);_anchor=go.AddComponent<Rigidbody>();_anchor.isKinematic=true;_anchor.useGravity=false;
            _joint=gameObject.AddComponent<ConfigurableJoint>();_joint.autoConfigureConnectedAnchor=false;_joint.anchor=transform.InverseTransformPoint(Cart.m_attachPoint.position);_joint.connectedBody=_anchor;_joint.connectedAnchor=Vector3.zero;
            // Each axis is limited to 0.15 of travel, sprung with the cart's own spring and
            // damping, and the joint never breaks from force, so breaking is left to FixedUpdate's
            // distance check.
            _joint.xMotion=ConfigurableJointMotion.Limited;_joint.yMotion=ConfigurableJointMotion.Limited;_joint.zMotion=ConfigurableJointMotion.Limited;_joint.linearLimit=new SoftJointLimit{limit=.15f};_joint.linearLimitSpring=new SoftJointLimitSpring{spring=Cart.m_spring,damper=Cart.m_springDamping};_joint.breakForce=float.PositiveInfinity;
            // Vagon's joint and attached-object fields point at this hitch, and the shared attach
            // flag is set to true.
            GameApi.CartJoint.Invoke(Cart)=_joint;GameApi.CartObject.Invoke(Cart)=_animal.gameObject;View.GetZDO().Set(ZDOVars.s_attachJointHash,true);
            // Only solid pairs that were not already ignored are turned off and recorded, so
            // restoring them later leaves earlier settings alone.
            foreach(var a in GetComponentsInChildren<Collider>()) foreach(var b in _animal.GetComponentsInChildren<Collider>()) if(!a.isTrigger&&!b.isTrigger&&!Physics.GetIgnoreCollision(a,b)){Physics.IgnoreCollision(a,b,true);_ignored.Add((a,b));}
        }
        internal void Disconnect(){
            // The owner clears all three ZDO fields and releases the animal's reservation. Every
            // caller still gets local cleanup.
            if(View&&View.IsValid()&&View.IsOwner()){var animalId=View.GetZDO().GetZDOID(AnimalKey);View.GetZDO().Set(AnimalKey,ZDOID.None);View.GetZDO().Set(DriverKey,ZDOID.None);View.GetZDO().Set(ZDOVars.s_attachJointHash,false);var animalObj=ZNetScene.instance?ZNetScene.instance.FindInstance(animalId):null;var animal=animalObj?animalObj.GetComponent<ZNetView>():null;if(animal&&animal.IsValid())animal.InvokeRPC(AnimalCompanion.ReleaseRpc,View.GetZDO().m_uid);}ClearLocal();
        }
        private void ClearLocal(){
            // Vagon's fields are cleared only when they still hold this joint, so a joint set by
            // something else is left in place.
            if(_joint){if(Cart&&GameApi.CartJoint.Invoke(Cart)==_joint){GameApi.CartJoint.Invoke(Cart)=null;GameApi.CartObject.Invoke(Cart)=null;}Destroy(_joint);}_joint=null;if(_anchor)Destroy(_anchor.gameObject);_anchor=null;foreach(var pair in _ignored) if(pair.Item1&&pair.Item2)Physics.IgnoreCollision(pair.Item1,pair.Item2,false);_ignored.Clear();
        }
        private void OnDestroy(){ClearLocal();Instances.Remove(this);}
    }
    static class CreatureRules
    {
        /// <summary>
        /// Default lists for creatures that may gain taming, and for creatures that may ride or
        /// pull.
        /// </summary>
        internal const string ExtraDefaults="Neck,Greyling,Greydwarf,Greydwarf_Elite,Troll,Ulv,Fenring",WorkingDefaults="Boar,Wolf,Lox,Neck,Greyling,Greydwarf,Greydwarf_Elite,Troll,Ulv,Fenring";
        /// <summary>
        /// Splits on commas, trims, drops blanks and is case-sensitive. For example, " Boar, ,Wolf"
        /// gives {Boar, Wolf}.
        /// </summary>
        internal static HashSet<string> Names(string value){var names=new HashSet<string>(System.StringComparer.Ordinal);foreach(var part in(value??"").Split(','))if(part.Trim().Length>0)names.Add(part.Trim());return names;}
        /// <summary>
        /// The format is "Prefab=food,food;Prefab=food". Malformed rules are warned about and
        /// skipped, and a later rule for the same prefab replaces an earlier one.
        /// </summary>
        internal static Dictionary<string,string[]> Foods(string value,System.Action<string> warn){var rules=new Dictionary<string,string[]>(System.StringComparer.Ordinal);foreach(var rule in (value??"").Split(';')){if(string.IsNullOrWhiteSpace(rule))continue;var pair=rule.Split('=');if(pair.Length!=2||pair[0].Trim().Length==0||Names(pair[1]).Count==0){warn("Invalid food rule: "+rule);continue;}rules[pair[0].Trim()]=new List<string>(Names(pair[1])).ToArray();}return rules;}
        /// <summary>
        /// The format is "Prefab=x,y,z", parsed with the invariant culture. Each value must be
        /// finite with a magnitude of 15 or less, so "Wolf=0,1.2,-0.3" is accepted and
        /// "Wolf=0,20,0" is rejected.
        /// </summary>
        internal static Dictionary<string,float[]> Offsets(string value,System.Action<string> warn){var rules=new Dictionary<string,float[]>(System.StringComparer.Ordinal);foreach(var rule in (value??"").Split(';')){if(string.IsNullOrWhiteSpace(rule))continue;var pair=rule.Split('=');var parts=pair.Length==2?pair[1].Split(','):System.Array.Empty<string>();var offset=new float[3];bool valid=pair.Length==2&&pair[0].Trim().Length>0&&parts.Length==3;for(int i=0;valid&&i<3;i++)valid=float.TryParse(parts[i],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out offset[i])&&!float.IsNaN(offset[i])&&!float.IsInfinity(offset[i])&&System.Math.Abs(offset[i])<=15;if(valid)rules[pair[0].Trim()]=offset;else warn("Invalid riding offset: "+rule);}return rules;}
    }
    [HarmonyPatch(typeof(MonsterAI),"Start")]static class CreatureStartPatch{[HarmonyPostfix]static void Postfix(MonsterAI __instance)=>AnimalCompanion.AddTo(__instance);}
    [HarmonyPatch(typeof(MonsterAI),"MakeTame")]static class TamedPersistencePatch{[HarmonyPostfix]static void Postfix(MonsterAI __instance){var companion=__instance.GetComponent<AnimalCompanion>();if(!companion||!companion.View.IsOwner())return;__instance.SetHuntPlayer(false);__instance.SetDespawnInDay(false);__instance.SetEventCreature(false);}}
    /// <summary>
    /// While a tamed companion is hauling or ridden, its creature and static targets are cleared
    /// after every target update.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI),"UpdateTarget")]static class HaulingTargetPatch{[HarmonyPostfix]static void Postfix(MonsterAI __instance){var companion=__instance.GetComponent<AnimalCompanion>();if(!companion||!companion.Character.IsTamed()||(!companion.IsHauling&&!companion.Tame.HaveRider()))return;GameApi.TargetCreature.Invoke(__instance)=null;GameApi.TargetStatic.Invoke(__instance)=null;}}
    /// <summary>
    /// Adds a follow hint for every tamed companion, plus key prompts for riding and cart selection
    /// when allowed.
    /// </summary>
    [HarmonyPatch(typeof(Tameable),"GetHoverText")]static class CreatureHoverPatch{[HarmonyPostfix]static void Postfix(Tameable __instance,ref string __result){var companion=__instance.GetComponent<AnimalCompanion>();if(!companion||!companion.Character.IsTamed())return;__result+="\nPet to toggle follow / stay";if(companion.CanRide)__result+="\n[<color=yellow>"+Plugin.Settings.RideKey.ToString()+"</color>] Ride";if(companion.CanPull)__result+="\n[<color=yellow>"+Plugin.Settings.HitchKey.ToString()+"</color>] Select for cart";}}
    /// <summary>
    /// When the original returns false for this mod's seat, while the seat still has a valid user
    /// and the animal is tamed, the animal is stopped and the result is forced to true.
    /// </summary>
    [HarmonyPatch(typeof(Sadle),"UpdateRiding")]static class BarebackStopPatch{[HarmonyPostfix]static void Postfix(Sadle __instance,ref bool __result){var companion=__instance.GetComponentInParent<AnimalCompanion>();if(__result||!companion||!companion.OwnSaddle||!companion.Character.IsTamed()||!__instance.HaveValidUser())return;companion.Ai.StopMoving();__result=true;}}
    /// <summary>
    /// For this mod's seat the original method is skipped and false is returned.
    /// </summary>
    [HarmonyPatch(typeof(Tameable),"DropSaddle")]static class BarebackDropPatch{[HarmonyPrefix]static bool Prefix(Tameable __instance,ref bool __result){var companion=__instance.GetComponent<AnimalCompanion>();if(!companion||!companion.OwnSaddle)return true;__result=false;return false;}}
}
