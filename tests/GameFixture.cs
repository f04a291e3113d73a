using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Both plug-ins, loaded once per run as BepInEx loads them, from config files a user edited, in a started world.</summary>
public sealed class GameFixture
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ConfigDir = Path.Combine(Root, "BepInEx", "config");
    public List<BaseUnityPlugin> Plugins { get; }

    public GameFixture()
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, "com.examplemodder.renvenor.foundation.cfg"), "[Class Bonuses]\nClass XP multiplier = 9\nCombat class change lock = 20\n");
        File.WriteAllText(Path.Combine(ConfigDir, "com.computer.tamedanimals.cfg"),
            "[Taming]\nFoodRules = Neck=RawMeat,FishRaw;Troll;Greyling=NoSuchBerry;Troll=RawMeat,DeerMeat\nTamingSeconds = 10\n" +
            "[Riding]\nSeatOffsets = Boar=0,0.85,-0.1;Troll=0,4.2,-0.3;Wolf=0,x,0\n[Carts]\nHitchRange = 1\n[Controls]\nHitchKey = J + LeftControl\n");
        Plugins = Chainloader.LoadPlugins(Root, typeof(RenveNor.Foundation.RenveNorPlugin).Assembly, typeof(Computer.TamedAnimals.Plugin).Assembly);
        World.Start();
    }

    public static string[] Log(string text) { lock (ManualLogSource.Lines) return ManualLogSource.Lines.Where(l => l.Contains(text)).ToArray(); }

    /// <summary>A fresh world with a new local player at the origin.</summary>
    public static Player NewPlayer()
    {
        World.Clear();
        World.Frame();
        var player = World.Spawn("Player", Vector3.zero).GetComponent<Player>();
        World.Frame();
        return player;
    }

    /// <summary>Clicks the button with this text in the next frame, then lets the screen redraw.</summary>
    public static void Click(string text) { GUI.Click(text); World.Frame(); World.Frame(); }

    /// <summary>Uses the item from the player's inventory, as from the hotbar, then runs a frame.</summary>
    public static void Use(Player player, ItemDrop.ItemData item) { player.UseItem(player.GetInventory(), item, false); World.Frame(); }

    public static ItemDrop.ItemData Give(Player player, string prefab) => player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab));

    public static Skills.Skill Skill(Player player, Skills.SkillType type) => player.GetSkills().GetSkillList().SingleOrDefault(s => s.m_info.m_skill == type);

    /// <summary>Presses keys for one frame.</summary>
    public static void Press(params KeyCode[] keys) { Input.Press(keys); World.Frame(); }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }
