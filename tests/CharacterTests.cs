/*
 * Checks that the Lua Humanoid reaches a PlayerController when one is in the tree and keeps its
 * own values when none is, and that the PlayerAdded and CharacterAdded events reach handlers,
 * whether they are connected before a character is bound or after start.
 */
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 12: the local character.</summary>
public class CharacterTests
{
    /// <summary>
    /// Prints the default stats, takes 30 damage, changes both speeds and moves, then respawns. The
    /// last print expects full health back.
    /// </summary>
    private const string Humanoid = @"
local character = game.Players.LocalPlayer.Character
local humanoid = character.Humanoid
print(humanoid.Health, humanoid.WalkSpeed, humanoid.JumpPower)
humanoid:TakeDamage(30)
humanoid.WalkSpeed = 20
humanoid.JumpPower = 100
humanoid:MoveTo(Vector3.new(10, 0, 4))
print(humanoid.Health, humanoid.WalkSpeed, humanoid.JumpPower, humanoid:GetState())
game.Players.LocalPlayer:LoadCharacter()
print(humanoid.Health)";

    [Fact]
    public void TheHumanoidReachesTheControllersPropertiesAndMethods()
    {
        var player = new PlayerController();
        // Start runs the scene callback before adding the VM, so the controller is already in the
        // tree when the VM boots.
        using var place = new Place().Script("game.ServerScriptService.Main", Humanoid).Start(root => root.AddChild(player));

        place.Run(0.5);

        Assert.Equal(new[] { "100\t16\t50", "70\t20\t100\tJumping", "100" }, place.PrintedBy("game.ServerScriptService.Main"));
        Assert.Equal(100, player.health);
        // Lengths reach the controller at half scale: (10, 0, 4) arrives as (5, 0, 2), and
        // WalkSpeed 20 arrives as 10.0. LoadCharacter then sends the default speeds again before
        // "respawn", with the printed 16 arriving as 8.0.
        Assert.Equal(new[] { "WalkSpeed=10.0", "JumpPower=21.0", "MoveTo (5, 0, 2)", "GetState", "WalkSpeed=8.0", "JumpPower=10.5", "respawn" }, player.Calls);
    }

    [Fact]
    public void WithoutAControllerTheHumanoidKeepsStoredValues()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", Humanoid).Start();

        place.Run(0.5);

        // With no controller, GetState reports Running instead of Jumping.
        Assert.Equal(new[] { "100\t16\t50", "70\t20\t100\tRunning", "100" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void BindingTheCharacterFiresPlayerAddedAndCharacterAddedOnce()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", @"
local players, added, spawned = game:GetService('Players'), 0, 0
players.PlayerAdded:connect(function() added = added + 1 end)
players.LocalPlayer.CharacterAdded:connect(function() spawned = spawned + 1 end)
while true do
    wait(0.5)
    print(added, spawned, players.LocalPlayer.Character.HumanoidRootPart.Position.X)
end").Start();
        // At 0.4 s the loop's first wait(0.5) has not ended, so nothing has printed before the
        // controller is added.
        place.Run(0.4);
        var player = new PlayerController { Position = new Vector3(3, 0, 0) };
        place.Tree.Root.AddChild(player);

        place.Vm.BindLocalCharacter(player);
        place.Run(0.5);
        place.Vm.BindLocalCharacter(player);
        place.Run(0.5);

        // Both lines show the same counts, so binding the same controller a second time fires
        // neither event again. The engine X of 3 reads as 6 in script units.
        Assert.Equal(new[] { "2\t2\t6", "2\t2\t6" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void AHandlerConnectedAfterStartGetsThePlayerAndTheCharacter()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", @"
wait(0.5)
local players = game:GetService('Players')
players.PlayerAdded:connect(function(player) print(player.Name) end)
players.LocalPlayer.CharacterAdded:connect(function(character) print(character.Name) end)").Start();
        place.Run(1);

        // The handlers are connected after start, yet each still runs once. The character's
        // handler prints first.
        Assert.Equal(new[] { "Character", "LocalPlayer" }, place.PrintedBy("game.ServerScriptService.Main"));
    }
}
