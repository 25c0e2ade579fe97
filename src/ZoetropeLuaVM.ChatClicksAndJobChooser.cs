/*
 * Bridges the Lua VM to the Godot scene for camera properties, chat, world clicks, dialogs and the
 * startup job chooser. Chat sent by a script, typed by the local player or received from the
 * network is added to the `_chatMessages` transcript and the on-screen chat log, and the matching
 * Lua events are fired. A world click walks up from the clicked object to find a seat, click
 * detectors and a dialog. While the game-start flag is unset, a built-in job panel can replace a
 * stuck chooser GUI. Choosing a job sets that flag, restores movement and camera, teleports the
 * character and queues the leaderboard load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// Applies a camera property written from Lua to the backing Camera3D; objects without a
    /// Camera3D node are ignored.
    /// </summary>
    private void ApplyCameraProperty(RbxObject obj, string key, DynValue value)
    {
        Camera3D? camera = obj.Node as Camera3D;
        if (camera is null) return;
        if (key.Equals("CameraType", StringComparison.OrdinalIgnoreCase))
        {
            SetCameraType(camera, value.CastToString());
            // Leaving scriptable mode drops any running camera tween, so scripted motion stops
            // once the camera returns to a non-scriptable type.
            if (!IsScriptableCamera(value.CastToString())) _cameraTween = null;
        }
        else if (key.Equals("CoordinateFrame", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("CFrame", StringComparison.OrdinalIgnoreCase))
        {
            Transform3D next = CFrameFromDyn(value);
            // If a Focus is already stored, the new frame is turned to look at it, so setting
            // CFrame after Focus keeps the camera aimed.
            if (obj.Values.TryGetValue("Focus", out DynValue focus) && !focus.IsNil())
            {
                Transform3D focusTransform = CFrameFromDyn(focus);
                // The squared-distance threshold of 0.000001 (a distance of 0.001) skips the
                // look-at when the camera sits on the focus point, where there is no direction to
                // look along.
                if (next.Origin.DistanceSquaredTo(focusTransform.Origin) > 0.000001f)
                    next = LookAtTransform(next.Origin, focusTransform.Origin);
            }
            // Lua-side frames are in script units and are scaled by StudScale before they reach
            // the Godot transform.
            camera.GlobalTransform = ScaleTransform(next, StudScale);
        }
        else if (key.Equals("Focus", StringComparison.OrdinalIgnoreCase))
        {
            Transform3D current = ScaleTransform(camera.GlobalTransform, 2.0f);
            Transform3D focusTransform = CFrameFromDyn(value);
            if (current.Origin.DistanceSquaredTo(focusTransform.Origin) > 0.000001f)
                camera.GlobalTransform = ScaleTransform(LookAtTransform(current.Origin, focusTransform.Origin), StudScale);
        }
    }

    /// <summary>
    /// Only two values are stored in the node meta: "Scriptable" for scriptable types, and "Custom"
    /// for every other type.
    /// </summary>
    private static void SetCameraType(Camera3D camera, string cameraType)
    {
        if (camera is null) return;
        camera.SetMeta("zoetrope_camera_type", IsScriptableCamera(cameraType) ? "Scriptable" : "Custom");
    }

    /// <summary>
    /// Accepts both the bare name and an enum-style string, so "Scriptable" and
    /// "Enum.CameraType.Scriptable" both match, in any letter case.
    /// </summary>
    private static bool IsScriptableCamera(string cameraType)
    {
        return cameraType.Equals("Scriptable", StringComparison.OrdinalIgnoreCase) ||
               cameraType.EndsWith(".Scriptable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Arguments are (message) or (speaker, message): when the first argument is not an object, the
    /// message is read from index 0.
    /// </summary>
    private DynValue HandleChat(ScriptContext context, RbxObject service, CallbackArguments args)
    {
        RbxObject? speaker = ObjectArg(args, 0);
        DynValue messageArg = Arg(args, speaker is null ? 0 : 1);
        string message = messageArg.IsNil() ? "" : messageArg.CastToString();
        // A nil or empty message records nothing and fires no event.
        if (message == "") return DynValue.Nil;
        string targetPath = speaker?.Path ?? "";
        _chatMessages.Add(new Godot.Collections.Dictionary
        {
            ["time"] = _clock,
            ["targetPath"] = targetPath,
            ["message"] = message,
        });
        // When there is no speaker, the console line is tagged with the service path instead of an
        // empty target.
        GD.Print("[Zoetrope:Chat] " + (targetPath == "" ? service.Path : targetPath) + ": " + message);
        AppendChatLine(speaker?.Name ?? service.Name, message);
        ShowChatBubble(speaker, message);
        if (_chat is not null)
            FireEvent(GetEvent(_chat, "MessagePosted"), speaker is null ? DynValue.Nil : DynValue.NewNumber(-speaker.Id), DynValue.NewString(message));
        return DynValue.Nil;
    }

    /// <summary>
    /// Fires Player.Chatted for the local player, then adds one transcript row and one chat-log
    /// line; blank or whitespace-only input does nothing.
    /// </summary>
    public void SubmitLocalChatMessage(string message)
    {
        if (_localPlayer is null || string.IsNullOrWhiteSpace(message)) return;
        FireEvent(GetEvent(_localPlayer, "Chatted"), DynValue.NewString(message), DynValue.Nil);
        _chatMessages.Add(new Godot.Collections.Dictionary
        {
            ["time"] = _clock,
            ["targetPath"] = _localPlayer.Path,
            ["message"] = message,
        });
        AppendChatLine(_localPlayer.Name, message);
    }

    /// Run Player.Chatted bindings without duplicating the transcript row already added by SubmitLocalChatMessage.
    public void EmitLocalChatEvent(string message)
    {
        if (_localPlayer is null || string.IsNullOrWhiteSpace(message)) return;
        FireEvent(GetEvent(_localPlayer, "Chatted"), DynValue.NewString(message), DynValue.Nil);
        RequestReportWrite();
    }

    /// Display a chat message received from another player via the cloud relay.
    public void ReceiveNetworkChatMessage(string speaker, string message, string playerId = "")
    {
        // Whitespace-only messages are dropped; a blank speaker falls back to a fixed display
        // name.
        if (string.IsNullOrWhiteSpace(message)) return;
        string speakerName = string.IsNullOrWhiteSpace(speaker) ? "Marlow" : speaker.Trim();
        _chatMessages.Add(new Godot.Collections.Dictionary
        {
            ["time"] = _clock,
            ["targetPath"] = playerId,
            ["speaker"] = speakerName,
            ["message"] = message,
            ["source"] = "cloudflare-room",
        });
        AppendChatLine(speakerName, message);
        if (_chat is not null)
            FireEvent(GetEvent(_chat, "MessagePosted"), DynValue.Nil, DynValue.NewString(message));
        RequestReportWrite();
    }

    /// <summary>
    /// One click can trigger all three actions in order: enter the nearest seat, fire click
    /// detectors, then open a dialog.
    /// </summary>
    private void HandleWorldPrimaryClick(RbxObject target)
    {
        if (target is null) return;
        RbxObject? seat = FindSeatForTarget(target);
        if (seat is not null) EnterSeat(seat);
        FireClickDetectorForTarget(target);
        RbxObject? dialog = FindDialogForTarget(target);
        if (dialog is not null) ShowDialogChoices(dialog);
    }

    /// <summary>
    /// Walks from the target toward the root and fires MouseClick on every ClickDetector at the
    /// first level that has one. Levels above it are never reached; returns false when no level has
    /// any.
    /// </summary>
    private bool FireClickDetectorForTarget(RbxObject target)
    {
        for (RbxObject? current = target; current is not null; current = current.Parent)
        {
            RbxObject[] detectors = current.Children
                .Where(child => child.ClassName.Equals("ClickDetector", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (detectors.Length == 0) continue;
            foreach (RbxObject detector in detectors)
            {
                // The local player is passed as the event argument, as the clicking player.
                FireEvent(GetEvent(detector, "MouseClick"), WrapObjectForEvent(_localPlayer));
                LogInteraction("click-detector", detector, target);
            }
            return true;
        }
        return false;
    }

    private RbxObject? FindDialogForTarget(RbxObject target)
    {
        RbxObject? current = target;
        int depth = 0;
        // Checks at most five levels: the target and four ancestors, stopping below Workspace so a
        // dialog elsewhere in the world is not found. At each level direct children win over deeper
        // descendants.
        while (current is not null && !ReferenceEquals(current, _workspace) && depth < 5)
        {
            RbxObject? local = current.Children.FirstOrDefault(child => child.ClassName.Equals("Dialog", StringComparison.OrdinalIgnoreCase));
            if (local is not null) return local;
            RbxObject? descendant = Descendants(current).FirstOrDefault(child => child.ClassName.Equals("Dialog", StringComparison.OrdinalIgnoreCase));
            if (descendant is not null) return descendant;
            current = current.Parent;
            depth++;
        }
        return null;
    }

    /// <summary>
    /// Returns the target itself or its nearest ancestor of class Seat or VehicleSeat. Unlike the
    /// dialog search, there is no depth cap and no Workspace stop.
    /// </summary>
    private RbxObject? FindSeatForTarget(RbxObject target)
    {
        for (RbxObject? current = target; current is not null; current = current.Parent)
        {
            if (current.ClassName.Equals("Seat", StringComparison.OrdinalIgnoreCase) ||
                current.ClassName.Equals("VehicleSeat", StringComparison.OrdinalIgnoreCase))
                return current;
        }
        return null;
    }

    /// <summary>
    /// A dialog with no choices shows nothing. During the startup guard window, while the job
    /// chooser is up, the dialog is only recorded as suppressed.
    /// </summary>
    private void ShowDialogChoices(RbxObject dialog)
    {
        RbxObject[] choices = DialogChoices(dialog).ToArray();
        if (choices.Length == 0) return;
        if (_clock < StartupDialogGuardSeconds && IsChoosingJob())
        {
            RecordResult(CurrentObjectPath(dialog), "", "dialog-suppressed", "Deferred world dialog while the startup job chooser is active.");
            RequestReportWrite();
            return;
        }
        EnsureDialogPanel();
        if (_dialogPanel is null || _dialogChoices is null) return;
        _activeDialog = dialog;
        // QueueFree removes the previous dialog's buttons at the end of the frame, so each choice
        // list replaces the last one rather than adding to it.
        foreach (Node child in _dialogChoices.GetChildren(false)) child.QueueFree();
        // The prompt uses the dialog's stored InitialPrompt, or "Choose a reply" if none is
        // stored; each button shows UserDialog, falling back to the choice name.
        if (_dialogPrompt is not null) _dialogPrompt.Text = GetStoredString(dialog, "InitialPrompt", "Choose a reply");
        foreach (RbxObject choice in choices)
        {
            Button button = new Button
            {
                Text = GetStoredString(choice, "UserDialog", choice.Name),
                FocusMode = Control.FocusModeEnum.None,
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            button.AddThemeStyleboxOverride("normal", MakeStyleBox(new Color(0.08f, 0.08f, 0.09f, 1.0f), new Color(1.0f, 0.48f, 0.12f, 1.0f), 0.92f));
            button.AddThemeStyleboxOverride("hover", MakeStyleBox(new Color(0.16f, 0.12f, 0.08f, 1.0f), new Color(1.0f, 0.58f, 0.18f, 1.0f), 0.96f));
            button.AddThemeColorOverride("font_color", Colors.White);
            RbxObject selectedChoice = choice;
            // The handler captures this dialog and choice, so a press fires exactly the choice its
            // button was built for.
            button.Pressed += () => FireDialogChoice(dialog, selectedChoice);
            _dialogChoices.AddChild(button);
        }
        _dialogPanel.Visible = true;
        LayoutDialogPanel();
        LogInteraction("dialog-open", dialog, null);
    }

    /// <summary>
    /// True only while StartedPlaying is not a Boolean true and some object named ChooseJob exists
    /// in PlayerGui, PlayerGui itself included. A StartedPlaying of any other type counts as not
    /// started.
    /// </summary>
    private bool IsChoosingJob()
    {
        if (_globals.TryGetValue("StartedPlaying", out DynValue started) &&
            started.Type == MoonSharp.Interpreter.DataType.Boolean &&
            started.Boolean)
        {
            return false;
        }
        return _playerGui is not null && SelfAndDescendants(_playerGui).Any(obj =>
            obj.Name.Equals("ChooseJob", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs at most once: `_jobChooserRescueApplied` is set only after a ChooseJob object is found,
    /// so a failed lookup lets a later call try again.
    /// </summary>
    private void RescueStuckJobChooser()
    {
        if (_jobChooserRescueApplied || _playerGui is null || !IsChoosingJob()) return;
        RbxObject? chooser = SelfAndDescendants(_playerGui).FirstOrDefault(obj => obj.Name.Equals("ChooseJob", StringComparison.OrdinalIgnoreCase));
        if (chooser is null) return;

        _jobChooserRescueApplied = true;
        ForceGuiVisible(chooser, true);
        foreach (RbxObject obj in SelfAndDescendants(chooser))
        {
            if (obj.Name.Equals("LoadingScreen", StringComparison.OrdinalIgnoreCase))
            {
                // The loading screen is hidden and made fully transparent, so it cannot cover the
                // chooser it sits inside.
                ForceGuiVisible(obj, false);
                obj.Values["BackgroundTransparency"] = DynValue.NewNumber(1.0);
            }
            // Name checks are case-insensitive, so "Label" and "label" match the same objects.
            if (obj.Name.Equals("Chooser", StringComparison.OrdinalIgnoreCase) ||
                obj.Name.Equals("Choose", StringComparison.OrdinalIgnoreCase) ||
                obj.Name.Equals("Previous", StringComparison.OrdinalIgnoreCase) ||
                obj.Name.Equals("Next", StringComparison.OrdinalIgnoreCase) ||
                obj.Name.Equals("JobName", StringComparison.OrdinalIgnoreCase) ||
                obj.Name.Equals("Label", StringComparison.OrdinalIgnoreCase) ||
                obj.Name.Equals("label", StringComparison.OrdinalIgnoreCase) ||
                obj.Name.Equals("name", StringComparison.OrdinalIgnoreCase))
            {
                ForceGuiVisible(obj, true);
            }
        }

        RbxObject? label = SelfAndDescendants(chooser).FirstOrDefault(obj => obj.Name.Equals("label", StringComparison.OrdinalIgnoreCase));
        if (label is not null) SetGuiText(label, "Choose Job");
        RbxObject? name = SelfAndDescendants(chooser).FirstOrDefault(obj => obj.Name.Equals("name", StringComparison.OrdinalIgnoreCase));
        // The job name label is filled with "Cashier" only when its stored Text is empty, so text
        // a script already set is kept.
        if (name is not null && GetStoredString(name, "Text", "") == "") SetGuiText(name, "Cashier");

        // Fires the camera's InterpolationFinished, so Lua handlers waiting on the intro camera
        // move run as if it had finished.
        FireEvent(GetEvent(ResolveCamera(), "InterpolationFinished"));
        RecordResult(CurrentObjectPath(chooser), "", "rescued-chooser", "Forced ChooseJob visible after the legacy camera/loading intro failed to expose it promptly.");
        RequestReportWrite();
    }

    /// <summary>
    /// Enabled is set to true even when hiding, so only Visible controls whether the object is
    /// shown. FireChanged then notifies Lua listeners of the Visible change.
    /// </summary>
    private void ForceGuiVisible(RbxObject obj, bool visible)
    {
        obj.Values["Visible"] = DynValue.NewBoolean(visible);
        obj.Values["Enabled"] = DynValue.True;
        if (IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj);
        FireChanged(obj, "Visible");
    }

    /// <summary>
    /// Text is stored for Lua, pushed to Godot labels directly, and reapplied through the GUI
    /// property path for GUI classes, then Lua gets a Changed event for Text.
    /// </summary>
    private void SetGuiText(RbxObject obj, string text)
    {
        obj.Values["Text"] = DynValue.NewString(text);
        SetTextOnGodotLabels(obj, text);
        if (IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj);
        FireChanged(obj, "Text");
    }

    /// <summary>
    /// Hides the built-in panel whenever it should not show. Otherwise it builds the panel if
    /// needed, hides the legacy ChooseJob GUIs and closes any open dialog so the panel is the only
    /// prompt, then shows and lays it out.
    /// </summary>
    private void UpdateFallbackJobChooser()
    {
        if (!ShouldShowFallbackJobChooser())
        {
            if (_jobChooserPanel is not null && GodotObject.IsInstanceValid(_jobChooserPanel))
                _jobChooserPanel.Visible = false;
            return;
        }

        EnsureFallbackJobChooser();
        HideLegacyChooseJobGuis();
        if (_dialogPanel is not null && GodotObject.IsInstanceValid(_dialogPanel))
            _dialogPanel.Visible = false;
        _activeDialog = null;
        if (_jobChooserPanel is not null && GodotObject.IsInstanceValid(_jobChooserPanel))
        {
            _jobChooserPanel.Visible = true;
            LayoutFallbackJobChooser();
        }
        // `_fallbackJobChooserLogged` limits the report entry to the first time the panel is
        // shown.
        if (!_fallbackJobChooserLogged)
        {
            _fallbackJobChooserLogged = true;
            RecordResult("Zoetrope.PizzaJobChooser", "", "fallback-job-chooser", "Exposed Zoetrope job handoff because the legacy ChooseJob intro is not a reliable play gate.");
            RequestReportWrite();
        }
    }

    /// <summary>
    /// Requires a local player and PlayerGui, StartedPlaying unset, and the four pizza-job objects.
    /// Then it shows either when a ChooseJob object exists or once the clock reaches
    /// BusyYieldMaxSeconds, even with no chooser GUI.
    /// </summary>
    private bool ShouldShowFallbackJobChooser()
    {
        if (_localPlayer is null || _playerGui is null) return false;
        if (GetGlobalFlag("StartedPlaying")) return false;
        if (!HasPizzaJobSignature()) return false;
        return SelfAndDescendants(_playerGui).Any(obj => obj.Name.Equals("ChooseJob", StringComparison.OrdinalIgnoreCase)) ||
               _clock >= BusyYieldMaxSeconds;
    }

    /// <summary>
    /// All four paths must exist; if any one is missing, the built-in chooser is never offered.
    /// </summary>
    private bool HasPizzaJobSignature()
    {
        return ExistingObjectByPath("game.Workspace.LeaderboardService.LoadPlayer") is not null &&
               ExistingObjectByPath("game.Teams.Cashier") is not null &&
               ExistingObjectByPath("game.Teams.Cook") is not null &&
               ExistingObjectByPath("game.Teams.Pizza Boxer") is not null;
    }

    private void EnsureFallbackJobChooser()
    {
        Control root = EnsureUiRoot();
        // Built once: a still-valid panel is reused. EnsureUiRoot is called before this check, so
        // the UI root exists either way.
        if (_jobChooserPanel is not null && GodotObject.IsInstanceValid(_jobChooserPanel)) return;

        _jobChooserPanel = new Panel
        {
            Name = "ZoetropePizzaJobChooser",
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        // ZIndex 980 draws the panel above lower-indexed UI under the same canvas.
        _jobChooserPanel.ZIndex = 980;
        _jobChooserPanel.AddThemeStyleboxOverride("panel", MakeStyleBox(new Color(0.025f, 0.026f, 0.028f, 1.0f), new Color(1.0f, 0.48f, 0.12f, 1.0f), 0.94f));
        root.AddChild(_jobChooserPanel);

        _jobChooserTitle = new Label
        {
            Name = "Title",
            Text = "Choose Job",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _jobChooserTitle.AddThemeColorOverride("font_color", new Color(1.0f, 0.94f, 0.86f, 1.0f));
        _jobChooserPanel.AddChild(_jobChooserTitle);

        _jobChooserStatus = new Label
        {
            Name = "Status",
            Text = "Pick a job to spawn into the map.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _jobChooserStatus.AddThemeColorOverride("font_color", new Color(0.86f, 0.84f, 0.8f, 1.0f));
        _jobChooserPanel.AddChild(_jobChooserStatus);

        _jobChooserGrid = new GridContainer
        {
            Name = "Jobs",
            Columns = 2,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        _jobChooserPanel.AddChild(_jobChooserGrid);

        for (int i = 0; i < PizzaJobChoices.Length; i++)
        {
            PizzaJobChoice choice = PizzaJobChoices[i];
            Button button = new Button
            {
                Text = choice.Name,
                FocusMode = Control.FocusModeEnum.None,
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            button.AddThemeStyleboxOverride("normal", MakeStyleBox(new Color(0.09f, 0.09f, 0.1f, 1.0f), new Color(1.0f, 0.48f, 0.12f, 1.0f), 0.98f));
            button.AddThemeStyleboxOverride("hover", MakeStyleBox(new Color(0.16f, 0.12f, 0.08f, 1.0f), new Color(1.0f, 0.58f, 0.18f, 1.0f), 1.0f));
            button.AddThemeStyleboxOverride("pressed", MakeStyleBox(new Color(0.06f, 0.055f, 0.055f, 1.0f), new Color(1.0f, 0.38f, 0.08f, 1.0f), 1.0f));
            button.AddThemeColorOverride("font_color", Colors.White);
            // The for-loop variable is shared by all closures. Copying it per iteration makes each
            // button select its own entry; without the copy, every button would pass
            // PizzaJobChoices.Length and be rejected by the bounds check.
            int selectedIndex = i;
            button.Pressed += () => SelectFallbackPizzaJob(selectedIndex);
            _jobChooserGrid.AddChild(button);
        }
    }

    /// <summary>
    /// Sizes the panel from the viewport and GUI scale. For example, at 1280x720 with scale 1, the
    /// width is 1280*0.46 = 588.8, clamped to 560, and the height is 250. That places the panel at
    /// x 360 and y max(78, 470*0.48) = 225.6, with two buttons of 250x42 per row.
    /// </summary>
    private void LayoutFallbackJobChooser()
    {
        if (_jobChooserPanel is null || !GodotObject.IsInstanceValid(_jobChooserPanel)) return;
        Vector2 viewport = GetViewport().GetVisibleRect().Size;
        float scale = GuiScaleFactor();
        // Below 720 px wide the layout switches to one column and a taller panel. At 640x480 with
        // scale 1, the width is clamped up to 340 and the height is 360, y = max(78, 57.6) = 78,
        // and buttons are 292x36.
        bool compact = viewport.X < 720.0f;
        float width = Mathf.Clamp(viewport.X * 0.46f, 340.0f * scale, 560.0f * scale);
        float height = compact ? 360.0f * scale : 250.0f * scale;
        _jobChooserPanel.Position = new Vector2((viewport.X - width) * 0.5f, Mathf.Max(78.0f * scale, (viewport.Y - height) * 0.48f));
        _jobChooserPanel.Size = new Vector2(width, height);

        if (_jobChooserTitle is not null)
        {
            _jobChooserTitle.Position = new Vector2(16.0f * scale, 10.0f * scale);
            _jobChooserTitle.Size = new Vector2(width - 32.0f * scale, 34.0f * scale);
            _jobChooserTitle.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(22.0f * scale));
        }
        if (_jobChooserStatus is not null)
        {
            _jobChooserStatus.Position = new Vector2(18.0f * scale, 44.0f * scale);
            _jobChooserStatus.Size = new Vector2(width - 36.0f * scale, 26.0f * scale);
            _jobChooserStatus.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(13.0f * scale));
        }
        if (_jobChooserGrid is not null)
        {
            _jobChooserGrid.Columns = compact ? 1 : 2;
            _jobChooserGrid.Position = new Vector2(18.0f * scale, 82.0f * scale);
            // The grid takes the panel height minus the 100-unit header band, for example 250 -
            // 100 = 150 in the wide layout.
            _jobChooserGrid.Size = new Vector2(width - 36.0f * scale, height - 100.0f * scale);
            foreach (Node child in _jobChooserGrid.GetChildren(false))
            {
                if (child is not Button button) continue;
                button.CustomMinimumSize = compact ? new Vector2(width - 48.0f * scale, 36.0f * scale) : new Vector2((width - 60.0f * scale) * 0.5f, 42.0f * scale);
                button.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(14.0f * scale));
            }
        }
    }

    /// <summary>
    /// Out-of-range indices or no local player do nothing.
    /// </summary>
    private void SelectFallbackPizzaJob(int index)
    {
        if (_localPlayer is null || index < 0 || index >= PizzaJobChoices.Length) return;
        PizzaJobChoice choice = PizzaJobChoices[index];
        _globals["StartedPlaying"] = DynValue.True;
        // StartedPlaying is set directly and any recorded owner for it is dropped. This turns off
        // IsChoosingJob, ShouldShowFallbackJobChooser and the startup dialog guard.
        _globalOwners.Remove("StartedPlaying");
        StoreValue(_localPlayer, "TeamColor", MakeStoredBrickColor(choice.TeamColor));
        StoreValue(_localPlayer, "Neutral", DynValue.False);
        RbxObject? team = ExistingObjectByPath("game.Teams." + choice.Name);
        // Team is stored as the team's negated Id and is left unchanged when the team object does
        // not exist; TeamColor and Neutral are set regardless.
        if (team is not null) StoreValue(_localPlayer, "Team", DynValue.NewNumber(-team.Id));

        RestoreLocalHumanoidControl();
        RestoreLocalCameraControl();
        // The first teleport happens now. Two timed repeats at 0.12 s and 0.60 s of the VM clock
        // move the character to the spawn again, each also restoring humanoid and camera control.
        TeleportLocalCharacterTo(choice.Spawn, updateSpawn: true);
        ScheduleTeleport(choice.Spawn, 0.12);
        ScheduleTeleport(choice.Spawn, 0.60);
        QueueLeaderboardLoadPlayer(choice.AtHome, choice.Spawn);
        DestroyLegacyChooseJobGuis();
        if (_jobChooserPanel is not null && GodotObject.IsInstanceValid(_jobChooserPanel))
            _jobChooserPanel.Visible = false;
        if (_dialogPanel is not null && GodotObject.IsInstanceValid(_dialogPanel))
            _dialogPanel.Visible = false;
        _activeDialog = null;
        RefreshTeamsBoard();
        RecordResult("Zoetrope.PizzaJobChooser", "", "selected-job", $"Selected {choice.Name}; TeamColor={choice.TeamColor}; Spawn={choice.Spawn}.");
        RequestReportWrite();
    }

    /// <summary>
    /// Resets movement to WalkSpeed 16 and JumpPower 50, clears Sit and PlatformStand, and sets
    /// health to MaxHealth. A missing MaxHealth gives 100, and a MaxHealth of 0 gives 1, so the
    /// character is never left dead.
    /// </summary>
    private void RestoreLocalHumanoidControl()
    {
        RbxObject? humanoid = ResolvePath("game.Players.LocalPlayer.Character.Humanoid", "Humanoid");
        SetHumanoidMember(humanoid, "WalkSpeed", DynValue.NewNumber(16.0));
        SetHumanoidMember(humanoid, "JumpPower", DynValue.NewNumber(50.0));
        SetHumanoidMember(humanoid, "Sit", DynValue.False);
        SetHumanoidMember(humanoid, "PlatformStand", DynValue.False);
        SetHealth(humanoid, Math.Max(1.0, GetStoredNumber(humanoid, "MaxHealth", 100.0)));
    }

    /// <summary>
    /// Stores CameraType Custom for Lua, then applies it to the Camera3D so the node meta reads
    /// "Custom" and any camera tween is cleared.
    /// </summary>
    private void RestoreLocalCameraControl()
    {
        RbxObject camera = ResolveCamera();
        DynValue type = DynValue.NewString("Custom");
        StoreValue(camera, "CameraType", type);
        ApplyCameraProperty(camera, "CameraType", type);
        _cameraTween = null;
    }

    /// <summary>
    /// `robloxPosition` is in script units. The Godot teleport method gets it scaled by StudScale,
    /// while MoveObjectTo is given the unscaled value.
    /// </summary>
    private void TeleportLocalCharacterTo(Vector3 robloxPosition, bool updateSpawn)
    {
        RbxObject character = ResolvePath("game.Players.LocalPlayer.Character", "Model");
        RbxObject humanoid = ResolvePath("game.Players.LocalPlayer.Character.Humanoid", "Humanoid");
        Vector3 godotPosition = robloxPosition * StudScale;
        Node? sourceNode = character.Node ?? humanoid.Node;
        // Prefers the character or humanoid node's own vm_teleport_to method. Without it, the
        // character model is moved directly instead.
        if (sourceNode is not null && GodotObject.IsInstanceValid(sourceNode) && sourceNode.HasMethod("vm_teleport_to"))
        {
            sourceNode.Call("vm_teleport_to", godotPosition, updateSpawn);
        }
        else
        {
            MoveObjectTo(character, robloxPosition);
        }
        // The root part and torso go to the position and the head 2 units above it, so the parts
        // are moved together with the model.
        MoveObjectTo(ResolvePath("game.Players.LocalPlayer.Character.HumanoidRootPart", "Part"), robloxPosition);
        MoveObjectTo(ResolvePath("game.Players.LocalPlayer.Character.Torso", "Part"), robloxPosition);
        MoveObjectTo(ResolvePath("game.Players.LocalPlayer.Character.Head", "Part"), robloxPosition + new Vector3(0.0f, 2.0f, 0.0f));
    }

    /// <summary>
    /// A negative delay is clamped to 0, so the action is due at the current clock.
    /// </summary>
    private void ScheduleTeleport(Vector3 robloxPosition, double delay)
    {
        _timedActions.Add(new TimedAction
        {
            WakeAt = _clock + Math.Max(0.0, delay),
            Action = () =>
            {
                RestoreLocalHumanoidControl();
                RestoreLocalCameraControl();
                TeleportLocalCharacterTo(robloxPosition, updateSpawn: true);
            },
        });
    }

    /// <summary>
    /// Resets the pending load-player state so delivery starts fresh with zero attempts and is due
    /// at the current clock, then makes the first delivery attempt at once.
    /// </summary>
    private void QueueLeaderboardLoadPlayer(bool atHome, Vector3 spawn)
    {
        _pendingPizzaLoadPlayer = true;
        _pendingPizzaLoadPlayerAtHome = atHome;
        _pendingPizzaLoadPlayerAttempts = 0;
        _nextPizzaLoadPlayerAttemptAt = _clock;
        _pendingPizzaSpawn = spawn;
        TryDeliverPendingPizzaLoadPlayer();
    }
}
