/*
 * End-to-end tests of the spawnable car in a scripted World. They cover spawn, recall and store
 * with their refusals, seat permissions, driving through the wheel colliders, flipping,
 * headlights, floating on water, and the trunk whose contents stay on the creator's character.
 * Home spawns or recalls, End stores, Insert flips, H toggles the lights and Y brakes. The theory
 * feeds the trunk saved strings it cannot read and checks that they are left unchanged.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class CarTests
{
    static readonly KeyCode[] None = new KeyCode[0];

    [Fact]
    public void SpawnRecallAndStore()
    {
        using var world = new World();
        // A single frame with Home spawns the car at (0, 4, 5), facing 270°, with creator 1
        // recorded. It then falls and rests at 1.1 to 1.3 m.
        world.Host.Frames(1, KeyCode.Home);
        var car = World.Car;
        Assert.Equal("greenwood(Clone)", car.name);
        Assert.True(Vector3.Distance(new Vector3(0, 4, 5), car.transform.position) < 0.05f);
        Assert.Equal(270f, car.transform.eulerAngles.y, 1);
        Assert.Equal(1L, World.Zdo(car).GetLong(BepInExPlugin.CreatorKey));
        world.Run("wait 150");
        Assert.InRange(car.transform.position.y, 1.1f, 1.3f);

        // Recall at (40, 0, 0) moves the same car to near (40, 0, 5).
        world.Run("goto 40 0 0", "press Home", "wait 5");
        Assert.Same(car, World.Car);
        Assert.True(Vector3.Distance(new Vector3(40, 0, 5), car.transform.position) < 4.5f);

        var other = world.Host.AddPlayer("Other", 2);
        // The second player is attached as passenger directly. With them aboard, recall and store
        // are both refused, and the car stays beyond x = 30.
        other.AttachStart(car.transform.Find("attachpoint_passenger"), car.gameObject, false, false, true, "attach_chair", Vector3.zero);
        world.Run("goto 0 0 0", "press Home", "press End");
        Assert.True(world.Said("Vehicle is occupied"));
        Assert.True(world.Said("Сначала все должны выйти из машины"));
        Assert.True(car.transform.position.x > 30f);

        other.AttachStop();
        // The ZDO is captured before storing, since storing destroys the car object.
        var zdo = World.Zdo(car);
        world.Run("press End");
        Assert.False(car);
        Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
    }

    [Fact]
    public void SeatsAndDriving()
    {
        using var world = new World();
        world.Run("press Home", "wait 100", "goto 0 0 4");
        var car = World.Car;
        var other = world.Host.AddPlayer("Other", 2);
        other.transform.position = new Vector3(0, 0, 4f);
        // Only the creator may drive, but another player may still sit as passenger.
        world.As(other, "use attachpoint_driver");
        Assert.True(world.Said("Only the player who spawned this vehicle can drive it"));
        world.As(other, "use attachpoint_passenger");
        Assert.True(other.IsAttached());
        other.AttachStop();
        // Straight after the passenger leaves, the host is not seated by using the driver seat;
        // after 110 steps the same use makes them driver.
        world.Run("use attachpoint_driver");
        Assert.False(world.Host.Player.IsAttached());
        world.Run("wait 110", "use attachpoint_driver");
        Assert.True(car.IsLocalDriver());
        var seatedAt = car.transform.position;
        // Recall while seated as driver leaves the car where it is.
        world.Run("press Home");
        Assert.True(Vector3.Distance(seatedAt, car.transform.position) < 0.1f);

        var start = car.transform.position;
        world.Run("hold W 100");
        // Holding W puts 150 motor torque on every wheel.
        Assert.All(car.wheels, w => Assert.Equal(150f, w.motorTorque));
        Assert.True(Vector3.Dot(car.transform.position - start, car.transform.forward) > 1f);
        float yaw = car.transform.eulerAngles.y;
        world.Run("hold W D 100");
        // With D, the front wheels (local z > 0) steer 30° and the rear ones stay straight. With
        // A, the car turns the other way.
        Assert.All(car.wheels, w => Assert.Equal(w.transform.localPosition.z > 0 ? 30f : 0f, w.steerAngle));
        Assert.True(Mathf.DeltaAngle(yaw, car.transform.eulerAngles.y) > 45f);
        world.Run("hold W A 100");
        Assert.True(Mathf.DeltaAngle(yaw, car.transform.eulerAngles.y) < 0f);
        var body = car.GetComponent<Rigidbody>();
        float speed = body.linearVelocity.magnitude;
        world.Run("hold W Y 50");
        // Y brakes: motor torque falls to 0, every wheel gets 150 brake torque, and the speed
        // drops.
        Assert.All(car.wheels, w => { Assert.Equal(0f, w.motorTorque); Assert.Equal(150f, w.brakeTorque); });
        Assert.True(body.linearVelocity.magnitude < speed);

        // The car is rolled 170° onto its roof. One Insert frame stands it upright and lifts it by
        // about half a metre.
        body.rotation = Quaternion.Euler(0, 270, 170);
        float y = car.transform.position.y;
        world.Host.Frames(1, KeyCode.Insert);
        Assert.True(car.transform.up.y > 0.999f);
        Assert.InRange(car.transform.position.y - y, 0.45f, 0.55f);

        var lights = car.transform.Find("Headlights").gameObject;
        world.Run("press H");
        // H toggles both the headlights object and the LightsKey flag in the ZDO.
        Assert.True(lights.activeSelf && World.Zdo(car).GetBool(BepInExPlugin.LightsKey));
        world.Run("press H");
        Assert.False(lights.activeSelf);

        world.Run("press Space", "wait 1");
        Assert.False(world.Host.Player.IsAttached());
        // After the driver leaves, motor torque, brake torque and steer angle add up to zero on
        // each wheel.
        Assert.All(car.wheels, w => Assert.Equal(0f, w.motorTorque + w.brakeTorque + w.steerAngle));
    }

    [Fact]
    public void FloatsAndSteersOnWater()
    {
        using var world = new World();
        // The driver sits in water 2 deep. The point 1.2 below the car's origin must float between
        // 1.4 and 2.
        world.Run("press Home", "wait 100", "goto 0 0 3.5", "use attachpoint_driver", "water 2", "wait 200");
        var car = World.Car;
        var body = car.GetComponent<Rigidbody>();
        Assert.True(car.InWater);
        Assert.InRange(car.transform.TransformPoint(new Vector3(0, -1.2f, 0)).y, 1.4f, 2f);
        var start = car.transform.position;
        world.Run("hold W 100");
        Assert.True(Vector3.Dot(car.transform.position - start, car.transform.forward) > 1f);
        float yaw = car.transform.eulerAngles.y;
        // Steering and braking still work while afloat.
        world.Run("hold W D 50");
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, car.transform.eulerAngles.y)) > 5f);
        float speed = body.linearVelocity.magnitude;
        world.Run("hold Y 20");
        Assert.True(body.linearVelocity.magnitude < speed);

        world.Run("press Space");
        // Left empty and tilted, the car rights itself within 500 steps and almost stops drifting.
        body.rotation = Quaternion.Euler(20, car.transform.eulerAngles.y, 15);
        world.Run("wait 500");
        Assert.True(car.InWater);
        Assert.True(car.transform.up.y > 0.99f);
        Assert.True(new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z).magnitude < 0.1f);
    }

    [Fact]
    public void TrunkKeepsItsContentsWithTheCharacter()
    {
        using var world = new World();
        // Wood survives storing and respawning the car. The contents live in the host's custom
        // data under StorageKey, starting with 1|1|.
        world.Run("press Home", "wait 50", "goto 0 0 3.5", "use VehicleTrunk", "put Wood 5", "close", "press End", "press Home", "wait 5", "use VehicleTrunk");
        Assert.True(world.Said("Open: Багажник 8x4: Wood x5"));
        Assert.StartsWith("1|1|", world.Host.Player.m_customData[VehicleTrunk.StorageKey]);
        world.Run("close");

        var other = world.Host.AddPlayer("Other", 2);
        other.transform.position = new Vector3(0, 0, 3.5f);
        world.As(other, "use VehicleTrunk");
        Assert.False(InventoryGui.IsVisible());

        // A creator who dies comes back as a new Player object, which the trunk then writes to.
        UnityEngine.Object.Destroy(world.Host.Player.gameObject);
        // A new player with the same id 1 becomes the local player, and one step later the trunk
        // has written its data to it.
        var reborn = Player.m_localPlayer = world.Host.AddPlayer("Player", 1);
        world.Run("wait 1");
        Assert.StartsWith("1|1|", reborn.m_customData[VehicleTrunk.StorageKey]);
    }

    [Theory]
    [InlineData("2|1|AAAA")]
    [InlineData("1|33|AAAA")]
    [InlineData("mismatch")]
    public void TrunkKeepsASavedStringItCannotRead(string saved)
    {
        using var world = new World();
        if (saved == "mismatch")
        {
            // Builds real saved inventory data, but with 2 in the second field where the saves
            // above hold 1.
            var package = new ZPackage();
            var items = new Inventory("x", null, 8, 4);
            items.AddItem("Wood", 5);
            items.Save(package);
            saved = "1|2|" + Convert.ToBase64String(package.GetArray());
        }
        world.Host.Player.m_customData[VehicleTrunk.StorageKey] = saved;
        world.Run("press Home", "wait 5", "goto 0 0 3.5", "use VehicleTrunk");
        // Each unreadable string makes opening fail with the not-loaded message and no window.
        // Storing the car afterwards leaves the saved string exactly as it was.
        Assert.True(world.Said("Багажник не загружен. Исходные вещи сохранены; проверьте LogOutput.log."));
        Assert.False(InventoryGui.IsVisible());
        world.Run("press End");
        Assert.Equal(saved, world.Host.Player.m_customData[VehicleTrunk.StorageKey]);
    }
}
