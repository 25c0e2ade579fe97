/*
 * Seats the player in a two-part car and drives it with key events pushed into the viewport, then
 * moves the camera from scripts. Car starts a place with a VehicleSeat at the origin and a Hood
 * two units toward -Z, and clicks the seat so the player sits before any key. Camera checks
 * compare node positions with script coordinates halved.
 */
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Jobs 14 and 15: vehicles and the camera.</summary>
public class VehicleCameraTests
{
    private static void Key(Place place, Key key, bool pressed) => place.Tree.Root.PushInput(new InputEventKey { Keycode = key, Pressed = pressed });

    /// <summary>
    /// The out parameters are copied into locals because a lambda cannot capture out parameters.
    /// The returned place is still open, so each caller disposes it with using.
    /// </summary>
    private static Place Car(out RigidBody3D seat, out RigidBody3D hood, string source = "")
    {
        var seatNode = seat = Place.Part("game.Workspace.Car.Seat", "VehicleSeat", Vector3.Zero);
        var hoodNode = hood = Place.Part("game.Workspace.Car.Hood", "Part", new Vector3(0, 0, -2));
        var place = new Place().Script("game.ServerScriptService.Main", source).Start(root =>
        {
            root.AddChild(seatNode);
            root.AddChild(hoodNode);
        });
        place.Run(0.2);
        Assert.True(place.Vm.TriggerClickByPath("game.Workspace.Car.Seat"));
        return place;
    }

    [Fact]
    public void WasdDrivesTheSeatedVehicleForwardAndTurnsIt()
    {
        using var place = Car(out var seat, out var hood);

        Key(place, Godot.Key.W, true);
        place.Run(0.5);
        // Half a second of W carries the seat to about z = -9 and the hood, two units ahead, to
        // about -11.
        Assert.InRange(seat.GlobalPosition.Z, -9.5f, -8.5f);
        Assert.InRange(hood.GlobalPosition.Z, -11.5f, -10.5f);

        Key(place, Godot.Key.W, false);
        Key(place, Godot.Key.D, true);
        var before = seat.GlobalPosition;
        place.Run(0.5);

        // Steering right turns the car clockwise seen from above, about the seat.
        Assert.Equal(before, seat.GlobalPosition);
        // Half a second of D gives about 0.8 radians of turn, and the hood swings to positive x.
        Assert.InRange(seat.Rotation.Y, -0.85f, -0.75f);
        Assert.True(hood.GlobalPosition.X > 0.5f);
    }

    [Fact]
    public void KeysSetThrottleAndSteerAndOppositeKeysCancel()
    {
        using var place = Car(out _, out _, "local seat = workspace.Car.Seat\nwhile true do wait(0.1) print(seat.Throttle, seat.Steer) end");
        // Each read runs 0.15 seconds, so the 0.1-second loop prints at least once, and the read
        // keeps its last line.
        string Read() => place.Run(0.15).PrintedBy("game.ServerScriptService.Main")[^1];

        Key(place, Godot.Key.W, true);
        Key(place, Godot.Key.D, true);
        // W with D reads 1 and 1. Adding S and A cancels both to 0. Releasing W leaves S alone,
        // giving -1, while A and D still cancel.
        Assert.Equal("1\t1", Read());
        Key(place, Godot.Key.S, true);
        Key(place, Godot.Key.A, true);
        Assert.Equal("0\t0", Read());
        Key(place, Godot.Key.W, false);
        Assert.Equal("-1\t0", Read());
    }

    [Fact]
    public void AScriptableCameraIsPlacedAtHalfScaleAndFacesItsFocus()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", @"
local camera = workspace.CurrentCamera
camera.CameraType = Enum.CameraType.Scriptable
camera.CFrame = CFrame.new(0, 20, 40)
wait(0.2)
camera.Focus = CFrame.new(0, 0, 0)
wait(0.2)
camera.CFrame = CFrame.new(0, 20, -40)
print(camera.CameraType)").Start();
        var camera = place.Node<Camera3D>("Camera");

        place.Run(0.1);
        // Script CFrame(0, 20, 40) becomes node (0, 10, 20), and with no Focus set the camera
        // faces straight forward.
        Assert.Equal(new Vector3(0, 10, 20), camera.GlobalPosition);
        Assert.Equal(Vector3.Forward, -camera.GlobalBasis.Z);
        place.Run(0.2);
        // With Focus at the origin, the view from (0, 20, 40) points along (0, -20, -40). After
        // the move to z = -40 it points along (0, -20, 40).
        Assert.True((-camera.GlobalBasis.Z).IsEqualApprox(new Vector3(0, -20, -40).Normalized()));
        place.Run(0.3);

        Assert.Equal(new Vector3(0, 10, -20), camera.GlobalPosition);
        Assert.True((-camera.GlobalBasis.Z).IsEqualApprox(new Vector3(0, -20, 40).Normalized()));
        Assert.Equal(new[] { "Enum.CameraType.Scriptable" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void InterpolateTweensToItsGoalThenFiresInterpolationFinished()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", @"
local camera = workspace.CurrentCamera
camera.InterpolationFinished:connect(function() print('finished', time()) end)
camera:Interpolate(CFrame.new(20, 0, 0), CFrame.new(20, 0, -10), 1)
wait(1.5)
camera:Interpolate(CFrame.new(0, 8, 0), CFrame.new(0, 8, -10), 0)").Start();
        var camera = place.Node<Camera3D>("Camera");

        place.Run(0.55);
        // Halfway through the one-second tween to script x = 20, node x is near 5, half of the
        // final 10.
        Assert.InRange(camera.GlobalPosition.X, 4f, 6f);
        place.Run(0.6);
        Assert.Equal(new Vector3(10, 0, 0), camera.GlobalPosition);
        // InterpolationFinished has fired once by 1.15 seconds. The zero-length Interpolate after
        // the 1.5-second wait jumps straight to (0, 4, 0) and fires it again.
        Assert.Single(place.PrintedBy("game.ServerScriptService.Main"));
        place.Run(0.5);

        Assert.Equal(new Vector3(0, 4, 0), camera.GlobalPosition);
        Assert.Equal(2, place.PrintedBy("game.ServerScriptService.Main").Length);
    }
}
