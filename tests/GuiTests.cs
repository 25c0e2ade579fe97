/*
 * Builds a HUD under StarterGui and checks its copy in PlayerGui: GUI objects become Godot
 * controls placed from their UDim2 values, the control signals fire the matching Lua events, and
 * writes from scripts update the controls. It also checks that a ServerStorage GUI holding a
 * LocalScript is cloned into PlayerGui, and that a SurfaceGui image becomes a sprite on its part.
 */
using System.IO;
using System.Linq;
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 10: the player GUI.</summary>
public class GuiTests
{
    /// <summary>
    /// This is the PlayerGui copy of the LocalScript, the one that runs. The StarterGui original
    /// stays a template.
    /// </summary>
    private const string Show = "game.Players.LocalPlayer.PlayerGui.Hud.Show";

    /// <summary>
    /// Panel is placed at half the screen width minus 100, 10 down, and is 200 by 50 pixels.
    /// </summary>
    private static Place Hud(string source) => new Place()
        .Instance("game.StarterGui.Hud", "ScreenGui")
        .Instance("game.StarterGui.Hud.Panel", "Frame", new
        {
            Position = new { x = new { scale = 0.5, offset = -100 }, y = new { scale = 0, offset = 10 } },
            Size = new { x = new { scale = 0, offset = 200 }, y = new { scale = 0, offset = 50 } }
        })
        .Instance("game.StarterGui.Hud.Panel.Title", "TextLabel", new { Text = "Menu" })
        .Instance("game.StarterGui.Hud.Buy", "TextButton", new { Text = "Buy" })
        .Instance("game.StarterGui.Hud.Note", "TextBox")
        .Script("game.StarterGui.Hud.Show", source, "LocalScript")
        .Start();

    [Fact]
    public void GuiObjectsBecomeControlsPlacedFromTheirUDim2()
    {
        using var place = Hud(@"
local panel = script.Parent.Panel
print(panel.AbsoluteSize.X, panel.AbsolutePosition.X, panel.Title.AbsolutePosition.Y)
panel.Position = UDim2.new(0, 20, 0, 30)
panel.Title.Text = 'Order here'");
        var layer = place.Node<CanvasLayer>("ZoetropePlayerGui");
        var panel = place.Node<Panel>("Panel", layer);
        // 540 is 0.5 of a 1280-pixel width minus 100.
        Assert.Equal((new Vector2(540, 10), new Vector2(200, 50)), (panel.Position, panel.Size));
        // The TextLabel is expected to become a Label named Text inside the converted Title.
        Assert.Equal("Menu", place.Node<Label>("Text", panel).Text);

        // 2.5 s lets the PlayerGui copy pass its start delay.
        place.Run(2.5);

        // The title's Y of 10 is the panel's own top, since the title adds no offset.
        Assert.Equal(new[] { "200\t540\t10" }, place.PrintedBy(Show));
        // UDim2.new(0, 20, 0, 30) has zero scales, so only the offsets place the panel.
        Assert.Equal(new Vector2(20, 30), panel.GlobalPosition);
        Assert.Equal("Order here", place.Node<Label>("Text", panel).Text);
    }

    [Fact]
    public void ButtonsAndTextBoxesFireTheirEventsAndHiddenControlsHide()
    {
        using var place = Hud(@"
local gui = script.Parent
gui.Buy.MouseButton1Down:connect(function() print('down') end)
gui.Buy.MouseButton1Click:connect(function() print('click') end)
gui.Note.FocusLost:connect(function(enter) print('focus lost', gui.Note.Text, enter) end)
gui.Panel.Visible = false");
        place.Run(2.5);

        // button_down is expected to fire MouseButton1Down and pressed to fire MouseButton1Click.
        place.Node<Button>("Buy").EmitSignalButtonDown();
        place.Run(0.1);
        place.Node<Button>("Buy").EmitSignalPressed();
        place.Run(0.1);
        place.Node<LineEdit>("Note").EmitSignalTextSubmitted("extra cheese");
        place.Run(0.1);
        place.Node<LineEdit>("Note").Text = "no olives";
        // text_submitted reports FocusLost with enter true. focus_exited reports it with enter
        // false and the box's current text.
        place.Node<LineEdit>("Note").EmitSignalFocusExited();
        place.Run(0.1);

        Assert.Equal(new[] { "down", "click", "focus lost\textra cheese\ttrue", "focus lost\tno olives\tfalse" }, place.PrintedBy(Show));
        Assert.False(place.Node<Panel>("Panel").Visible);
    }

    [Fact]
    public void AServerSideGuiTemplateIsClonedIntoPlayerGui()
    {
        // The GUI sits in ServerStorage, not StarterGui, yet holds a LocalScript, and the test
        // expects it to be cloned.
        using var place = new Place()
            .Instance("game.ServerStorage.OrderGui", "ScreenGui")
            .Instance("game.ServerStorage.OrderGui.Menu", "Frame")
            .Script("game.ServerStorage.OrderGui.Open", "print('order open in ' .. script.Parent.Parent.Name)", "LocalScript")
            .Start();

        place.Run(2.5);

        Assert.Equal("cloned-gui-template", place.StatusOf("game.ServerStorage.OrderGui"));
        // The clone is counted in the runtime summary, and its status is recorded on the
        // template's path.
        Assert.Equal(1, place.Summary("legacyGuiTemplateClones").AsInt32());
        Assert.IsType<Panel>(place.Node<Control>("Menu", place.Node<CanvasLayer>("ZoetropePlayerGui")));
        // The clone's script.Parent.Parent is PlayerGui.
        Assert.Equal(new[] { "order open in PlayerGui" }, place.PrintedBy("game.Players.LocalPlayer.PlayerGui.OrderGui.Open"));
    }

    [Fact]
    public void SurfaceGuiImagesBecomeSprites()
    {
        // The place is created first so that its root folder exists before the texture is written
        // into it.
        var place = new Place();
        Directory.CreateDirectory(Path.Combine(place.Root, "assets", "textures"));
        // The PNG signature and the IHDR header of a 128 x 64 image.
        File.WriteAllBytes(Path.Combine(place.Root, "assets", "textures", "555.png"), new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 128, 0, 0, 0, 64, 8, 6, 0, 0, 0 });
        // The image id asset/555 is expected to load from the texture written above.
        using (place.Instance("game.Workspace.Sign.SurfaceGui", "SurfaceGui").Instance("game.Workspace.Sign.SurfaceGui.Logo", "ImageLabel", new { Image = "asset/555" })
            .Start(root => root.AddChild(Place.Part("game.Workspace.Sign", "Part", new Vector3(0, 0, -10)))))
        {
            var sprite = place.Node<Sprite3D>("Logo", place.Node<RigidBody3D>("Sign"));

            Assert.Equal(128, sprite.Texture.GetWidth());
            // This pixel size makes the image's 128 pixels span 0.5 engine units.
            Assert.Equal(0.5f / 128, sprite.PixelSize);
        }
    }
}
