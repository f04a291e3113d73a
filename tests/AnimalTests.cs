/*
 * Exercises the tamed-animal feature in the game harness. It checks which creatures gain taming
 * and with which foods, and that tames drop hunting, despawning and event flags, even after a
 * reload. It also checks that hover texts name the ride and hitch keys and that a ridden tame
 * clears its targets. Spawn advances one frame after creating an object, and Tamed also tames it
 * before returning its AnimalCompanion. LookAndPress sets the player's hover target before
 * pressing a key chord. CartTests reuses these helpers and key arrays through a static import.
 */
using System.Linq;
using Computer.TamedAnimals;
using UnityEngine;
using Xunit;
using static GameFixture;

[Collection("game")]
public sealed class AnimalTests
{
    /// <summary>
    /// The hover texts list each chord with its last key first, so RideKey reads "R + LeftShift"
    /// there.
    /// </summary>
    internal static readonly KeyCode[] RideKey = { KeyCode.LeftShift, KeyCode.R }, HitchKey = { KeyCode.LeftControl, KeyCode.J };
    /// <summary>
    /// Advancing one frame lets the test inspect the object after its first update rather than
    /// straight after instantiation.
    /// </summary>
    internal static GameObject Spawn(string prefab, float z, float x = 0) { var go = World.Spawn(prefab, new Vector3(x, 0, z)); World.Frame(); return go; }
    /// <summary>
    /// Needs a prefab that carries a Tameable. The extra frame after Tame lets the taming take
    /// effect before the AnimalCompanion is read.
    /// </summary>
    internal static AnimalCompanion Tamed(string prefab, float z, float x = 0) { var go = Spawn(prefab, z, x); go.GetComponent<Tameable>().Tame(); World.Frame(); return go.GetComponent<AnimalCompanion>(); }
    /// <summary>
    /// A null target clears the hover. The Unity boolean test also treats a destroyed component as
    /// absent.
    /// </summary>
    internal static void LookAndPress(Player player, Component target, KeyCode[] keys) { player.m_hovering = target ? target.gameObject : null; Press(keys); }
    /// <summary>
    /// Names come back in configured order, which the assertions compare exactly.
    /// </summary>
    static string[] Foods(GameObject creature) => creature.GetComponent<MonsterAI>().m_consumeItems.Select(f => f.name).ToArray();

    [Fact]
    public void ListedCreaturesBecomeTameableWithTheirFoods()
    {
        NewPlayer();
        // Only one piece of meat is spawned later at z 25, for two necks. The first is 5 m from it
        // and the second, at x 3, about 5.8 m, and only the first is expected to end up tamed.
        var necks = new[] { Spawn("Neck", 20), Spawn("Neck", 20, 3) };
        // The troll skips the frame helper so it can be marked flying before its first update. It
        // is expected to get neither component.
        var (greyling, boar, troll) = (Spawn("Greyling", 40), Spawn("Boar", 60), World.Spawn("Troll", new Vector3(0, 0, 80)));
        troll.GetComponent<Character>().m_flying = true;
        // With two greylings spawned, the food warning and the no-food message are still expected
        // to appear exactly once each.
        Spawn("Greyling", 40, 3);
        var tame = necks[0].GetComponent<Tameable>();
        // The neck's effects are compared against the stock Boar prefab's Tameable.
        var boarTame = ZNetScene.instance.GetPrefab("Boar").GetComponent<Tameable>();
        Assert.Equal((10f, 600f, 10f), (tame.m_tamingTime, tame.m_fedDuration, necks[0].GetComponent<MonsterAI>().m_consumeSearchRange));
        Assert.Equal(new[] { "RawMeat", "FishRaw" }, Foods(necks[0]));
        Assert.True(tame.m_tamedEffect == boarTame.m_tamedEffect && tame.m_sootheEffect == boarTame.m_sootheEffect && tame.m_petEffect == boarTame.m_petEffect);
        // Logged once although two necks were spawned.
        Assert.Single(Log("Enabled creature: Neck"));
        Assert.False(greyling.GetComponent<Tameable>() || greyling.GetComponent<AnimalCompanion>());
        Assert.Single(Log("[Warning:Computer-TamedAnimals] Food prefab not found: NoSuchBerry"));
        Assert.Single(Log("No valid food configured for Greyling; taming was not added."));
        // Boar keeps a much longer taming time than necks, 1800 s against 10 s, plus its own
        // configured foods.
        Assert.Equal(1800f, boar.GetComponent<Tameable>().m_tamingTime);
        Assert.Equal(new[] { "Raspberry", "Mushroom" }, Foods(boar));
        Assert.True(boar.GetComponent<AnimalCompanion>());
        Assert.False(troll.GetComponent<Tameable>() || troll.GetComponent<AnimalCompanion>());

        World.Spawn("RawMeat", new Vector3(0, 0, 25));
        // Twelve 1 s frames outlast the 10 s taming time asserted above, leaving time to reach and
        // eat the meat.
        for (int i = 0; i < 12; i++) World.Frame(1);
        Assert.True(necks[0].GetComponent<Character>().IsTamed());
        Assert.False(necks[1].GetComponent<Character>().IsTamed());
    }

