/*
 * Works out which equipped items the target class may not use and where each should sit in the
 * normal inventory grid, then unequips and places them. TryPlan changes nothing, so ClassService
 * can abort on its error; Apply runs later, after the backup is written. WeaponRules classifies
 * items and skills by item type, skill type and name substrings. It supplies the restriction test,
 * XP-boost eligibility and display names.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using RenveNor.Foundation.Classes;
namespace RenveNor.Foundation.Compatibility {
sealed class EquipmentAdapter {
 /// <summary>
 /// Each move pairs an item with the grid cell it must end up in.
 /// </summary>
 readonly Player _player; readonly List<(ItemDrop.ItemData Item,Vector2i Target)> _moves=new();
 EquipmentAdapter(Player player){_player=player;}
 internal static bool TryPlan(Player player,PlayerClass target,out EquipmentAdapter plan,out string error){plan=new EquipmentAdapter(player);error="";var inv=player.GetInventory();int w=inv.GetWidth();int h=inv.GetHeight();
  // When that type is loaded, the usable height is cut to its NormalInventoryRows so moved items
  // land in normal rows; if the value cannot be read, planning fails.
  var layout=AccessTools.TypeByName("AzuEPI.Core.InventoryHandlers.Layout");
  if(layout!=null)try{h=Math.Min(h,(int)AccessTools.Property(layout,"NormalInventoryRows").GetValue(null,null));}catch{error="Cannot read equipment slots. Unequip restricted equipment manually before switching.";return false;}
  // occupied starts with every item's cell; a successful Add claims a free cell, so two moved
  // items never get the same one.
  var all=inv.GetAllItems();var occupied=new HashSet<(int,int)>(all.Select(i=>(i.m_gridPos.x,i.m_gridPos.y)));
  // Items already inside the normal grid keep their cell; the rest take the first free cell,
  // scanning row by row, left to right. Example: width 8 with (0,0) to (2,0) taken gives (3,0).
  foreach(var item in all.Where(i=>i.m_equipped&&WeaponRules.Locked(i,target)).ToArray()){if(item.m_gridPos.y<h&&item.m_gridPos.y>=0&&item.m_gridPos.x>=0&&item.m_gridPos.x<w){plan._moves.Add((item,item.m_gridPos));continue;}Vector2i? slot=null;for(int y=0;y<h&&slot==null;y++)for(int x=0;x<w;x++)if(occupied.Add((x,y))){slot=new Vector2i(x,y);break;}
   // A single item without room fails the whole plan.
   if(slot==null){error="Cannot change class: clear space in your normal inventory for restricted equipment.";return false;}plan._moves.Add((item,slot.Value));}
  return true;}
 /// <summary>
 /// Each item is unequipped and checked again; if it is still equipped, Apply throws instead of
 /// moving it.
 /// </summary>
 internal void Apply(){foreach(var move in _moves){_player.UnequipItem(move.Item,false);if(move.Item.m_equipped)throw new InvalidOperationException("Another mod prevented unequipping.");
   // The item must still be in the inventory, and no other item may sit in the target cell, before
   // its position is set.
   if(!_player.GetInventory().ContainsItem(move.Item)||_player.GetInventory().GetAllItems().Any(i=>i!=move.Item&&i.m_gridPos.x==move.Target.x&&i.m_gridPos.y==move.Target.y))throw new InvalidOperationException("Inventory changed while unequipping. No occupied slot was overwritten.");
   move.Item.m_gridPos=move.Target;}
  // The inventory's Changed method is invoked once, and only when at least one item moved.
  if(_moves.Count>0)AccessTools.Method(typeof(Inventory),"Changed",new[]{typeof(bool),typeof(bool)}).Invoke(_player.GetInventory(),new object[]{false,false});}
}

static class WeaponRules {
 /// <summary>
 /// Runs two hashes from the same seed, one over even-indexed characters and one over odd, then
 /// combines them with a multiplier and takes the absolute value, so the same name always gives the
 /// same id.
 /// </summary>
 static int StableId(string text){int hash=5381,hash2=hash;for(int i=0;i<text.Length;i+=2){hash=((hash<<5)+hash)^text[i];if(i==text.Length-1)break;hash2=((hash2<<5)+hash2)^text[i+1];}return Math.Abs(hash+hash2*1566083941);}
 static readonly string[] LifeNames={"Mining","Lumberjacking","Blacksmithing","Cooking","Farming","Sailing","PackHorse","Fishing","Crafting"};
 /// <summary>
 /// Maps ids computed from names back to those names, so skill types outside the enum can be
 /// recognized and named.
 /// </summary>
 static readonly Dictionary<Skills.SkillType,string> CustomLife=LifeNames.ToDictionary(n=>(Skills.SkillType)StableId(n),n=>n);
 internal static readonly Skills.SkillType Throwing=(Skills.SkillType)StableId("Throwing");
 /// <summary>
 /// Matches case-insensitive substrings of the drop prefab name when there is one, otherwise of the
 /// shared item name.
 /// </summary>
 static bool Has(ItemDrop.ItemData item,params string[] names){string name=item.m_dropPrefab?item.m_dropPrefab.name:item.m_shared.m_name;return names.Any(n=>name.IndexOf(n,StringComparison.OrdinalIgnoreCase)>=0);}
 internal static bool IsBomb(ItemDrop.ItemData item)=>Has(item,"Bomb","Grenade");
 /// <summary>
 /// The item type is compared as text, so the code does not need that enum member to compile.
 /// </summary>
 internal static bool IsWarrior(ItemDrop.ItemData item)=>Has(item,"Dual","Lance","Trident")||item.m_shared.m_itemType.ToString().Equals("TwoHandedWeaponLeft");
 /// <summary>
 /// Two-handed weapons count unless they are Warrior items or use magic, pickaxe, bow or crossbow
 /// skills.
 /// </summary>
 internal static bool IsBerserker(ItemDrop.ItemData item)=>item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.TwoHandedWeapon&&!IsWarrior(item)&&item.m_shared.m_skillType!=Skills.SkillType.ElementalMagic&&item.m_shared.m_skillType!=Skills.SkillType.BloodMagic&&item.m_shared.m_skillType!=Skills.SkillType.Pickaxes&&item.m_shared.m_skillType!=Skills.SkillType.Bows&&item.m_shared.m_skillType!=Skills.SkillType.Crossbows;
 /// <summary>
 /// &amp;&amp; binds tighter than ||: shields are locked for every class but Tank, bombs for every
 /// class but Thrower, and None locks nothing.
 /// </summary>
 internal static bool Locked(ItemDrop.ItemData item,PlayerClass target)=>target!=PlayerClass.None&&(item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Shield&&target!=PlayerClass.Tank||IsBomb(item)&&target!=PlayerClass.Thrower);
 internal static bool IsLife(Skills.SkillType skill)=>CustomLife.ContainsKey(skill)||skill is Skills.SkillType.Pickaxes or Skills.SkillType.WoodCutting or Skills.SkillType.Jump or Skills.SkillType.Sneak or Skills.SkillType.Run or Skills.SkillType.Swim or Skills.SkillType.Fishing or Skills.SkillType.Cooking or Skills.SkillType.Farming or Skills.SkillType.Crafting or Skills.SkillType.Dodge or Skills.SkillType.Ride;
 /// <summary>
 /// Class-wide skill rules are checked first and ignore the weapon; any other skill needs a held
 /// weapon that trains it.
 /// </summary>
 internal static bool Boosts(PlayerClass cls,Skills.SkillType skill,ItemDrop.ItemData weapon){
  if(cls==PlayerClass.Support)return IsLife(skill);if(cls==PlayerClass.Tank)return skill==Skills.SkillType.Blocking;if(cls==PlayerClass.Ranger)return skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows;if(cls==PlayerClass.Magician)return skill==Skills.SkillType.ElementalMagic;
  // Rogue's Unarmed and Sneak, and Thrower's custom Throwing skill, are boosted with any weapon or
  // none.
  if((cls==PlayerClass.Thrower&&skill==Throwing)||(cls==PlayerClass.Rogue&&skill is Skills.SkillType.Unarmed or Skills.SkillType.Sneak))return true;
  // Life skills never get a boost through the weapon branch.
  if(weapon==null||weapon.m_shared.m_skillType!=skill||IsLife(skill))return false;
  // Example: a spear training Spears counts for Rogue even if it is not one-handed, unless its
  // name marks it as a Warrior item or bomb.
  return cls switch{
   PlayerClass.Rogue=>!IsWarrior(weapon)&&!IsBomb(weapon)&&(weapon.m_shared.m_itemType==ItemDrop.ItemData.ItemType.OneHandedWeapon||skill==Skills.SkillType.Spears),
   PlayerClass.Berserker=>IsBerserker(weapon),PlayerClass.Warrior=>IsWarrior(weapon),PlayerClass.Thrower=>IsBomb(weapon)||Has(weapon,"Throw"),_=>false};}
 /// <summary>
 /// Custom life names and Throwing come first; otherwise the localized $skill_ key is used, falling
 /// back to the enum text when localization is empty or returns the key unresolved.
 /// </summary>
 internal static string SkillName(Skills.SkillType skill){if(CustomLife.TryGetValue(skill,out var life))return life;if(skill==Throwing)return"Throwing";var key="$skill_"+(Enum.IsDefined(typeof(Skills.SkillType),skill)?skill.ToString().ToLowerInvariant():((int)skill).ToString());var text=Localization.instance?.Localize(key);return string.IsNullOrEmpty(text)||text.Contains("skill_")?skill.ToString():text;}
}}
