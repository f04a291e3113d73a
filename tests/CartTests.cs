/*
 * Drives hitching tamed animals to carts. It covers selecting a tame with the hitch chord,
 * hitching a nearby cart, and the joint and rope holding the cart at the animal's hitch point. It
 * also covers detaching on request, automatic breaking, and the cart's in-use and damage state
 * while hitched. Hitched builds the common start with two key presses: first on the animal, then
 * on the cart. The links under test are ZDO ids stored both ways, on the cart under AnimalKey and
 * DriverKey and on the animal under CartKey.
 */
using System;
using Computer.TamedAnimals;
using UnityEngine;
using Xunit;
using static AnimalTests;
using static GameFixture;

[Collection("game")]
public sealed class CartTests
{
    /// <summary>A tame 5 m ahead of the player and a cart whose shafts touch its hitch point, hitched with the keys.</summary>
    static (Player, AnimalCompanion, CartHarness) Hitched(string prefab = "Boar")
    {
        var player = NewPlayer();
        var animal = Tamed(prefab, 5);
        // The cart is placed 1.5 m short of the hitch point along z, which the hitch is expected
        // to accept.
        var cart = Spawn("Cart", animal.HitchPosition.z - 1.5f).GetComponent<CartHarness>();
        // Order matters: pressing on the cart before any animal is selected only yields the
        // select-first message.
        LookAndPress(player, animal, HitchKey);
        LookAndPress(player, cart, HitchKey);
        return (player, animal, cart);
    }

    [Fact]
    public void TheHitchKeySelectsATameThenHitchesItToACart()
    {
        var player = NewPlayer();
        // The far cart at z -8 is 13 m from the boar at z 5, while the near one at 2.9 is 2.1 m
        // away.
        var (boar, wild, far, cart) = (Tamed("Boar", 5), Spawn("Troll", 5, 20), Spawn("Cart", -8), Spawn("Cart", 2.9f).GetComponent<CartHarness>());
        void Says(Component target, string message) { LookAndPress(player, target, HitchKey); Assert.Equal(message, player.m_lastMessage); }
        Says(wild.transform, "This creature cannot pull a cart.");
        Says(cart, "First select a tamed creature with J + LeftControl.");
        Says(boar, "Boar selected. Look at nearby cart shafts and press J + LeftControl.");
        // After 31 s the selection has lapsed, so the cart again asks for a tame to be selected.
        World.Frame(31);
        Says(cart, "First select a tamed creature with J + LeftControl.");
        Says(boar, "Boar selected. Look at nearby cart shafts and press J + LeftControl.");
        // Pressing on the far cart fails with the distance message and leaves that cart unlinked.
        Says(far.transform, "Cannot hitch: move the cart shafts closer, and detach any existing hitch first.");
        Assert.False(far.GetComponent<CartHarness>().HasLink);
        Says(boar, "Boar selected. Look at nearby cart shafts and press J + LeftControl.");
        Says(cart, "Cart hitched. Your animal will follow; pet it to toggle follow/stay.");
        // A successful hitch stores the animal and driver ids on the cart's ZDO and the cart's id
        // on the animal's ZDO, and it makes the animal follow the player.
        var zdo = cart.View.GetZDO();
        Assert.Equal((boar.Character.GetZDOID(), player.GetZDOID()), (zdo.GetZDOID(CartHarness.AnimalKey), zdo.GetZDOID(CartHarness.DriverKey)));
        Assert.Equal(zdo.m_uid, boar.View.GetZDO().GetZDOID(AnimalCompanion.CartKey));
        Assert.Same(player.gameObject, boar.Ai.GetFollowTarget());
    }

