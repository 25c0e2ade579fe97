using System.Collections.Generic;
using Godot;

namespace Zoetrope.Tests;

/// <summary>
/// A character controller as a game's scene holds it: the node named Player, with the properties and
/// methods that the VM reaches (engine units are half the script's).
/// </summary>
internal sealed class PlayerController : CharacterBody3D
{
    public double health = 100;
    public double speed = 8;
    public double jump_velocity = 10.5;
    public readonly List<string> Calls = new();

    public PlayerController()
    {
        Name = "Player";
    }

    public void take_damage(double amount) => health -= amount;

    public void vm_set_humanoid_property(string name, Variant value)
    {
        Calls.Add(name + "=" + value.AsString());
        if (name == "WalkSpeed") speed = value.AsDouble();
        if (name == "JumpPower") jump_velocity = value.AsDouble();
    }

    public Variant vm_call_humanoid_method(string name, Godot.Collections.Array args)
    {
        Calls.Add(name + (args.Count > 0 ? " " + args[0].AsString() : ""));
        return name == "GetState" ? "Jumping" : default(Variant);
    }

    public void vm_teleport_to(Vector3 position, bool updateSpawn) => GlobalPosition = position;

    public void respawn()
    {
        Calls.Add("respawn");
        health = 100;
    }
}
