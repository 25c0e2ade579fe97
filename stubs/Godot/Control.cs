// Stand-in for the Godot 4 engine's C# API: CanvasItem, Control and the controls the VM builds.
// A control's rect follows its anchors and offsets against the parent control, or the viewport
// for a top control. The host raises the user's actions with the public EmitSignal* methods.
using System;
using System.Collections.Generic;

namespace Godot
{
    public enum HorizontalAlignment
    {
        Left = 0,
        Center = 1
    }

    public enum VerticalAlignment
    {
        Center = 1,
        Bottom = 2
    }

    public class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = Colors.White;
        public int ZIndex { get; set; }
    }

    public class CanvasLayer : Node
    {
        public int Layer { get; set; } = 1;
    }

    public class Control : CanvasItem
    {
        public enum FocusModeEnum
        {
            None = 0,
            Click = 1
        }

        public enum MouseFilterEnum
        {
            Stop = 0,
            Pass = 1,
            Ignore = 2
        }

        public enum LayoutPreset
        {
            FullRect = 15
        }

        private readonly Dictionary<string, object> _themeOverrides = new();

        public event Action FocusExited;

        public float AnchorLeft { get; set; }
        public float AnchorTop { get; set; }
        public float AnchorRight { get; set; }
        public float AnchorBottom { get; set; }
        public float OffsetLeft { get; set; }
        public float OffsetTop { get; set; }
        public float OffsetRight { get; set; }
        public float OffsetBottom { get; set; }
        public Vector2 CustomMinimumSize { get; set; }
        public FocusModeEnum FocusMode { get; set; }
        public MouseFilterEnum MouseFilter { get; set; }

        public Vector2 Position
        {
            get
            {
                var parent = ParentSize();
                return new Vector2(AnchorLeft * parent.X + OffsetLeft, AnchorTop * parent.Y + OffsetTop);
            }
            set
            {
                var size = Size;
                var parent = ParentSize();
                OffsetLeft = value.X - AnchorLeft * parent.X;
                OffsetTop = value.Y - AnchorTop * parent.Y;
                OffsetRight = value.X + size.X - AnchorRight * parent.X;
                OffsetBottom = value.Y + size.Y - AnchorBottom * parent.Y;
            }
        }

        /// <summary>The anchored rect's size, never below CustomMinimumSize.</summary>
        public Vector2 Size
        {
            get
            {
                var parent = ParentSize();
                var width = AnchorRight * parent.X + OffsetRight - (AnchorLeft * parent.X + OffsetLeft);
                var height = AnchorBottom * parent.Y + OffsetBottom - (AnchorTop * parent.Y + OffsetTop);
                return new Vector2(Math.Max(width, CustomMinimumSize.X), Math.Max(height, CustomMinimumSize.Y));
            }
            set
            {
                var position = Position;
                var parent = ParentSize();
                OffsetRight = position.X + value.X - AnchorRight * parent.X;
                OffsetBottom = position.Y + value.Y - AnchorBottom * parent.Y;
            }
        }

        public Vector2 GlobalPosition
        {
            get => GetParent() is Control parent ? parent.GlobalPosition + Position : Position;
            set => Position = GetParent() is Control parent ? value - parent.GlobalPosition : value;
        }

        /// <summary>FullRect anchors the four sides to the parent's edges with zero offsets, so it fills it.</summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            // The preset and keepOffsets arguments are ignored here, so every call applies the
            // FullRect layout. Godot's SetAnchorsPreset applies whichever preset it is given.
            AnchorLeft = AnchorTop = 0;
            AnchorRight = AnchorBottom = 1;
            OffsetLeft = OffsetTop = OffsetRight = OffsetBottom = 0;
        }

        /// <summary>
        /// Overrides are only stored in a private map keyed by name. Unlike in Godot, nothing here
        /// draws with them, and getters such as GetThemeColor do not exist to read them back.
        /// </summary>
        public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides[name] = color;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides[name] = fontSize;
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides[name] = stylebox;

        /// <summary>Host side: the control lost the keyboard focus.</summary>
        public void EmitSignalFocusExited() => FocusExited?.Invoke();

        private Vector2 ParentSize() => GetParent() is Control parent ? parent.Size : GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
    }

    public class Panel : Control
    {
    }

    /// <summary>
    /// Lays out nothing here, so children keep their own anchors and offsets. Godot's VBoxContainer
    /// stacks its children vertically and sets their positions and sizes.
    /// </summary>
    public class VBoxContainer : Control
    {
    }

    /// <summary>
    /// Columns is only stored here and no grid is arranged. Godot's GridContainer places its
    /// children in rows of Columns cells.
    /// </summary>
    public class GridContainer : Control
    {
        public int Columns { get; set; } = 1;
    }

    public class Label : Control
    {
        public string Text { get; set; } = "";
        public bool ClipText { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }

    public class BaseButton : Control
    {
        public event Action Pressed;
        public event Action ButtonDown;
        public event Action ButtonUp;

        /// <summary>Host side: the user pressed, pushed down or let go of the button.</summary>
        public void EmitSignalPressed() => Pressed?.Invoke();
        public void EmitSignalButtonDown() => ButtonDown?.Invoke();
        public void EmitSignalButtonUp() => ButtonUp?.Invoke();
    }

    public class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public Texture2D Icon { get; set; }
        public bool ExpandIcon { get; set; }
    }

    public class LineEdit : Control
    {
        public delegate void TextSubmittedEventHandler(string newText);

        public event TextSubmittedEventHandler TextSubmitted;

        public string Text { get; set; } = "";
        public string PlaceholderText { get; set; } = "";

        /// <summary>Host side: the user typed text and pressed Enter.</summary>
        public void EmitSignalTextSubmitted(string newText)
        {
            Text = newText;
            TextSubmitted?.Invoke(newText);
        }
    }

    public class TextureRect : Control
    {
        public enum ExpandModeEnum
        {
            IgnoreSize = 1
        }

        public enum StretchModeEnum
        {
            KeepAspectCentered = 5
        }

        public Texture2D Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; }
        public StretchModeEnum StretchMode { get; set; }
    }

    public class StyleBox : Resource
    {
    }

    public class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
        public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
        public int BorderWidthLeft { get; set; }
        public int BorderWidthTop { get; set; }
        public int BorderWidthRight { get; set; }
        public int BorderWidthBottom { get; set; }
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }
    }
}
