/*
 * Builds Godot nodes for script-side GUI objects, keeps them in step with the values stored on
 * those objects, and lays out a built-in chat, teams and dialog HUD. CreateGuiNode or
 * CreateWorldGuiNode makes a Control or Node3D for each object. ApplyGuiProperties later reads
 * that object's stored values and pushes them onto the node, taking a 3D path for world nodes.
 * Screen positions come from scale and offset pairs, turned into anchors and offsets multiplied by
 * a viewport-based factor. Button and text box signals write back into obj.Values and fire the
 * object's events. RefreshGuiLayout reapplies every 2D GUI object and re-lays the HUD;
 * EnsureBuiltInHud must have created the HUD panels under _uiRoot before LayoutBuiltInHud has
 * anything to place.
 */
using System;
using System.Linq;
using Godot;
using MoonSharp.Interpreter;

public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// Picks the control by the lower-cased class name, so matching ignores case, and unknown
    /// classes get a plain Control. The returned node is not added to any parent here.
    /// </summary>
    private Godot.Node CreateGuiNode(RbxObject obj) {
        string className = obj.ClassName.ToLowerInvariant();
        // Frame and ScrollingFrame both become a bare Panel. TextLabel and ImageLabel become
        // Panels with named children that later lookups find. Both button classes become a Button,
        // so an ImageButton shows its image through Button.Icon in ApplyButton.
        Godot.Control control = className switch {
            "screengui" => new Godot.Control(),
            "frame" or "scrollingframe" => new Godot.Panel(),
            "textlabel" => CreateTextPanel(obj),
            "textbutton" => new Button(),
            "textbox" => new LineEdit(),
            "imagelabel" => CreateImagePanel(obj),
            "imagebutton" => new Button(),
            _ => new Godot.Control()
        };
        control.Name = obj.Name;
        // The path and class are stored as metadata so a Godot node can be traced back to its
        // script-side object.
        control.SetMeta("roblox_path", obj.Path);
        control.SetMeta("roblox_class", obj.ClassName);
        // Only buttons and text boxes use Stop, which consumes mouse events at the control. Every
        // other element uses Pass, so it handles the event and still lets it propagate to its
        // parents.
        control.MouseFilter = className is "textbutton" or "imagebutton" or "textbox"
            ? Godot.Control.MouseFilterEnum.Stop
            : Godot.Control.MouseFilterEnum.Pass;

        if (control is Button button) {
            // With FocusMode None, clicking a button never takes keyboard focus from another
            // control.
            button.FocusMode = Godot.Control.FocusModeEnum.None;
            // GetEvent runs inside each handler, so the event is looked up when the signal fires
            // rather than when the node is built. A full click raises all three events.
            button.ButtonDown += () => FireEvent(GetEvent(obj, "MouseButton1Down"));
            button.ButtonUp += () => FireEvent(GetEvent(obj, "MouseButton1Up"));
            button.Pressed += () => FireEvent(GetEvent(obj, "MouseButton1Click"));
        }

        if (control is LineEdit lineEdit) {
            // On Enter, the text is written into obj.Values before any event fires, so handlers
            // that read Text see the new value. FocusLost gets true here and false in the
            // focus-exit handler below.
            lineEdit.TextSubmitted += text => {
                obj.Values["Text"] = DynValue.NewString(text);
                FireEvent(GetEvent(obj, "FocusLost"), DynValue.True);
                FireChanged(obj, "Text");
            };
            // Leaving the box without pressing Enter also syncs Text from the control and raises
            // FocusLost, but with false.
            lineEdit.FocusExited += () => {
                obj.Values["Text"] = DynValue.NewString(lineEdit.Text);
                FireEvent(GetEvent(obj, "FocusLost"), DynValue.False);
                FireChanged(obj, "Text");
            };
        }

        return control;
    }

    /// <summary>
    /// Image classes become a centered, double-sided Sprite3D, and every other class becomes an
    /// empty Node3D. The 0.01 PixelSize is only a starting value, because ApplyWorldGuiProperties
    /// recomputes it once a texture loads.
    /// </summary>
    private Node3D CreateWorldGuiNode(RbxObject obj) {
        string className = obj.ClassName.ToLowerInvariant();
        Node3D node = className switch {
            "imagelabel" or "imagebutton" => new Sprite3D {
                Centered = true,
                DoubleSided = true,
                PixelSize = 0.01f
            },
            _ => new Node3D()
        };
        node.Name = obj.Name;
        node.SetMeta("roblox_path", obj.Path);
        node.SetMeta("roblox_class", obj.ClassName);
        return node;
    }

    /// <summary>
    /// The label fills the panel through FullRect anchors and ignores the mouse, so input reaches
    /// the panel. ApplyGuiProperties finds it again by its name "Text".
    /// </summary>
    private Godot.Panel CreateTextPanel(RbxObject obj) {
        var panel = new Godot.Panel();
        var label = new Godot.Label {
            Name = "Text",
            HorizontalAlignment = Godot.HorizontalAlignment.Center,
            VerticalAlignment = Godot.VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        label.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        panel.AddChild(label);
        return panel;
    }

    /// <summary>
    /// Both children fill the panel. The "ImageAsset" label is added last, so Godot draws it above
    /// the texture, and it serves as the text shown when no image loaded.
    /// </summary>
    private Godot.Panel CreateImagePanel(RbxObject obj) {
        var panel = new Godot.Panel();
        var texture = new Godot.TextureRect {
            Name = "Image",
            ExpandMode = Godot.TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = Godot.TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        texture.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        panel.AddChild(texture);

        var placeholder = new Godot.Label {
            Name = "ImageAsset",
            HorizontalAlignment = Godot.HorizontalAlignment.Center,
            VerticalAlignment = Godot.VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore
        };
        placeholder.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
        panel.AddChild(placeholder);
        return panel;
    }

    /// <summary>
    /// A world node takes the 3D path and returns. A node that is neither a Node3D nor a Control is
    /// ignored. For controls, the order is visibility, z, rect and panel style, then exactly one of
    /// three branches. Buttons and line edits return before the child lookups because they have no
    /// named children.
    /// </summary>
    private void ApplyGuiProperties(RbxObject obj) {
        if (obj.Node is Node3D worldNode && obj.Node is not Godot.Control) {
            ApplyWorldGuiProperties(obj, worldNode);
            return;
        }

        if (obj.Node is not Godot.Control control) return;
        string className = obj.ClassName.ToLowerInvariant();
        // The control shows only when Enabled and Visible are both true, with true passed as the
        // default for each.
        bool enabled = GetStoredBool(obj, "Enabled", true);
        bool visible = GetStoredBool(obj, "Visible", true);
        control.Visible = enabled && visible;
        // The cast truncates toward zero, so a ZIndex of 2.7 becomes 2.
        control.ZIndex = (int)GetStoredNumber(obj, "ZIndex", 1);

        // Screen-level containers always fill their parent with zero offsets, ignoring any stored
        // Position or Size.
        if (className is "screengui" or "playergui") {
            control.SetAnchorsPreset(Godot.Control.LayoutPreset.FullRect);
            control.OffsetLeft = 0;
            control.OffsetTop = 0;
            control.OffsetRight = 0;
            control.OffsetBottom = 0;
        }
        else {
            ApplyGuiRect(control, GetStoredUDim2(obj, "Position"), GetStoredUDim2(obj, "Size"));
        }

        // BackgroundTransparency is clamped to 0..1 and then inverted into an alpha: 0.25 gives
        // 0.75, 3 gives 0, and -1 gives 1.
        Godot.Color background = GetStoredColor(obj, "BackgroundColor3", new Godot.Color(0.64f, 0.64f, 0.64f, 1f));
        Godot.Color border = GetStoredColor(obj, "BorderColor3", Colors.Black);
        float backgroundAlpha = 1f - Godot.Mathf.Clamp(GetStoredNumber(obj, "BackgroundTransparency", 0), 0f, 1f);
        // Only Panels are styled here. Buttons and line edits build their own styleboxes below
        // from the same background, border and alpha.
        if (control is Godot.Panel panel) ApplyPanelStyle(panel, background, border, backgroundAlpha);

        if (control is Button button) {
            ApplyButton(obj, button, background, border, backgroundAlpha);
            return;
        }

        if (control is LineEdit lineEdit) {
            ApplyLineEdit(obj, lineEdit, background, border, backgroundAlpha);
            return;
        }

        // Name lookups find the children that CreateTextPanel or CreateImagePanel added. A plain
        // Frame panel has none, so it skips all three.
        var label = FindChildOfType<Godot.Label>(control, "Text");
        if (label != null) ApplyLabel(obj, label);

        var texture = FindChildOfType<Godot.TextureRect>(control, "Image");
        if (texture != null) ApplyTexture(obj, texture);

        var imageAsset = FindChildOfType<Godot.Label>(control, "ImageAsset");
        // The fallback label hides only when an Image child exists and holds a texture. Otherwise
        // it shows the fallback text.
        if (imageAsset != null) ApplyImageFallback(obj, imageAsset, texture != null && texture.Texture != null);
    }

    /// <summary>
    /// Each call recomputes visibility from the ancestor chain. It places GUI roots against the
    /// host and stacks other elements by ZIndex.
    /// </summary>
    private void ApplyWorldGuiProperties(RbxObject obj, Node3D node) {
        string className = obj.ClassName.ToLowerInvariant();
        node.Visible = WorldGuiVisible(obj);

        if (className is "surfacegui" or "billboardgui") {
            PlaceWorldGuiRoot(obj, node);
        }
        else {
            PlaceWorldGuiChild(obj, node);
        }

        if (node is Sprite3D sprite) {
            // The sprite's texture is reassigned on each call, including to null. When it is null,
            // PixelSize keeps its previous value because the sizing block is skipped.
            var texture = LoadGuiTexture(GetStoredString(obj, "Image", ""));
            sprite.Texture = texture;
            sprite.Modulate = WithAlpha(GetStoredColor(obj, "ImageColor3", Colors.White), 1f - Godot.Mathf.Clamp(GetStoredNumber(obj, "ImageTransparency", 0), 0f, 1f));
            if (texture != null) {
                // PixelSize makes the texture's longest side span the extent. An extent of 1.0
                // with a 200×100 texture gives 0.005, so 200 px × 0.005 = 1.0. The extent is
                // floored at 0.2, and the texture side at 1 so the division never hits zero.
                float extent = Godot.Mathf.Max(0.2f, WorldGuiExtent(obj));
                float textureWidth = Godot.Mathf.Max(1f, Godot.Mathf.Max(texture.GetWidth(), texture.GetHeight()));
                sprite.PixelSize = extent / textureWidth;
            }
        }
    }

    /// <summary>
    /// Walks from obj up through its parents, and any Enabled or Visible flag that is false hides
    /// it. The walk checks the host, meaning the first 3D node that is not a GUI class, and then
    /// stops, so flags above the host are never read. Running out of parents counts as visible.
    /// </summary>
    private static bool WorldGuiVisible(RbxObject obj) {
        RbxObject current = obj;
        while (current != null) {
            if (!GetStoredBool(current, "Enabled", true) || !GetStoredBool(current, "Visible", true)) return false;
            if (current.Node is Node3D && !IsGuiClass(current.ClassName)) break;
            current = current.Parent;
        }
        return true;
    }

    /// <summary>
    /// Lifts the root just above the host's top, by half the host's Y size times StudScale plus
    /// 0.035. A host height of 2 gives a Y of StudScale + 0.035. A BillboardGui stays unrotated;
    /// any other root turns -90° about X, so its +Z face points up. With no host, the node is left
    /// untouched.
    /// </summary>
    private static void PlaceWorldGuiRoot(RbxObject obj, Node3D node) {
        RbxObject host = WorldGuiHost(obj.Parent);
        if (host == null) return;

        Vector3 size = HostSize(host);
        node.Position = new Vector3(0, size.Y * 0.5f * StudScale + 0.035f, 0);
        node.Rotation = obj.ClassName.Equals("BillboardGui", StringComparison.OrdinalIgnoreCase)
            ? Vector3.Zero
            : new Vector3(-Godot.Mathf.Pi * 0.5f, 0, 0);
    }

    private static void PlaceWorldGuiChild(RbxObject obj, Node3D node) {
        // Children sit at z = ZIndex × 0.004 in their parent's space. ZIndex 1 gives 0.004 and
        // ZIndex 5 gives 0.02, so a higher ZIndex moves further out along the parent's +Z.
        float depth = GetStoredNumber(obj, "ZIndex", 1) * 0.004f;
        node.Position = new Vector3(0, 0, depth);
        node.Rotation = Vector3.Zero;
    }

    /// <summary>
    /// Returns the nearest ancestor-or-self that has a Node3D and is not a GUI class, or null.
    /// PlaceWorldGuiRoot passes obj.Parent while WorldGuiExtent passes obj, but a GUI object fails
    /// the class test, so both calls reach the same host.
    /// </summary>
    private static RbxObject WorldGuiHost(RbxObject obj) {
        RbxObject current = obj;
        while (current != null) {
            if (current.Node is Node3D && !IsGuiClass(current.ClassName)) return current;
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Returns half of the larger horizontal side, so a host size of (4, 1, 2) gives 2. With no 3D
    /// host, it returns 0.8.
    /// </summary>
    private static float WorldGuiExtent(RbxObject obj) {
        RbxObject host = WorldGuiHost(obj);
        if (host?.Node is not Node3D) return 0.8f;
        Vector3 size = HostSize(host);
        return Godot.Mathf.Max(size.X, size.Z) * 0.5f;
    }

    /// <summary>
    /// The "olympic_size" metadata is used only when its squared length exceeds 0.0001. Missing,
    /// zero or near-zero sizes all fall back to (1, 1, 1).
    /// </summary>
    private static Vector3 HostSize(RbxObject host) {
        if (host.Node != null && host.Node.HasMeta("olympic_size")) {
            Vector3 size = VariantToVector(host.Node.GetMeta("olympic_size"));
            if (size.LengthSquared() > 0.0001f) return size;
        }
        return Vector3.One;
    }

    /// <summary>
    /// The anchors carry the scale parts, and the offsets carry the pixel parts times
    /// GuiScaleFactor. With a Position of (0.5, -50, 0.5, -25), a Size of (0, 100, 0, 50) and a
    /// scale of 1, both horizontal anchors are 0.5 and the offsets run from -50 to 50. That gives a
    /// 100×50 box centered in the parent.
    /// </summary>
    private void ApplyGuiRect(Godot.Control control, UDim2Value position, UDim2Value size) {
        float scale = GuiScaleFactor();
        control.AnchorLeft = position.XScale;
        control.AnchorTop = position.YScale;
        control.AnchorRight = position.XScale + size.XScale;
        control.AnchorBottom = position.YScale + size.YScale;
        control.OffsetLeft = position.XOffset * scale;
        control.OffsetTop = position.YOffset * scale;
        control.OffsetRight = (position.XOffset + size.XOffset) * scale;
        control.OffsetBottom = (position.YOffset + size.YOffset) * scale;
    }

    /// <summary>
    /// Works out sizes for objects that have no Control, recursing up until it reaches a Control, a
    /// screen container or the top of the tree. A parent 800 wide with a Size X of (0.5, 20) at
    /// scale 1 gives 420.
    /// </summary>
    private Vector2 AbsoluteSizeFor(RbxObject obj) {
        if (obj.Node is Godot.Control control) return control.Size;
        var viewport = GetViewport().GetVisibleRect().Size;
        if (obj.ClassName.Equals("ScreenGui", StringComparison.OrdinalIgnoreCase) || obj.ClassName.Equals("PlayerGui", StringComparison.OrdinalIgnoreCase)) return viewport;
        var parentSize = obj.Parent == null ? viewport : AbsoluteSizeFor(obj.Parent);
        var relativeSize = GetStoredUDim2(obj, "Size");
        float scale = GuiScaleFactor();
        return new Vector2(
            parentSize.X * relativeSize.XScale + relativeSize.XOffset * scale,
            parentSize.Y * relativeSize.YScale + relativeSize.YOffset * scale
        );
    }

    private Vector2 AbsolutePositionFor(RbxObject obj) {
        // A Control returns its GlobalPosition. Otherwise the position is the parent's position
        // plus a fraction of the parent's size plus the scaled offset, recursing until an ancestor
        // with a Control is found.
        if (obj.Node is Godot.Control control) return control.GlobalPosition;
        var parentPosition = obj.Parent == null ? Vector2.Zero : AbsolutePositionFor(obj.Parent);
        var parentSize = obj.Parent == null ? GetViewport().GetVisibleRect().Size : AbsoluteSizeFor(obj.Parent);
        var relativePosition = GetStoredUDim2(obj, "Position");
        float scale = GuiScaleFactor();
        return new Vector2(
            parentPosition.X + parentSize.X * relativePosition.XScale + relativePosition.XOffset * scale,
            parentPosition.Y + parentSize.Y * relativePosition.YScale + relativePosition.YOffset * scale
        );
    }

    /// <summary>
    /// Uses the smaller of the two ratios against 1280×720, so the layout fits both ways. 1920×1080
    /// gives 1.5, and 2560×1080 gives min(2, 1.5) = 1.5. 640×480 gives 0.5, which is clamped up to
    /// 0.55. A viewport of 1 or less in either direction yields 1.
    /// </summary>
    private float GuiScaleFactor() {
        var viewport = GetViewport().GetVisibleRect().Size;
        if (viewport.X <= 1f || viewport.Y <= 1f) return 1f;
        return Godot.Mathf.Clamp(Godot.Mathf.Min(viewport.X / 1280f, viewport.Y / 720f), 0.55f, 1.6f);
    }

    private void RefreshGuiLayout() {
        // ToArray iterates over a copy, so changes to _objectsById during the loop cannot break
        // the enumeration. World GUI nodes are not Controls, so they are skipped.
        foreach (RbxObject obj in _objectsById.Values.ToArray()) {
            if (obj.Node is Godot.Control && IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj);
        }
        LayoutBuiltInHud();
    }

    /// <summary>
    /// Each panel is built only when it is missing or freed, so repeated calls do not duplicate it.
    /// Positions are left to LayoutBuiltInHud. A missing _uiRoot returns before the teams refresh.
    /// </summary>
    private void EnsureBuiltInHud() {
        if (_uiRoot == null || !GodotObject.IsInstanceValid(_uiRoot)) return;
        if (_chatPanel == null || !GodotObject.IsInstanceValid(_chatPanel)) {
            _chatPanel = new Godot.Panel {
                Name = "ZoetropeChatPanel",
                MouseFilter = Godot.Control.MouseFilterEnum.Pass,
                ZIndex = 900
            };
            _chatPanel.AddThemeStyleboxOverride("panel", MakeStyleBox(new Godot.Color(0.025f, 0.028f, 0.032f, 1f), new Godot.Color(1f, 0.48f, 0.12f, 1f), 0.78f));
            _uiRoot.AddChild(_chatPanel);

            _chatLog = new Godot.Label {
                Name = "ChatLog",
                ClipText = true,
                VerticalAlignment = Godot.VerticalAlignment.Bottom,
                MouseFilter = Godot.Control.MouseFilterEnum.Ignore
            };
            _chatLog.AddThemeColorOverride("font_color", new Godot.Color(0.96f, 0.94f, 0.9f, 1f));
            _chatPanel.AddChild(_chatLog);

            _chatInput = new LineEdit {
                Name = "ChatInput",
                PlaceholderText = "Chat",
                FocusMode = Godot.Control.FocusModeEnum.Click
            };
            _chatInput.AddThemeStyleboxOverride("normal", MakeStyleBox(new Godot.Color(0.08f, 0.08f, 0.09f, 1f), new Godot.Color(1f, 0.48f, 0.12f, 1f), 0.88f));
            _chatInput.AddThemeStyleboxOverride("focus", MakeStyleBox(new Godot.Color(0.11f, 0.1f, 0.1f, 1f), new Godot.Color(1f, 0.58f, 0.18f, 1f), 0.94f));
            _chatInput.AddThemeColorOverride("font_color", Colors.White);
            // _chatInput is read again inside the lambda, so the clear targets whatever control
            // the field holds when Enter is pressed.
            _chatInput.TextSubmitted += text => {
                SubmitLocalChatMessage(text);
                if (_chatInput != null) {
                    _chatInput.Text = "";
                }
            };
            _chatPanel.AddChild(_chatInput);
        }

        if (_teamsPanel == null || !GodotObject.IsInstanceValid(_teamsPanel)) {
            _teamsPanel = new Godot.Panel {
                Name = "ZoetropeTeamsPanel",
                MouseFilter = Godot.Control.MouseFilterEnum.Pass,
                ZIndex = 900
            };
            _teamsPanel.AddThemeStyleboxOverride("panel", MakeStyleBox(new Godot.Color(0.025f, 0.028f, 0.032f, 1f), new Godot.Color(1f, 0.48f, 0.12f, 1f), 0.78f));
            _uiRoot.AddChild(_teamsPanel);
            _teamsList = new Label {
                Name = "TeamsList",
                ClipText = true,
                MouseFilter = Godot.Control.MouseFilterEnum.Ignore
            };
            _teamsList.AddThemeColorOverride("font_color", new Godot.Color(0.96f, 0.94f, 0.9f, 1f));
            _teamsPanel.AddChild(_teamsList);
        }
        RefreshTeamsBoard();
    }

    private void LayoutBuiltInHud() {
        var viewport = GetViewport().GetVisibleRect().Size;
        float scale = GuiScaleFactor();
        if (_chatPanel != null && GodotObject.IsInstanceValid(_chatPanel)) {
            // At 1280×720 with scale 1, the chat width of 435.2 is clamped to 430 and the height
            // is 132, placing the panel at (14, 572). The log spans y 8 to 94, and the input sits
            // at y 98 with a height of 26. The teams panel's 281.6 is clamped to 280, placing it
            // at (984, 42).
            float width = Godot.Mathf.Clamp(viewport.X * 0.34f, 260f * scale, 430f * scale);
            float height = 132f * scale;
            _chatPanel.Position = new Vector2(14f * scale, viewport.Y - height - 16f * scale);
            _chatPanel.Size = new Vector2(width, height);
            if (_chatLog != null) {
                _chatLog.Position = new Vector2(10f * scale, 8f * scale);
                _chatLog.Size = new Vector2(width - 20f * scale, height - 46f * scale);
                // Font overrides are reapplied on every layout, so text follows the current scale.
                _chatLog.AddThemeFontSizeOverride("font_size", Godot.Mathf.RoundToInt(13f * scale));
            }
            if (_chatInput != null) {
                _chatInput.Position = new Vector2(8f * scale, height - 34f * scale);
                _chatInput.Size = new Vector2(width - 16f * scale, 26f * scale);
                _chatInput.AddThemeFontSizeOverride("font_size", Godot.Mathf.RoundToInt(13f * scale));
            }
        }
        if (_teamsPanel != null && GodotObject.IsInstanceValid(_teamsPanel)) {
            float width = Godot.Mathf.Clamp(viewport.X * 0.22f, 190f * scale, 280f * scale);
            float height = 120f * scale;
            _teamsPanel.Position = new Vector2(viewport.X - width - 16f * scale, 42f * scale);
            _teamsPanel.Size = new Vector2(width, height);
            if (_teamsList != null) {
                _teamsList.Position = new Vector2(10f * scale, 8f * scale);
                _teamsList.Size = new Vector2(width - 20f * scale, height - 16f * scale);
                _teamsList.AddThemeFontSizeOverride("font_size", Godot.Mathf.RoundToInt(13f * scale));
            }
        }
        LayoutDialogPanel();
        LayoutFallbackJobChooser();
    }

    private void LayoutDialogPanel() {
        if (_dialogPanel == null || !GodotObject.IsInstanceValid(_dialogPanel)) return;
        var viewport = GetViewport().GetVisibleRect().Size;
        float scale = GuiScaleFactor();
        // At 1280×720 with scale 1, the dialog is 460.8×244.8 and sits at (409.6, 441.2), centered
        // horizontally and 34 px above the bottom.
        float width = Godot.Mathf.Clamp(viewport.X * 0.36f, 320f * scale, 520f * scale);
        float height = Godot.Mathf.Clamp(viewport.Y * 0.34f, 190f * scale, 320f * scale);
        _dialogPanel.Position = new Vector2((viewport.X - width) * 0.5f, viewport.Y - height - 34f * scale);
        _dialogPanel.Size = new Vector2(width, height);
        if (_dialogPrompt != null) {
            _dialogPrompt.Position = new Vector2(14f * scale, 10f * scale);
            _dialogPrompt.Size = new Vector2(width - 28f * scale, 36f * scale);
            _dialogPrompt.AddThemeFontSizeOverride("font_size", Godot.Mathf.RoundToInt(14f * scale));
        }
        if (_dialogChoices != null) {
            _dialogChoices.Position = new Vector2(12f * scale, 52f * scale);
            _dialogChoices.Size = new Vector2(width - 24f * scale, height - 64f * scale);
            // Only choice buttons that exist at the time of the call get the scaled font size.
            foreach (Node child in _dialogChoices.GetChildren()) {
                if (child is Button button) button.AddThemeFontSizeOverride("font_size", Godot.Mathf.RoundToInt(13f * scale));
            }
        }
    }

    private void AppendChatLine(string speaker, string message) {
        // A blank speaker becomes "Chat", and a message that is empty after trimming is dropped.
        string name = string.IsNullOrWhiteSpace(speaker) ? "Chat" : speaker.Trim();
        string text = message.Trim();
        if (text == "") return;
        _chatLines.Add(name + ": " + TruncateChatMessage(text));
        while (_chatLines.Count > 6) _chatLines.RemoveAt(0);
        if (_chatLog != null && GodotObject.IsInstanceValid(_chatLog)) _chatLog.Text = string.Join("\n", _chatLines);
    }

    private void RefreshTeamsBoard() {
        if (_teamsList == null || !GodotObject.IsInstanceValid(_teamsList)) return;
        // Without a local player, the text falls back to "LocalPlayer" and "On Break". The
        // StartedPlaying flag picks "Playing" or "Choosing".
        string player = _localPlayer == null ? "LocalPlayer" : GetStoredString(_localPlayer, "Name", "LocalPlayer");
        string team = _localPlayer == null ? "On Break" : TeamNameForPlayer(_localPlayer);
        string playing = GetGlobalFlag("StartedPlaying") ? "Playing" : "Choosing";
        _teamsList.Text = $"Teams\n{team}\n{player}  {playing}\nBenchmark: order -> cook -> box -> deliver";
    }

    private string TeamNameForPlayer(RbxObject player) {
        // A Team reference that resolves wins. Otherwise the TeamColor table's Number picks a
        // role: 24 gives "Cook", and unlisted numbers go to BrickColorNameFromNumber. When neither
        // is usable, the result is "On Break". The int cast truncates fractional numbers.
        if (player.Values.TryGetValue("Team", out DynValue teamValue)) {
            RbxObject team = ObjectFromDyn(teamValue);
            if (team != null) return team.Name;
        }
        if (player.Values.TryGetValue("TeamColor", out DynValue colorValue) && colorValue.Type == DataType.Table && colorValue.Table != null) {
            int number = (int)TableNumber(colorValue.Table, "Number");
            return number switch {
                21 => "Cashier",
                24 => "Cook",
                106 => "Pizza Boxer",
                23 => "Delivery",
                1 => "Supplier",
                28 => "Manager",
                194 => "On Break",
                _ => BrickColorNameFromNumber(number)
            };
        }
        return "On Break";
    }

    private void ApplyButton(RbxObject obj, Button button, Godot.Color background, Godot.Color border, float backgroundAlpha) {
        // An ImageButton with no stored Text shows its fallback text, while other buttons default
        // to empty.
        button.Text = GetStoredString(obj, "Text", obj.ClassName.Equals("ImageButton", StringComparison.OrdinalIgnoreCase) ? ImageFallbackText(obj) : "");
        var fontColor = WithAlpha(GetStoredColor(obj, "TextColor3", Colors.Black), 1f - Godot.Mathf.Clamp(GetStoredNumber(obj, "TextTransparency", 0), 0f, 1f));
        // The same color is used for the normal, hover and pressed states, so the text does not
        // shift color. The background is lightened 8% on hover and darkened 10% when pressed.
        button.AddThemeColorOverride("font_color", fontColor);
        button.AddThemeColorOverride("font_hover_color", fontColor);
        button.AddThemeColorOverride("font_pressed_color", fontColor);
        button.AddThemeStyleboxOverride("normal", MakeStyleBox(background, border, backgroundAlpha));
        button.AddThemeStyleboxOverride("hover", MakeStyleBox(background.Lightened(0.08f), border, backgroundAlpha));
        button.AddThemeStyleboxOverride("pressed", MakeStyleBox(background.Darkened(0.1f), border, backgroundAlpha));

        var texture = LoadGuiTexture(GetStoredString(obj, "Image", ""));
        // When an image loads, it becomes the expanded icon. An ImageButton then clears its text,
        // while a TextButton keeps both.
        if (texture != null) {
            button.Icon = texture;
            button.ExpandIcon = true;
            if (obj.ClassName.Equals("ImageButton", StringComparison.OrdinalIgnoreCase)) button.Text = "";
        }
    }

    private void ApplyLineEdit(RbxObject obj, LineEdit lineEdit, Godot.Color background, Godot.Color border, float backgroundAlpha) {
        // The text is assigned only when the stored value differs, so a refresh with no change
        // leaves the control's text alone. The text alpha is fixed at 1, so TextTransparency has
        // no effect on a text box.
        if (lineEdit.Text != GetStoredString(obj, "Text", "")) lineEdit.Text = GetStoredString(obj, "Text", "");
        lineEdit.AddThemeColorOverride("font_color", WithAlpha(GetStoredColor(obj, "TextColor3", Colors.Black), 1f));
        lineEdit.AddThemeStyleboxOverride("normal", MakeStyleBox(background, border, backgroundAlpha));
        lineEdit.AddThemeStyleboxOverride("focus", MakeStyleBox(background.Lightened(0.08f), border, backgroundAlpha));
    }

    private void ApplyLabel(RbxObject obj, Godot.Label label) {
        label.Text = GetStoredString(obj, "Text", "");
        label.AddThemeColorOverride("font_color", WithAlpha(GetStoredColor(obj, "TextColor3", Colors.Black), 1f - Godot.Mathf.Clamp(GetStoredNumber(obj, "TextTransparency", 0), 0f, 1f)));
        // TextScaled true applies a fixed font size of 20.
        if (GetStoredBool(obj, "TextScaled", false)) label.AddThemeFontSizeOverride("font_size", 20);
    }

    private void ApplyTexture(RbxObject obj, Godot.TextureRect texture) {
        // The texture is assigned on each call and may be null. ImageTransparency maps to alpha as
        // the background does, so 0.4 gives 0.6.
        texture.Texture = LoadGuiTexture(GetStoredString(obj, "Image", ""));
        texture.Modulate = WithAlpha(GetStoredColor(obj, "ImageColor3", Colors.White), 1f - Godot.Mathf.Clamp(GetStoredNumber(obj, "ImageTransparency", 0), 0f, 1f));
    }

    private void ApplyImageFallback(RbxObject obj, Godot.Label label, bool hasTexture) {
        // The caller works out hasTexture. The text is a fixed semi-transparent grey at size 11.
        label.Visible = !hasTexture;
        label.Text = ImageFallbackText(obj);
        label.AddThemeColorOverride("font_color", new Godot.Color(0.12f, 0.12f, 0.12f, 0.72f));
        label.AddThemeFontSizeOverride("font_size", 11);
    }

    private static void ApplyPanelStyle(Godot.Panel panel, Godot.Color background, Godot.Color border, float backgroundAlpha) {
        panel.AddThemeStyleboxOverride("panel", MakeStyleBox(background, border, backgroundAlpha));
    }
}
