/*
 * Checks the services and shared state that scripts reach: globals in _G, JSON, data stores,
 * remotes and bindables, marketplace and points, Debris, teleport and the loaded libraries. Most
 * tests go through Run, which starts one script, advances the place, requires the script to still
 * be started and returns what it printed.
 */
using System.Linq;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 5: shared state and services.</summary>
public class ServiceTests
{
    /// <summary>
    /// Because status is asserted after the run, a script that raised an error fails here before
    /// its output is compared.
    /// </summary>
    private static string[] Run(string source, double seconds = 1)
    {
        using var place = new Place().Script("game.ServerScriptService.Main", source).Start();
        place.Run(seconds);
        Assert.Equal("started", place.StatusOf("game.ServerScriptService.Main"));
        return place.PrintedBy("game.ServerScriptService.Main");
    }

    [Fact]
    public void ScriptsShareGlobalsAndServices()
    {
        using var place = new Place()
            .Script("game.ServerScriptService.Setup", "_G.Shop = { open = true, pies = 3 }")
            .Script("game.ServerScriptService.Reader", @"
wait(0.2)
local http = game:GetService('HttpService')
print(_G.Shop.open, _G.Shop.pies, http:JSONDecode(http:JSONEncode({ 1, 2 }))[2])")
            .Start();

        // Reader touches _G.Shop only after its 0.2-second wait, and by then the test expects
        // Setup's table to be there. Encoding {1, 2} and decoding it back gives 2 as the second
        // item.
        place.Run(0.5);

        Assert.Equal(new[] { "true\t3\t2" }, place.PrintedBy("game.ServerScriptService.Reader"));
    }

    [Fact]
    public void JsonRoundTripsNestedTablesAndRejectsText()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", @"
local http = game:GetService('HttpService')
local utility = LoadLibrary('RbxUtility')
local text = http:JSONEncode({ name = 'Pie', sizes = { 8, 12 }, extras = { cheese = true, sauce = 'red' } })
local back = utility.DecodeJSON(text)
print(back.name, back.sizes[1], back.sizes[2], back.extras.cheese, back.extras.sauce)
local list = http:JSONDecode('[1, null, ""three""]')
print(list[1], list[2], list[3], utility.EncodeJSON({}), http:JSONEncode({ [1] = 'a', [3] = 'c' }))
http:JSONDecode('not json')
print('unreached')").Start();

        place.Run(2.5);

        // null decodes to nil and an empty table encodes to []. Keys 1 and 3 are not a sequence,
        // so that table encodes as an object with string keys. Decoding 'not json' then stops the
        // script with a runtime error, which is why 'unreached' never prints.
        Assert.Equal(new[] { "Pie\t8\t12\ttrue\tred", "1\tnil\tthree\t[]\t{\"1\":\"a\",\"3\":\"c\"}" }, place.PrintedBy("game.ServerScriptService.Main"));
        Assert.Equal("runtime-error", place.StatusOf("game.ServerScriptService.Main"));
    }

    [Fact]
    public void DataStoresSetGetUpdateIncrementAndRemove()
    {
        var printed = Run(@"
local store = game:GetService('DataStoreService'):GetDataStore('Coins')
store:SetAsync('player1', 10)
local updated = store:UpdateAsync('player1', function(old) return old * 2 end)
print(store:GetAsync('player1'), updated, store:IncrementAsync('player1', 5), store:IncrementAsync('fresh'))
store:RemoveAsync('player1')
print(store:GetAsync('player1'), game:GetService('DataStoreService'):GetDataStore('Gems'):GetAsync('fresh'))");

        // Traced: set 10, the update doubles it to 20, incrementing by 5 gives 25, and
        // incrementing an absent key with no amount gives 1. After removal the key reads nil, and
        // the Gems store sees nothing under 'fresh'.
        Assert.Equal(new[] { "20\t20\t25\t1", "nil\tnil" }, printed);
    }

    [Fact]
    public void RemotesAndBindablesCarryCallsAndEvents()
    {
        var printed = Run(@"
local fn = Instance.new('RemoteFunction', workspace)
fn.OnServerInvoke = function(player, a, b) return player.Name .. ':' .. (a + b) end
local bindable = Instance.new('BindableFunction')
bindable.OnInvoke = function(x) return x * 10 end
local remote = Instance.new('RemoteEvent', workspace)
local event = Instance.new('BindableEvent')
local remoteHeard, eventHeard
remote.OnServerEvent:connect(function(player, text) remoteHeard = player.Name .. ' ' .. text end)
event.Event:connect(function(text) eventHeard = text end)
remote:FireServer('hello')
event:Fire('fired')
wait(0.2)
print(fn:InvokeServer(2, 3), bindable:Invoke(4), remoteHeard, eventHeard)");

        // The remote function gets the local player before its arguments, so 2 + 3 becomes
        // 'LocalPlayer:5'. The bindable gets only its argument, 4 × 10 = 40. Both events have
        // arrived by the 0.2-second wait.
        Assert.Equal(new[] { "LocalPlayer:5\t40\tLocalPlayer hello\tfired" }, printed);
    }

    [Fact]
    public void PaidThingsAreUnpaidAndPointsAreKept()
    {
        var printed = Run(@"
local market = game:GetService('MarketplaceService')
local player = game.Players.LocalPlayer
local points = game:GetService('PointsService')
local awarded
points.PointsAwarded:connect(function(id, amount, total) awarded = amount .. '/' .. total end)
points:AwardPoints(player.UserId, 5)
points:AwardPoints(player.UserId, 2)
market:PromptProductPurchase(player, 5678)
wait(0.2)
print(market:PlayerOwnsAsset(player, 123), market:UserOwnsGamePassAsync(player.UserId, 9), market:GetProductInfo(42).IsForSale, awarded)");

        // Every ownership and sale check answers false. The last PointsAwarded event carries the
        // amount 2 and the total 5 + 2 = 7.
        Assert.Equal(new[] { "false\tfalse\tfalse\t2/7" }, printed);
    }

    [Fact]
    public void DebrisRemovesAnItemAfterItsDelay()
    {
        var printed = Run(@"
local crumb = Instance.new('Part', workspace)
crumb.Name = 'Crumb'
game:GetService('Debris'):AddItem(crumb, 0.5)
wait(0.3)
print(workspace:FindFirstChild('Crumb') ~= nil)
wait(0.4)
print(workspace:FindFirstChild('Crumb') ~= nil)");

        // The 0.5-second Debris delay falls between the checks at 0.3 and 0.7 seconds.
        Assert.Equal(new[] { "true", "false" }, printed);
    }

    [Fact]
    public void TeleportAndLibrariesAnswer()
    {
        var printed = Run(@"
local gui = LoadLibrary('RbxGui')
local frame, up = gui.CreateScrollingFrame()
local made = LoadLibrary('RbxUtility').Create('Part')({ Name = 'Made', Transparency = 0.5 })
local respawned = false
game.Players.LocalPlayer.CharacterAdded:connect(function() respawned = true end)
wait(0.2)
respawned = false
print(game:GetService('TeleportService'):Teleport(1818, game.Players.LocalPlayer), up.Text, made.Name, made.ClassName)
wait(0.2)
print(respawned)");

        // Clearing the flag after the first 0.2 seconds means only a respawn caused by Teleport
        // sets it. Teleport returns true, the up control reads '^', and Create builds a Part
        // carrying the given Name.
        Assert.Equal(new[] { "true\t^\tMade\tPart", "true" }, printed);
    }
}
