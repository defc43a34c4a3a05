/*
 * End-to-end balloon tests in a scripted World. They cover spawning, recall, storing and its
 * refusals, seat handling, piloting with heat and steering, wind drift behind a wall, water lift
 * and trunk contents. Balloon finds the single live BalloonFlight, and Box adds colliders that
 * serve as roofs and walls. Messages to the player are checked through world.Said, and networked
 * state through the balloon's ZDO.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class BalloonTests
{
    /// <summary>
    /// SingleOrDefault gives null when no balloon exists, which the refusal checks rely on, and
    /// throws if there are two.
    /// </summary>
    static BalloonFlight Balloon => World.All<BalloonFlight>().SingleOrDefault();

    /// <summary>
    /// Builds an object with a box collider of the given size at center, on the named layer, which
    /// defaults to piece.
    /// </summary>
    static GameObject Box(string name, Vector3 center, Vector3 size, string layer = "piece")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    [Fact]
    public void SpawnRecallStoreAndRefusals()
    {
        using var world = new World();
        // The roof spans y 3 to 6 over a 40 × 40 area, so spawning is refused with the open-ground
        // message and no balloon appears.
        var roof = Box("Roof", new Vector3(0, 4.5f, 0), new Vector3(40, 3, 40));
        world.Run("press Pause");
        Assert.True(world.Said("Для шара нужна открытая площадка без крыши и деревьев"));
        Assert.Null(Balloon);
        Object.Destroy(roof);

        world.Run("press Pause");
        // Once the roof is gone, the balloon lands 6 to 10 m along z, upright at y 0.42, and
        // records the host's id 1 as creator.
        var balloon = Balloon;
        Assert.Equal("VV_HrafnBalloon(Clone)", balloon.name);
        Assert.InRange(balloon.transform.position.z, 6f, 10f);
        Assert.Equal(0.42f, balloon.transform.position.y, 2);
        Assert.True(balloon.transform.up.y > 0.999f);
        Assert.Equal(1L, balloon.Creator);
        Assert.True(world.Said("Воздушный шар: E — занять место, F10 — поднять якорь, Page Up / Down — высота"));

        // Recall at (200, 0, 0) reuses the same object and places it 5.5 to 10.5 m from that spot.
        world.Run("wait 50", "goto 200 0 0", "press Pause", "wait 5");
        Assert.Same(balloon, Balloon);
        Assert.InRange(Vector3.Distance(balloon.transform.position, new Vector3(200, 0, 0)), 5.5f, 10.5f);

        var other = world.Host.AddPlayer("Other", 2);
        // Another player merely standing in the basket blocks storing.
        other.transform.position = balloon.transform.position + Vector3.up * 0.2f;
        world.Run("press Delete");
        Assert.True(world.Said("Корзина должна быть пустой"));
        // Once seated at seat 1, they block storing with a different message, and the balloon
        // survives.
        other.transform.position = balloon.transform.TransformPoint(new Vector3(-1.1f, 0, 3));
        world.As(other, "use balloon_seat_1");
        Assert.True(other.IsAttached());
        world.Run("press Delete");
        Assert.True(world.Said("Сначала все должны покинуть места в шаре"));
        Assert.True(balloon);

        // Once the passenger stands up, their pulses stop and the host frees the seat after 7 s.
        other.AttachStop();
        other.transform.position = Vector3.zero;
        // The ZDO is captured before storing, because the destroyed balloon can no longer be
        // looked up; storing must remove both the object and its ZDO.
        world.Run("wait 400");
        var zdo = World.Zdo(balloon);
        world.Run("press Delete");
        Assert.False(balloon);
        Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));

        // A player seated in the car spawned by Home cannot summon the balloon; Space then stands
        // them up.
        world.Run("goto 0 0 0", "press Home", "wait 100", "goto 0 0 4", "use attachpoint_driver", "press Pause");
        Assert.True(world.Said("Сначала покиньте транспорт"));
        world.Run("press Space");

        // A creator-owned balloon ZDO far away, with no loaded instance, makes Pause refuse
        // instead of spawning a second balloon.
        ZDOMan.instance.CreateNewZDO(new Vector3(900, 0, 900), BepInExPlugin.BalloonPrefabName).Set(BepInExPlugin.CreatorKey, 1L);
        world.Run("press Pause");
        Assert.True(world.Said("Ваш шар далеко или ещё загружается. Вернитесь к нему для вызова или удаления."));
        Assert.Null(Balloon);
    }

    [Fact]
    public void SeatsAreGrantedAndFreed()
    {
        using var world = new World();
        // On a free passenger seat the hover text shows the seat label and the sit prompt.
        world.Run("press Pause", "wait 10", "goto 0 0 7", "look balloon_seat_1");
        Assert.True(world.Said("Пассажирское место 1"));
        Assert.True(world.Said("Сесть"));
        world.Run("use balloon_seat_0", "look balloon_seat_0");
        var balloon = Balloon;
        Assert.Equal(0, balloon.AttachedSeat(world.Host.Player));
        // After the host takes seat 0, looking at it shows the occupied text and the pilot label.
        Assert.True(world.Said("Занято"));
        Assert.True(world.Said("Место пилота"));

        var other = world.Host.AddPlayer("Other", 2);
        other.transform.position = new Vector3(0, 0, 7);
        // A second player cannot take a seat that is already occupied.
        world.As(other, "use balloon_seat_0");
        Assert.True(world.Said("Это место уже занято"));
        Assert.False(other.IsAttached());

        // Standing up frees seat 0 within two steps.
        world.Run("press Space", "wait 2");
        Assert.False(world.Host.Player.IsAttached());
        Assert.False(balloon.SeatOccupied(0));

        world.Run("wait 200", "use balloon_seat_2", "wait 10");
        Assert.True(balloon.SeatOccupied(2));
        // The balloon's ZDO is handed to owner id 999. After 320 steps the host is unseated and
        // sees the lost-connection message.
        World.Zdo(balloon).SetOwner(999);
        world.Run("wait 320");
        Assert.False(world.Host.Player.IsAttached());
        Assert.True(world.Said("Потеряна связь с воздушным шаром"));
    }

    [Fact]
    public void PilotFliesAndTheWindDrifts()
    {
        using var world = new World();
        // The host pilots from seat 0, and F10 reels the latched anchor in before flying.
        world.Run("press Pause", "wait 100", "goto 0 0 7", "use balloon_seat_0", "wait 5", "press F10", "wait 100");
        var balloon = Balloon;
        var zdo = World.Zdo(balloon);
        float ground = balloon.transform.position.y;
        world.Run("hold PageUp 150");
        // Holding Page Up drives the synced heat above 0.8 and lifts the basket more than 3 m.
        Assert.True(zdo.GetFloat(BalloonFlight.HeatKey) > 0.8f);
        Assert.True(balloon.transform.position.y > ground + 3f);
        // After 700 more steps the height must hold within 0.3 m for another 100, so the climb
        // levels off.
        world.Run("wait 700");
        float reached = balloon.transform.position.y;
        world.Run("wait 100");
        Assert.True(Mathf.Abs(balloon.transform.position.y - reached) < 0.3f);
        // Page Down brings the balloon more than 2 m below that level.
        world.Run("hold PageDown 150");
        Assert.True(balloon.transform.position.y < reached - 2f);

        var start = balloon.transform.position;
        var facing = balloon.transform.forward;
        // W moves it more than 3 m along the heading sampled before the hold, and D then turns it
        // by over 10°.
        world.Run("hold W 200");
        Assert.True(Vector3.Dot(balloon.transform.position - start, facing) > 3f);
        float yaw = balloon.transform.eulerAngles.y;
        world.Run("hold D 100");
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, balloon.transform.eulerAngles.y)) > 10f);

        // A passenger's keys move nothing, and the seat clears their own movement and attacks.
        world.Run("press Space", "wait 400");
        var player = world.Host.Player;
        player.transform.position = balloon.transform.TransformPoint(new Vector3(0, 0, 3));
        world.Run("use balloon_seat_1", "wait 5");
        start = balloon.transform.position;
        // From passenger seat 1, the same keys move the basket less than 0.2 m horizontally.
        world.Run("hold W D PageUp 100");
        Assert.True(new Vector3(balloon.transform.position.x - start.x, 0, balloon.transform.position.z - start.z).magnitude < 0.2f);
        // Forward movement with the attack and run flags, fed straight into SetControls, must come
        // out cleared while the player is seated.
        player.SetControls(Vector3.forward, true, true, false, false, false, false, false, false, true, false, false);
        Assert.Equal(Vector3.zero, player.m_moveDir);
        Assert.False(player.m_attack || player.m_run);
    }

    static float Drift(bool wall)
    {
        using var world = new World();
        // The anchor is raised and wind set along x. The return value is the drift speed along x
        // after 400 steps.
        world.Run("press Pause", "wait 50", "goto 0 0 3", "press F10", "wait 100", "wind 1 0");
        var balloon = Balloon;
        // The wall stands 12 m toward negative x, upwind of the positive-x drift that the
        // assertions expect.
        if (wall) Box("Wall", balloon.transform.position + new Vector3(-12, 5, 0), new Vector3(1, 20, 20));
        world.Run("wait 400");
        return balloon.GetComponent<Rigidbody>().linearVelocity.x;
    }

    [Fact]
    public void WindDriftIsGentleAndAWallShelters()
    {
        float open = Drift(false), sheltered = Drift(true);
        // In the open the drift stays between 0.15 and 0.181, and behind the wall it drops to
        // roughly a fifth of that.
        Assert.InRange(open, 0.15f, 0.181f);
        Assert.InRange(sheltered, 0.03f, 0.0361f);
    }

    [Fact]
    public void WaterPushesTheBasketUp()
    {
        using var world = new World();
        // With the anchor raised and water at 1.5, the basket must rise above 1.3.
        world.Run("press Pause", "wait 50", "goto 0 0 3", "press F10", "wait 100", "water 1.5", "wait 200");
        Assert.True(Balloon.transform.position.y > 1.3f);
    }

    [Fact]
    public void CargoKeepsItsContentsWithTheCharacter()
    {
        using var world = new World();
        // Wood put in the trunk survives storing and respawning the balloon. The contents live in
        // the host's custom data under StorageKey, starting with 1|1|.
        world.Run("press Pause", "wait 10", "goto 0 0 6", "use BalloonTrunk", "put Wood 3", "close", "press Delete", "press Pause", "wait 5", "use BalloonTrunk");
        Assert.True(world.Said("Open: Багажник 8x4: Wood x3"));
        Assert.StartsWith("1|1|", world.Host.Player.m_customData[BalloonTrunk.StorageKey]);
        world.Run("close");
        var other = world.Host.AddPlayer("Other", 2);
        other.transform.position = new Vector3(0, 0, 6);
        // Another player cannot open the creator's trunk, so no inventory window is shown.
        world.As(other, "use BalloonTrunk");
        Assert.False(InventoryGui.IsVisible());
    }
}