    [Fact]
    public void TheCartIsHeldToTheAnimalsHitchPoint()
    {
        var (player, troll, cart) = Hitched("Troll");
        // The player stands next to the troll during the frame, yet the joint's body must still
        // sit exactly at the hitch point.
        player.transform.position = troll.transform.position + Vector3.one;
        World.Frame();
        var joint = cart.GetComponent<ConfigurableJoint>();
        // The connected body is kinematic and sits at the hitch point. It is the same joint and
        // attach object that the Vagon's own fields hold, read through GameApi accessors.
        Assert.True(joint.connectedBody.isKinematic);
        Assert.Equal(troll.HitchPosition, joint.connectedBody.transform.position);
        Assert.Same(joint, GameApi.CartJoint.Invoke(cart.Cart));
        Assert.Same(troll.gameObject, GameApi.CartObject.Invoke(cart.Cart));
        // Collision between the cart and the animal's capsule is ignored while hitched.
        Assert.True(Physics.GetIgnoreCollision(cart.GetComponent<Collider>(), troll.GetComponent<CapsuleCollider>()));
        var rope = cart.GetComponent<LineRenderer>();
        // The rope has three points: the first shaft attach point, the hitch point, and the second
        // shaft attach point.
        Assert.Equal(new[] { cart.Cart.m_lineAttachPoints0.position, troll.HitchPosition, cart.Cart.m_lineAttachPoints1.position }, new[] { rope.GetPosition(0), rope.GetPosition(1), rope.GetPosition(2) });
    }

    [Fact]
    public void HitchesDetachOnRequestAndBreakByThemselves()
    {
        var (player, boar, cart) = Hitched();
        World.Frame();
        // Interact with the hold flag set must neither succeed nor unlink. A plain interact
        // detaches.
        Assert.False(cart.Cart.Interact(player, true, false) || !cart.HasLink);
        Assert.True(cart.Cart.Interact(player, false, false));
        Assert.Equal("Cart detached. Normal cart damage is restored.", player.m_lastMessage);
        // Detaching restores collision between cart and animal and clears the cart id on the
        // animal.
        Assert.False(cart.HasLink || Physics.GetIgnoreCollision(cart.GetComponent<Collider>(), boar.GetComponent<CapsuleCollider>()));
        Assert.True(boar.View.GetZDO().GetZDOID(AnimalCompanion.CartKey).IsNone());

        // Each action is one way a hitch must break by the next frame: the driver dies, teleports
        // or moves 80 m off, the cart moves to z -20 or rolls 90 degrees, or the animal is
        // untamed.
        foreach (var breaks in new Action<Player, AnimalCompanion, CartHarness>[] {
            (p, a, c) => p.m_health = 0, (p, a, c) => p.m_teleporting = true, (p, a, c) => p.transform.position = Vector3.forward * 80,
            (p, a, c) => c.transform.position = Vector3.forward * -20, (p, a, c) => c.transform.rotation = Quaternion.Euler(0, 0, 90), (p, a, c) => a.Character.SetTamed(false) })
        {
            (player, boar, cart) = Hitched("Troll");
            // Each case starts from a fresh troll hitch.
            World.Frame();
            breaks(player, boar, cart);
            World.Frame();
            Assert.False(cart.HasLink);
        }
        (player, boar, cart) = Hitched();
        // Once the animal is destroyed, the link survives one frame plus 4 s and is gone after 2 s
        // more, so a missing animal is tolerated briefly before the hitch breaks.
        UnityEngine.Object.Destroy(boar.gameObject);
        World.Frame(); World.Frame(4);
        Assert.True(cart.HasLink);
        World.Frame(2);
        Assert.False(cart.HasLink);
    }

    [Fact]
    public void AHitchedCartIsInUseKeepsItsJointAndTakesNoDamage()
    {
        var (player, boar, cart) = Hitched();
        Assert.True(cart.Cart.InUse());
        World.Frame();
        var wear = cart.GetComponent<WearNTear>();
        // ApplyDamage reports false while the cart is hitched, so the hit is blocked.
        Assert.False(wear.ApplyDamage(50));
        // Calling Vagon's private Detach by reflection leaves the animal as the attach object;
        // only the hitch key releases it.
        typeof(Vagon).GetMethod("Detach", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(cart.Cart, null);
        Assert.Same(boar.gameObject, GameApi.CartObject.Invoke(cart.Cart));
        // The hitch key on an already hitched cart detaches it.
        LookAndPress(player, cart, HitchKey);
        Assert.False(cart.HasLink);
        Assert.True(wear.ApplyDamage(50));
        // Health reads 350 after a 50-point hit, so the whole hit landed once unhitched, and InUse
        // turns false.
        Assert.Equal((350f, false), (wear.m_health, cart.Cart.InUse()));
    }
}
