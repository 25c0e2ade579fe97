/*
 * Runs small scripts against a Shop model holding a Counter part and checks the Lua object model
 * on the printed results: instance creation, naming, lookup, class checks, cloning and destroying,
 * events and waiting, value objects, and player lookup from a character.
 */
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 3: the script object model.</summary>
public class ObjectModelTests
{
    /// <summary>
    /// Places Counter at (1, 2, 3) with size (4, 1, 2), asserts that Main started, and returns its
    /// printed lines. Those lines are read before the place is disposed.
    /// </summary>
    private static string[] Run(string source, double seconds = 1)
    {
        using var place = new Place().Instance("game.Workspace.Shop", "Model").Instance("game.Workspace.Shop.Counter", "Part", new { Position = new { x = 1, y = 2, z = 3 }, Size = new { x = 4, y = 1, z = 2 } }).Script("game.ServerScriptService.Main", source).Start();
        place.Run(seconds);
        Assert.Equal("started", place.StatusOf("game.ServerScriptService.Main"));
        return place.PrintedBy("game.ServerScriptService.Main");
    }

    [Fact]
    public void InstancesAreMadeFoundAndNamed()
    {
        var printed = Run(@"
local sign = Instance.new('StringValue', workspace.Shop)
sign.Name = 'Sign'
sign.Value = 'Open'
local box = Instance.new('Part', workspace)
box.Anchored = true
print(workspace:FindFirstChild('Shop'):FindFirstChild('Sign').Value, sign.Parent:GetFullName(), sign:GetFullName(), game.Workspace == workspace, script.Name, box.Anchored)
print(workspace.Shop.Counter.Position.Y, workspace.Shop.Counter.Size.X)");

        // Counter's Position.Y and Size.X read back as the manifest gave them.
        Assert.Equal(new[] { "Open\tgame.Workspace.Shop\tgame.Workspace.Shop.Sign\ttrue\tMain\ttrue", "2\t4" }, printed);
    }

    [Fact]
    public void LookupsSearchChildrenOrDescendantsAndClassesAreKnown()
    {
        var printed = Run(@"
local shop = workspace.Shop
print(workspace:FindFirstChild('Counter'), workspace:FindFirstChild('Counter', true):GetFullName(), shop:WaitForChild('Counter').Name)
print(#shop:GetChildren(), #workspace:GetDescendants() >= 2, shop.Counter:IsA('BasePart'), shop:IsA('Instance'), shop:IsA('Part'))
print(shop.Counter:IsDescendantOf(workspace), workspace:IsDescendantOf(shop.Counter), shop.Counter.Parent == shop)");

        // Without the recursive flag, FindFirstChild only looks at direct children, so Counter is
        // nil from workspace. Counter is a BasePart, and Shop is an Instance but not a Part.
        Assert.Equal(new[] { "nil\tgame.Workspace.Shop.Counter\tCounter", "1\ttrue\ttrue\ttrue\tfalse", "true\tfalse\ttrue" }, printed);
    }

    [Fact]
    public void ClonesAreSeparateAndDestroyedObjectsReadNilAndStopTheirHandlers()
    {
        var printed = Run(@"
local stock = Instance.new('IntValue', workspace.Shop)
stock.Name = 'Stock'
stock.Value = 3
local copy = stock:Clone()
copy.Value = 9
print(stock.Value, copy.Value, copy.Parent)
local heard = 0
stock.Changed:connect(function() heard = heard + 1 end)
stock.Value = 4
wait(0.2)
stock:Destroy()
stock.Value = 5
wait(0.2)
print(heard, stock.Name, workspace.Shop:FindFirstChild('Stock'))
workspace.Shop:ClearAllChildren()
print(#workspace.Shop:GetChildren())");

        // The clone has no parent. Changed fires once, for the write before Destroy. After
        // Destroy, Name reads nil and later writes reach no handler. ClearAllChildren also removes
        // Counter.
        Assert.Equal(new[] { "3\t9\tnil", "1\tnil\tnil", "0" }, printed);
    }

    [Fact]
    public void EventsReachHandlersAndWaitersUntilDisconnected()
    {
        var printed = Run(@"
local shop = workspace.Shop
local log = {}
local added = shop.ChildAdded:connect(function(child) table.insert(log, 'child ' .. child.Name) end)
workspace.DescendantAdded:connect(function(item) table.insert(log, 'descendant ' .. item.Name) end)
local box = Instance.new('Part')
box.Name = 'Box'
box.AncestryChanged:connect(function(item, parent) table.insert(log, 'ancestry ' .. parent.Name) end)
box.Changed:connect(function(property) table.insert(log, 'changed ' .. property) end)
box.Parent = shop
wait(0.2)
added:disconnect()
spawn(function() wait(0.1) Instance.new('Part', shop).Name = 'Late' end)
local child = shop.ChildAdded:wait()
wait(0.2)
table.sort(log)
print(table.concat(log, ', '))
print(child.Name)", 2);

        // The log is sorted so that handler order does not matter. Late misses the disconnected
        // ChildAdded handler but still reaches DescendantAdded and the waiting ChildAdded:wait.
        Assert.Equal(new[] { "ancestry Shop, changed Parent, child Box, descendant Box, descendant Late", "Late" }, printed);
    }

    [Fact]
    public void ValueObjectsHoldValuesAndObjectValuesHoldObjects()
    {
        var printed = Run(@"
local link = Instance.new('ObjectValue', workspace)
link.Value = workspace.Shop.Counter
local flag = Instance.new('BoolValue')
local seen
flag.Changed:connect(function(value) seen = value end)
flag.Value = true
wait(0.2)
print(link.Value.Name, link.Value == workspace.Shop.Counter, Instance.new('NumberValue').Value, seen)");

        // A new NumberValue holds 0, and BoolValue's Changed passes the new value.
        Assert.Equal(new[] { "Counter\ttrue\t0\ttrue" }, printed);
    }

    [Fact]
    public void OnlyTheCharacterBelongsToTheLocalPlayer()
    {
        var printed = Run(@"
local players = game:GetService('Players')
print(players:GetPlayerFromCharacter(players.LocalPlayer.Character).Name, players:GetPlayerFromCharacter(workspace.Shop))");

        // The lookup finds the player only for the character; Shop gives nil.
        Assert.Equal(new[] { "LocalPlayer\tnil" }, printed);
    }
}