    [Fact]
    public void TamesStopHuntingDespawningAndCountingAsEventCreatures()
    {
        NewPlayer();
        var ai = Spawn("Troll", 20).GetComponent<MonsterAI>();
        // The flags are set before taming so the assertion shows taming itself clears them.
        ai.SetHuntPlayer(true); ai.SetDespawnInDay(true); ai.SetEventCreature(true);
        ai.GetComponent<Tameable>().Tame();
        Assert.False(ai.m_huntPlayer || ai.m_despawnInDay || ai.m_eventCreature);
        // Reload rebuilds the object from its saved state, and the flags must stay cleared after
        // the load.
        ai = World.Reload(ai.gameObject).GetComponent<MonsterAI>();
        World.Frame();
        Assert.True(ai.GetComponent<Character>().IsTamed());
        Assert.False(ai.m_huntPlayer || ai.m_despawnInDay || ai.m_eventCreature);
        // Forcing the flags back on and advancing 1.1 s shows they are cleared again while the
        // creature stays tamed.
        ai.m_huntPlayer = ai.m_despawnInDay = ai.m_eventCreature = true;
        World.Frame(1.1f);
        Assert.False(ai.m_huntPlayer || ai.m_despawnInDay || ai.m_eventCreature);
    }

    [Fact]
    public void HoverTextsNameTheKeys()
    {
        NewPlayer();
        var boar = Tamed("Boar", 5);
        Assert.EndsWith(" ( Tame )\nPet to toggle follow / stay\n[<color=yellow>R + LeftShift</color>] Ride\n[<color=yellow>J + LeftControl</color>] Select for cart", boar.Tame.GetHoverText());
        // An untamed troll shows only its state, Hungry, and none of the key lines.
        Assert.Equal("Troll ( Hungry )", Spawn("Troll", 20).GetComponent<Tameable>().GetHoverText());
        var cart = Spawn("Cart", 10).GetComponent<Vagon>();
        Assert.Equal("Cart\n[E] Use\n[<color=yellow>J + LeftControl</color>] Hitch selected animal", cart.GetHoverText());
        // Writing the boar's id under AnimalKey in the cart's ZDO is enough for the hover to
        // switch to the detach line.
        cart.GetComponent<ZNetView>().GetZDO().Set(CartHarness.AnimalKey, boar.Character.GetZDOID());
        Assert.EndsWith("] Detach animal", cart.GetHoverText());
    }

    [Fact]
    public void RiddenTamesDoNotHunt()
    {
        var player = NewPlayer();
        var boar = Tamed("Boar", 3);
        var greydwarf = Spawn("Greydwarf", 10).GetComponent<Character>();
        // Before being ridden, the boar targets the nearby greydwarf.
        Assert.Equal(greydwarf, boar.Ai.GetTargetCreature());
        boar.Tame.m_saddle.Interact(player, false, false);
        // A static target is planted right before the frame, so the nulls below show riding clears
        // static targets as well as creatures.
        GameApi.TargetStatic.Invoke(boar.Ai) = new GameObject().AddComponent<StaticTarget>();
        World.Frame();
        Assert.True(boar.Tame.HaveRider());
        Assert.Null(boar.Ai.GetTargetCreature());
        Assert.Null(GameApi.TargetStatic.Invoke(boar.Ai));
    }
}
