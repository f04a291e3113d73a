/*
 * Reads every option once into readonly fields when the plugin starts, so changes take effect only
 * after a restart. List options are strings parsed by CreatureRules, and Plugin.Warn is passed to
 * the food and seat-offset parsers. Plugin checks Enabled before patching anything.
 */
using System; using System.Collections.Generic; using BepInEx.Configuration; using UnityEngine;
namespace Computer.TamedAnimals {
 internal sealed class Settings {
  internal readonly bool Enabled,Riding,Carts,Protection; internal readonly HashSet<string> Extra,Riders,Pullers; internal readonly Dictionary<string,string[]> Foods; internal readonly Dictionary<string,float[]> Offsets;
  internal readonly float TamingTime,FedTime,HitchRange,BreakDistance; internal readonly KeyboardShortcut RideKey,HitchKey;
  internal Settings(ConfigFile config){
   // When false, Plugin.Awake returns before creating Harmony, so no other setting has any effect.
   Enabled=Value(config,"General","Enabled",true,"Enable the mod. All peers need the same mod and settings.");
   Extra=CreatureRules.Names(Value(config,"Taming","AdditionalCreatures","Neck,Greyling,Greydwarf,Greydwarf_Elite,Troll,Ulv,Fenring","Comma-separated prefab names. Requires a ground Humanoid with MonsterAI; bosses, flying and aquatic-only creatures are excluded."));
   // Entries are separated by semicolons and take the form Prefab=food,food. For example, the
   // default maps Neck to RawMeat and FishRaw.
   Foods=CreatureRules.Foods(Value(config,"Taming","FoodRules","Neck=RawMeat,FishRaw;Greyling=Raspberry,Blueberries,Mushroom;Greydwarf=Raspberry,Blueberries,Mushroom;Greydwarf_Elite=Raspberry,Blueberries,Mushroom;Troll=RawMeat,DeerMeat;Ulv=RawMeat,WolfMeat;Fenring=RawMeat,WolfMeat","Prefab=foodPrefab,foodPrefab;Prefab=... . Used only for newly tameable creatures; existing taming and diets are preserved."),Plugin.Warn);
   // Each entry holds three comma-separated numbers, x,y,z, which is why decimals must use dots.
   // For example, Troll's default seat is 4.2 up and 0.3 back.
   Offsets=CreatureRules.Offsets(Value(config,"Riding","SeatOffsets","Boar=0,0.85,-0.1;Wolf=0,1.05,-0.15;Neck=0,0.45,0;Greyling=0,1.2,-0.15;Greydwarf=0,1.5,-0.2;Greydwarf_Elite=0,2,-0.25;Troll=0,4.2,-0.3;Ulv=0,1,-0.15;Fenring=0,1.8,-0.2","Local seat coordinates (x,y,z), using decimal dots. Unlisted creatures use their capsule collider. Existing saddles keep their own seats."),Plugin.Warn);
   // These bind directly, without the Value helper, so the restart notice comes from their own
   // text. BepInEx clamps values into 10 to 86400 seconds; a configured 5 becomes 10, and the
   // default 1800 is 30 minutes.
   TamingTime=config.Bind("Taming","TamingSeconds",1800f,new ConfigDescription("Calm, fed time for added tameables. Restart required.",new AcceptableValueRange<float>(10,86400))).Value; FedTime=config.Bind("Taming","FedSeconds",600f,new ConfigDescription("How long food lasts for added tameables. Restart required.",new AcceptableValueRange<float>(10,86400))).Value;
   Riding=Value(config,"Riding","Enabled",true,"Enable bareback riding for configured creatures without existing saddles."); Riders=CreatureRules.Names(Value(config,"Riding","Creatures","Boar,Wolf,Lox,Neck,Greyling,Greydwarf,Greydwarf_Elite,Troll,Ulv,Fenring","Rideable prefab names. Existing saddles still require their normal saddle item."));
   // Protection feeds the harness's Protects flag, which is what the damage patch checks.
   Carts=Value(config,"Carts","Enabled",true,"Enable attaching carts to tamed creatures."); Pullers=CreatureRules.Names(Value(config,"Carts","Creatures","Boar,Wolf,Lox,Neck,Greyling,Greydwarf,Greydwarf_Elite,Troll,Ulv,Fenring","Prefab names allowed to pull carts.")); Protection=Value(config,"Carts","PreventAttachedDamage",true,"Block cart damage only while its live animal hitch is intact. Does not protect the animal or prevent hammer removal.");
   // HitchRange is kept within 2 to 10 and BreakDistance within 4 to 20, with defaults of 6 and
   // 10.
   HitchRange=config.Bind("Carts","HitchRange",6f,new ConfigDescription("Maximum distance from cart shafts to animal hitch when connecting. Restart required.",new AcceptableValueRange<float>(2,10))).Value; BreakDistance=config.Bind("Carts","BreakDistance",10f,new ConfigDescription("Disconnect if the cart gets stuck this far behind its hitch. Restart required.",new AcceptableValueRange<float>(4,20))).Value;
   // The default shortcuts are LeftShift+R to ride and LeftShift+H to hitch.
   RideKey=Value(config,"Controls","RideKey",new KeyboardShortcut(KeyCode.R,KeyCode.LeftShift),"Look at a tame to mount; press again to dismount. Native riding controls apply."); HitchKey=Value(config,"Controls","HitchKey",new KeyboardShortcut(KeyCode.H,KeyCode.LeftShift),"Look at a tame to select it, then at cart shafts to hitch. On a hitched cart, detach instead.");
  }
  /// <summary>
  /// Appends the restart notice to the description and returns the value read at bind time; later
  /// edits to the entry never reach these readonly fields.
  /// </summary>
  static T Value<T>(ConfigFile config,string section,string key,T value,string description)=>config.Bind(section,key,value,description+" Restart Valheim after changing this setting.").Value;
 }
}
