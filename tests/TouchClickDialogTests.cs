/*
 * Feeds touches, clicks and dialog choices into a running place and checks what scripts see. Input
 * arrives two ways: through the VM's trigger methods, and by emitting Godot signals on nodes the
 * place builds. Touch areas are the Area3D under a part carrying zoetrope_touch_path metadata, and
 * the trigger methods answer false for paths they cannot resolve. The dialog tests share a started
 * place in which Chef holds a dialog of two choices. Those choices are picked from the on-screen
 * panel, by position or by name.
 */
using System.Linq;
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Jobs 6, 7 and 8: touch, click and dialog.</summary>
public class TouchClickDialogTests
{
    /// <summary>
    /// Single throws unless exactly one such Area3D exists under the part, so a missing or doubled
    /// touch area fails the test here.
    /// </summary>
    private static Area3D TouchArea(Place place, string partName) => place.Nodes(place.Node<Node>(partName)).OfType<Area3D>().Single(area => area.HasMeta("zoetrope_touch_path"));

    [Fact]
    public void TouchesFireTouchedAndTouchingASeatSeatsThePlayer()
    {
        var player = new PlayerController();
        using var place = new Place().Script("game.ServerScriptService.Main", @"
local hits = {}
workspace.Pad.Touched:connect(function(hit) table.insert(hits, hit.Name) end)
workspace.Chair.Touched:connect(function() end)
wait(1)
print(table.concat(hits, ','), game.Players.LocalPlayer.Character.Humanoid.Sit, workspace.Chair.Occupant.Name)").Start(root =>
        {
            root.AddChild(player);
            root.AddChild(Place.Part("game.Workspace.Pad", "Part", new Vector3(0, 0, -10)));
            root.AddChild(Place.Part("game.Workspace.Chair", "Seat", new Vector3(5, 0, -10)));
        });
        place.Run(0.3);

        // The triggered touch and the emitted signal on Pad each add one HumanoidRootPart, giving
        // two hits. Entering Chair, a Seat, sets Sit and makes the Humanoid the occupant.
        Assert.True(place.Vm.TriggerTouchByPath("game.Workspace.Pad"));
        place.Frames(3);
        TouchArea(place, "Pad").EmitSignalBodyEntered(player);
        TouchArea(place, "Chair").EmitSignalBodyEntered(player);
        place.Run(1);

        Assert.Equal(new[] { "HumanoidRootPart,HumanoidRootPart\ttrue\tHumanoid" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void OtherBodiesAreMutedForTheFirstTwelveSecondsAndUnknownPathsAreRefused()
    {
        var crate = Place.Part("game.Workspace.Crate", "Part", new Vector3(0, 5, 0));
        var ball = new RigidBody3D { Name = "Ball" };
        using var place = new Place().Script("game.ServerScriptService.Main", @"
workspace.Pad.Touched:connect(function(hit) print(hit.Name, #workspace.Pad:GetChildren()) end)").Start(root =>
        {
            root.AddChild(Place.Part("game.Workspace.Pad", "Part", new Vector3(0, 0, -10)));
            root.AddChild(crate);
            root.AddChild(ball);
        });
        place.Run(0.3);

        // This first crate touch lands inside the muted startup window and is counted once in
        // startupTouchesMuted. The crate's touch after Run(12) prints.
        TouchArea(place, "Pad").EmitSignalBodyEntered(crate);
        place.Run(12);
        TouchArea(place, "Pad").EmitSignalBodyEntered(crate);
        place.Run(0.2);
        // The ball prints on both entries, so the same body touching twice in a row is reported
        // each time.
        TouchArea(place, "Pad").EmitSignalBodyEntered(ball);
        place.Run(0.2);
        TouchArea(place, "Pad").EmitSignalBodyEntered(ball);
        place.Run(0.2);

        Assert.Equal(new[] { "Crate\t0", "Ball\t1", "Ball\t1" }, place.PrintedBy("game.ServerScriptService.Main"));
        Assert.Equal(1, place.Summary("startupTouchesMuted").AsInt64());
        // Each trigger returns false for a path that names nothing, and does not throw.
        Assert.False(place.Vm.TriggerTouchByPath("game.Workspace.Nothing"));
        Assert.False(place.Vm.TriggerClickByPath("game.Workspace.Nothing"));
        Assert.False(place.Vm.TriggerDialogChoiceByPath("game.Workspace.Nothing"));
    }

    [Fact]
    public void AClickOnAPartFiresTheNearestClickDetectorOnly()
    {
        using var place = new Place()
            .Instance("game.Workspace.Kitchen", "Model")
            .Instance("game.Workspace.Kitchen.ClickDetector", "ClickDetector")
            .Instance("game.Workspace.Kitchen.Oven.ClickDetector", "ClickDetector")
            .Script("game.ServerScriptService.Main", @"
workspace.Kitchen.ClickDetector.MouseClick:connect(function(player) print('kitchen') end)
workspace.Kitchen.Oven.ClickDetector.MouseClick:connect(function(player) print('oven clicked by ' .. player.Name) end)").Start(root =>
            root.AddChild(Place.Part("game.Workspace.Kitchen.Oven", "Part", new Vector3(0, 0, -10))));
        place.Run(0.3);

        // The left press at this screen point is expected to hit the Oven part at z = -10. Only
        // the Oven's own detector fires, not the Kitchen's higher one.
        place.Tree.Root.WarpMouse(new Vector2(640, 360));
        place.Tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        place.Run(0.2);
        // Triggering by path reaches the same nearest detector, so the oven line prints twice and
        // 'kitchen' never does.
        Assert.True(place.Vm.TriggerClickByPath("game.Workspace.Kitchen.Oven"));
        place.Run(0.2);

        Assert.Equal(new[] { "oven clicked by LocalPlayer", "oven clicked by LocalPlayer" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void AClickOnASeatSeatsThePlayer()
    {
        using var place = new Place().Instance("game.Workspace.Car.Seat", "VehicleSeat").Script("game.ServerScriptService.Main", @"
workspace.Car.Seat.Changed:connect(function(property) if property == 'Occupant' then print(workspace.Car.Seat.Occupant.Parent.Name, workspace.Car.Seat.SeatWeld.Part0 == workspace.Car.Seat) end end)").Start();
        place.Run(0.3);

        // Clicking the VehicleSeat seats the player. When Changed reports Occupant, the occupant's
        // parent is named Character and a SeatWeld already has the seat as Part0.
        Assert.True(place.Vm.TriggerClickByPath("game.Workspace.Car.Seat"));
        place.Run(0.2);

        Assert.Equal(new[] { "Character\ttrue" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    /// <summary>
    /// Each call builds and starts a new place. Only Chef holds the Dialog, and Oven is a plain
    /// part nearby.
    /// </summary>
    private static Place DialogPlace() => new Place()
        .Instance("game.Workspace.Chef.Dialog", "Dialog", new { InitialPrompt = "What will it be?" })
        .Instance("game.Workspace.Chef.Dialog.Pizza", "DialogChoice", new { UserDialog = "A pizza, please" })
        .Instance("game.Workspace.Chef.Dialog.Bye", "DialogChoice", new { UserDialog = "Nothing, bye" })
        .Script("game.ServerScriptService.Main", @"
workspace.Chef.Dialog.DialogChoiceSelected:connect(function(player, choice) print(player.Name .. ' chose ' .. choice.Name) end)")
        .Start(root =>
        {
            root.AddChild(Place.Part("game.Workspace.Chef", "Part", new Vector3(0, 0, -10)));
            root.AddChild(Place.Part("game.Workspace.Oven", "Part", new Vector3(5, 0, -10)));
        });

    [Fact]
    public void ADialogListsItsChoicesAndPressingOneFiresDialogChoiceSelected()
    {
        using var place = DialogPlace();
        place.Run(0.3);

        // Clicking Oven, which has no dialog, leaves the panel hidden. Clicking Chef then shows
        // the prompt with one button per choice, in child order.
        Assert.True(place.Vm.TriggerClickByPath("game.Workspace.Oven"));
        place.Frames(1);
        Assert.DoesNotContain(place.Nodes().OfType<Panel>(), shown => shown.Name == "ZoetropeDialogPanel" && shown.Visible);
        Assert.True(place.Vm.TriggerClickByPath("game.Workspace.Chef"));
        place.Frames(1);
        var panel = place.Node<Panel>("ZoetropeDialogPanel");
        Assert.True(panel.Visible);
        Assert.Equal("What will it be?", place.Node<Label>("Prompt").Text);
        var buttons = place.Node<VBoxContainer>("Choices").GetChildren().OfType<Button>().ToArray();
        Assert.Equal(new[] { "A pizza, please", "Nothing, bye" }, buttons.Select(button => button.Text));
        // Pressing the first button fires DialogChoiceSelected with Pizza and hides the panel.
        buttons[0].EmitSignalPressed();
        place.Run(0.2);

        Assert.False(panel.Visible);
        Assert.Equal(new[] { "LocalPlayer chose Pizza" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void ADialogChoiceIsPickedByItsPositionOrItsName()
    {
        using var place = DialogPlace();
        place.Run(0.3);

        // '2' picks the second child, Bye, by position, and 'pizza' finds Pizza regardless of
        // case. 'Salad' matches nothing, returns false and prints nothing.
        Assert.True(place.Vm.TriggerDialogChoiceByPath("game.Workspace.Chef.Dialog", "2"));
        place.Run(0.2);
        Assert.True(place.Vm.TriggerDialogChoiceByPath("game.Workspace.Chef.Dialog", "pizza"));
        place.Run(0.2);
        Assert.False(place.Vm.TriggerDialogChoiceByPath("game.Workspace.Chef.Dialog", "Salad"));

        Assert.Equal(new[] { "LocalPlayer chose Bye", "LocalPlayer chose Pizza" }, place.PrintedBy("game.ServerScriptService.Main"));
    }
}
