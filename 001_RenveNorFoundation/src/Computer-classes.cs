/*
 * Adds switchable player classes to the game as a BepInEx plugin built on Jotunn. Awake hands the
 * config and logger to ClassService, applies every Harmony patch in this assembly, queues the
 * Class Stone item for registration, and installs the menu only when not running headless. Using
 * the stone from the inventory reaches the UseItem patch, which toggles the IMGUI menu. The menu
 * reads class state from ClassService and calls it to change class or restore a backup. The other
 * patches feed game events to ClassService: skill XP, equipping, save/load, attacks and damage,
 * block stamina and Berserker melee width.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RenveNor.Foundation.Classes;

namespace RenveNor.Foundation
{
    // ---------------------------------------------------------------------------
    // Plugin entry
    // ---------------------------------------------------------------------------
    [BepInPlugin("com.examplemodder.renvenor.foundation", "Computer-classes", "0.3.1")]
    [BepInDependency("com.jotunn.jotunn", "2.30.1")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class RenveNorPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null if the Harmony constructor throws, so the catch block and OnDestroy unpatch
        /// through the null-conditional.
        /// </summary>
        private Harmony? _harmony;
        /// <summary>
        /// Static so the menu, patches and item code can log without a plugin reference; it is
        /// valid only once Awake has run.
        /// </summary>
        internal static ManualLogSource Logger { get; private set; } = null!;

        private void Awake()
        {
            // Assigned first so ClassService and every later step already have a working logger.
            Logger = base.Logger;
            // Runs outside the try, so an exception here skips the rollback block; no patches
            // exist yet at that point.
            ClassService.Initialize(Config, Logger);

            try
            {
                _harmony = new Harmony("com.examplemodder.renvenor.foundation");
                // Applies every [HarmonyPatch] class in this assembly, which includes all the
                // classes in the Patches namespace.
                _harmony.PatchAll(typeof(RenveNorPlugin).Assembly);

                // Only subscribes a handler here; the item is built later, once Jotunn reports
                // that vanilla prefabs are available.
                Items.ClassStone.Install(Logger);

                // Batch mode means a headless process such as a dedicated server, which has no
                // screen for the menu.
                if (!Application.isBatchMode)
                {
                    UI.ClassMenu.Install();
                }

                Logger.LogInfo("Computer-classes 0.3.1 loaded; patches active. Class Stone registration queued.");
            }
            catch (Exception ex)
            {
                // Rolls back the partial setup: patches applied so far are removed and the pending
                // prefab handler is unsubscribed.
                _harmony?.UnpatchSelf();
                Items.ClassStone.Uninstall();
                Logger.LogError($"{Info.Metadata.Name} initialization failed; patches removed: {ex}");
            }
        }

        private void OnDestroy()
        {
            // Saves the local player's class data during teardown, before the patches that save it
            // with the character are removed.
            ClassService.Save(Player.m_localPlayer);
            Items.ClassStone.Uninstall();
            UI.ClassMenu.Uninstall();
            _harmony?.UnpatchSelf();
        }

    }

    // ---------------------------------------------------------------------------
    // Player-facing class menu.
    // No configuration paths, JSON/debug output, or editing instructions.
    // ---------------------------------------------------------------------------
    namespace UI
    {
        /// <summary>
        /// Singleton IMGUI overlay. Toggle resets its per-open state, OnGUI draws it, and Update
        /// closes it when the player it was opened for is gone or dead.
        /// </summary>
        internal sealed class ClassMenu : MonoBehaviour
        {
            private static ClassMenu? _instance;
            private bool _visible;
            private bool _confirm;
            /// <summary>
            /// Tab index: 0 choose class, 1 saved skills, 2 backups, 3 how it works. Several
            /// branches in DrawPanel compare against these numbers.
            /// </summary>
            private int _tab;
            private PlayerClass _selected = PlayerClass.Tank;
            /// <summary>
            /// Backup paths, read when the menu opens and again after each successful change or
            /// restore; _backup holds the chosen entry or null.
            /// </summary>
            private string[] _backups = Array.Empty<string>();
            private string? _backup;
            private Vector2 _scroll;
            private Texture2D? _pixel;
            private GUIStyle _title = null!;
            private GUIStyle _body = null!;
            private GUIStyle _section = null!;
            private GUIStyle _button = null!;
            /// <summary>
            /// Cursor lock and visibility from before the menu opened, put back by Close.
            /// </summary>
            private CursorLockMode _oldLock;
            private bool _oldCursor;
            /// <summary>
            /// The player the menu was opened for. A different local player, for example after
            /// switching characters, closes the menu.
            /// </summary>
            private Player? _openedFor;

            internal static void Install()
            {
                // Idempotent, so a second Install does not create a second overlay object.
                if (_instance != null) return;
                var go = new GameObject("RenveNor.ClassMenu");
                // Keeps the overlay alive across scene loads, so it exists for every character
                // session.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<ClassMenu>();
            }

            internal static void Uninstall()
            {
                if (_instance == null) return;
                // Close runs before Destroy so input blocking and the cursor state are released
                // first.
                _instance.Close();
                UnityEngine.Object.Destroy(_instance.gameObject);
                _instance = null;
            }

            internal static void Toggle()
            {
                // Does nothing without a local player, so the menu cannot open in the main menu.
                if (_instance == null || Player.m_localPlayer == null) return;
                if (_instance._visible) _instance.Close();
                else
                {
                    _instance._openedFor = Player.m_localPlayer;
                    var active = ClassService.Current;
                    // Pre-selects the active class, or Tank when none is active, so the detail
                    // view always has a class to show.
                    _instance._selected = active == PlayerClass.None ? PlayerClass.Tank : active;
                    _instance._confirm = false;
                    // Opens on the tutorial tab until ClassService reports that it has been seen.
                    _instance._tab = ClassService.TutorialSeen ? 0 : 3;
                    _instance._backups = ClassService.Backups();
                    _instance._backup = null;
                    _instance._scroll = Vector2.zero;
                    // Saves the cursor state before LateUpdate starts overriding it each frame.
                    _instance._oldLock = Cursor.lockState;
                    _instance._oldCursor = Cursor.visible;
                    _instance._visible = true;
                    // Paired with BlockInput(false) in Close, so every path that closes the menu
                    // must go through Close.
                    GUIManager.BlockInput(true);
                }
            }

            private void Close()
            {
                // Guard so a second Close does not unblock input again or overwrite the cursor
                // with stale saved values.
                if (!_visible) return;
                _visible = false;
                GUIManager.BlockInput(false);
                Cursor.lockState = _oldLock;
                Cursor.visible = _oldCursor;
            }

            private void Update()
            {
                // Closes on logout, on a character switch, or on death, so the menu never acts on
                // a player it was not opened for.
                if (_visible && (Player.m_localPlayer == null || Player.m_localPlayer != _openedFor || Player.m_localPlayer.IsDead()))
                    Close();
            }

            private void LateUpdate()
            {
                if (!_visible) return;
                // LateUpdate runs after the frame's Update calls, so the cursor is unlocked and
                // visible every frame while the menu is open.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            private void OnDestroy()
            {
                Close();
                // The texture is created lazily in Styles, so it may still be null here.
                if (_pixel != null) UnityEngine.Object.Destroy(_pixel);
            }

            private void Styles()
            {
                // GUI.skin can only be used inside OnGUI, so the styles are built on the first
                // draw; a non-null _title means all of them exist.
                if (_title != null) return;
                _title = new GUIStyle(GUI.skin.label) { fontSize = 25, fontStyle = FontStyle.Bold, wordWrap = true };
                _body = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = false };
                _section = new GUIStyle(_body) { fontSize = 17, fontStyle = FontStyle.Bold };
                _button = new GUIStyle(GUI.skin.button) { fontSize = 16, wordWrap = true };
                // A 1×1 white texture that Fill tints through GUI.color to draw solid rectangles.
                _pixel = new Texture2D(1, 1);
                _pixel.SetPixel(0, 0, Color.white);
                _pixel.Apply();
            }

            private void Fill(Rect rect, Color color)
            {
                // Restores the previous color so the tint does not spread to controls drawn later.
                var previous = GUI.color;
                GUI.color = color;
                GUI.DrawTexture(rect, _pixel);
                GUI.color = previous;
            }

            private void OnGUI()
            {
                if (!_visible) return;
                // Escape first cancels a pending confirmation and only closes the menu on a second
                // press; Use consumes the key so nothing else handles it.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
                {
                    if (_confirm) _confirm = false;
                    else Close();
                    Event.current.Use();
                    return;
                }

                Styles();
                var oldMatrix = GUI.matrix;
                var oldColor = GUI.color;
                bool oldEnabled = GUI.enabled;
                try
                {
                    GUI.color = Color.white;
                    Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .82f));
                    // Fits a 960×730 reference, the 920×690 panel plus margin, to the screen,
                    // capped at 1.2. At 1920×1080 the ratios are 2.0 and 1.48, so the cap gives
                    // 1.2; at 1280×720 they are 1.33 and 0.986, so the scale is 0.986.
                    float scale = Mathf.Min(1.2f, Mathf.Min(Screen.width / 960f, Screen.height / 730f));
                    // Scales about the origin and then offsets the panel to the centre, so
                    // DrawPanel works in fixed 920×690 coordinates. At 1280×720 the offset is
                    // about (186, 20).
                    GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 920f * scale) / 2f, (Screen.height - 690f * scale) / 2f), Quaternion.identity, Vector3.one * scale);
                    DrawPanel();
                }
                finally
                {
                    // Restored in finally, so an exception while drawing cannot leave the global
                    // GUI state scaled, tinted or disabled.
                    GUI.matrix = oldMatrix;
                    GUI.color = oldColor;
                    GUI.enabled = oldEnabled;
                }
            }

            private void DrawPanel()
            {
                Fill(new Rect(0, 0, 920, 690), new Color(.07f, .085f, .105f, 1));
                Fill(new Rect(0, 0, 920, 4), new Color(.8f, .61f, .3f, 1));
                // Titles and labels use fixed pixel rectangles inside the scaled 920×690 panel
                // space.
                GUI.Label(new Rect(24, 20, 760, 40), "Computer-classes  v0.3.1", _title);
                GUI.Label(new Rect(24, 67, 865, 44), $"Active: {ClassService.Current}   |   {ClassService.SaveStatus}", _body);
                if (GUI.Button(new Rect(828, 20, 68, 34), "Close", _button)) Close();

                string[] tabs = { "Choose class", "Saved skills", "Backups", "How it works" };
                for (int i = 0; i < tabs.Length; i++)
                {
                    GUI.color = i == _tab ? new Color(1, .82f, .48f) : Color.white;
                    // Buttons sit 221 units apart. Changing tab clears any pending confirmation
                    // and resets the scroll position.
                    if (GUI.Button(new Rect(24 + i * 221, 117, 214, 36), tabs[i], _button)) { _tab = i; _confirm = false; _scroll = Vector2.zero; }
                }
                GUI.color = Color.white;

                // The class list appears only on the tabs that depend on a selected class, 0 and
                // 1.
                if (_tab <= 1)
                {
                    for (int i = 0; i < ClassDefinition.All.Length; i++)
                    {
                        var c = ClassDefinition.All[i];
                        GUI.color = c.Id == _selected ? new Color(1, .82f, .48f) : Color.white;
                        string label = c.Title + (c.Id == ClassService.Current ? "  [active]" : "");
                        // Selecting another class cancels a pending confirmation, so a confirm
                        // never applies to a class the player did not confirm.
                        if (GUI.Button(new Rect(24, 173 + i * 49, 218, 41), label, _button)) { _selected = c.Id; _confirm = false; _scroll = Vector2.zero; }
                    }
                }
                GUI.color = Color.white;

                // Narrower content area when the class list takes up the left column.
                Rect area = _tab <= 1 ? new Rect(263, 174, 630, 380) : new Rect(24, 174, 870, 380);
                GUILayout.BeginArea(area);
                _scroll = GUILayout.BeginScrollView(_scroll);
                if (_tab == 0) Details();
                else if (_tab == 1)
                {
                    GUILayout.Label($"{_selected} — saved progress", _section);
                    foreach (string line in ClassService.SkillSummary(_selected)) GUILayout.Label(line, _body);
                }
                else if (_tab == 2)
                {
                    GUILayout.Label("Restore a previous class snapshot", _section);
                    GUILayout.Label("Backups belong to this character only. Restoring replaces all saved class progress with that snapshot. A backup of your current progress is made first.", _body);
                    if (_backups.Length == 0) GUILayout.Label("No backups yet. One is created before your first class choice.", _body);
                    foreach (string item in _backups)
                    {
                        GUI.color = _backup == item ? new Color(1, .82f, .48f) : Color.white;
                        // Shows only the file name, but keeps the full path as the selection
                        // passed to RestoreBackup.
                        if (GUILayout.Button(Path.GetFileNameWithoutExtension(item), _button, GUILayout.Height(34))) { _backup = item; _confirm = false; }
                    }
                    GUI.color = Color.white;
                }
                else
                {
                    GUILayout.Label("Your class can change. Your progress stays.", _title);
                    GUILayout.Label("1. Craft a Class Stone at a workbench using 1 Stone. Use it from your inventory or hotbar; it is reusable.", _body);
                    GUILayout.Space(10);
                    GUILayout.Label("2. Each class has separate skills, including modded skills and partial XP. A new class starts at zero. Returning restores its previous progress. Your pre-class skills are backed up on your first choice.", _body);
                    GUILayout.Space(10);
                    GUILayout.Label("3. The class preview lists XP bonuses and restrictions. Gathering remains available to everyone. Shields require Tank; bombs require Thrower. Other weapons remain usable, with class XP bonuses only for matching weapons.", _body);
                    GUILayout.Space(10);
                    GUILayout.Label("4. Restricted equipped items move into your normal inventory. If there is insufficient space, the change is refused. Attacking or taking damage delays switching; changes also have a 10-second cooldown.", _body);
                    GUILayout.Space(10);
                    GUILayout.Label("5. Multiplayer requires this exact mod version on every player and the server. Server-controlled balance settings synchronize through Jotunn. Character skill saves are client-owned, not an anti-cheat system.", _body);
                }
                GUILayout.EndScrollView();
                GUILayout.EndArea();

                // An empty string means changing is allowed; any other text is shown in place of
                // the last result message and disables the action.
                string block = ClassService.ChangeBlockReason();
                GUI.Label(new Rect(24, 565, 870, 48), block.Length > 0 ? block : ClassService.LastMessage, _body);
                // The tutorial tab has only the dismiss button, so the return skips the change and
                // restore controls.
                if (_tab == 3)
                {
                    if (GUI.Button(new Rect(24, 626, 870, 42), "Understood — choose a class", _button))
                    {
                        ClassService.DismissTutorial();
                        _tab = 0; _scroll = Vector2.zero;
                    }
                    return;
                }
                // The saved-skills tab is read-only and has no action button.
                if (_tab == 1) return;
                // Enabled only with no block reason and either a chosen backup on tab 2 or a class
                // other than the active one. If Tank is active and selected, the button stays
                // disabled.
                bool allowed = block.Length == 0 && (_tab == 2 ? _backup != null : _selected != ClassService.Current);
                GUI.enabled = allowed;
                string action = _tab == 2 ? "Restore selected backup" : $"Change to {_selected}";
                // Two-step action: the first click only sets _confirm, and the confirm button then
                // does the work.
                if (_confirm)
                {
                    GUI.Label(new Rect(24, 607, 870, 22), "Confirm: current skills will be saved, then selected progress will replace active skills.", _body);
                    if (GUI.Button(new Rect(24, 635, 620, 36), "Confirm — " + action, _button))
                    {
                        // The null-forgiving _backup is sound here because the confirm button is
                        // only enabled when _backup is non-null on tab 2.
                        bool result = _tab == 2 ? ClassService.RestoreBackup(_backup!) : ClassService.Select(_selected);
                        _confirm = false;
                        // Reloads the list so a backup written during the change or restore shows
                        // up.
                        if (result) _backups = ClassService.Backups();
                    }
                    // Re-enabled before Cancel, so a confirmation can always be backed out of even
                    // when the action became disallowed.
                    GUI.enabled = true;
                    if (GUI.Button(new Rect(657, 635, 237, 36), "Cancel", _button)) _confirm = false;
                }
                else if (GUI.Button(new Rect(24, 626, 870, 42), action, _button)) _confirm = true;
                GUI.enabled = true;
            }

            private void Details()
            {
                // First throws if no definition matches _selected, so every selectable id needs an
                // entry in ClassDefinition.All.
                var c = ClassDefinition.All.First(item => item.Id == _selected);
                GUILayout.Label(c.Title, _title);
                GUILayout.Label(c.Summary, _body);
                GUILayout.Space(10);
                // Shows the multiplier as a percentage: 1.25 gives "+25%", 1.125 gives "+12.5%".
                GUILayout.Label($"+{(ClassService.ExperienceMultiplier - 1f) * 100f:0.#}% experience", _section);
                GUILayout.Label(c.BonusSkills, _body);
                GUILayout.Space(10);
                GUILayout.Label("Active effects", _section);
                GUILayout.Label(_selected == PlayerClass.Tank
                    ? $"{ClassService.TankReduction * 100f:0.#}% less stamina for blocks and parries."
                    : _selected == PlayerClass.Berserker
                        ? $"+{ClassService.RadiusBonus:0.#}m two-handed melee hit radius, including area attacks. This widens the existing attack; it does not create a separate explosion."
                        : "No additional class combat effect.", _body);
                GUILayout.Label("Direct damage bonus: 0%. Direct damage penalty: 0%. Normal skill-based damage still applies.", _body);
                GUILayout.Space(10);
                GUILayout.Label("Equipment and skill rules", _section);
                GUILayout.Label("Shields: Tank only. Bombs: Thrower only. All classes may gather, craft, farm, cook and fish.", _body);
                GUILayout.Label("Dual weapons, lances and tridents use Warrior bonuses. Other two-handed melee weapons use Berserker bonuses. Blood Magic receives no class XP bonus.", _body);
                if (_selected == PlayerClass.Support)
                    GUILayout.Label("Also supports Mining, Lumberjacking, Blacksmithing, Sailing and PackHorse, plus Run, Jump, Swim, Sneak, Dodge and Ride. Unknown custom skills are not automatically treated as gathering.", _body);
            }
        }

    } // namespace UI

    // ---------------------------------------------------------------------------
    // Class bonuses and two-handed radius patches
    // ---------------------------------------------------------------------------
    namespace Patches
    {
        /// <summary>
        /// TargetMethods makes Harmony apply this one prefix and finalizer to both the melee and
        /// the area attack methods.
        /// </summary>
        [HarmonyPatch]
        internal static class BerserkerMeleeRadiusPatch
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
                yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
            }

            /// <summary>
            /// Triple-underscore parameters inject the private fields of the same name. __state
            /// carries the original width from Prefix to Finalizer.
            /// </summary>
            private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out float? __state)
            {
                // Null tells Finalizer that nothing was changed and nothing needs restoring.
                __state = null;
                if (Player.m_localPlayer == null || ___m_character != Player.m_localPlayer ||
                    ClassService.Current != PlayerClass.Berserker || ___m_weapon is null ||
                    !Compatibility.WeaponRules.IsBerserker(___m_weapon)) return;

                // Only the local Berserker using a weapon that WeaponRules.IsBerserker accepts
                // reaches this point.
                __state = __instance.m_attackRayWidth;
                __instance.m_attackRayWidth += ClassService.RadiusBonus;
            }

            /// <summary>
            /// A finalizer runs even if the attack method throws, so the bonus never builds up on
            /// the Attack object. Width 0.5 with bonus 0.3 is 0.8 during the call and 0.5
            /// afterwards.
            /// </summary>
            private static void Finalizer(Attack __instance, float? __state)
            {
                if (__state.HasValue) __instance.m_attackRayWidth = __state.Value;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), new Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        internal static class ClassEquipmentRestrictionPatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Other characters and unlocked items go through to the normal equip;
                // WeaponRules.Locked decides for the current class.
                if (__instance != Player.m_localPlayer || item is null ||
                    !Compatibility.WeaponRules.Locked(item, ClassService.Current)) return true;
                // Returning false with a false result skips the original, so the item stays
                // unequipped. Shields get their own message, and any other locked item gets the
                // bomb message.
                __result = false;
                ((Character)__instance).Message(MessageHud.MessageType.Center,
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "Only Tanks can equip shields." : "Only Throwers can equip bombs.");
                return false;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        internal static class ClassExperiencePatch
        {
            /// <summary>
            /// Scales the XP gained by the class multiplier for this skill; a multiplier of 1
            /// leaves the gain unchanged.
            /// </summary>
            private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
                => factor *= ClassService.GetExperienceMultiplier(__instance, skillType);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Save), new Type[] { typeof(ZPackage) })]
        internal static class ClassSavePatch
        {
            // Priority.First runs this before lower-priority prefixes on Save, so class data is
            // stored before others act on the save.
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance) => ClassService.Save(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load), new Type[] { typeof(ZPackage) })]
        internal static class ClassLoadPatch
        {
            // A postfix, so ClassService sees the player only after the vanilla load has
            // completed.
            private static void Postfix(Player __instance) => ClassService.OnLoaded(__instance);
        }

        [HarmonyPatch(typeof(Player), "OnDamaged", new Type[] { typeof(HitData) })]
        internal static class ClassDamageLockPatch
        {
            private static void Postfix(Player __instance, HitData hit)
            {
                // Only hits with positive total damage start the combat lock that delays class
                // changes.
                if (hit.GetTotalDamage() > 0f) ClassService.MarkCombat(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
        internal static class ClassAttackLockPatch
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // The result is true only when an attack actually started, so failed attack
                // attempts do not block switching.
                if (__result && __instance is Player player) ClassService.MarkCombat(player);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
        internal static class ClassStoneUsePatch
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Only the local player's Class Stone is intercepted; every other item, including
                // a null one, goes through the normal use.
                if (__instance != Player.m_localPlayer || item?.m_dropPrefab?.name != Items.ClassStone.PrefabName) return true;
                // Falls back to the player's own inventory when none is passed, and opens the menu
                // only if the stone is really held.
                if ((inventory ?? __instance.GetInventory()).ContainsItem(item)) UI.ClassMenu.Toggle();
                return false; // never drink or consume the stone
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentBlockStaminaModifier))]
        internal static class TankBlockStaminaPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                // Treats the modifier as an offset from 1 and scales that total. With reduction
                // 0.25, a modifier of 0 becomes −0.25 and −0.1 becomes 0.9×0.75−1 = −0.325.
                if (__instance == Player.m_localPlayer && ClassService.Current == PlayerClass.Tank)
                    __result = (1f + __result) * (1f - ClassService.TankReduction) - 1f;
            }
        }

    } // namespace Patches

    // ---------------------------------------------------------------------------
    // Reusable player item: Class Stone, available from the first workbench.
    // ---------------------------------------------------------------------------
    namespace Items
    {
        /// <summary>
        /// Registers the Class Stone with Jotunn once vanilla prefabs exist: a one-stack workbench
        /// item cloned from Stone.
        /// </summary>
        internal static class ClassStone
        {
            /// <summary>
            /// UseItem matches on this prefab name, so changing it breaks opening the menu from the
            /// stone.
            /// </summary>
            internal const string PrefabName = "RenveNor_ClassStone";
            /// <summary>
            /// Keeps the item from being added twice if the prefab event fires again.
            /// </summary>
            private static bool _registered;
            private static ManualLogSource _logger = null!;

            internal static void Install(ManualLogSource logger)
            {
                _logger = logger;
                // Removing the handler first means repeated Install calls leave exactly one
                // subscription.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                PrefabManager.OnVanillaPrefabsAvailable += Register;
            }

            internal static void Uninstall() => PrefabManager.OnVanillaPrefabsAvailable -= Register;

            private static void Register()
            {
                // Returns early once registered, so repeated prefab events change nothing.
                if (_registered) return;
                try
                {
                    var config = new ItemConfig
                    {
                        Name = "Class Stone",
                        Description = "Use to choose a class, inspect bonuses and saved skills, or restore a class backup. Reusable.",
                        CraftingStation = "piece_workbench",
                        StackSize = 1,
                        Requirements = new[] { new RequirementConfig { Item = "Stone", Amount = 1 } }
                    };
                    // Clones the vanilla Stone prefab, so its model and icon are reused.
                    var item = new CustomItem(PrefabName, "Stone", config);
                    if (item.ItemDrop == null) throw new InvalidOperationException("The Stone prefab is not available.");
                    // Makes the clone a consumable so it can be used from the inventory or hotbar,
                    // which reaches the UseItem prefix that opens the menu.
                    item.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    // A rejected add throws, so _registered stays false.
                    if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Jotunn rejected the Class Stone.");
                    _registered = true;
                    // Unsubscribes after success, since the item only needs registering once.
                    Uninstall();
                    _logger.LogInfo("Registered Class Stone: craft from 1 Stone at a workbench; use to open the class menu.");
                }
                catch (Exception ex)
                {
                    // On failure the handler stays subscribed and _registered stays false, so a
                    // later prefab event can try again.
                    _logger.LogError($"Class Stone registration failed: {ex}");
                }
            }
        }

    } // namespace Items
} // namespace RenveNor.Foundation
