/*
 * Runs scripts frame by frame inside a Place and checks when wait, spawn and delay wake, how a
 * late runtime error becomes a report row, whether RenderStepped and Heartbeat reach a script, and
 * what the runtime summary counters read. Each test adds scripts by path, starts the place, moves
 * it forward with Run or Frames, and then reads printed lines, statuses, report rows or summary
 * counters.
 */
using System.Linq;
using Xunit;

namespace Zoetrope.Tests;

/// <summary>Jobs 2 and 18: running scripts frame by frame, and the runtime summary.</summary>
public class SchedulerTests
{
    [Fact]
    public void WaitSpawnAndDelayWakeInTimeOrder()
    {
        using var place = new Place().Script("game.ServerScriptService.Timing", @"
spawn(function() print('spawned') end)
delay(0.5, function() print('delayed') end)
wait(0.25)
print('waited')
wait(0.5)
print('done')").Start();

        // At 0.4 seconds the spawned function and the 0.25-second wait are done. The delay due at
        // 0.5 and the second wait due at 0.75 have not yet come.
        place.Run(0.4);
        Assert.Equal(new[] { "spawned", "waited" }, place.PrintedBy("game.ServerScriptService.Timing"));
        // By 1.0 seconds the delay has fired at 0.5 and the second wait has ended at 0.25 + 0.5 =
        // 0.75, so 'delayed' prints before 'done'.
        place.Run(0.6);
        Assert.Equal(new[] { "spawned", "waited", "delayed", "done" }, place.PrintedBy("game.ServerScriptService.Timing"));
    }

    [Fact]
    public void ARuntimeErrorDuringPlayIsARowOfTheRewrittenReport()
    {
        using var place = new Place().Script("game.ServerScriptService.Faulty", "wait(3)\nerror('the oven broke')").Start();
        // One second in, the three-second wait is still pending, so the script reads as started
        // and not yet failed.
        place.Run(1);
        Assert.Equal("started", place.StatusOf("game.ServerScriptService.Faulty"));

        place.Run(5);
        var row = place.Rows.Last();
        Assert.Equal(("game.ServerScriptService.Faulty", "runtime-error"), (row.Path, row.Status));
        Assert.Contains("the oven broke", row.Message);
        Assert.Equal(1, place.Report.GetProperty("failed").GetInt32());
    }

    [Fact]
    public void RenderSteppedAndHeartbeatReachAScript()
    {
        using var place = new Place().Script("game.ServerScriptService.Loop", @"
local run = game:GetService('RunService')
local frames, beats = 0, 0
run.RenderStepped:connect(function(step) frames = frames + 1 end)
run.Heartbeat:connect(function(step) beats = beats + 1 end)
wait(1)
print(frames > 20, beats > 10)").Start();

        place.Run(1.5);

        Assert.Equal(new[] { "true\ttrue" }, place.PrintedBy("game.ServerScriptService.Loop"));
    }

    [Fact]
    public void OnlyFourDueCoroutinesResumeInAFrame()
    {
        var place = new Place();
        for (var index = 0; index < 6; index++) place.Script("game.ServerScriptService.Worker" + index, "game.Players.LocalPlayer.Chatted:wait()\nprint('woke')");
        using (place.Start())
        {
            place.Run(0.5);
            // This is read before the chat so the check below counts only what the next frame
            // adds.
            var deferrals = place.Summary("taskBudgetDeferrals").AsInt64();
            place.Vm.SubmitLocalChatMessage("go");
            // Of six due coroutines, four resume in this frame and each of the two left over adds
            // one deferral. The next frame wakes those two.
            place.Frames(1);
            Assert.Equal(4, place.PrintedLines.Count(line => line.EndsWith("] woke")));
            Assert.Equal(deferrals + 2, place.Summary("taskBudgetDeferrals").AsInt64());
            place.Frames(1);
            Assert.Equal(6, place.PrintedLines.Count(line => line.EndsWith("] woke")));
        }
    }

    [Fact]
    public void ABusyLoopIsPreemptedAndBacksOff()
    {
        using var place = new Place()
            .Script("game.ServerScriptService.Spinner", "local n = 0\nwhile true do n = n + 1 end")
            .Script("game.ServerScriptService.Clock", "wait(0.5)\nprint('still running')")
            .Start();

        // Clock prints within one second even though Spinner never yields. busyYieldDeferrals
        // shows that the spinner was held back at least once.
        place.Run(1);

        Assert.Equal(new[] { "still running" }, place.PrintedBy("game.ServerScriptService.Clock"));
        Assert.True(place.Summary("busyYieldDeferrals").AsInt64() > 0);
    }

    [Fact]
    public void TheRuntimeSummaryGivesTheLiveCounters()
    {
        using var place = new Place().Script("game.ServerScriptService.Main", "while true do wait(0.1) end").Start();
        // This is read at start so the check counts only fires during the run, at least 25 in one
        // second.
        var firesAtStart = place.Summary("renderSteppedFires").AsInt64();

        place.Run(1);

        Assert.Equal(1, place.Summary("executed").AsInt32());
        Assert.Equal(1, place.Summary("running").AsInt32());
        Assert.True(place.Summary("renderSteppedFires").AsInt64() >= firesAtStart + 25);
    }
}
