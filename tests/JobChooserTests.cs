/*
 * Checks the pizza-place job chooser: pressing a job button sets the team, moves the character,
 * fires the LoadPlayer RemoteEvent and fills the teams board. It also checks that the chooser
 * gives up when no script listens, and that a ChooseJob GUI left hidden behind its loading screen
 * is shown.
 */
using System.Linq;
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 11: the job chooser and the teams board.</summary>
public class JobChooserTests
{
    /// <summary>
    /// Places a LoadPlayer RemoteEvent and three teams. Only when a listener source is given does a
    /// script connect to OnServerEvent.
    /// </summary>
    private static Place PizzaPlace(string loadPlayerListener, PlayerController player = null)
    {
        var place = new Place()
            .Instance("game.Workspace.LeaderboardService.LoadPlayer", "RemoteEvent")
            .Instance("game.Teams.Cashier", "Team")
            .Instance("game.Teams.Cook", "Team")
            .Instance("game.Teams.Pizza Boxer", "Team");
        // The script must be added before Start writes the manifest.
        if (loadPlayerListener != null) place.Script("game.Workspace.LeaderboardService.Main", loadPlayerListener);
        // The optional controller is added before the VM.
        return place.Start(root => { if (player != null) root.AddChild(player); });
    }

    [Fact]
    public void PickingAJobSetsTheTeamMovesTheCharacterAndLoadsThePlayer()
    {
        var player = new PlayerController();
        using var place = PizzaPlace(@"
script.Parent.LoadPlayer.OnServerEvent:connect(function(player, atHome)
    print(player.Name, atHome, player.Team.Name, player.TeamColor.Name, player.Neutral)
end)", player);
        place.Run(0.5);

        var chooser = place.Node<Panel>("ZoetropePizzaJobChooser");
        Assert.True(chooser.Visible);
        var jobs = place.Node<GridContainer>("Jobs", chooser).GetChildren().OfType<Button>().ToArray();
        // The three team buttons come first, followed by three extra jobs.
        Assert.Equal(new[] { "Cashier", "Cook", "Pizza Boxer", "Delivery", "Supplier", "House" }, jobs.Select(button => button.Text));
        jobs[1].EmitSignalPressed();
        place.Run(2.5);

        Assert.False(chooser.Visible);
        // The listener gets the player, atHome false, the Cook team, its colour, and Neutral
        // false.
        Assert.Equal(new[] { "LocalPlayer\tfalse\tCook\tBright yellow\tfalse" }, place.PrintedBy("game.Workspace.LeaderboardService.Main"));
        Assert.StartsWith("Teams\nCook\nLocalPlayer  Playing", place.Node<Label>("TeamsList").Text);
        // Script coordinates reach the engine at half scale, hence the factors of 0.5.
        Assert.Equal((63.50021f * 0.5f, 72.99988f * 0.5f), (player.GlobalPosition.X, player.GlobalPosition.Z));
        var statuses = place.Rows.Select(row => row.Status).ToArray();
        Assert.Contains("selected-job", statuses);
        Assert.Contains("loadplayer-fired", statuses);
    }

    [Fact]
    public void TheChooserGivesUpOnLoadPlayerWhenNothingListens()
    {
        using var place = PizzaPlace(null);
        place.Run(0.5);

        place.Node<GridContainer>("Jobs").GetChildren().OfType<Button>().First().EmitSignalPressed();
        // After 11 s with no listener, the test expects no missed row yet; after 14 s the last row
        // must be loadplayer-missed.
        place.Run(11);
        Assert.DoesNotContain(place.Rows, row => row.Status == "loadplayer-missed");
        place.Run(3);

        Assert.Equal("loadplayer-missed", place.Rows.Last().Status);
    }

    [Fact]
    public void AStuckChooseJobGuiIsRescued()
    {
        // Chooser starts hidden and LoadingScreen visible, which is the stuck state the VM is
        // expected to undo.
        using var place = new Place()
            .Instance("game.StarterGui.ChooseJob", "ScreenGui")
            .Instance("game.StarterGui.ChooseJob.Chooser", "Frame", new { Visible = false })
            .Instance("game.StarterGui.ChooseJob.LoadingScreen", "Frame")
            .Instance("game.StarterGui.ChooseJob.Chooser.label", "TextLabel")
            .Start();
        place.Run(2.5);

        var gui = place.Node<Control>("ChooseJob", place.Node<CanvasLayer>("ZoetropePlayerGui"));
        Assert.True(place.Node<Panel>("Chooser", gui).Visible);
        Assert.False(place.Node<Panel>("LoadingScreen", gui).Visible);
        // The lowercase label frame is expected to get the caption Choose Job.
        Assert.Equal("Choose Job", place.Node<Label>("Text", place.Node<Panel>("label", gui)).Text);
        Assert.Equal("rescued-chooser", place.StatusOf("game.Players.LocalPlayer.PlayerGui.ChooseJob"));
    }
}
