/*
 * Tracks the local player's chosen class and keeps separate skill levels and partial XP for each
 * class, stored as serialized text in the player's custom data under a fixed key. EnsurePlayer
 * loads that state lazily whenever the local Player object changes, and most public members call
 * it first. A switch, through Select or RestoreBackup, must pass ChangeBlockReason. ApplyChange
 * then plans equipment moves, records the outgoing class's skills, writes a backup file, swaps in
 * the target class's skills and saves. Initialize must run before anything reads the config-backed
 * bonuses.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using UnityEngine; using BepInEx.Configuration; using BepInEx.Logging; using HarmonyLib; using RenveNor.Core; using RenveNor.Foundation.Compatibility;

namespace RenveNor.Foundation.Classes {
/// <summary>
/// Display text for one class; All holds one entry for each PlayerClass value except None, in enum
/// order.
/// </summary>
public sealed class ClassDefinition {
 public ClassDefinition(PlayerClass id,string title,string summary,string bonusSkills,string restrictions){Id=id;Title=title;Summary=summary;BonusSkills=bonusSkills;Restrictions=restrictions;}
 public PlayerClass Id{get;} public string Title{get;} public string Summary{get;} public string BonusSkills{get;} public string Restrictions{get;}
 public static readonly ClassDefinition[] All={
  new(PlayerClass.Tank,"Tank","Defensive shield specialist.","Blocking","Only Tanks can equip shields. Blocking costs 15% less stamina."),
  new(PlayerClass.Rogue,"Rogue","Fast one-handed fighter and stealth user.","One-handed weapons, Spears, Unarmed, Sneak","Cannot equip shields."),
  new(PlayerClass.Ranger,"Ranger","Dedicated ranged weapon user.","Bows, Crossbows","Shields require Tank; bombs require Thrower."),
  new(PlayerClass.Thrower,"Thrower","Thrown-weapon and explosive specialist.","Throwing weapons","Only Throwers can equip bombs and thrown explosives."),
  new(PlayerClass.Support,"Support","Gathering, crafting, and life-skill specialist.","Fishing, Cooking, Farming, Pickaxes, WoodCutting, Mining, Lumberjacking, Blacksmithing, Crafting, Sailing, PackHorse, Run, Jump, Swim, Sneak, Dodge, Ride","Shields require Tank; bombs require Thrower."),
  new(PlayerClass.Magician,"Magician","Elemental spellcaster.","Elemental Magic","Shields require Tank; bombs require Thrower."),
  new(PlayerClass.Berserker,"Berserker","Two-handed melee area-damage specialist.","Two-handed melee weapons, excluding Warrior weapons, magic, bows and gathering tools","Shields require Tank; bombs require Thrower. Radius bonus is configurable."),
  new(PlayerClass.Warrior,"Warrior","Dual-wield, lance, and trident specialist.","Dual-wield weapons, Lances, Tridents","Shields require Tank; bombs require Thrower.")};}

public static class ClassService {
 /// <summary>
 /// The two skill lookups are resolved by reflection once and used in BuildTargets to turn saved
 /// numeric skill ids into the player's live Skill objects.
 /// </summary>
 const string SaveKey="RenveNor.Classes.v1"; static readonly MethodInfo GetSkill=AccessTools.Method(typeof(Skills),"GetSkill"); static readonly MethodInfo GetSkillDef=AccessTools.Method(typeof(Skills),"GetSkillDef");
 static ConfigFile _config; static ManualLogSource _logger; public static string LastMessage{get;private set;}="";
 static ConfigEntry<float> _xp,_tank,_radius,_combatLock;
 /// <summary>
 /// _owner is the Player whose data _progress holds; _nextChange and _combatUntil are unscaled-time
 /// deadlines that ChangeBlockReason compares with the current time.
 /// </summary>
 static Player _owner; static ClassProgress _progress; static string _loadError; static float _nextChange,_combatUntil;
 /// <summary>
 /// Reads as 0 (None) when there is no player or the save could not be parsed.
 /// </summary>
 public static PlayerClass Current{get{EnsurePlayer();return (PlayerClass)(_progress?.CurrentClass??0);}}
 public static float ExperienceMultiplier=>_xp.Value; public static float TankReduction=>_tank.Value; public static float RadiusBonus=>_radius.Value;
 public static bool TutorialSeen=>_progress?.TutorialSeen==true;
 public static string SaveStatus=>_loadError??"Class levels and partial XP are saved with this character.";
 static string BackupDirectory=>Path.Combine(Path.GetDirectoryName(_config.ConfigFilePath),"RenveNorBackups");
 public static void Initialize(ConfigFile config,ManualLogSource logger){_config=config;_logger=logger;
  _xp=Setting("Class XP multiplier",1.5f,1,5,"XP multiplier for skills supported by your class.");
  _tank=Setting("Tank block stamina reduction",.15f,0,.9f,"Reduces blocking and parrying stamina cost. 0.15 = 15%.");
  _radius=Setting("Berserker melee radius bonus",1,0,5,"Extra metres of hit radius for two-handed melee and area attacks.");
  _combatLock=Setting("Combat class change lock",30,0,300,"Seconds after attacking or taking damage before switching or restoring.");}
 static ConfigEntry<float> Setting(string key,float value,float min,float max,string description)=>_config.Bind("Class Bonuses",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max),new ConfigurationManagerAttributes{IsAdminOnly=true}));
 /// <summary>
 /// Reloads only when the local player differs from the cached owner, and resets both cooldowns. A
 /// missing key gives fresh progress for that player id. A parse failure leaves _progress null and
 /// sets _loadError, which blocks switching and turns Save into a no-op, so the unreadable text
 /// stays in custom data untouched.
 /// </summary>
 static void EnsurePlayer(){ var p=Player.m_localPlayer; if(p==_owner)return; _owner=p;_progress=null;_loadError=null;_nextChange=_combatUntil=0;if(p==null)return;
  try{ _progress=p.m_customData.TryGetValue(SaveKey,out var data)?ClassProgress.Parse(data,p.GetPlayerID()):new ClassProgress{PlayerId=p.GetPlayerID()}; }
  catch(Exception e){ _loadError="Class save could not be read. Switching is disabled to preserve your data.";_logger.LogError($"Class data for character {p.GetPlayerID()} was preserved: {e}"); }}
 /// <summary>
 /// Clearing the cached owner forces the next EnsurePlayer to re-read custom data, even for the
 /// same Player object.
 /// </summary>
 public static void OnLoaded(Player player){ if(player==_owner){_owner=null;_progress=null;} }
 /// <summary>
 /// Only the local player is tracked; each call pushes the lock to now plus the configured seconds.
 /// </summary>
 public static void MarkCombat(Player player){ if(player!=null&&player==Player.m_localPlayer){EnsurePlayer();_combatUntil=Time.unscaledTime+_combatLock.Value;}}
 public static string ChangeBlockReason(){EnsurePlayer();
  if(_owner==null)return "Enter a world to choose a class."; if(_loadError!=null)return _loadError; if(_owner.IsDead()||_owner.IsTeleporting()||_owner.InAttack())return "Finish your current action before changing class.";
  // An empty string means a change is allowed. Example: combat lock ends at 112.3, cooldown at
  // 105, now is 100, so the message is CeilToInt(12.3) = "13s".
  int seconds=Mathf.CeilToInt(Mathf.Max(_combatUntil,_nextChange)-Time.unscaledTime); return seconds>0?$"Class changes available in {seconds}s.":""; }
 /// <summary>
 /// Every failure path returns false through Message, which also shows the reason.
 /// </summary>
 public static bool Select(PlayerClass target){ if(!Enum.IsDefined(typeof(PlayerClass),target)||target==PlayerClass.None)return false; string reason=ChangeBlockReason(); if(reason.Length>0)return Message(reason); if(Current==target)return Message("This class is already active."); return ApplyChange(null,target); }
 /// <summary>
 /// restore is null for a normal switch and holds parsed backup data when restoring; _progress is
 /// kept in original for rollback.
 /// </summary>
 static bool ApplyChange(ClassProgress restore,PlayerClass target){var player=_owner;var original=_progress;
  if(!EquipmentAdapter.TryPlan(player,target,out var plan,out var reason))return Message(reason);
  // Capture stores the live skills under the class being left before serializing, so previous and
  // the backup hold current progress; previousTargets snapshots live values for rollback.
  Capture(player,original);var previous=original.Serialize();var previousTargets=player.GetSkills().GetSkillList().ToDictionary(s=>s,s=>new SkillProgress(s.m_level,s.m_accumulator));
  // The UTC timestamp down to ticks makes file names sort in time order, which Backups relies on.
  try{Directory.CreateDirectory(BackupDirectory);File.WriteAllText(Path.Combine(BackupDirectory,$"{player.GetPlayerID()}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.xml"),previous);
   // A normal switch re-parses the serialized text to get a separate copy, so editing next leaves
   // original intact if a later step throws.
   var next=restore??ClassProgress.Parse(previous,player.GetPlayerID());next.CurrentClass=(int)target;var targets=BuildTargets(player,next,target);
   // Equipment moves first; plan.Apply throws if an item cannot be moved, which reaches the catch
   // before any skill is overwritten.
   plan.Apply();foreach(var item in targets){item.Key.m_level=item.Value.Level;item.Key.m_accumulator=item.Value.Experience;}
   // A successful change also starts a 10-second cooldown.
   _progress=next;player.m_customData[SaveKey]=next.Serialize();_nextChange=Time.unscaledTime+10;
   _logger.LogInfo($"Character {player.GetPlayerID()} selected {target}; skill levels and partial XP restored.");LastMessage=$"{target} active. Your previous class skills are saved.";return true;
  }catch(Exception e){
   // Rollback sets each skill missing from the snapshot to level 0 and puts the previous
   // serialized text back in custom data.
   _progress=original;foreach(var skill in player.GetSkills().GetSkillList()){var p=previousTargets.TryGetValue(skill,out var old)?old:new SkillProgress(0,0);skill.m_level=p.Level;skill.m_accumulator=p.Experience;}player.m_customData[SaveKey]=previous;
   _logger.LogError($"Class switch failed: {e}");return Message("Could not finish changing class. Your previous skills were restored; see the log.");
  }}
 /// <summary>
 /// Every skill with info starts at level 0 with no XP, so a class never played before begins from
 /// zero; saved values for the target then overwrite those entries.
 /// </summary>
 static Dictionary<Skills.Skill,SkillProgress> BuildTargets(Player player,ClassProgress data,PlayerClass target){var skills=player.GetSkills();var result=skills.GetSkillList().Where(s=>s.m_info!=null).ToDictionary(s=>s,_=>new SkillProgress(0,0));
  // Saved skill types with no definition in this game session are skipped.
  if(data.Classes.TryGetValue((int)target,out var progress))foreach(var item in progress){var type=(Skills.SkillType)item.Key;if(GetSkillDef.Invoke(skills,new object[]{type})==null)continue;var skill=(Skills.Skill)GetSkill.Invoke(skills,new object[]{type});result[skill]=item.Value;}
  return result;}
 /// <summary>
 /// Creates the entry for the current class if absent, then overwrites each skill keyed by its
 /// numeric type.
 /// </summary>
 static void Capture(Player player,ClassProgress data){if(!data.Classes.TryGetValue(data.CurrentClass,out var progress))data.Classes[data.CurrentClass]=progress=new();
  foreach(var skill in player.GetSkills().GetSkillList().Where(s=>s.m_info!=null))progress[(int)skill.m_info.m_skill]=new SkillProgress(skill.m_level,skill.m_accumulator);}
 /// <summary>
 /// Skipped for other players and whenever the load failed, so a broken save is never replaced.
 /// </summary>
 public static void Save(Player player){if(player==null||player!=Player.m_localPlayer)return;EnsurePlayer();if(_progress==null)return;try{Capture(player,_progress);player.m_customData[SaveKey]=_progress.Serialize();}catch(Exception e){_logger.LogError($"Could not update class save: {e}");}}
 public static void DismissTutorial(){EnsurePlayer();if(_progress!=null){_progress.TutorialSeen=true;Save(_owner);}}
 /// <summary>
 /// The file name format makes descending name order newest first; at most 20 backups of this
 /// character are listed.
 /// </summary>
 public static string[] Backups(){EnsurePlayer();if(_owner==null||!Directory.Exists(BackupDirectory))return Array.Empty<string>();return Directory.GetFiles(BackupDirectory,$"{_owner.GetPlayerID()}-*.xml").OrderByDescending(Path.GetFileName).Take(20).ToArray();}
 /// <summary>
 /// Only paths returned by Backups are accepted, which limits restores to this character's newest
 /// 20 files.
 /// </summary>
 public static bool RestoreBackup(string path){string reason=ChangeBlockReason();if(reason.Length>0)return Message(reason);if(!Backups().Contains(path))return Message("Choose a backup for this character.");
  // The backup's own CurrentClass becomes the target, and its parsed data replaces the whole
  // progress record.
  try{var data=ClassProgress.Parse(File.ReadAllText(path),_owner.GetPlayerID());return ApplyChange(data,(PlayerClass)data.CurrentClass);}catch(Exception e){_logger.LogError(e);return Message("Backup is invalid; nothing was restored.");}}
 /// <summary>
 /// For the active class, live skills are captured first so the summary shows current levels.
 /// </summary>
 public static IEnumerable<string> SkillSummary(PlayerClass target){EnsurePlayer();if(_owner==null||_progress==null)return Array.Empty<string>();if(target==Current)Capture(_owner,_progress);
  if(!_progress.Classes.TryGetValue((int)target,out var skills)||skills.Count==0)return new[]{"New class: all skills start at level 0."};
  // Example: level 23.456 with XP 0.1234 prints "23.5 / 100  |  XP progress: 0.12".
  return skills.OrderBy(p=>WeaponRules.SkillName((Skills.SkillType)p.Key)).Select(p=>$"{WeaponRules.SkillName((Skills.SkillType)p.Key)}: {p.Value.Level:0.#} / 100  |  XP progress: {p.Value.Experience:0.##}").ToArray();}
 /// <summary>
 /// Returns 1 unless skills belongs to the local player and WeaponRules.Boosts accepts the current
 /// class, skill and held weapon.
 /// </summary>
 public static float GetExperienceMultiplier(Skills skills,Skills.SkillType type)=>Player.m_localPlayer!=null&&Player.m_localPlayer.GetSkills()==skills&&WeaponRules.Boosts(Current,type,Player.m_localPlayer.GetCurrentWeapon())?ExperienceMultiplier:1;
 /// <summary>
 /// Always returns false, so callers can return it directly as a failed result.
 /// </summary>
 static bool Message(string text){LastMessage=text;Player.m_localPlayer?.Message(MessageHud.MessageType.Center,text);return false;}
}}
