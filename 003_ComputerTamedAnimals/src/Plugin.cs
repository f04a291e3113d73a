/*
 * BepInEx entry point that loads the settings, applies every Harmony patch and handles the local
 * player's ride and hitch keys each frame. Hitching takes two presses: the first, on an animal,
 * stores it in _selected for 30 seconds, and the second, on cart shafts, asks that animal to pull
 * the cart. If patching fails, the patches are removed and the component disables itself.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Runtime.CompilerServices; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using HarmonyLib; using UnityEngine;
namespace Computer.TamedAnimals {
 [BepInPlugin("com.computer.tamedanimals","Computer-TamedAnimals","0.1.0")]
 public sealed class Plugin:BaseUnityPlugin {
  public const string Id="com.computer.tamedanimals", Name="Computer-TamedAnimals", Version="0.1.0"; internal static Settings Settings; internal static ManualLogSource Log;
  Harmony _harmony; AnimalCompanion _selected; float _selectionExpires;
  void Awake(){Log=Logger; Settings=new Settings(Config); if(!Settings.Enabled)return;
   try{
    // Forcing GameApi's static constructor here means any exception from resolving its accessors
    // is caught below, before patches go live.
    RuntimeHelpers.RunClassConstructor(typeof(GameApi).TypeHandle); _harmony=new Harmony(Id); _harmony.PatchAll(typeof(Plugin).Assembly); Logger.LogInfo($"Computer-TamedAnimals {Version} loaded. Ride: {Settings.RideKey}; hitch: {Settings.HitchKey}");
   }catch(Exception error){ _harmony?.UnpatchSelf(); Logger.LogError("Could not patch this Valheim version; mod disabled. "+error); enabled=false; }
  }
  /// <summary>
  /// No key is handled unless Player.TakeInput returns true for the local player.
  /// </summary>
  void Update(){ Player player=Player.m_localPlayer; if(!Settings.Enabled||!player||!GameApi.TakeInput(player))return;
   if(_selected&&Time.time>_selectionExpires)_selected=null;
   // Pressing the ride key while controlling a Sadle dismounts and ends the frame, so the hitch
   // key is not processed then.
   if(Settings.Riding&&Settings.RideKey.IsDown()){ if(player.GetDoodadController() is Sadle){player.StopDoodadControl();return;}
    // Mounting goes through the tame's own saddle Interact and needs the creature within 8 units.
    if(player.IsAttached()||player.GetDoodadController()!=null)return; GameObject hover=player.GetHoverObject(); AnimalCompanion mount=hover?hover.GetComponentInParent<AnimalCompanion>():null; if(mount&&mount.CanRide&&Vector3.Distance(player.transform.position,mount.transform.position)<=8)mount.Tame.m_saddle.Interact(player,false,false); else Say("Look at a nearby tamed, rideable creature.");
   }
   if(!Settings.Carts||!Settings.HitchKey.IsDown()||player.IsAttached())return; GameObject target=player.GetHoverObject(); if(!target){_selected=null;Say("Look at a tame, then the cart shafts.");return;} CartHarness cart=target.GetComponentInParent<CartHarness>();
   // The selection is cleared after any cart press, whether or not hitching was requested.
   if(cart){ if(cart.HasLink)cart.RequestDetach(player); else if(_selected&&_selected.CanPull)_selected.RequestCart(cart,player); else Say("First select a tamed creature with "+Settings.HitchKey+"."); _selected=null; return; }
   AnimalCompanion animal=target.GetComponentInParent<AnimalCompanion>(); if(!animal||!animal.CanPull){Say("This creature cannot pull a cart.");return;} _selected=animal; _selectionExpires=Time.time+30; Say($"{animal.Tame.GetHoverName()} selected. Look at nearby cart shafts and press {Settings.HitchKey}.");
  }
  /// <summary>
  /// Say does nothing when there is no local player.
  /// </summary>
  void OnDestroy()=>_harmony?.UnpatchSelf(); internal static void Warn(string text)=>Log.LogWarning(text); internal static void Say(string text){if(Player.m_localPlayer)Player.m_localPlayer.Message(MessageHud.MessageType.Center,text,0,null);}
 }
}
