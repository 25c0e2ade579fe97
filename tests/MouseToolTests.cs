/*
 * Feeds mouse and key input through the viewport and checks what scripts read from the player's
 * mouse, including the target, the hit point, and the ray as changed by TargetFilter. It then
 * checks that tools move between Backpack and Character, and that a Dragger keeps the grabbed
 * point under the mouse until MouseUp.
 */
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Jobs 16 and 17: mouse and keys, tools and draggers.</summary>
public class MouseToolTests
{
    /// <summary>
    /// Wall, at engine z -6, stands in front of Oven at -10 on the same line of sight, and both are
    /// 2-unit boxes.
    /// </summary>
    private static Place Kitchen(string source) => new Place().Script("game.ServerScriptService.Main", source).Start(root =>
    {
        root.AddChild(Place.Part("game.Workspace.Wall", "Part", new Vector3(0, 0, -6)));
        root.AddChild(Place.Part("game.Workspace.Oven", "Part", new Vector3(0, 0, -10)));
    });

    /// <summary>
    /// After each input, Push runs 6 frames so the handlers can print.
    /// </summary>
    private static void Push(Place place, InputEvent input)
    {
        place.Tree.Root.PushInput(input);
        place.Run(0.1);
    }

    [Fact]
    public void MouseAndKeyEventsReachScriptsWithWhereTheMousePoints()
    {
        using var place = Kitchen(@"
local mouse = game.Players.LocalPlayer:GetMouse()
mouse.Button1Down:connect(function() print('down', mouse.Target.Name, mouse.X, mouse.Y, math.floor(mouse.Hit.p.Z + 0.5), mouse.UnitRay.Direction.Z) end)
mouse.Button1Up:connect(function() print('up') end)
mouse.Move:connect(function() print('move', mouse.X) end)
mouse.KeyDown:connect(function(key) print('keydown [' .. key .. ']') end)
mouse.KeyUp:connect(function(key) print('keyup [' .. key .. ']') end)");
        place.Run(0.2);
        // The mouse is placed at the centre of the 1280 by 720 view, where the ray runs straight
        // ahead.
        place.Tree.Root.WarpMouse(new Vector2(640, 360));

        Push(place, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        Push(place, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
        place.Tree.Root.WarpMouse(new Vector2(700, 360));
        Push(place, new InputEventMouseMotion());
        Push(place, new InputEventKey { Keycode = Key.W, Pressed = true });
        Push(place, new InputEventKey { Keycode = Key.W, Pressed = true, Echo = true });
        Push(place, new InputEventKey { Keycode = Key.W, Pressed = false });
        Push(place, new InputEventKey { Keycode = Key.Space, Pressed = true });

        // The ray hits Wall's front face at engine z -5, which reads as -10 in script units. The
        // echoed W press prints nothing, and Space arrives as a single space.
        Assert.Equal(new[] { "down\tWall\t640\t360\t-10\t-1", "up", "move\t700", "keydown [w]", "keyup [w]", "keydown [ ]" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void TargetFilterKeepsAPartOutOfTheTarget()
    {
        using var place = Kitchen(@"
local mouse = game.Players.LocalPlayer:GetMouse()
print(mouse.Target.Name)
mouse.TargetFilter = workspace.Wall
print(mouse.Target.Name, mouse.TargetFilter.Name)");
        place.Tree.Root.WarpMouse(new Vector2(640, 360));

        place.Run(0.2);

        // Once Wall is the filter, the same ray reaches Oven.
        Assert.Equal(new[] { "Wall", "Oven\tWall" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void ToolsAreEquippedIntoTheCharacterAndUnequippedIntoTheBackpack()
    {
        // EquipTool is expected to move the tool into Character and pass the player's own mouse.
        // UnequipTools moves it back into Backpack.
        using var place = new Place().Script("game.ServerScriptService.Main", @"
local tool = Instance.new('Tool', game.Players.LocalPlayer.Backpack)
tool.Equipped:connect(function(mouse) print('equipped', mouse == game.Players.LocalPlayer:GetMouse(), tool.Parent.Name) end)
tool.Unequipped:connect(function() print('unequipped', tool.Parent.Name) end)
local humanoid = game.Players.LocalPlayer.Character.Humanoid
humanoid:EquipTool(tool)
wait(0.2)
humanoid:UnequipTools()").Start();

        place.Run(0.5);

        Assert.Equal(new[] { "equipped\ttrue\tCharacter", "unequipped\tBackpack" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void ADraggerKeepsTheGrabbedPointUnderTheMouseUntilMouseUp()
    {
        // The dough's centre is 2 engine units below the camera height, 10 units ahead.
        var dough = Place.Part("game.Workspace.Dough", "Part", new Vector3(0, -2, -10));
        using var place = new Place().Script("game.ServerScriptService.Main", @"
local dragger = Instance.new('Dragger')
wait(0.2)
dragger:MouseDown(workspace.Dough, Vector3.new(2, 0, 0), { workspace.Dough })
wait(1)
dragger:MouseUp()").Start(root => root.AddChild(dough));
        var camera = place.Node<Camera3D>("Camera");
        // The point grabbed 2 script units right of the centre is 1 engine unit right of it.
        Vector3 OnDoughPlane(Vector2 mouse) => camera.ProjectRayNormal(mouse) * (-2 / camera.ProjectRayNormal(mouse).Y) - new Vector3(1, 0, 0);

        // A y of 600 points below the centre, so the ray meets the plane in front of the camera.
        place.Tree.Root.WarpMouse(new Vector2(640, 600));
        place.Run(0.5);
        Assert.True(dough.GlobalPosition.IsEqualApprox(OnDoughPlane(new Vector2(640, 600))));
        place.Tree.Root.WarpMouse(new Vector2(800, 600));
        place.Run(0.2);
        // The position is kept after 0.7 s; MouseUp comes at about 1.2 s, before the later mouse
        // move.
        var held = dough.GlobalPosition;
        Assert.True(held.IsEqualApprox(OnDoughPlane(new Vector2(800, 600))));
        place.Run(1);
        place.Tree.Root.WarpMouse(new Vector2(500, 650));
        place.Run(0.2);

        // After MouseUp, moving the mouse no longer moves the dough.
        Assert.Equal(held, dough.GlobalPosition);
    }
}
