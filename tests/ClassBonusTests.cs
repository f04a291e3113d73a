/*
 * Tests class bonuses and locks. These are skill XP multipliers per class, shield and bomb
 * equipment locks, a lower block stamina cost for Tanks, longer Berserker reach with two-handed
 * weapons, and class changes locked after attacks or damage. It also queries WeaponRules directly.
 * Become waits 31 s before each switch so no change lock is active. Gain measures accumulator
 * growth for a single RaiseSkill of 1, and Item builds bare ItemData so rules can be checked
 * without a player. A second spawned player is used to show bonuses reach only the local player.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RenveNor.Foundation.Classes;
using RenveNor.Foundation.Compatibility;
using UnityEngine;
using Xunit;
using static GameFixture;
using Type = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

[Collection("game")]
public sealed class ClassBonusTests
{
    /// <summary>
    /// 31 s outlasts both the 10 s lock after a change and the 20 s lock after an attack.
    /// </summary>
    static void Become(PlayerClass target) { World.Frame(31); Assert.True(ClassService.Select(target)); }
    /// <summary>
    /// One RaiseSkill of 1 on a skill without a multiplier adds 1 XP, so 5 means a 5x class bonus.
    /// </summary>
    static float Gain(Player player, Skill type) { float before = XP(player, type); player.GetSkills().RaiseSkill(type, 1); return XP(player, type) - before; }
    /// <summary>
    /// A skill the player does not have yet counts as 0 XP.
    /// </summary>
    static float XP(Player player, Skill type) => GameFixture.Skill(player, type)?.m_accumulator ?? 0;
    /// <summary>
    /// Only name, type and skill are filled in, and the rules are checked against just these.
    /// </summary>
    static ItemDrop.ItemData Item(string name, Type type, Skill skill = Skill.None) => new() { m_shared = new() { m_name = name, m_itemType = type, m_skillType = skill } };

    [Fact]
    public void SupportedSkillsGainTheConfiguredClassMultiplier()
    {
        var player = NewPlayer();
        // The custom Throwing id gets a skill definition added so the player can raise it.
        player.GetSkills().m_skills.Add(new Skills.SkillDef { m_skill = WeaponRules.Throwing });
        Assert.Equal(1, Gain(player, Skill.Bows));
        Become(PlayerClass.Ranger);
        // Ranger gives Bows 5x but leaves Swords at 1x.
        Assert.Equal((5f, 1f), (Gain(player, Skill.Bows), Gain(player, Skill.Swords)));
        Become(PlayerClass.Thrower);
        Assert.Equal(5, Gain(player, WeaponRules.Throwing));
        Become(PlayerClass.Berserker);
        // The Berserker bonus depends on the equipped weapon: the sledge boosts Clubs, but an
        // equipped one-handed sword gives Swords no bonus.
        player.EquipItem(Give(player, "SledgeIron"));
        Assert.Equal(5, Gain(player, Skill.Clubs));
        player.EquipItem(Give(player, "SwordIron"));
        Assert.Equal(1, Gain(player, Skill.Swords));
        Become(PlayerClass.Support);
        Assert.Equal(5, Gain(player, Skill.Run));
        // A second player gains unboosted Run XP while the local player is Support, so the bonus
        // follows the local player only.
        var other = World.Spawn("Player", Vector3.one).GetComponent<Player>();
        Player.m_localPlayer = player;
        World.Frame();
        Assert.Equal(1, Gain(other, Skill.Run));
    }

    [Fact]
    public void OnlyTanksEquipShieldsAndOnlyThrowersBombs()
    {
        var player = NewPlayer();
        var (shield, bomb, sword) = (Give(player, "ShieldWood"), Give(player, "BombOoze"), Give(player, "SwordIron"));
        // With no class chosen, bombs equip freely.
        Assert.True(player.EquipItem(bomb));
        player.UnequipItem(bomb);
        Become(PlayerClass.Rogue);
        Assert.False(player.EquipItem(shield));
        // Refusals are reported through the player's last message.
        Assert.Equal("Only Tanks can equip shields.", player.m_lastMessage);
        Assert.False(player.EquipItem(bomb));
        Assert.Equal("Only Throwers can equip bombs.", player.m_lastMessage);
        Assert.True(player.EquipItem(sword));
        Become(PlayerClass.Tank);
        Assert.True(player.EquipItem(shield));
        Assert.False(player.EquipItem(bomb));
        Become(PlayerClass.Thrower);
        Assert.True(player.EquipItem(bomb));
    }

    [Fact]
    public void TanksSpendLessStaminaOnBlocks()
    {
        var player = NewPlayer();
        var sword = Give(player, "SwordIron");
        sword.m_shared.m_blockStaminaModifier = .2f;
        player.EquipItem(sword);
        Become(PlayerClass.Ranger);
        // Ranger leaves the weapon's block modifier untouched.
        Assert.Equal(.2f, player.GetEquipmentBlockStaminaModifier(), 4);
        Become(PlayerClass.Tank);
        // Tank scales one plus the modifier by 0.85 and subtracts 1: 1.2 × 0.85 − 1 = 0.02.
        Assert.Equal(1.2f * .85f - 1, player.GetEquipmentBlockStaminaModifier(), 4);
        var other = World.Spawn("Player", Vector3.one).GetComponent<Player>();
        Player.m_localPlayer = player;
        // The same sword in another player's inventory keeps the plain 0.2 there.
        other.GetInventory().GetAllItems().Add(sword);
        Assert.Equal(.2f, other.GetEquipmentBlockStaminaModifier(), 4);
    }

    /// <summary>
    /// Used as a Harmony prefix on Character.Damage so the hit throws partway through an attack.
    /// </summary>
    static void Fail() => throw new InvalidOperationException("hit failed");

    [Fact]
    public void BerserkersReachFurtherWithTwoHandedWeapons()
    {
        var player = NewPlayer();
        var sledge = Give(player, "SledgeIron");
        // The troll stands 2.5 m away, outside the Warrior's sledge reach but within the
        // Berserker's.
        var troll = World.Spawn("Troll", new Vector3(0, 0, 2.5f)).GetComponent<Character>();
        World.Frame();
        player.EquipItem(sledge);
        Become(PlayerClass.Warrior);
        player.StartAttack(null, false);
        Assert.Equal(100, troll.m_health);
        Become(PlayerClass.Berserker);
        player.StartAttack(null, false);
        // The Berserker hit lands for 10, and the ray width reads 0.3 after the attack.
        Assert.Equal((90f, .3f), (troll.m_health, sledge.m_shared.m_attack.m_attackRayWidth));

        // The patch is removed in finally so the throwing prefix cannot leak into other tests.
        var harmony = new Harmony("test.failing-hit");
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)), new HarmonyMethod(typeof(ClassBonusTests), nameof(Fail)));
        try { Assert.Throws<InvalidOperationException>(() => player.StartAttack(null, false)); }
        finally { harmony.UnpatchAll(harmony.Id); }
        // The ray width is still 0.3 after an attack whose hit threw, the same as after a normal
        // one.
        Assert.Equal(.3f, sledge.m_shared.m_attack.m_attackRayWidth);
    }

    [Fact]
    public void AttacksAndDamageLockClassChanges()
    {
        var player = NewPlayer();
        var bow = Give(player, "Bow");
        // An attack without a weapon fails, and a zero-damage hit sets no lock, so the selection
        // still succeeds.
        Assert.False(player.StartAttack(null, false));
        player.Damage(new HitData());
        Assert.True(ClassService.Select(PlayerClass.Ranger));
        World.Frame(11);
        player.EquipItem(bow);
        // A successful attack locks class changes for 20 s.
        Assert.True(player.StartAttack(null, false));
        Assert.False(ClassService.Select(PlayerClass.Tank));
        Assert.Equal("Class changes available in 20s.", ClassService.LastMessage);
        World.Frame(21);
        // A 5-damage hit after the lock ran out starts a new one, and it lifts after another 21 s.
        player.Damage(new HitData { m_damage = 5 });
        Assert.False(ClassService.Select(PlayerClass.Tank));
        World.Frame(21);
        Assert.True(ClassService.Select(PlayerClass.Tank));
    }

    [Fact]
    public void WeaponRulesDecideBonusesAndLocks()
    {
        var (sword, sledge, pickaxe) = (Item("SwordIron", Type.OneHandedWeapon, Skill.Swords), Item("SledgeIron", Type.TwoHandedWeapon, Skill.Clubs), Item("PickaxeIron", Type.TwoHandedWeapon, Skill.Pickaxes));
        var (lance, bomb, shield) = (Item("SpearLance", Type.TwoHandedWeapon, Skill.Spears), Item("BombOoze", Type.OneHandedWeapon, Skill.Spears), Item("ShieldWood", Type.Shield, Skill.Blocking));
        // Mining has no enum member, so its id comes from the private StableId by name.
        int mining = (int)typeof(WeaponRules).GetMethod("StableId", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "Mining" });
        // Class skills such as Blocking or Sneak are boosted with a null item. Weapon skills also
        // need a matching item: Berserker boosts Clubs with a sledge but not Spears with a lance,
        // and the class None boosts nothing.
        Assert.True(WeaponRules.Boosts(PlayerClass.Tank, Skill.Blocking, null) && WeaponRules.Boosts(PlayerClass.Magician, Skill.ElementalMagic, null));
        Assert.True(WeaponRules.Boosts(PlayerClass.Support, (Skill)mining, null) && WeaponRules.Boosts(PlayerClass.Rogue, Skill.Sneak, null));
        Assert.True(WeaponRules.Boosts(PlayerClass.Rogue, Skill.Swords, sword) && WeaponRules.Boosts(PlayerClass.Warrior, Skill.Spears, lance));
        Assert.True(WeaponRules.Boosts(PlayerClass.Berserker, Skill.Clubs, sledge) && WeaponRules.Boosts(PlayerClass.Thrower, Skill.Spears, bomb));
        Assert.False(WeaponRules.Boosts(PlayerClass.Support, Skill.Swords, sword) || WeaponRules.Boosts(PlayerClass.Rogue, Skill.Spears, bomb));
        Assert.False(WeaponRules.Boosts(PlayerClass.Rogue, Skill.Clubs, sledge) || WeaponRules.Boosts(PlayerClass.Berserker, Skill.Pickaxes, pickaxe));
        Assert.False(WeaponRules.Boosts(PlayerClass.Berserker, Skill.Spears, lance) || WeaponRules.Boosts(PlayerClass.None, Skill.Swords, sword));
        // Shields are locked for everyone but Tanks and bombs for everyone but Throwers, with no
        // lock under None.
        Assert.True(WeaponRules.Locked(shield, PlayerClass.Rogue) && WeaponRules.Locked(bomb, PlayerClass.Tank));
        Assert.False(WeaponRules.Locked(shield, PlayerClass.Tank) || WeaponRules.Locked(bomb, PlayerClass.Thrower) || WeaponRules.Locked(bomb, PlayerClass.None));
        // Of these items, IsBerserker accepts only the sledge and IsWarrior only the lance.
        Assert.True(WeaponRules.IsBerserker(sledge) && WeaponRules.IsWarrior(lance));
        Assert.False(WeaponRules.IsBerserker(lance) || WeaponRules.IsBerserker(pickaxe) || WeaponRules.IsWarrior(sledge));
        // SkillName names custom ids and standard enum members alike.
        Assert.Equal(("Mining", "Throwing", "Swords"), (WeaponRules.SkillName((Skill)mining), WeaponRules.SkillName(WeaponRules.Throwing), WeaponRules.SkillName(Skill.Swords)));
    }
}
