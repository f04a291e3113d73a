/*
 * Drives riding through the shared game world: seat placement for creatures given a seat, mounting
 * and dismounting with the ride key, and keeping bareback rides going. Spawn, Tamed, LookAndPress
 * and RideKey come from AnimalTests. Each test begins with NewPlayer, which clears the world
 * first.
 */
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Computer.TamedAnimals;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using static AnimalTests;
using static GameFixture;

[Collection("game")]
public sealed class RidingTests
{
    [Fact]
    public void RidersWithoutASaddleGetASeat()
    {
        NewPlayer();
        Vector3 Seat(string prefab, float z) => Spawn(prefab, z).GetComponent<Tameable>().m_saddle.m_attachPoint.localPosition;
        // The troll seat equals the fixture's SeatOffsets entry Troll=0,4.2,-0.3.
        Assert.Equal(new Vector3(0, 4.2f, -.3f), Seat("Troll", 10));
        // The fixture's wolf entry 0,x,0 is invalid, so the seat falls back to a computed height:
        // 0.6 + 0.42 = 1.02.
        Assert.Equal(new Vector3(0, 1.2f / 2 + 1.2f * .35f, 0), Seat("Wolf", 20));
        var lox = Spawn("Lox", 30).GetComponent<AnimalCompanion>();
        // The lox keeps the game's own saddle, named "Saddle", instead of one the plug-in adds.
        Assert.False(lox.OwnSaddle);
        Assert.Equal("Saddle", lox.Tame.m_saddle.name);

        // The settings are shared statically, so they are swapped for a riding-disabled file and
        // restored in finally for the tests that follow.
        var (settings, path) = (Plugin.Settings, Path.Combine(Root, "no-riding.cfg"));
        File.WriteAllText(path, "[Riding]\nEnabled = false\n");
        Plugin.Settings = new Settings(new ConfigFile(path));
        try { Assert.Null(Spawn("Troll", 40).GetComponent<Tameable>().m_saddle); }
        finally { Plugin.Settings = settings; }
    }

    [Fact]
    public void TheRideKeyMountsAndDismounts()
    {
        var player = NewPlayer();
        // troll and boar are tamed and close, far is tamed but farther away, and wild is untamed.
        var (troll, boar, far, wild) = (Tamed("Troll", 3), Tamed("Boar", 3, 3), Tamed("Boar", 9, -3), Spawn("Boar", 3, -3));
        // Looking at nothing, at an untamed boar or at a distant tamed one each yields the same
        // hint.
        foreach (var target in new Component[] { null, wild.transform, far })
        {
            player.m_lastMessage = null;
            LookAndPress(player, target, RideKey);
            Assert.Equal("Look at a nearby tamed, rideable creature.", player.m_lastMessage);
        }
        // While the GUI blocks input, the key must do nothing: no ride and no message.
        GUIManager.BlockInput(true);
        player.m_lastMessage = null;
        LookAndPress(player, troll, RideKey);
        GUIManager.BlockInput(false);
        // The ?? lets one assertion require that both the controller and the message are null.
        Assert.Null(player.GetDoodadController() ?? (object)player.m_lastMessage);
        LookAndPress(player, troll, RideKey);
        Assert.Same(troll.Tame.m_saddle, player.GetDoodadController());
        // Pressing the key with no target while riding dismounts.
        LookAndPress(player, null, RideKey);
        Assert.Null(player.GetDoodadController());
        LookAndPress(player, boar, RideKey);
        Assert.Same(boar.Tame.m_saddle, player.GetDoodadController());
    }

    [Fact]
    public void BarebackRidesGoOnWhereTheGameWouldEndThem()
    {
        var player = NewPlayer();
        var troll = Tamed("Troll", 3);
        LookAndPress(player, troll, RideKey);
        // After a frame with a rider, the plug-in is expected to have cleared the movement flag.
        troll.Ai.m_moving = true;
        World.Frame();
        Assert.True(troll.Tame.HaveRider() && !troll.Ai.m_moving);
        // DropSaddle is private and is reached by reflection. For the bareback troll it returns
        // false and the seat stays active.
        var drop = typeof(Tameable).GetMethod("DropSaddle", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.False((bool)drop.Invoke(troll.Tame, new object[] { Vector3.zero }));
        Assert.True(troll.Tame.m_saddle.isActiveAndEnabled);
        Object.Destroy(troll.gameObject);
        Assert.Null(player.GetDoodadController());

        // For the lox, Interact reports true, yet after a frame the player is not attached, and
        // DropSaddle returns true.
        var lox = Tamed("Lox", 3);
        Assert.True(lox.Tame.m_saddle.Interact(player, false, false));
        World.Frame();
        Assert.Null(player.GetDoodadController());
        Assert.True((bool)drop.Invoke(lox.Tame, new object[] { Vector3.zero }));
    }
}
