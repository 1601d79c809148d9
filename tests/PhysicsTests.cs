/*
 * Covers the host-side physics fixes: where a late joiner is placed on first spawn, and rescuing
 * carts and vehicles from death pits. It also covers DestroyObject moving carts and vehicles
 * instead of destroying them, valuables that fall below y -50, and returning a leaver's equipped
 * items. Scenes are built from scaled box colliders on named layers, trigger boxes with a
 * death-pit HurtCollider, and networked grab objects with some velocity. Tests advance time with
 * Loop and compare positions to within 1 mm. Rescues must be both logged and broadcast to the
 * other players as event 171.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using RepoLateJoin.Core;
using UnityEngine;
using Xunit;

namespace RepoLateJoin.Tests;

public class PhysicsTests : PluginTest
{
    /// <summary>
    /// Where TruckSafetySpawnPoint is placed and rescued objects are expected to land.
    /// </summary>
    private static readonly Vector3 Truck = new Vector3(0f, 5f, -30f);
    /// <summary>
    /// The position the game passes to Spawn, expected back whenever no safe spot is found.
    /// </summary>
    private static readonly Vector3 Given = new Vector3(10f, 0f, 10f);

    /// <summary>
    /// Distance below 1e-3 counts as equal.
    /// </summary>
    private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 1e-3f, $"want {want}, got {got}");

    private static GameObject Box(string name, Vector3 at, Vector3 size, string layer = "Default", bool trigger = false)
    {
        // The layer is looked up by name because the checks tell surfaces apart by layer: pits sit
        // on Triggers, the room volume on RoomVolume, the crate on PhysGrabObject.
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = at;
        go.transform.localScale = size;
        go.AddComponent<BoxCollider>().isTrigger = trigger;
        return go;
    }

    private static void Pit(Vector3 at) => Box("Pit", at, new Vector3(4f, 2f, 4f), "Triggers", true).AddComponent<HurtCollider>().deathPit = true;

    /// <summary>
    /// Resets scene and Photon state between cases inside one test, since the base constructor runs
    /// only once per test.
    /// </summary>
    private static void Fresh()
    {
        Loop.ClearScene();
        PhotonNetwork.Reset();
    }

    /// <summary>
    /// True when an event with code 171 went to all other players and the second element of its
    /// content is exactly this line.
    /// </summary>
    private static bool SentLine(string line) => PhotonNetwork.Outbox.Any(s => s.Kind == "Event" && s.Code == 171
        && s.Receivers == ReceiverGroup.Others && s.Content is object[] c && (string)c[1] == line);

    // A floor, a small room volume only around the spot 1.5 m in front of the host, the host spawned at the origin facing +z.
    private static PlayerAvatar SpawnScene(out GameObject floor, out RoomVolume room, bool host = true)
    {
        // The floor box spans x and z from -20 to 20 with its top at y 0; the 0.2 m room volume at
        // (0, 1, 1.5) covers only the spot 1.5 m in front of the host standing at the origin.
        var p = World(LevelManor, host, 2);
        floor = Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        room = Box("Room", new Vector3(0f, 1f, 1.5f), new Vector3(0.2f, 0.2f, 0.2f), "RoomVolume", true).AddComponent<RoomVolume>();
        // The host's avatar counts as spawned, the joiner's does not, so only the joiner's Spawn
        // is treated as a first spawn.
        Avatar(p[0], 10).spawned = true;
        return Avatar(p[1], 20);
    }

    private static PhysGrabObject Grab(string name, int view, Vector3 at, bool cart = false, bool vehicle = false, bool valuable = false)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var pv = go.AddComponent<PhotonView>();
        pv.ViewID = view;
        pv.OwnerActorNr = 1;
        var rb = go.AddComponent<Rigidbody>();
        // Non-zero velocity and spin let the rescue tests check that both are zeroed.
        rb.velocity = new Vector3(0f, -3f, 0f);
        rb.angularVelocity = Vector3.one;
        if (cart) go.AddComponent<PhysGrabCart>();
        if (vehicle) go.AddComponent<ItemVehicle>();
        if (valuable) go.AddComponent<ValuableObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>().isCart = cart;
        var obj = go.AddComponent<PhysGrabObject>();
        obj.spawned = true;
        obj.centerPoint = at;
        return obj;
    }

    private static void RescueLevel(Level level)
    {
        Loop.Seconds(1.1f);
        World(level);
        Make<TruckSafetySpawnPoint>().transform.position = Truck;
    }

    /// <summary>Host P1 (view 10), P2 (view 20), P3 (view 30) leaving with two equipped items; P2 keeps one.</summary>
    private static ItemEquippable[] LeaverScene(Level level, bool host = true, bool truck = true)
    {
        var p = World(level, host, 3);
        var stats = Make<StatsManager>();
        if (truck) Make<TruckSafetySpawnPoint>().transform.position = Truck;
        Avatar(p[0], 10);
        Avatar(p[1], 20);
        var gone = Avatar(p[2], 30);
        // ownerPlayerId holds the equipping avatar's view id: the gun and drone belong to the
        // leaver's avatar 30, the mine to P2's avatar 20.
        var items = new[] { Item("Item Gun", 101, 30), Item("Item Drone", 102, 30), Item("Item Mine", 103, 20) };
        // Slots hold hash codes of instance names; P2's slot 3 has the same gun name as the
        // leaver's slot 1, so clearing must go by player rather than by item.
        stats.playerInventorySpot1[p[2].UserId] = "Item Gun/1".GetHashCode();
        stats.playerInventorySpot2[p[2].UserId] = "Item Drone/1".GetHashCode();
        stats.playerInventorySpot1[p[1].UserId] = "Item Mine/1".GetHashCode();
        stats.playerInventorySpot3[p[1].UserId] = "Item Gun/1".GetHashCode();
        UnityEngine.Object.Destroy(gone.gameObject);
        PhotonNetwork.CurrentRoom.RemovePlayer(p[2]);
        NetworkManager.instance.OnPlayerLeftRoom(p[2]);
        return items;
    }

    private static ItemEquippable Item(string name, int view, int owner)
    {
        var item = Networked<ItemEquippable>(view, 1, name);
        item.gameObject.AddComponent<ItemAttributes>().instanceName = name + "/1";
        item.gameObject.AddComponent<Rigidbody>();
        item.gameObject.AddComponent<PhysGrabObject>().spawned = true;
        item.currentState = ItemEquippable.ItemState.Equipped;
        item.ownerPlayerId = owner;
        return item;
    }

    /// <summary>A joiner's first spawn lands 1.5 m in front of the host, facing the host; a re-spawn is blocked.</summary>
    [Fact]
    public void FirstSpawnGoesBesideHostAndRespawnIsBlocked()
    {
        ModConfig.JoinSpawn.Value = ModConfig.SpawnLocation.Host;
        var joiner = SpawnScene(out _, out _);

        // The given position is ignored: the joiner lands 1.5 m in front of the host at y 0.05,
        // just above the floor top at 0, and turns to face back along -z toward the host.
        joiner.Spawn(Given, Quaternion.identity);
        Near(new Vector3(0f, 0.05f, 1.5f), joiner.transform.position);
        Near(new Vector3(0f, 0f, -1f), joiner.transform.forward);
        Assert.True(LoggedLine("Late joiner placed at a safe spot next to"));

        // A second Spawn is blocked before the game's method runs, so the position stays put and
        // Spawn is counted once.
        joiner.Spawn(new Vector3(5f, 0f, 5f), Quaternion.identity);
        Near(new Vector3(0f, 0.05f, 1.5f), joiner.transform.position);
        Assert.Equal(1, Calls.Count("PlayerAvatar.Spawn"));
        Assert.True(LoggedLine("Blocked a re-spawn"));
    }

    /// <summary>A wall, a pit below or beside, a drop beside, an obstacle, an extraction room or the host's own spot rule the only candidate out.</summary>
    [Fact]
    public void UnsafeCandidatesLeaveTheGamesPosition()
    {
        // In order: a wall between host and spot, a pit under the spot, a pit 0.8 m beyond it, a
        // floor moved so its edge lies 0.5 m past the spot, a crate beside it, an extraction room,
        // and the room volume moved onto the host's own spot.
        var cases = new Action<GameObject, RoomVolume>[]
        {
            (f, r) => Box("Wall", new Vector3(0f, 1f, 0.5f), new Vector3(2f, 2f, 0.1f)),
            (f, r) => Box("Pit", new Vector3(0f, -0.5f, 1.5f), new Vector3(0.5f, 0.5f, 0.5f), "Triggers", true).AddComponent<HurtCollider>().deathPit = true,
            (f, r) => Box("Pit", new Vector3(0f, -0.5f, 2.3f), new Vector3(0.3f, 0.3f, 0.3f), "Triggers", true).AddComponent<HurtCollider>().deathPit = true,
            (f, r) => f.transform.position = new Vector3(0f, -0.5f, -18f),
            (f, r) => Box("Crate", new Vector3(0.3f, 1.5f, 1.5f), new Vector3(0.2f, 0.2f, 0.2f), "PhysGrabObject"),
            (f, r) => r.Extraction = true,
            (f, r) => r.transform.position = new Vector3(0f, 1f, 0f),
        };
        foreach (var make in cases)
        {
            Fresh();
            ModConfig.JoinSpawn.Value = ModConfig.SpawnLocation.Host;
            var joiner = SpawnScene(out GameObject floor, out RoomVolume room);
            make(floor, room);
            joiner.Spawn(Given, Quaternion.identity);
            Near(Given, joiner.transform.position);
        }
        // The failure is logged by at least one of the cases.
        Assert.True(LoggedLine("No safe spot near"));
    }

    /// <summary>With JoinSpawn = Truck the game's own spot is tried first and set on the floor.</summary>
    [Fact]
    public void TruckSpawnStartsAtTheGamesSpot()
    {
        ModConfig.JoinSpawn.Value = ModConfig.SpawnLocation.Truck;
        var joiner = SpawnScene(out _, out _);
        // The host is moved away, so the result comes from the game's spot (0, 0.5, 1.5) settled
        // onto the floor at y 0.05.
        PlayerAvatar.instance.transform.position = new Vector3(5f, 0f, 5f);
        joiner.Spawn(new Vector3(0f, 0.5f, 1.5f), Quaternion.identity);
        Near(new Vector3(0f, 0.05f, 1.5f), joiner.transform.position);
        Assert.True(LoggedLine("by the truck"));
    }

    /// <summary>On a client, or with the plug-in off, Spawn keeps the game's position.</summary>
    [Fact]
    public void SpawnUntouchedOnClientOrWhenOff()
    {
        foreach (bool host in new[] { false, true })
        {
            Fresh();
            // On the first pass the plugin is on but the local player is a client; on the second
            // it is the host with the plugin off.
            ModConfig.Enabled.Value = !host;
            var joiner = SpawnScene(out _, out _, host);
            joiner.Spawn(new Vector3(0f, 0.5f, 1.5f), Quaternion.identity);
            Near(new Vector3(0f, 0.5f, 1.5f), joiner.transform.position);
        }
    }

    /// <summary>Carts and vehicles in a pit, or below one with nothing between, go to the truck; covered or kinematic ones stay.</summary>
    [Fact]
    public void CartsInOrBelowDeathPitsAreRescued()
    {
        RescueLevel(LevelManor);
        var cart = Grab("Cart", 501, new Vector3(10f, -5f, 0f), cart: true);
        Pit(new Vector3(10f, -5f, 0f));
        // The vehicle sits 5 m under its pit with nothing between; the second vehicle has a slab
        // at y -7.5 between it and its pit, so it stays.
        var below = Grab("Hauler", 502, new Vector3(20f, -10f, 0f), vehicle: true);
        Pit(new Vector3(20f, -5f, 0f));
        var covered = Grab("Scout", 503, new Vector3(30f, -10f, 0f), vehicle: true);
        Pit(new Vector3(30f, -5f, 0f));
        Box("Floor", new Vector3(30f, -7.5f, 0f), new Vector3(4f, 0.5f, 4f));
        var still = Grab("Cart", 504, new Vector3(40f, -5f, 0f), cart: true);
        // A kinematic cart inside a pit is left alone.
        still.rb.isKinematic = true;
        Pit(new Vector3(40f, -5f, 0f));

        Loop.Seconds(0.3f);
        Near(Truck, cart.transform.position);
        Near(Truck, below.transform.position);
        // The rescued cart arrives with zero linear and angular velocity.
        Near(Vector3.zero, cart.rb.velocity);
        Near(Vector3.zero, cart.rb.angularVelocity);
        Near(new Vector3(30f, -10f, 0f), covered.transform.position);
        Near(new Vector3(40f, -5f, 0f), still.transform.position);
        Assert.True(LoggedLine("[Rescued] Cart -> truck"));
        Assert.True(SentLine("[Rescued] Cart -> truck"));
    }

    /// <summary>DestroyObject moves a cart or vehicle to the truck and destroys anything else.</summary>
    [Fact]
    public void DestroyObjectSavesCartsAndVehicles()
    {
        RescueLevel(LevelManor);
        var cart = Grab("Cart", 511, new Vector3(10f, 0f, 0f), cart: true);
        var vehicle = Grab("Scout", 512, new Vector3(20f, 0f, 0f), vehicle: true);
        var crate = Grab("Crate", 513, new Vector3(30f, 0f, 0f));
        Loop.Frame();

        foreach (var obj in new[] { cart, vehicle, crate }) obj.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
        Near(Truck, cart.transform.position);
        Near(Truck, vehicle.transform.position);
        Assert.True(cart != null && vehicle != null);
        Assert.True(crate == null);
        // Only the crate reached the game's DestroyObject; carts and vehicles are moved to the
        // truck instead.
        Assert.Equal(1, Calls.Count("PhysGrabObjectImpactDetector.DestroyObject"));
    }

    /// <summary>With Rescue Carts off, or in the shop, a cart in a pit stays and DestroyObject destroys.</summary>
    [Fact]
    public void NoCartRescueInShopOrWhenOff()
    {
        foreach (bool shop in new[] { false, true })
        {
            Fresh();
            // First pass: rescue off in a normal level. Second pass: rescue on but in the shop.
            // Either way the cart stays in its pit and the vehicle is destroyed.
            ModConfig.RescueCarts.Value = shop;
            RescueLevel(shop ? LevelShop : LevelManor);
            var cart = Grab("Cart", 521, new Vector3(10f, -5f, 0f), cart: true);
            Pit(new Vector3(10f, -5f, 0f));
            var vehicle = Grab("Scout", 522, new Vector3(20f, 0f, 0f), vehicle: true);
            Loop.Seconds(0.3f);
            Near(new Vector3(10f, -5f, 0f), cart.transform.position);
            vehicle.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject();
            Assert.True(vehicle == null);
        }
    }

    /// <summary>A valuable below y -50 goes to the truck on its Update; one above, a non-valuable, or any while the level is not ready, stays.</summary>
    [Fact]
    public void ValuablesInTheVoidAreRescued()
    {
        RescueLevel(LevelManor);
        // The log and broadcast name drop the "(Clone)" suffix, giving "Gold Bar".
        var deep = Grab("Gold Bar(Clone)", 531, new Vector3(0f, -60f, 0f), valuable: true);
        // At y -40 this valuable is above the -50 limit, and the crate at -60 is not a valuable,
        // so both stay.
        var high = Grab("Vase", 532, new Vector3(5f, -40f, 0f), valuable: true);
        var crate = Grab("Crate", 533, new Vector3(10f, -60f, 0f));
        Loop.Frame();
        Near(Truck, deep.transform.position);
        Near(new Vector3(5f, -40f, 0f), high.transform.position);
        Near(new Vector3(10f, -60f, 0f), crate.transform.position);
        Assert.True(LoggedLine("[Rescued] Gold Bar -> truck"));
        Assert.True(SentLine("[Rescued] Gold Bar -> truck"));

        // Outside state Main the level is not ready, so even a valuable at y -60 is left where it
        // is.
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        var late = Grab("Clock", 534, new Vector3(0f, -60f, 5f), valuable: true);
        Loop.Frame();
        Near(new Vector3(0f, -60f, 5f), late.transform.position);
    }

    /// <summary>Half a second after a player leaves, their equipped items are unequipped, moved to the truck (or beside the host) and their slots cleared.</summary>
    [Fact]
    public void LeaversItemsGoToTheTruck()
    {
        Loop.Seconds(4.1f);
        var items = LeaverScene(LevelManor);
        // At 0.4 s after leaving nothing has changed; by 0.55 s the items are handled, about half
        // a second after the leave.
        Loop.Seconds(0.4f);
        Assert.Equal(ItemEquippable.ItemState.Equipped, items[0].currentState);
        Loop.Seconds(0.15f);

        var rpcs = PhotonNetwork.Outbox.Where(s => s.Name == "RPC_UpdateItemState").ToList();
        Assert.Equal(new[] { 101, 102 }, rpcs.Select(s => s.ViewId));
        // Both state RPCs carry the same argument list and go to every client.
        Assert.All(rpcs, s => Assert.Equal(new object[] { 3, -1, 10 }, s.Args));
        Assert.All(rpcs, s => Assert.Equal(RpcTarget.All, s.RpcTarget));
        Assert.Equal(ItemEquippable.ItemState.Unequipping, items[0].currentState);
        Assert.True(items[1].isForceUnequipping);
        Near(Truck, items[0].transform.position);
        // The second item is placed 0.3 m above the first, so the two do not overlap.
        Near(Truck + new Vector3(0f, 0.3f, 0f), items[1].transform.position);
        Assert.Equal(ItemEquippable.ItemState.Equipped, items[2].currentState);
        Near(Vector3.zero, items[2].transform.position);
        var stats = StatsManager.instance;
        // The leaver's slots are set to the hash of an empty name, while P2's slots, including the
        // same gun name, are untouched.
        Assert.Equal("".GetHashCode(), stats.playerInventorySpot1["7656119800000000" + 3]);
        Assert.Equal("".GetHashCode(), stats.playerInventorySpot2["7656119800000000" + 3]);
        Assert.Equal("Item Mine/1".GetHashCode(), stats.playerInventorySpot1["7656119800000000" + 2]);
        Assert.Equal("Item Gun/1".GetHashCode(), stats.playerInventorySpot3["7656119800000000" + 2]);
        Assert.True(LoggedLine("[Rescued] Item Gun, Item Drone -> truck (owner left)"));
        Assert.True(SentLine("[Rescued] Item Gun, Item Drone -> truck (owner left)"));

        Loop.Seconds(1.1f);
        Fresh();
        // Without a truck spawn point the items go 1 m in front of the host at the origin, 0.5 m
        // up, with the second again 0.3 m higher.
        items = LeaverScene(LevelManor, truck: false);
        Loop.Seconds(0.55f);
        Near(new Vector3(0f, 0.5f, 1f), items[0].transform.position);
        Near(new Vector3(0f, 0.8f, 1f), items[1].transform.position);
        Assert.True(LoggedLine("[Rescued] Item Gun, Item Drone -> host (owner left)"));
    }

    /// <summary>With Return Leaver Items off, in the shop or arena, or on a client, a leaver's items stay.</summary>
    [Fact]
    public void LeaversItemsStayWhereNotReturned()
    {
        Loop.Seconds(4.1f);
        // Each case is level, host, option: option off in a normal level, option on in the shop,
        // option on in the arena, and option on as a client.
        var cases = new[] { (LevelManor, true, false), (LevelShop, true, true), (LevelArena, true, true), (LevelManor, false, true) };
        foreach (var (level, host, on) in cases)
        {
            Fresh();
            ModConfig.ReturnLeaverItems.Value = on;
            var items = LeaverScene(level, host);
            Loop.Seconds(0.6f);
            Assert.Equal(ItemEquippable.ItemState.Equipped, items[0].currentState);
            Near(Vector3.zero, items[0].transform.position);
            Assert.DoesNotContain(PhotonNetwork.Outbox, s => s.Name == "RPC_UpdateItemState");
        }
    }
}
