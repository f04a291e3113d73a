/*
 * Tests the class menu opened by the class stone and the ClassService behind it. Cases cover
 * confirmed switching, per-class skill storage, backups written on changes, refusal reasons,
 * moving locked equipment into the inventory, and rolling back a failed change. Others cover the
 * saved-skills and backups tabs, the first-use tutorial, and saving and loading class data stored
 * under Key in the player's custom data. Menu steps are driven by clicking drawn labels, so each
 * Click must name a label currently shown. Tests wait 11 s between switches because a change locks
 * further changes for 10 s.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using RenveNor.Core;
using RenveNor.Foundation.Classes;
using RenveNor.Foundation.Compatibility;
using UnityEngine;
using Xunit;
using static GameFixture;

[Collection("game")]
public sealed class ClassMenuTests
{
    /// <summary>
    /// Custom-data key holding the class save, read back with ClassProgress.Parse.
    /// </summary>
    const string Key = "RenveNor.Classes.v1";
    /// <summary>
    /// Backup files are named with the player id, a dash, and a suffix, which Backups filters on.
    /// </summary>
    static readonly string BackupDir = Path.Combine(ConfigDir, "RenveNorBackups");
    /// <summary>
    /// Matches the exact text of a drawn label.
    /// </summary>
    static bool Shows(string text) => GUI.Drawn.Contains(text);
    /// <summary>
    /// Level and XP accumulator of one skill.
    /// </summary>
    static (float, float) Progress(Player player, Skills.SkillType type) => (Skill(player, type).m_level, Skill(player, type).m_accumulator);
    static (Player, ItemDrop.ItemData) PlayerWithStone() { var player = NewPlayer(); return (player, Give(player, "RenveNor_ClassStone")); }
    /// <summary>
    /// Four clicks, the last one being the confirm step.
    /// </summary>
    static void ChangeTo(string name) { Click("Choose class"); Click(name); Click("Change to " + name); Click("Confirm — Change to " + name); }

    [Fact]
    public void TheStoneOpensTheMenuAndItCloses()
    {
        var (player, stone) = PlayerWithStone();
        var meat = Give(player, "RawMeat");
        // Other items are still consumed on use, while the stone stays in the inventory.
        Use(player, meat);
        Assert.False(player.GetInventory().ContainsItem(meat));
        // Cursor state is captured before opening so the test can check closing restores it.
        var cursor = (Cursor.lockState, Cursor.visible);

        Use(player, stone);
        Assert.True(Shows("Computer-classes  v0.3.1") && GUIManager.IsInputBlocked && Cursor.visible);
        Assert.True(player.GetInventory().ContainsItem(stone));
        // Using the stone while the menu is open closes it.
        Use(player, stone);
        Assert.False(Shows("Close") || GUIManager.IsInputBlocked);
        Assert.Equal(cursor, (Cursor.lockState, Cursor.visible));

        Use(player, stone);
        Click("Close");
        Assert.False(GUIManager.IsInputBlocked);

        Use(player, stone);
        Click("Choose class"); Click("Rogue"); Click("Change to Rogue");
        Assert.True(Shows("Confirm — Change to Rogue"));
        // The first Escape backs out of the confirm step only, and the second closes the menu.
        Event.Send(KeyCode.Escape); World.Frame(); World.Frame();
        Assert.True(Shows("Change to Rogue") && !Shows("Confirm — Change to Rogue"));
        Event.Send(KeyCode.Escape); World.Frame();
        Assert.False(GUIManager.IsInputBlocked);

        Use(player, stone);
        // The menu closes by itself when the player dies or another player spawns.
        player.m_health = 0; World.Frame();
        Assert.False(GUIManager.IsInputBlocked);
        player.m_health = 100; Use(player, stone);
        World.Spawn("Player", Vector3.zero); World.Frame();
        Assert.False(GUIManager.IsInputBlocked);
    }

    [Fact]
    public void ChangingClassBacksUpAndKeepsEachClassesSkills()
    {
        var (player, stone) = PlayerWithStone();
        player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 25);
        player.GetSkills().RaiseSkill(Skills.SkillType.Blocking, 5);
        Use(player, stone);
        ChangeTo("Rogue");
        Assert.Equal(PlayerClass.Rogue, ClassService.Current);
        Assert.True(Shows("Class changes available in 10s."));
        // The backup holds the state before the change: 25 Swords XP stored as level 1 with 15
        // left, in class slot 0.
        var backup = ClassProgress.Parse(File.ReadAllText(Directory.GetFiles(BackupDir, player.GetPlayerID() + "-*.xml").Single()), player.GetPlayerID());
        Assert.Equal(new SkillProgress(1, 15), backup.Classes[0][(int)Skills.SkillType.Swords]);
        // The new class starts with zeroed skills.
        Assert.Equal(((0f, 0f), (0f, 0f)), (Progress(player, Skills.SkillType.Swords), Progress(player, Skills.SkillType.Blocking)));
        // The save records Rogue as class 2.
        Assert.Equal(2, ClassProgress.Parse(player.m_customData[Key], player.GetPlayerID()).CurrentClass);
        Assert.False(ClassService.Select(PlayerClass.Tank));
        Assert.StartsWith("Class changes available in ", player.m_lastMessage);

        // 12 XP raised as Rogue is kept through a switch to Tank and back, reading level 1 with 2
        // left.
        player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 12);
        World.Frame(11);
        ChangeTo("Tank");
        Assert.Equal((0f, 0f), Progress(player, Skills.SkillType.Swords));
        World.Frame(11);
        ChangeTo("Rogue");
        Assert.Equal((1f, 2f), Progress(player, Skills.SkillType.Swords));
        // Three changes left three backups for this character.
        Assert.Equal(3, Directory.GetFiles(BackupDir, player.GetPlayerID() + "-*.xml").Length);
    }

    [Fact]
    public void ChangesAreRefusedWithTheirReason()
    {
        var player = NewPlayer();
        Assert.True(ClassService.Select(PlayerClass.Ranger));
        World.Frame(11);
        void Refused(string message) { Assert.False(ClassService.Select(PlayerClass.Tank)); Assert.Equal(message, ClassService.LastMessage); }
        // Reselecting the active class is refused, with the message on the player.
        Assert.False(ClassService.Select(PlayerClass.Ranger));
        Assert.Equal("This class is already active.", player.m_lastMessage);
        // Teleporting, attacking and being dead each count as a busy state that refuses the
        // change.
        player.m_teleporting = true; Refused("Finish your current action before changing class."); player.m_teleporting = false;
        player.m_currentAttack = new Attack(); Refused("Finish your current action before changing class."); player.m_currentAttack = null;
        player.m_health = 0; Refused("Finish your current action before changing class."); player.m_health = 100;
        Player.m_localPlayer = null; Refused("Enter a world to choose a class."); Player.m_localPlayer = player;
        // None and undefined values are refused, and the class stays Ranger.
        Assert.False(ClassService.Select(PlayerClass.None) || ClassService.Select((PlayerClass)42));
        Assert.Equal(PlayerClass.Ranger, ClassService.Current);
    }

    [Fact]
    public void RestrictedEquipmentMovesToTheNormalInventoryOrTheChangeIsRefused()
    {
        var player = NewPlayer();
        ClassService.Select(PlayerClass.Tank); World.Frame(11);
        var shield = Give(player, "ShieldWood");
        var sword = Give(player, "SwordIron");
        Assert.True(player.EquipItem(shield) && player.EquipItem(sword));
        // The inventory is filled with stone until Give returns null, leaving the shield nowhere
        // to go.
        shield.m_gridPos = new Vector2i(0, 4);
        while (Give(player, "Stone") != null) { }
        Assert.False(ClassService.Select(PlayerClass.Rogue));
        Assert.Equal("Cannot change class: clear space in your normal inventory for restricted equipment.", player.m_lastMessage);
        // The refused change leaves the shield equipped.
        Assert.True(shield.m_equipped);
        Assert.Equal(PlayerClass.Tank, ClassService.Current);

        // Freeing the cell at (3,2) gives the shield exactly one place to go.
        player.GetInventory().RemoveItem(player.GetInventory().GetAllItems().First(i => i.m_gridPos.x == 3 && i.m_gridPos.y == 2));
        int changed = 0;
        // The shield lands at (3,2) unequipped, the sword stays equipped, and the change callback
        // fires once for the whole move.
        player.GetInventory().m_onChanged = () => changed++;
        Assert.True(ClassService.Select(PlayerClass.Rogue));
        Assert.Equal((false, 3, 2, true, 1), (shield.m_equipped, shield.m_gridPos.x, shield.m_gridPos.y, sword.m_equipped, changed));
    }

    [Fact]
    public void EquipmentPlansGiveEachLockedItemItsOwnCell()
    {
        var player = NewPlayer();
        var bomb = Give(player, "BombOoze");
        var shields = new[] { Give(player, "ShieldWood"), Give(player, "ShieldWood"), Give(player, "ShieldWood") };
        foreach (var item in shields.Append(bomb)) item.m_equipped = true;
        (shields[0].m_gridPos, shields[1].m_gridPos) = (new Vector2i(0, 5), new Vector2i(-1, 0));
        // The shields start at odd positions, one at row 5 and one at x -1, yet each still ends up
        // in its own cell in row 0. TryPlan only plans; Apply performs the moves, and Thrower
        // keeps the bomb.
        Assert.True(EquipmentAdapter.TryPlan(player, PlayerClass.Thrower, out var plan, out _));
        plan.Apply();
        Assert.Equal(new[] { (1, 0), (2, 0), (3, 0) }, shields.Select(s => (s.m_gridPos.x, s.m_gridPos.y)));
        Assert.True(bomb.m_equipped && shields.All(s => !s.m_equipped));
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips UnequipItem, so the bomb cannot be unequipped for
    /// the change to Ranger.
    /// </summary>
    static bool AnotherModKeepsItEquipped() => false;

    [Fact]
    public void AFailedChangePutsSkillsAndTheSaveBack()
    {
        var player = NewPlayer();
        ClassService.Select(PlayerClass.Thrower); World.Frame(11);
        player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 12);
        var bomb = Give(player, "BombOoze");
        player.EquipItem(bomb);
        // Saving first captures the custom-data text that the failed change must leave as it was.
        player.Save(new ZPackage());
        var saved = player.m_customData[Key];
        var harmony = new Harmony("test.another-mod");
        harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UnequipItem)), new HarmonyMethod(typeof(ClassMenuTests), nameof(AnotherModKeepsItEquipped)));
        try { Assert.False(ClassService.Select(PlayerClass.Ranger)); }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Equal("Could not finish changing class. Your previous skills were restored; see the log.", ClassService.LastMessage);
        // Class, save text, Swords at level 1 with 2 XP, and the bomb's equipped state all match
        // the state before the attempt.
        Assert.Equal((PlayerClass.Thrower, saved, (1f, 2f), true), (ClassService.Current, player.m_customData[Key], Progress(player, Skills.SkillType.Swords), bomb.m_equipped));
    }

    [Fact]
    public void SavedSkillsTabListsTheSelectedClassesSkills()
    {
        var (player, stone) = PlayerWithStone();
        ClassService.Select(PlayerClass.Ranger);
        player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 12);
        player.GetSkills().RaiseSkill(Skills.SkillType.Axes, 3.5f);
        Use(player, stone);
        Click("Saved skills");
        // Takes the two lines drawn after the heading: Axes before Swords, each with level, cap
        // 100 and XP. The 3.5 Axes XP stays below level 1.
        var lines = GUI.Drawn.SkipWhile(t => t != "Ranger — saved progress").Skip(1).Take(2);
        Assert.Equal(new[] { "Axes: 0 / 100  |  XP progress: 3.5", "Swords: 1 / 100  |  XP progress: 2" }, lines);
        // Clicking another class shows its saved page, and a class never played shows the
        // new-class note.
        Click("Magician");
        Assert.True(Shows("Magician — saved progress") && Shows("New class: all skills start at level 0."));
    }

    [Fact]
    public void BackupsListThisCharactersNewestAndRestore()
    {
        var (player, stone) = PlayerWithStone();
        var id = player.GetPlayerID();
        ClassService.Select(PlayerClass.Tank);
        player.GetSkills().RaiseSkill(Skills.SkillType.Blocking, 1);
        World.Frame(11);
        ClassService.Select(PlayerClass.Rogue);
        World.Frame(11);
        // At least 22 files now exist for this character and one newer file for another id.
        // Backups returns 20, all for this id and sorted newest name first.
        for (int i = 0; i < 20; i++) File.WriteAllText(Path.Combine(BackupDir, $"{id}-20000101-000000-{i:0000000}.xml"), "old");
        File.WriteAllText(Path.Combine(BackupDir, $"{id + 100000}-29990101-000000-0000000.xml"), "another character");
        var backups = ClassService.Backups();
        Assert.Equal(20, backups.Length);
        Assert.All(backups, b => Assert.StartsWith(id + "-", Path.GetFileName(b)));
        Assert.Equal(backups.OrderByDescending(b => b), backups);

        Use(player, stone);
        // Restore without a selected backup does not reach the confirm step.
        Click("Backups"); Click("Restore selected backup");
        Assert.False(Shows("Confirm — Restore selected backup"));
        // The newest backup was written by the switch to Rogue and so holds the Tank state, where
        // 1 Blocking raised as Tank was stored as 5 XP.
        Click(Path.GetFileNameWithoutExtension(backups[0])); Click("Restore selected backup"); Click("Confirm — Restore selected backup");
        Assert.Equal(PlayerClass.Tank, ClassService.Current);
        Assert.Equal((0f, 5f), Progress(player, Skills.SkillType.Blocking));
        // Restoring writes a backup of its own, now the newest, recording class 2, the Rogue state
        // from before the restore.
        Assert.Equal(2, ClassProgress.Parse(File.ReadAllText(ClassService.Backups()[0]), id).CurrentClass);

        World.Frame(11);
        // A file whose name sorts newest but whose content is broken is refused, and the class
        // stays Tank.
        var broken = Path.Combine(BackupDir, $"{id}-29991231-000000-0000000.xml");
        File.WriteAllText(broken, "<broken");
        // Closes and reopens the menu before listing backups.
        Use(player, stone); Use(player, stone);
        Click("Backups"); Click(Path.GetFileNameWithoutExtension(broken)); Click("Restore selected backup"); Click("Confirm — Restore selected backup");
        Assert.Equal((PlayerClass.Tank, "Backup is invalid; nothing was restored."), (ClassService.Current, ClassService.LastMessage));
    }

    [Fact]
    public void TheTutorialShowsFirstUntilUnderstood()
    {
        var (player, stone) = PlayerWithStone();
        Use(player, stone);
        // The tutorial comes first, and confirming it goes straight to the class list and marks
        // TutorialSeen in the save.
        Assert.True(Shows("Your class can change. Your progress stays."));
        Click("Understood — choose a class");
        Assert.True(Shows("Defensive shield specialist."));
        Assert.True(ClassProgress.Parse(player.m_customData[Key], player.GetPlayerID()).TutorialSeen);
        Use(player, stone); Use(player, stone);
        Assert.True(Shows("Defensive shield specialist.") && !Shows("Your class can change. Your progress stays."));
    }

    [Fact]
    public void ClassProgressIsSavedAndLoadedWithTheCharacter()
    {
        var player = NewPlayer();
        ClassService.Select(PlayerClass.Warrior);
        player.GetSkills().RaiseSkill(Skills.SkillType.Swords, 12);
        World.Frame(11);
        ClassService.Select(PlayerClass.Support);
        player.GetSkills().RaiseSkill(Skills.SkillType.Run, 4);
        var save = new ZPackage();
        player.Save(save);

        var loaded = NewPlayer();
        // A new player has no class until its save is loaded.
        Assert.Equal(PlayerClass.None, ClassService.Current);
        loaded.Load(save);
        Assert.Equal(PlayerClass.Support, ClassService.Current);
        // Run XP raised while Support is saved as level 1 with 10 left in the Support slot.
        Assert.Equal(new SkillProgress(1, 10), ClassProgress.Parse(loaded.m_customData[Key], loaded.GetPlayerID()).Classes[(int)PlayerClass.Support][(int)Skills.SkillType.Run]);
        Assert.True(ClassService.Select(PlayerClass.Warrior));
        Assert.Equal((1f, 2f), Progress(loaded, Skills.SkillType.Swords));

        var broken = NewPlayer();
        // This save cannot be read, so switching is disabled and saving leaves the stored text
        // unchanged.
        broken.m_customData[Key] = "<RenveNor version='1' player='1' class='1' />";
        Assert.False(ClassService.Select(PlayerClass.Tank));
        Assert.Equal("Class save could not be read. Switching is disabled to preserve your data.", ClassService.LastMessage);
        broken.Save(new ZPackage());
        Assert.Equal("<RenveNor version='1' player='1' class='1' />", broken.m_customData[Key]);
    }
}
