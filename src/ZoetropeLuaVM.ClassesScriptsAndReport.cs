/*
 * Helpers for the MoonSharp-based Lua VM node: they map brick color numbers and names, classify
 * Lua values and class names, list default events, wrap callbacks and read their arguments,
 * rewrite Luau source into plain Lua, locate generated script files, format exceptions, and
 * collect per-script result rows into a JSON report. Result rows are merged by an index keyed on
 * their full content and capped at MaxScriptResultRows. RequestReportWrite only sets a dirty flag.
 * FlushReportIfDue performs the write once the clock reaches the time that the previous
 * WriteReport set. Each report is first written to a temporary user file and then moved over the
 * report path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using MoonSharp.Interpreter;
using GodotDictionary = Godot.Collections.Dictionary;
using GodotArray = Godot.Collections.Array;
using Environment = System.Environment;

public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// Numbers 2 and 194 both name "Medium stone grey". Any number not listed comes back as a
    /// generic label, so 5 gives "BrickColor 5".
    /// </summary>
    private static string BrickColorNameFromNumber(int number) => number switch
    {
        1 => "White",
        2 => "Medium stone grey",
        21 => "Bright red",
        23 => "Bright blue",
        24 => "Bright yellow",
        26 => "Black",
        28 => "Dark green",
        37 => "Bright green",
        38 => "Dark orange",
        105 => "Br. yellowish orange",
        106 => "Bright orange",
        194 => "Medium stone grey",
        208 => "Light stone grey",
        217 => "Brown",
        1003 => "Pastel brown",
        1025 => "Pastel pink",
        _ => $"BrickColor {number}"
    };

    /// <summary>
    /// Unknown names map to 2. Several names share a number, so converting a name to a number and
    /// back does not always return the same name; for example "really black" gives 26, which names
    /// back as "Black".
    /// </summary>
    private static int BrickColorNumberFromName(string name) => name.ToLowerInvariant() switch
    {
        "white" => 1,
        "medium stone grey" or "medium stone gray" => 194,
        "bright red" => 21,
        "bright blue" => 23,
        "bright yellow" => 24,
        "dark green" => 28,
        "bright green" => 37,
        "dark orange" => 38,
        "br. yellowish orange" => 105,
        "bright orange" => 106,
        "light stone grey" or "light stone gray" => 208,
        "brown" => 217,
        "pastel brown" => 1003,
        "pastel pink" => 1025,
        "really black" or "black" => 26,
        _ => 2
    };

    /// <summary>
    /// Goes from name to number to color, so an unknown name gives whatever BrickColorFromNumber
    /// returns for 2.
    /// </summary>
    private static Color BrickColorFromName(string name) => BrickColorFromNumber(BrickColorNumberFromName(name));

    /// <summary>
    /// Checks run in a fixed order and the first match wins. A table that carries both a numeric
    /// "__cframe" and a numeric object id reports "CFrame", not "Instance". A C# null is reported
    /// as "nil", the same as a Lua nil.
    /// </summary>
    private static string TypeOf(DynValue? value)
    {
        if (value is null)
        {
            return "nil";
        }

        if (IsVector(value))
        {
            return "Vector3";
        }

        if (IsVector2(value))
        {
            return "Vector2";
        }

        if (IsUDim2(value))
        {
            return "UDim2";
        }

        // BrickColor and Color3 tables are recognised by a truthy marker, while CFrame and
        // Instance tables need a marker whose value is a number.
        if (value.Type == DataType.Table && value.Table is not null && SafeRawGet(value.Table, "__brickcolor").CastToBool())
        {
            return "BrickColor";
        }

        if (value.Type == DataType.Table && value.Table is not null && SafeRawGet(value.Table, "__cframe").Type == DataType.Number)
        {
            return "CFrame";
        }

        if (value.Type == DataType.Table && value.Table is not null && SafeRawGet(value.Table, "__color3").CastToBool())
        {
            return "Color3";
        }

        // Any table with a numeric object id is an Instance. Plain values fall through to their Lua
        // type name, such as "table".
        if (value.Type == DataType.Table && value.Table is not null && SafeRawGet(value.Table, "__zoetrope_object_id").Type == DataType.Number)
        {
            return "Instance";
        }

        return value.Type.ToLuaTypeString();
    }

    /// <summary>
    /// Lazily yields event names for a class, matching names without regard to case; an unknown
    /// class yields nothing. The checks are independent, so one class can match several blocks.
    /// Seat and VehicleSeat are also physical part classes, so "Touched" is yielded twice for them.
    /// </summary>
    private static IEnumerable<string> DefaultEventsFor(string className)
    {
        if (IsPhysicalPartClass(className))
        {
            yield return "Touched";
        }

        if (className.Equals("TextButton", StringComparison.OrdinalIgnoreCase) || className.Equals("ImageButton", StringComparison.OrdinalIgnoreCase))
        {
            yield return "MouseButton1Click";
            yield return "MouseButton1Down";
            yield return "MouseButton1Up";
            yield return "MouseEnter";
            yield return "MouseLeave";
        }

        if (className.Equals("TextBox", StringComparison.OrdinalIgnoreCase))
        {
            yield return "FocusLost";
        }

        if (className.Equals("Mouse", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Button1Down";
            yield return "Button1Up";
            yield return "Move";
            yield return "KeyDown";
            yield return "KeyUp";
        }

        if (className.Equals("Dialog", StringComparison.OrdinalIgnoreCase))
        {
            yield return "DialogChoiceSelected";
        }

        if (className.Equals("ClickDetector", StringComparison.OrdinalIgnoreCase))
        {
            yield return "MouseClick";
        }

        if (className.Equals("Seat", StringComparison.OrdinalIgnoreCase) || className.Equals("VehicleSeat", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Touched";
            yield return "ChildAdded";
            yield return "ChildRemoved";
        }

        if (className.Equals("Tool", StringComparison.OrdinalIgnoreCase) || className.Equals("HopperBin", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Activated";
            yield return "Equipped";
            yield return "Unequipped";
            yield return "Selected";
            yield return "Deselected";
        }

        if (className.Equals("Player", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Chatted";
            yield return "CharacterAdded";
            yield return "CharacterRemoving";
        }

        if (className.Equals("Humanoid", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Died";
            yield return "Running";
            yield return "Jumping";
            yield return "Climbing";
            yield return "GettingUp";
            yield return "FreeFalling";
            yield return "FallingDown";
            yield return "Seated";
            yield return "PlatformStanding";
            yield return "Swimming";
        }

        if (className.Equals("RemoteEvent", StringComparison.OrdinalIgnoreCase))
        {
            yield return "OnServerEvent";
            yield return "OnClientEvent";
        }

        if (className.Equals("BindableEvent", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Event";
        }

        if (className.Equals("MarketplaceService", StringComparison.OrdinalIgnoreCase))
        {
            yield return "PromptPurchaseFinished";
            yield return "PromptProductPurchaseFinished";
        }

        if (className.Equals("PointsService", StringComparison.OrdinalIgnoreCase))
        {
            yield return "PointsAwarded";
        }

        if (className.Equals("Camera", StringComparison.OrdinalIgnoreCase))
        {
            yield return "InterpolationFinished";
        }

        if (className.Equals("ScriptContext", StringComparison.OrdinalIgnoreCase))
        {
            yield return "Error";
        }
    }

    /// <summary>
    /// Case-insensitive membership test over a wider set than DefaultEventsFor. It also accepts
    /// generic and service events such as "Changed", "Heartbeat" and "PlayerAdded", so "changed"
    /// and "CHANGED" both return true.
    /// </summary>
    private static bool IsEventName(string key) => key.ToLowerInvariant() switch
    {
        "touched" or "changed" or "childadded" or "childremoved" or "descendantadded" or "descendantremoving" or "ancestrychanged"
            or "activated" or "equipped" or "unequipped" or "selected" or "deselected" or "move" or "button1down" or "button1up"
            or "keydown" or "keyup" or "mouseclick" or "mousebutton1click" or "mousebutton1down" or "mousebutton1up" or "mouseenter"
            or "mouseleave" or "focuslost" or "jumping" or "running" or "climbing" or "gettingup" or "freefalling" or "fallingdown"
            or "seated" or "platformstanding" or "swimming" or "died" or "chatted" or "characteradded" or "characterremoving"
            or "stepped" or "heartbeat" or "renderstepped" or "playeradded" or "playerremoving" or "messageposted" or "event" or "error"
            or "dialogchoiceselected" or "pointsawarded" or "promptpurchasefinished" or "promptproductpurchasefinished"
            or "onclientevent" or "onserverevent" or "interpolationfinished" => true,
        _ => false
    };

    /// <summary>
    /// Case-insensitive; any class not in the list, including an empty string, is not a GUI class.
    /// </summary>
    private static bool IsGuiClass(string className) => className.ToLowerInvariant() switch
    {
        "playergui" or "screengui" or "surfacegui" or "billboardgui" or "frame" or "scrollingframe" or "textlabel" or "textbutton" or "textbox" or "imagelabel" or "imagebutton" => true,
        _ => false
    };

    /// <summary>
    /// Seat and VehicleSeat count as physical parts here as well as having their own event block in
    /// DefaultEventsFor.
    /// </summary>
    private static bool IsPhysicalPartClass(string className) => className.ToLowerInvariant() switch
    {
        "part" or "meshpart" or "unionoperation" or "wedgepart" or "cornerwedgepart" or "trusspart" or "seat" or "vehicleseat" or "spawnlocation" => true,
        _ => false
    };

    /// <summary>
    /// Case-insensitive test for classes that act as containers; anything else returns false.
    /// </summary>
    private static bool IsContainerClass(string className) => className.ToLowerInvariant() switch
    {
        "model" or "folder" or "tool" or "hopperbin" or "backpack" or "workspace" or "serverstorage" or "replicatedstorage" or "starterpack" or "startergui" or "players" or "teams" or "lighting" or "serverscriptservice" or "terrain" => true,
        _ => false
    };

    /// <summary>
    /// Guesses a class from a child's name, and the order of the tests decides the result.
    /// "SoundLight" gives "Sound" because sound is tested before light. "PointLight" gives
    /// "PointLight", "SpotLight" gives "Light", and "LightMesh" gives "Light" because light is
    /// tested before mesh. Returns an empty string when nothing matches, including for an empty
    /// name.
    /// </summary>
    private static string InferChildClass(string name)
    {
        var key = name.ToLowerInvariant();
        if (key is "handle" or "head" or "torso" or "humanoidrootpart")
        {
            return "Part";
        }

        if (key.Contains("sound"))
        {
            return "Sound";
        }

        if (key == "fire")
        {
            return "Fire";
        }

        if (key.Contains("light"))
        {
            return key.Contains("point") ? "PointLight" : "Light";
        }

        if (key is "bodygyro" or "bodyvelocity" or "bodyforce" or "bodyangularvelocity")
        {
            // Keeps the caller's spelling and only capitalises the first letter, so "bodyVelocity"
            // gives "BodyVelocity" but "bodyvelocity" gives "Bodyvelocity". The name cannot be
            // empty here, because the key matched one of the four words.
            return char.ToUpperInvariant(name[0]) + name[1..];
        }

        if (key.Contains("mesh"))
        {
            return "SpecialMesh";
        }

        if (key == "humanoid")
        {
            return "Humanoid";
        }

        // The key is already lower case, so the ignore-case comparison changes nothing.
        // "PlayerModels" and "SpawnAreas" both become "Folder".
        if (key.EndsWith("areas", StringComparison.OrdinalIgnoreCase) || key.EndsWith("models", StringComparison.OrdinalIgnoreCase) || key.EndsWith("folder", StringComparison.OrdinalIgnoreCase))
        {
            return "Folder";
        }

        return "";
    }

    private static DynValue Callback(Func<ScriptExecutionContext, CallbackArguments, DynValue> function, string name) => DynValue.NewCallback(function, name);

    /// <summary>
    /// Drops the self argument of a colon call before invoking the function, so index 0 in the
    /// wrapped function is the first real argument.
    /// </summary>
    private static DynValue Method(Func<ScriptExecutionContext, CallbackArguments, DynValue> function, string name) =>
        Callback((context, args) => function(context, args.SkipMethodCall()), name);

    /// <summary>
    /// An index below zero or past the end gives nil instead of throwing.
    /// </summary>
    private static DynValue Arg(CallbackArguments args, int index) => index >= 0 && index < args.Count ? args.RawGet(index, false) : DynValue.Nil;
    /// <summary>
    /// Only nil, or an index out of range, falls back; any other value is cast to a string.
    /// </summary>
    private static string StringArg(CallbackArguments args, int index, string fallback = "") => Arg(args, index) is var value && !value.IsNil() ? value.CastToString() : fallback;
    /// <summary>
    /// Only real Lua numbers are accepted: a numeric string such as "5" returns the fallback.
    /// </summary>
    private static double NumberArg(CallbackArguments args, int index, double fallback = 0d) => Arg(args, index).Type == DataType.Number ? Arg(args, index).Number : fallback;
    /// <summary>
    /// A divisor within 1e-7 of zero is held at 1e-7 with its sign, so dividing a vector by zero never
    /// yields infinity; a non-number divisor counts as 1.
    /// </summary>
    private static float VectorDivisor(DynValue value)
    {
        // A divisor of 0 becomes 1e-7, so dividing a vector by zero scales it by ten million. A
        // negative zero becomes -1e-7, and a string divisor becomes 1.
        var divisor = value.Type == DataType.Number ? value.Number : 1.0;
        return (float)(Math.Abs(divisor) < 0.0000001 ? Math.CopySign(0.0000001, divisor) : divisor);
    }
    private static bool IsFunction(DynValue value) => value.Type == DataType.Function || value.Type == DataType.ClrFunction;

    /// <summary>
    /// Turns Luau into Lua that MoonSharp can parse in five steps: hide literals, blank type
    /// declarations, strip parameter and return annotations, spell out += and -=, and restore the
    /// literals. Every rewrite after the first sees markers instead of quoted text or comments.
    /// </summary>
    private static string PreprocessLuau(string source)
    {
        source = source.Replace("\r\n", "\n");
        // String literals and comments are set aside behind numbered markers first, so no rewrite
        // below reaches into them; a comment's marker keeps its leading "--".
        var literals = new List<string>();
        source = Regex.Replace(source, @"--\[(=*)\[[\s\S]*?\]\1\]|--[^\n]*|\[(=*)\[[\s\S]*?\]\2\]|""(?:\\[\s\S]|[^""\\\n])*""|'(?:\\[\s\S]|[^'\\\n])*'", match =>
        {
            // The dashes stay outside the marker so later patterns still see a comment start; the
            // compound-assignment rewrite stops its operand at "--".
            var dashes = match.Value.StartsWith("--") ? "--" : "";
            literals.Add(match.Value[dashes.Length..]);
            return dashes + "\u0001" + (literals.Count - 1) + "\u0001";
        });
        // Whole-line type declarations are blanked rather than deleted, so the line count and the
        // line numbers in later errors stay the same. No pattern below crosses a line end.
        source = Regex.Replace(source, @"^[ \t]*export[ \t]+type[ \t]+.+$", "", RegexOptions.Multiline);
        // Blanks a local alias such as "type Point = {x: number}" while leaving its line in place.
        source = Regex.Replace(source, @"^[ \t]*type[ \t]+\w+[ \t]*=.+$", "", RegexOptions.Multiline);
        // A common type anchor is `part: MeshPart)`.  Removing everything after the colon
        // would erase the closing parenthesis and make MoonSharp interpret the type name as an
        // argument.  Erase the annotation but retain the delimiter that ended the parameter.
        source = Regex.Replace(source, @"([A-Za-z_][A-Za-z0-9_]*)[ \t]*:[ \t]*[A-Za-z_][A-Za-z0-9_<>?,. \t|]*([,)=])", "$1$2");
        // Preserve the parameter list and discard only the return annotation.
        source = Regex.Replace(source, @"(function\s+[A-Za-z_][A-Za-z0-9_.:]*\s*\([^)]*\))[ \t]*:[ \t]*[A-Za-z_][A-Za-z0-9_<>?,. \t|]*", "$1");
        // Handles anonymous functions, so "function(x): boolean" becomes "function(x)"; the named
        // form is handled by the pattern before it.
        source = Regex.Replace(source, @"(\bfunction\s*\([^)]*\))[ \t]*:[ \t]*[A-Za-z_][A-Za-z0-9_<>?,. \t|]*", "$1");
        // Compound assignment is spelled out on the same line, so `x += 1` becomes `x = x + (1)`; the
        // operand ends at a comment, a semicolon, a closing keyword or the line's end.
        source = Regex.Replace(source, @"([A-Za-z_][\w.\[\]\u0001]*)[ \t]*([+-])=[ \t]*(.*?)[ \t]*(?=--|;|\b(?:end|else|elseif)\b|$)", "$1 = $1 $2 ($3)", RegexOptions.Multiline);
        return Regex.Replace(source, @"\u0001(\d+)\u0001", match => literals[int.Parse(match.Groups[1].Value)]);
    }

    /// <summary>
    /// Line comments are removed first, and the text counts as prose only if all four tests pass.
    /// It must be longer than 256 characters and contain no "=", no identifier directly followed by
    /// "(", and none of the listed keywords in any case. Three hundred characters of plain
    /// sentences returns true, while a single "print(" anywhere returns false. Only the rest of
    /// each line after "--" is removed, so the inner lines of a block comment still count.
    /// </summary>
    private static bool LooksLikeProse(string source)
    {
        var stripped = Regex.Replace(source, @"--[^\r\n]*", "");
        return stripped.Length > 256 && !stripped.Contains('=') && !Regex.IsMatch(stripped, @"\b[A-Za-z_][A-Za-z0-9_]*\(")
            && !Regex.IsMatch(stripped, @"\b(function|local|return|repeat|script|game|workspace)\b", RegexOptions.IgnoreCase);
    }

    private string ResolveSourcePath(GodotDictionary record)
    {
        var plan = GetDictionary(record, "vmPlan");
        var candidate = GetString(plan, "resolvedSourcePath");
        if (candidate != "" && System.IO.File.Exists(candidate))
        {
            return candidate;
        }

        candidate = candidate.Replace('\\', '/');
        var marker = "/generated/scripts/";
        var index = candidate.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            var suffix = candidate[(index + marker.Length)..];
            var generatedPath = ProjectSettings.GlobalizePath("res://generated/scripts/" + suffix);
            if (System.IO.File.Exists(generatedPath))
            {
                return generatedPath;
            }
        }

        var sourcePath = GetString(record, "sourcePath").Replace('\\', '/');
        var sourceIndex = sourcePath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (sourceIndex >= 0)
        {
            var suffix = sourcePath[(sourceIndex + marker.Length)..];
            var generatedPath = ProjectSettings.GlobalizePath("res://generated/scripts/" + suffix);
            if (System.IO.File.Exists(generatedPath))
            {
                return generatedPath;
            }
        }

        return "";
    }

    /// <summary>
    /// Syntax errors keep MoonSharp's decorated message, runtime errors get the Lua stack added,
    /// and any other exception gets its .NET stack trace when one exists.
    /// </summary>
    private static string DecorateException(Exception exception) => exception switch
    {
        SyntaxErrorException syntax => syntax.DecoratedMessage ?? syntax.Message,
        ScriptRuntimeException runtime => DecorateRuntimeException(runtime),
        _ => exception.Message + (exception.StackTrace is null ? "" : "\n" + exception.StackTrace)
    };

    /// <summary>
    /// The Lua call stack is added only when it has frames. An inner exception adds its type name,
    /// message and stack trace after it.
    /// </summary>
    private static string DecorateRuntimeException(ScriptRuntimeException runtime)
    {
        var message = runtime.DecoratedMessage ?? runtime.Message;
        if (runtime.CallStack.Count > 0)
        {
            message += "\nLua stack:\n" + string.Join("\n", runtime.CallStack.Select(item => item.ToString()));
        }

        return runtime.InnerException is null ? message : $"{message}\n{runtime.InnerException.GetType().Name}: {runtime.InnerException.Message}\n{runtime.InnerException.StackTrace}";
    }

    /// <summary>
    /// Identical results are merged into one row whose count rises instead of adding a new row. The
    /// message is cut to 2000 characters plus "..." before the key is built, so two messages that
    /// differ only after character 2000 merge into one row.
    /// </summary>
    private void RecordResult(string instancePath, string sourcePath, string status, string message)
    {
        if (message.Length > 2000)
        {
            message = message[..2000] + "...";
        }

        // Fields are joined with a control character that ordinary paths and messages do not
        // contain, which keeps keys from different field splits apart.
        var key = $"{status}\u001F{instancePath}\u001F{sourcePath}\u001F{message}";
        if (_scriptResultIndex.TryGetValue(key, out var existing))
        {
            existing["count"] = (long)GetDouble(existing, "count", 1) + 1;
            return;
        }

        // Once the cap is reached, new distinct results are only counted as dropped, but repeats
        // of rows already stored still increase their count above.
        if (_scriptResults.Count >= MaxScriptResultRows)
        {
            _droppedScriptResultRows++;
            return;
        }

        var row = new GodotDictionary
        {
            ["instancePath"] = instancePath,
            ["sourcePath"] = sourcePath,
            ["status"] = status,
            ["message"] = message,
            ["count"] = 1L
        };
        _scriptResults.Add(row);
        _scriptResultIndex[key] = row;
    }

    private void WriteReport()
    {
        // Builds a snapshot of counters, timings, task label summaries, chat messages,
        // interactions and script rows. scheduledTasks adds queued tasks and timed actions
        // together.
        var report = new GodotDictionary
        {
            ["schemaVersion"] = "0.2.0",
            ["runtime"] = "ZoetropeLuaVM",
            ["engine"] = "MoonSharp 2.0.0",
            ["executed"] = _executed,
            ["running"] = _running,
            ["completed"] = _completed,
            ["failed"] = _failed,
            ["skipped"] = _skipped,
            ["scheduledTasks"] = _tasks.Count + _timedActions.Count,
            ["actuators"] = _actuators.Count,
            ["guiControls"] = _materializedGuiControls,
            ["lastFrameDueTasks"] = _lastFrameDueTasks,
            ["lastFrameResumedTasks"] = _lastFrameResumedTasks,
            ["taskBudgetDeferrals"] = _taskBudgetDeferrals,
            ["busyYieldDeferrals"] = _busyYieldDeferrals,
            ["lastFrameDueActions"] = _lastFrameDueActions,
            ["lastFrameRanActions"] = _lastFrameRanActions,
            ["timedActionBudgetDeferrals"] = _timedActionBudgetDeferrals,
            ["lastReportWriteAt"] = _lastReportWriteAt,
            ["startupTouchesMuted"] = _startupTouchesMuted,
            ["legacyGuiTemplateClones"] = _legacyGuiTemplateClones,
            ["lateLocalPlayerReplays"] = _lateLocalPlayerReplays,
            ["lastFrameProcessMs"] = _lastFrameProcessMs,
            ["avgFrameProcessMs"] = _avgFrameProcessMs,
            ["maxFrameProcessMs"] = _maxFrameProcessMs,
            ["lastFrameVmResumeMs"] = _lastFrameVmResumeMs,
            ["lastFrameRenderEventMs"] = _lastFrameRenderEventMs,
            ["lastFrameTimedActionMs"] = _lastFrameTimedActionMs,
            ["lastFrameReportMs"] = _lastFrameReportMs,
            ["lastFramePhysicsProcessMs"] = _lastFramePhysicsProcessMs,
            ["lastFramePhysicsEventsMs"] = _lastFramePhysicsEventsMs,
            ["renderSteppedFires"] = _renderSteppedFires,
            ["physicsRunServiceFires"] = _physicsRunServiceFires,
            ["droppedScriptResultRows"] = _droppedScriptResultRows,
            ["dueTaskLabels"] = TaskLabelSummary(_tasks.Where(IsTaskDue)),
            ["scheduledTaskLabels"] = TaskLabelSummary(_tasks),
            ["chatMessageCount"] = _chatMessages.Count,
            ["chatMessages"] = new GodotArray(_chatMessages.Select(static item => (Variant)item)),
            ["interactionCount"] = _interactionLog.Count,
            ["interactions"] = new GodotArray(_interactionLog.Select(static item => (Variant)item)),
            ["scripts"] = new GodotArray(_scriptResults.Select(static item => (Variant)item))
        };

        // Godot's FileAccess.Open returns null when it cannot open the file, and the
        // null-conditional call then skips the write. The move below still runs; a missing
        // temporary file makes it throw, and that exception is caught.
        using (var file = FileAccess.Open("user://ZoetropeLuaVMReport.tmp", FileAccess.ModeFlags.Write))
        {
            file?.StoreString(Json.Stringify(report, "  "));
        }

        try
        {
            var temporaryPath = ProjectSettings.GlobalizePath("user://ZoetropeLuaVMReport.tmp");
            var reportPath = ProjectSettings.GlobalizePath(ReportPath);
            if (System.IO.File.Exists(reportPath))
            {
                // File.Replace is used when a report already exists and Move with overwrite when
                // it does not, so the old report is replaced in one step instead of being
                // rewritten in place.
                System.IO.File.Replace(temporaryPath, reportPath, null);
            }
            else
            {
                System.IO.File.Move(temporaryPath, reportPath, true);
            }
        }
        catch (Exception exception)
        {
            GD.PushWarning("ZoetropeLuaVM report write failed: " + exception.Message);
        }

        // Both timestamps advance even when the move failed, so a failing write is also held back
        // by the minimum interval.
        _lastReportWriteAt = _clock;
        _nextReportWriteAt = _clock + ReportMinIntervalSeconds;
    }

    /// <summary>
    /// Only marks the report as dirty, so many requests within one interval collapse into a single
    /// write at the next flush.
    /// </summary>
    private void RequestReportWrite()
    {
        _reportDirty = true;
    }

    /// <summary>
    /// Writes only when something has been requested and the clock has reached the next allowed
    /// time. After a write at clock 10 with interval I, requests are held until the clock reaches
    /// 10 + I.
    /// </summary>
    private void FlushReportIfDue()
    {
        if (!_reportDirty || _clock < _nextReportWriteAt)
        {
            return;
        }

        // The flag is cleared before writing, so a request made after this point marks the report
        // dirty again for the next flush.
        _reportDirty = false;
        WriteReport();
    }

    /// <summary>
    /// Groups tasks by label, orders them by count from largest to smallest, breaks ties by ordinal
    /// label order, and keeps the first 30 groups. Labels a, b, a give [{a, 2}, {b, 1}]; labels b
    /// and a with one task each give a before b.
    /// </summary>
    private static GodotArray TaskLabelSummary(IEnumerable<VmTask> tasks) => new(tasks
        .GroupBy(static task => task.Label)
        .OrderByDescending(static group => group.Count())
        .ThenBy(static group => group.Key, StringComparer.Ordinal)
        .Take(30)
        .Select(static group => (Variant)new GodotDictionary
        {
            ["label"] = group.Key,
            ["count"] = group.Count()
        }));

    /// <summary>
    /// Returns a new empty dictionary when the key is missing or holds another type, so callers can
    /// read nested values without null checks.
    /// </summary>
    private static GodotDictionary GetDictionary(GodotDictionary dictionary, string key) =>
        dictionary.TryGetValue(key, out var value) && value.VariantType == Variant.Type.Dictionary ? value.AsGodotDictionary() : [];

    /// <summary>
    /// On failure the out array is empty rather than null, so a caller may iterate it either way.
    /// </summary>
    private static bool TryGetArray(GodotDictionary dictionary, string key, out GodotArray array)
    {
        if (dictionary.TryGetValue(key, out var value) && value.VariantType == Variant.Type.Array)
        {
            array = value.AsGodotArray();
            return true;
        }

        array = [];
        return false;
    }

    /// <summary>
    /// These readers fall back only when the key is absent. A key that holds another Variant type
    /// is converted by Godot rather than replaced by the fallback.
    /// </summary>
    private static string GetString(GodotDictionary dictionary, string key, string fallback = "") => dictionary.TryGetValue(key, out var value) ? value.AsString() : fallback;
    private static bool GetBool(GodotDictionary dictionary, string key, bool fallback = false) => dictionary.TryGetValue(key, out var value) ? value.AsBool() : fallback;
    /// <summary>
    /// Comparison ignores case, and an empty needle list returns false. An empty needle string
    /// matches any text, because string.Contains treats it as present.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (text.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
    private static double GetDouble(GodotDictionary dictionary, string key, double fallback = 0d) => dictionary.TryGetValue(key, out var value) ? value.AsDouble() : fallback;

    /// <summary>
    /// Lazily yields each element converted with AsString; a missing key or a value that is not an
    /// array yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> GetStringArray(GodotDictionary dictionary, string key)
    {
        if (!TryGetArray(dictionary, key, out var array))
        {
            yield break;
        }

        foreach (var value in array)
        {
            yield return value.AsString();
        }
    }
}
