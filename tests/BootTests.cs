/*
 * Boots places built with the Place helper and checks what the VM reports: one status row per
 * script in the report file, a one-line summary on the console, and delayed copies starting once
 * more frames run. The tests cover a mix of sources and plans, a boot with no manifest, and
 * Luau-style syntax that must load with its error lines unchanged.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Job 1: booting a place.</summary>
public class BootTests
{
    /// <summary>
    /// Ordinary prose used as a script source; the first test expects it to be reported as
    /// non-code-source rather than as a failed parse.
    /// </summary>
    private const string Prose = "This folder keeps the notes of the shop's owners about the opening hours of the pizza place and the names of " +
        "the staff who work the evening shift on weekends, along with a reminder that the oven is cleaned every Monday before noon, " +
        "and that deliveries go out through the back door so that the front of the shop stays clear for the customers who wait.";

    [Fact]
    public void EachScriptRecordEndsWithItsOutcomeAndTheReportIsWritten()
    {
        // Lost has a null source, so no .lua file is written; Broken is written but is not valid
        // Lua. The test expects both to fail.
        using var place = new Place()
            .Instance("game.StarterGui.Hud", "ScreenGui")
            .Instance("game.StarterGui.Hud.Title", "TextLabel", new { Text = "Welcome" })
            .Script("game.ServerScriptService.Main", "print('main ran')")
            .Script("game.Workspace.Door", "print('door ran')")
            .Script("game.StarterGui.Hud.Show", "print(script.Parent.Title.Text)", "LocalScript")
            .Script("game.ServerScriptService.Ads", "print('ads')", vmPlan: new { admission = "stub", notes = new[] { "Ad service." } })
            .Script("game.ServerScriptService.Loader", "print('loader')", vmPlan: new { admission = "run", blockers = new[] { "Uses dynamic Lua (loadstring)." } })
            .Script("game.ServerScriptService.Lost", null)
            .Script("game.ServerScriptService.Broken", "local x = = 1")
            .Script("game.ServerScriptService.Notes", Prose)
            .Start();

        // Main is the only row reported as started after the first frame, and Lost and Broken
        // account for the two failures.
        Assert.Contains("Zoetrope Lua VM: 1 started, 3 skipped, 2 failed", place.PrintedLines);
        Assert.Equal("started", place.StatusOf("game.ServerScriptService.Main"));
        Assert.Equal("queued-delayed", place.StatusOf("game.Workspace.Door"));
        // The LocalScript left under StarterGui stays a template, while its copy under PlayerGui
        // is queued to run later.
        Assert.Equal("deferred-template", place.StatusOf("game.StarterGui.Hud.Show"));
        Assert.Equal("queued-delayed", place.StatusOf("game.Players.LocalPlayer.PlayerGui.Hud.Show"));
        Assert.Equal("stubbed", place.StatusOf("game.ServerScriptService.Ads"));
        // Single also checks that Loader has exactly one row: its plan admits it to run, but the
        // listed blocker makes it blocked and becomes the row's message.
        Assert.Equal(("blocked", "Uses dynamic Lua (loadstring)."), place.Rows.Where(row => row.Path == "game.ServerScriptService.Loader").Select(row => (row.Status, row.Message)).Single());
        Assert.Equal("failed", place.StatusOf("game.ServerScriptService.Lost"));
        Assert.Equal("failed", place.StatusOf("game.ServerScriptService.Broken"));
        Assert.Equal("non-code-source", place.StatusOf("game.ServerScriptService.Notes"));

        // The StarterGui copy in PlayerGui starts after its 2 s delay and reads its cloned label.
        place.Run(2.5);
        Assert.Equal("started", place.StatusOf("game.Players.LocalPlayer.PlayerGui.Hud.Show"));
        Assert.Equal(new[] { "Welcome" }, place.PrintedBy("game.Players.LocalPlayer.PlayerGui.Hud.Show"));
        Assert.Equal(new[] { "main ran" }, place.PrintedBy("game.ServerScriptService.Main"));
    }

    [Fact]
    public void AMissingManifestStillWritesAReport()
    {
        using var place = new Place().Start(writeManifest: false);

        Assert.True(File.Exists(place.ReportPath));
        Assert.Equal(0, place.Report.GetProperty("scripts").GetArrayLength());
        // With no manifest the report still holds an empty scripts array, and no summary line is
        // printed.
        Assert.DoesNotContain(place.PrintedLines, line => line.StartsWith("Zoetrope Lua VM:"));
    }

    [Fact]
    public void LoadingRewritesOnlyCodeOnItsOwnLineAndKeepsTheLineNumbers()
    {
        // x ends at 5 + 2 - 1 = 6 and t.n at 1 + 6 * 2 = 13, while the "+=" text in the comment
        // and in the quoted strings must come through unchanged.
        using var place = new Place().Script("game.ServerScriptService.Main", @"-- Note: the next line starts the count
local x = 5
x += 2
x -= 1 -- one back
local t = { n = 1 }
if x > 0 then t.n += x * 2 else t.n -= 1 end
local function add(a: number, b: number): number
    return a + b
end
print(x, t.n, add(2, 3), ""Status: open, come in"", 'n += 2')
error('stop')").Start();

        place.Run(2.5);

        Assert.Equal(new[] { "6\t13\t5\tStatus: open, come in\tn += 2" }, place.PrintedBy("game.ServerScriptService.Main"));
        Assert.Contains(".lua:(11,", place.Rows.Last().Message);
    }
}
