/*
 * Drives chat through the input box, the VM's submit, local-event and network calls, and a
 * script's Chat call. It checks which Lua events fire, what the on-screen log and the report keep,
 * how blank and long lines are handled, and how long a bubble stays over a part.
 */
using System.Linq;
using Godot;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 9: chat.</summary>
public class ChatTests
{
    /// <summary>
    /// Local messages are expected to reach Chatted and network messages to reach MessagePosted.
    /// </summary>
    private const string Listener = @"
game.Players.LocalPlayer.Chatted:connect(function(message) print('chatted ' .. message) end)
game:GetService('Chat').MessagePosted:connect(function(speaker, message) print('posted ' .. message) end)";

    [Fact]
    public void ChatLinesFireTheirEventsAndGoIntoTheReport()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", Listener).Start();
        place.Run(0.3);

        // Each input is followed by a short run so that the queued handlers get to print.
        place.Node<LineEdit>("ChatInput").EmitSignalTextSubmitted("one pepperoni");
        place.Run(0.1);
        place.Vm.SubmitLocalChatMessage("two please");
        place.Run(0.1);
        place.Vm.EmitLocalChatEvent("typed elsewhere");
        place.Run(0.1);
        place.Vm.ReceiveNetworkChatMessage("Sam", "on my way");
        place.Run(5);

        // EmitLocalChatEvent fires Chatted only: its text is missing from both the log label and
        // the report below.
        Assert.Equal(new[] { "chatted one pepperoni", "chatted two please", "chatted typed elsewhere", "posted on my way" }, place.PrintedBy("game.ServerScriptService.Main"));
        Assert.Equal("LocalPlayer: one pepperoni\nLocalPlayer: two please\nSam: on my way", place.Node<Label>("ChatLog").Text);
        Assert.Equal("", place.Node<LineEdit>("ChatInput").Text);
        var logged = place.Report.GetProperty("chatMessages").EnumerateArray().Select(row => row.GetProperty("message").GetString());
        Assert.Equal(new[] { "one pepperoni", "two please", "on my way" }, logged);
    }

    [Fact]
    public void BlankLinesAreDroppedAndLongOnesCut()
    {
        using var place = new Place().Start();

        // Whitespace-only and empty messages leave the log empty.
        place.Vm.SubmitLocalChatMessage("   ");
        place.Vm.SubmitLocalChatMessage("");
        place.Vm.ReceiveNetworkChatMessage("", new string('a', 200));

        // An empty speaker gets a default name, and 200 characters are cut to 137 plus "...",
        // which is 140 in all.
        Assert.Equal("Marlow: " + new string('a', 137) + "...", place.Node<Label>("ChatLog").Text);
    }

    [Fact]
    public void AScriptsChatPrintsAndShowsABubbleForFourSeconds()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", Listener + @"
game:GetService('Chat'):Chat(workspace.Oven, 'Fresh pizza!')").Start(root =>
            root.AddChild(Place.Part("game.Workspace.Oven", "Part", new Vector3(0, 0, -10))));
        place.Run(0.5);

        // The Chat call prints under its own Chat prefix, so PrintedBy for Main does not see it.
        Assert.Contains("[Zoetrope:Chat] game.Workspace.Oven: Fresh pizza!", place.PrintedLines);
        Assert.Equal(new[] { "posted Fresh pizza!" }, place.PrintedBy("game.ServerScriptService.Main"));
        Assert.Equal("Fresh pizza!", place.Node<Label3D>("ZoetropeChatBubble").Text);
        place.Run(4);
        // After 4.5 s in total, the bubble's Label3D has been removed from the tree.
        Assert.Empty(place.Nodes().OfType<Label3D>());
    }
}
