/*
 * Checks the legacy body movers and conveyors on rigid bodies, as the engine's velocities and
 * rotations show them after fixed runs. BodyVelocity, BodyForce, BodyAngularVelocity and BodyGyro
 * are created from scripts, and a part with a Velocity carries what rests on it. Script lengths
 * and speeds arrive at half scale, so the expected ranges are half the script values.
 */
using System;
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 13: body movers and conveyors.</summary>
public class MoverTests
{
    /// <summary>
    /// Puts a 2-unit part at the origin and returns its body through the out parameter for the
    /// assertions.
    /// </summary>
    private static Place Cart(string source, out RigidBody3D cart)
    {
        var body = Place.Part("game.Workspace.Cart", "Part", Vector3.Zero);
        cart = body;
        return new Place().Script("game.ServerScriptService.Main", source).Start(root => root.AddChild(body));
    }

    [Fact]
    public void ABodyVelocityDrivesItsPart()
    {
        using var place = Cart(@"
local mover = Instance.new('BodyVelocity', workspace.Cart)
mover.velocity = Vector3.new(4, 0, -2)
wait(0.5)
print(workspace.Cart.Velocity.X, workspace.Cart.Velocity.Z)", out var cart);

        place.Run(1);

        // The velocity reads back in script units, while the engine moves the cart at (2, 0, -1)
        // per second. After nearly 1 s that gives X in 1.5–2 and Z in -1 to -0.75.
        Assert.Equal(new[] { "4\t-2" }, place.PrintedBy("game.ServerScriptService.Main"));
        Assert.InRange(cart.GlobalPosition.X, 1.5f, 2f);
        Assert.InRange(cart.GlobalPosition.Z, -1f, -0.75f);
    }

    [Fact]
    public void ABodyForceAcceleratesAndAnAngularVelocitySpinsItsPart()
    {
        using var place = Cart(@"
Instance.new('BodyForce', workspace.Cart).force = Vector3.new(0, 20, 0)
Instance.new('BodyAngularVelocity', workspace.Cart).angularvelocity = Vector3.new(0, 1, 0)", out var cart);
        place.Run(0.2);
        // Taking the velocity after 0.2 s measures the gain over the following second only.
        var start = cart.LinearVelocity.Y;

        place.Run(1);

        // Force 20 is 10 engine units on a mass of 1, so a second adds 10 to the engine velocity.
        Assert.InRange(cart.LinearVelocity.Y - start, 9.5f, 10.5f);
        Assert.Equal(new Vector3(0, 1, 0), cart.AngularVelocity);
        // The angular velocity of 1 rad/s is not scaled, so about 1 s of spin gives roughly 1
        // radian.
        Assert.InRange(cart.Rotation.Y, 0.9f, 1.2f);
    }

    [Fact]
    public void ABodyGyroTurnsItsPartTowardItsCFrameAtTheGainOfItsPAndD()
    {
        // Slow and Late use the same P and D. Late is parented only after its properties are set,
        // so its gyro must take effect once parented.
        var slow = Place.Part("game.Workspace.Slow", "Part", new Vector3(10, 0, 0));
        var late = Place.Part("game.Workspace.Late", "Part", new Vector3(20, 0, 0));
        using var place = new Place().Script("game.ServerScriptService.Main", @"
Instance.new('BodyGyro', workspace.Cart).cframe = CFrame.Angles(0, math.pi / 2, 0)
local slow = Instance.new('BodyGyro', workspace.Slow)
slow.cframe = CFrame.Angles(0, math.pi / 2, 0)
slow.P = 3000
slow.D = 3000
local late = Instance.new('BodyGyro')
late.cframe = CFrame.Angles(0, math.pi / 2, 0)
late.P = 3000
late.D = 3000
late.Parent = workspace.Late").Start(root =>
        {
            root.AddChild(Place.Part("game.Workspace.Cart", "Part", Vector3.Zero));
            root.AddChild(slow);
            root.AddChild(late);
        });

        place.Run(1.5);

        var cart = place.Node<RigidBody3D>("Cart");
        // With default gains, Cart settles at π/2 and stops turning within 1.5 s.
        Assert.InRange(cart.Rotation.Y, Math.PI / 2 - 0.01, Math.PI / 2 + 0.01);
        Assert.Equal(Vector3.Zero, cart.AngularVelocity);
        // A gain of 1 instead of 12 leaves the part about three quarters of the way after 1.5 s.
        Assert.InRange(slow.Rotation.Y, 1.1, 1.3);
        Assert.InRange(late.Rotation.Y, 1.1, 1.3);
    }

    [Fact]
    public void AConveyorCarriesTheBodiesOnItUntilItsVelocityIsZero()
    {
        // The belt is a plain Node3D, with its path, class and size given only as metas.
        var belt = new Node3D { Name = "Belt" };
        belt.SetMeta("roblox_path", "game.Workspace.Belt");
        belt.SetMeta("roblox_class", "Part");
        belt.SetMeta("olympic_size", new Vector3(20, 1, 4));
        // A 1-unit crate rests on the belt's top, away from its centre.
        var crate = Place.Part("game.Workspace.Crate", "Part", new Vector3(-3, 0.2f, 0), 1);
        using var place = new Place().Script("game.ServerScriptService.Main", @"
workspace.Belt.Velocity = Vector3.new(6, 0, 0)
wait(1)
workspace.Belt.Velocity = Vector3.new(0, 0, 0)").Start(root =>
        {
            root.AddChild(belt);
            root.AddChild(crate);
        });

        place.Run(0.5);
        // The belt's Velocity of 6 moves the crate at 3 engine units.
        Assert.Equal(new Vector3(3, 0, 0), crate.LinearVelocity);
        Assert.True(crate.GlobalPosition.X > -2.5f);

        place.Run(1);
        // The belt's velocity is zero by now, so once the crate is stopped by hand it must stay
        // put.
        crate.LinearVelocity = Vector3.Zero;
        var stopped = crate.GlobalPosition;
        place.Run(0.5);

        Assert.Equal(Vector3.Zero, crate.LinearVelocity);
        Assert.Equal(stopped, crate.GlobalPosition);
    }
}
