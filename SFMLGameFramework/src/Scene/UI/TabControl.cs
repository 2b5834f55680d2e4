/*
 * Keeps an ordered list of tab labels with one selected index and renders them as a horizontal
 * strip of equal-width tabs, with a highlight that slides toward the selected tab. Mouse clicks on
 * a tab or arrow, and Left/Right keys while focused, go through TrySelectAt, SelectPrevious or
 * SelectNext into SetSelectedIndex, which is the only place that raises SelectionChanged. Update
 * moves selectedVisualIndex toward selectedIndex through the "selected" float channel. Draw uses
 * that fractional index to place the highlight and to blend label colors. GetTabRect, the arrow
 * rectangles and ComputeBounds all share the same width-plus-gap arithmetic, so changing one means
 * changing them all.
 */
using System;
using System.Collections.Generic;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Scene.UI;

/// <summary>
/// Tab strip control with one selected tab.
/// </summary>
public class TabControl : ControlBase
{
    /// <summary>
    /// Holds no null entries, because SetTabs and AddTab replace null labels with empty strings.
    /// </summary>
    private readonly List<string> tabs = new();
    private TabControlTheme theme = TabControlTheme.Classic;
    /// <summary>
    /// Position of the highlight measured in tabs, which may be fractional. For example, 1.5 places
    /// the highlight halfway between tab 1 and tab 2.
    /// </summary>
    private float selectedVisualIndex = 0f;
    /// <summary>
    /// Stays within 0..TabCount-1 while tabs exist and is 0 when the list is empty.
    /// </summary>
    private int selectedIndex = 0;
    public event TabControlChangedEventHandler? SelectionChanged;

    public IReadOnlyList<string> Tabs => tabs;
    public int TabCount => tabs.Count;
    public int TabWidth { get; set; } = 146;
    public int TabHeight { get; set; } = 36;
    public int TabGap { get; set; } = 10;
    public float CornerRadius { get; set; } = 7f;
    public bool UppercaseLabels { get; set; } = false;
    public bool ManageBeginEnd { get; set; } = true;
    public bool ShowNavigationArrows { get; set; } = false;
    public int NavigationArrowSize { get; set; } = 26;
    public int NavigationArrowGap { get; set; } = 10;
    public bool DrawNavigationArrowBackground { get; set; } = true;
    public Color NavigationArrowFill { get; set; } = new(224, 233, 244, 232);
    public Color NavigationArrowBorder { get; set; } = new(156, 170, 190, 220);
    public Color NavigationArrowGlyph { get; set; } = new(66, 82, 106, 255);
    public bool DrawHeaderBackground { get; set; } = false;
    public bool DrawBodyBackground { get; set; } = false;
    public Rectangle HeaderBackgroundRect { get; set; } = new(0, 0, 0, 0);
    public Rectangle BodyBackgroundRect { get; set; } = new(0, 0, 0, 0);
    public float HeaderBackgroundCornerRadius { get; set; } = 9f;
    public float BodyBackgroundCornerRadius { get; set; } = 10f;
    public float HeaderBackgroundBorderThickness { get; set; } = 1.2f;
    public float BodyBackgroundBorderThickness { get; set; } = 1.2f;
    public Color HeaderBackgroundFill { get; set; } = new(228, 237, 247, 214);
    public Color HeaderBackgroundBorder { get; set; } = new(162, 176, 196, 220);
    public Color BodyBackgroundFill { get; set; } = new(248, 252, 255, 236);
    public Color BodyBackgroundBorder { get; set; } = new(168, 182, 202, 210);
    /// <summary>
    /// Every assignment reapplies the whole preset, even when the same theme is assigned again.
    /// This overwrites colors, radii, label casing and the background flags, so any custom styling
    /// must be set after Theme.
    /// </summary>
    public TabControlTheme Theme
    {
        get => theme;
        set
        {
            theme = value;
            ApplyThemePreset(theme);
        }
    }
    public Color SelectedFill { get; set; } = new(66, 145, 230, 255);
    public Color SelectedBorder { get; set; } = new(33, 96, 166, 255);
    public Color SelectedTextColor { get; set; } = Color.White;
    public Color NormalFill { get; set; } = new(220, 229, 240, 255);
    public Color NormalBorder { get; set; } = new(157, 171, 190, 255);
    public Color NormalTextColor { get; set; } = new(58, 69, 84, 255);
    /// <summary>
    /// Setting this clamps the value into range and raises SelectionChanged, but only when the
    /// clamped index differs from the current one.
    /// </summary>
    public int SelectedIndex
    {
        get => selectedIndex;
        set => SetSelectedIndex(value, true);
    }

    public TabControl()
    {
        Size = new Point(620, 40);
        FontSize = 24;
        CanFocus = true;
        // Assigning Theme here runs the Classic preset, so it overrides the property initializers
        // above.
        Theme = TabControlTheme.Classic;
    }

    public void ClearTabs()
    {
        tabs.Clear();
        selectedIndex = 0;
        selectedVisualIndex = 0f;
        // Passes the reset position to the "selected" channel that Update animates, keeping that
        // channel in step with selectedVisualIndex.
        SnapFloatChannel("selected", selectedVisualIndex);
    }

    /// <summary>
    /// Replaces every label and keeps the current selection if it is still in range; otherwise it
    /// clamps the selection. For example, selection 4 with 3 new tabs becomes 2. SelectionChanged
    /// is not raised here, even when the index moves.
    /// </summary>
    public void SetTabs(IEnumerable<string>? values)
    {
        tabs.Clear();
        if (values != null)
        {
            foreach (string entry in values)
            {
                tabs.Add(entry ?? string.Empty);
            }
        }

        if (tabs.Count == 0)
        {
            selectedIndex = 0;
        }
        else
        {
            selectedIndex = Math.Clamp(selectedIndex, 0, tabs.Count - 1);
        }

        selectedVisualIndex = selectedIndex;
        SnapFloatChannel("selected", selectedVisualIndex);
    }

    public void AddTab(string text)
    {
        tabs.Add(text ?? string.Empty);
        // When the list was empty before this call, the selection stays at 0, which makes the new
        // tab the selected one. No event is raised.
        selectedIndex = Math.Clamp(selectedIndex, 0, tabs.Count - 1);
    }

    /// <summary>
    /// The tab's x is Position.X + index * (TabWidth + TabGap). With the defaults the step is 146 +
    /// 10 = 156, so tab 2 starts at Position.X + 312. A negative index gives a zero-size rectangle
    /// at Position, and there is no upper bound on index.
    /// </summary>
    public Rectangle GetTabRect(int index)
    {
        if (index < 0)
        {
            return new Rectangle(Position.X, Position.Y, 0, 0);
        }

        int step = TabWidth + TabGap;
        return new Rectangle(
            X: Position.X + index * step,
            Y: Position.Y,
            Width: Math.Max(1, TabWidth),
            Height: Math.Max(1, TabHeight));
    }

    /// <summary>
    /// Places the arrow to the left of the first tab, separated by a gap of at least 2 px. The
    /// arrow is at least 14 px square and is centered vertically on the tab height. With the
    /// defaults, 26 px sits at (36 - 26) / 2 = 5 px below Position.Y.
    /// </summary>
    public Rectangle GetLeftArrowRect()
    {
        int arrowSize = Math.Max(14, NavigationArrowSize);
        int arrowY = Position.Y + Math.Max(0, (Math.Max(1, TabHeight) - arrowSize) / 2);
        return new Rectangle(
            X: Position.X - Math.Max(2, NavigationArrowGap) - arrowSize,
            Y: arrowY,
            Width: arrowSize,
            Height: arrowSize);
    }

    public Rectangle GetRightArrowRect()
    {
        int arrowSize = Math.Max(14, NavigationArrowSize);
        int arrowY = Position.Y + Math.Max(0, (Math.Max(1, TabHeight) - arrowSize) / 2);
        // The strip width is count * TabWidth + (count - 1) * TabGap. Three default tabs give 438
        // + 20 = 458, so the right arrow starts at Position.X + 468. An empty list still counts as
        // the width of one tab.
        int tabsWidth = Math.Max(1, tabs.Count) * Math.Max(1, TabWidth) + Math.Max(0, tabs.Count - 1) * Math.Max(0, TabGap);
        return new Rectangle(
            X: Position.X + tabsWidth + Math.Max(2, NavigationArrowGap),
            Y: arrowY,
            Width: arrowSize,
            Height: arrowSize);
    }

    /// <summary>
    /// Arrows are tested before tabs, and arrows wrap around at the ends. Any hit focuses the
    /// control and returns true. A point that hits nothing returns false and leaves the selection
    /// and focus unchanged.
    /// </summary>
    public bool TrySelectAt(Point point)
    {
        if (ShowNavigationArrows)
        {
            Rectangle left = GetLeftArrowRect();
            Rectangle right = GetRightArrowRect();
            if (left.Contains(point.X, point.Y))
            {
                SelectPrevious(raiseEvent: true);
                Focus();
                return true;
            }

            if (right.Contains(point.X, point.Y))
            {
                SelectNext(raiseEvent: true);
                Focus();
                return true;
            }
        }

        for (int i = 0; i < tabs.Count; i++)
        {
            Rectangle tabRect = GetTabRect(i);
            if (!tabRect.Contains(point.X, point.Y))
            {
                continue;
            }

            SetSelectedIndex(i, raiseEvent: true);
            Focus();
            return true;
        }

        return false;
    }

    public override void Update(GameTime frameTime)
    {
        // Prefers the unscaled delta, so a scaled game clock does not slow the highlight. It falls
        // back to Delta when the unscaled delta is not positive. The result is kept within
        // 1/240..0.1 s.
        float delta = Math.Clamp(frameTime.UnscaledDelta > 0f ? frameTime.UnscaledDelta : frameTime.Delta, 1f / 240f, 0.1f);
        float target = tabs.Count <= 0 ? 0f : Math.Clamp(selectedIndex, 0, tabs.Count - 1);
        selectedVisualIndex = AnimateFloatChannel("selected", target, delta, smoothTime: 0.16f, maxSpeed: 24f);
    }

    /// <summary>
    /// Does nothing while hidden, disabled or empty. A left button reported down over a tab selects
    /// it even when the control is unfocused. Left is checked before Right, so if both keys are
    /// reported down, only Left acts.
    /// </summary>
    public override void HandleInput()
    {
        base.HandleInput();
        if (!Visible || !Enabled || tabs.Count == 0)
        {
            return;
        }

        var mouse = InputSystem.GetDevice<Mouse>();
        var keyboard = InputSystem.GetDevice<Keyboard>();
        if (mouse != null && mouse.IsButtonDown(MouseButton.Left))
        {
            TrySelectAt(mouse.Position);
        }

        // Arrow keys only apply while the control holds focus, which TrySelectAt grants on any
        // hit.
        if (keyboard == null || !Focused)
        {
            return;
        }

        if (keyboard.IsKeyDown(Keys.Left))
        {
            SelectPrevious(raiseEvent: true);
        }
        else if (keyboard.IsKeyDown(Keys.Right))
        {
            SelectNext(raiseEvent: true);
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer graphicsBatch)
    {
        // Without a font or without tabs, nothing is drawn, and that includes the background
        // rectangles and arrows.
        if (!Visible || Font == null || tabs.Count == 0)
        {
            return;
        }

        // Clearing ManageBeginEnd lets a caller draw this control inside its own Begin/End pair
        // together with other drawing.
        if (ManageBeginEnd)
        {
            graphicsBatch.Begin();
        }

        // The background rectangles are absolute coordinates, not offsets from Position. The
        // default zero size keeps them from being drawn even when the flag is set.
        if (DrawHeaderBackground && HeaderBackgroundRect.Width > 0 && HeaderBackgroundRect.Height > 0)
        {
            // A radius of 0.01 or less is treated as square corners. The same rule applies to the
            // body, the highlight and the arrows.
            if (HeaderBackgroundCornerRadius <= 0.01f)
            {
                graphicsBatch.DrawRectangle(HeaderBackgroundRect, HeaderBackgroundFill);
                graphicsBatch.DrawRectangle(HeaderBackgroundRect, HeaderBackgroundBorder, filled: false, thickness: HeaderBackgroundBorderThickness);
            }
            else
            {
                graphicsBatch.DrawRectangleRounded(HeaderBackgroundRect, HeaderBackgroundCornerRadius, HeaderBackgroundFill, filled: true);
                graphicsBatch.DrawRectangleRounded(HeaderBackgroundRect, HeaderBackgroundCornerRadius, HeaderBackgroundBorder, filled: false, thickness: HeaderBackgroundBorderThickness);
            }
        }

        if (DrawBodyBackground && BodyBackgroundRect.Width > 0 && BodyBackgroundRect.Height > 0)
        {
            if (BodyBackgroundCornerRadius <= 0.01f)
            {
                graphicsBatch.DrawRectangle(BodyBackgroundRect, BodyBackgroundFill);
                graphicsBatch.DrawRectangle(BodyBackgroundRect, BodyBackgroundBorder, filled: false, thickness: BodyBackgroundBorderThickness);
            }
            else
            {
                graphicsBatch.DrawRectangleRounded(BodyBackgroundRect, BodyBackgroundCornerRadius, BodyBackgroundFill, filled: true);
                graphicsBatch.DrawRectangleRounded(BodyBackgroundRect, BodyBackgroundCornerRadius, BodyBackgroundBorder, filled: false, thickness: BodyBackgroundBorderThickness);
            }
        }

        if (ShowNavigationArrows)
        {
            DrawNavigationArrow(graphicsBatch, GetLeftArrowRect(), isLeft: true);
            DrawNavigationArrow(graphicsBatch, GetRightArrowRect(), isLeft: false);
        }

        // Draw order matters: backgrounds, then arrows, then every tab in its normal style, then
        // the highlight on top, and finally all labels above the highlight.
        for (int i = 0; i < tabs.Count; i++)
        {
            graphicsBatch.DrawRectangleRounded(GetTabRect(i), CornerRadius, NormalFill, filled: true);
            graphicsBatch.DrawRectangleRounded(GetTabRect(i), CornerRadius, NormalBorder, filled: false, thickness: 1.2f);
        }

        // The highlight x is Position.X + selectedVisualIndex * step, rounded to a pixel. For
        // example, a visual index of 0.5 with step 156 gives Position.X + 78.
        float step = TabWidth + TabGap;
        Rectangle selectedRect = new(
            X: (int)MathF.Round(Position.X + selectedVisualIndex * step),
            Y: Position.Y,
            Width: Math.Max(1, TabWidth),
            Height: Math.Max(1, TabHeight));

        if (CornerRadius <= 0.01f)
        {
            graphicsBatch.DrawRectangle(selectedRect, SelectedFill);
            graphicsBatch.DrawRectangle(selectedRect, SelectedBorder, filled: false, thickness: 2f);
        }
        else
        {
            graphicsBatch.DrawRectangleRounded(selectedRect, CornerRadius, SelectedFill, filled: true);
            graphicsBatch.DrawRectangleRounded(selectedRect, CornerRadius, SelectedBorder, filled: false, thickness: 2f);
        }

        int textSize = Math.Max(8, FontSize);
        for (int i = 0; i < tabs.Count; i++)
        {
            Rectangle tabRect = GetTabRect(i);
            // The weight is 1 for the tab the highlight sits on and falls linearly to 0 one tab
            // away. At a visual index of 1.25, tab 1 gets 0.75, tab 2 gets 0.25 and tab 0 gets 0.
            float weight = Math.Clamp(1f - MathF.Abs(i - selectedVisualIndex), 0f, 1f);
            Color textColor = LerpColor(NormalTextColor, SelectedTextColor, weight);

            string source = tabs[i] ?? string.Empty;
            string visual = UppercaseLabels ? source.ToUpperInvariant() : source;
            // Horizontal centering uses the advance width from MeasureString. Only the Y value of
            // CenterTextInRect is used.
            float visualWidth = Math.Max(1f, Font!.MeasureString(visual, (uint)textSize).X);
            Vector2 centeredBaseline = CenterTextInRect(visual, textSize, tabRect);
            graphicsBatch.DrawString(
                text: visual,
                font: Font!,
                textSize: textSize,
                position: new Vector2(tabRect.X + (tabRect.Width - visualWidth) * 0.5f, centeredBaseline.Y),
                color: textColor);
        }

        if (ManageBeginEnd)
        {
            graphicsBatch.End();
        }
    }

    /// <summary>
    /// Covers the tab strip plus both arrows and their gaps, shifting x left by one arrow and one
    /// gap. For example, 3 default tabs with arrows give a width of 458 + 52 + 20 = 530 and x =
    /// Position.X - 36. An empty list is sized as one tab.
    /// </summary>
    protected override Rectangle ComputeBounds()
    {
        int count = Math.Max(1, tabs.Count);
        int width = Math.Max(1, count * TabWidth + Math.Max(0, count - 1) * TabGap);
        if (ShowNavigationArrows)
        {
            width += Math.Max(14, NavigationArrowSize) * 2 + Math.Max(2, NavigationArrowGap) * 2;
        }

        int height = Math.Max(1, TabHeight);
        int x = Position.X;
        if (ShowNavigationArrows)
        {
            x -= Math.Max(14, NavigationArrowSize) + Math.Max(2, NavigationArrowGap);
        }

        return new Rectangle(x, Position.Y, width, height);
    }

    /// <summary>
    /// Stores the clamped value and raises SelectionChanged with the new index and its label, only
    /// when the value actually changed and raiseEvent is true.
    /// </summary>
    private void SetSelectedIndex(int value, bool raiseEvent)
    {
        if (tabs.Count == 0)
        {
            selectedIndex = 0;
            return;
        }

        int clamped = Math.Clamp(value, 0, tabs.Count - 1);
        if (clamped == selectedIndex)
        {
            return;
        }

        selectedIndex = clamped;
        if (raiseEvent)
        {
            SelectionChanged?.Invoke(this, selectedIndex, tabs[selectedIndex]);
        }
    }

    private void SelectPrevious(bool raiseEvent)
    {
        if (tabs.Count == 0)
        {
            return;
        }

        // Wraps around, so stepping back from tab 0 selects the last tab.
        int next = selectedIndex - 1;
        if (next < 0)
        {
            next = tabs.Count - 1;
        }

        SetSelectedIndex(next, raiseEvent);
    }

    private void SelectNext(bool raiseEvent)
    {
        if (tabs.Count == 0)
        {
            return;
        }

        // Wraps around, so stepping forward from the last tab selects tab 0. With a single tab,
        // the target equals the current index and no event fires.
        int next = selectedIndex + 1;
        if (next >= tabs.Count)
        {
            next = 0;
        }

        SetSelectedIndex(next, raiseEvent);
    }

    private void DrawNavigationArrow(GraphicsDrawer graphicsBatch, Rectangle rect, bool isLeft)
    {
        if (DrawNavigationArrowBackground)
        {
            if (CornerRadius <= 0.01f)
            {
                graphicsBatch.DrawRectangle(rect, NavigationArrowFill);
                graphicsBatch.DrawRectangle(rect, NavigationArrowBorder, filled: false, thickness: 1.1f);
            }
            else
            {
                // The arrow corners are one pixel tighter than the tabs, but never below 5.
                graphicsBatch.DrawRectangleRounded(rect, MathF.Max(5f, CornerRadius - 1f), NavigationArrowFill, filled: true);
                graphicsBatch.DrawRectangleRounded(rect, MathF.Max(5f, CornerRadius - 1f), NavigationArrowBorder, filled: false, thickness: 1.1f);
            }
        }

        DrawCenteredTriangle(graphicsBatch, rect, isLeft, NavigationArrowGlyph);
    }

    private static void DrawCenteredTriangle(GraphicsDrawer graphicsBatch, Rectangle rect, bool isLeft, Color color)
    {
        Vector2 center = new(rect.X + rect.Width * 0.5f, rect.Y + rect.Height * 0.5f);
        // Half-size of the glyph is 20% of the rectangle's shorter side, with a minimum of 3.8. A
        // 26 px arrow gives 5.2. The tip lies glyphSize from the center, and the base lies 0.72 *
        // glyphSize on the opposite side.
        float glyphSize = MathF.Max(3.8f, MathF.Min(rect.Width, rect.Height) * 0.20f);
        Vector2[] points = isLeft
            ? new[]
            {
                new Vector2(center.X - glyphSize, center.Y),
                new Vector2(center.X + glyphSize * 0.72f, center.Y - glyphSize),
                new Vector2(center.X + glyphSize * 0.72f, center.Y + glyphSize)
            }
            : new[]
            {
                new Vector2(center.X + glyphSize, center.Y),
                new Vector2(center.X - glyphSize * 0.72f, center.Y - glyphSize),
                new Vector2(center.X - glyphSize * 0.72f, center.Y + glyphSize)
            };

        // Render as filled convex triangle for stable high-contrast arrows.
        graphicsBatch.DrawPolygon(points, color, filled: true);
    }

    private Vector2 CenterTextInRect(string text, int textSize, Rectangle rect)
    {
        (float boundsX, float boundsY, float boundsWidth, float boundsHeight) =
            Font!.MeasureStringBounds(text ?? string.Empty, (uint)Math.Max(1, textSize));
        float width = Math.Max(1f, boundsWidth);
        float height = Math.Max(1f, boundsHeight);

        // Subtracts the ink offset (boundsX, boundsY) so the visible glyphs, rather than the draw
        // origin, land at the rectangle's center. For example, ink starting 3 px below the origin
        // with a height of 18, in a 36 px rectangle at Y=0, gives y = 18 - (3 + 9) = 6.
        float x = rect.X + rect.Width * 0.5f - (boundsX + width * 0.5f);
        float y = rect.Y + rect.Height * 0.5f - (boundsY + height * 0.5f);
        return new Vector2(x, y);
    }

    private void ApplyThemePreset(TabControlTheme selectedTheme)
    {
        // Tactical uses near-square corners, uppercase labels and a visible body background. Every
        // other theme value falls through to the Classic values below.
        if (selectedTheme == TabControlTheme.Tactical)
        {
            CornerRadius = 1f;
            UppercaseLabels = true;
            DrawHeaderBackground = false;
            DrawBodyBackground = true;

            NormalFill = new Color(16, 30, 45, 150);
            NormalBorder = new Color(229, 237, 247, 210);
            NormalTextColor = new Color(239, 246, 255, 245);

            SelectedFill = new Color(62, 124, 200, 182);
            SelectedBorder = new Color(244, 249, 255, 244);
            SelectedTextColor = Color.White;

            BodyBackgroundFill = new Color(14, 24, 39, 168);
            BodyBackgroundBorder = new Color(214, 228, 242, 190);
            BodyBackgroundCornerRadius = 2f;
            BodyBackgroundBorderThickness = 1f;
            HeaderBackgroundFill = new Color(16, 30, 45, 130);
            HeaderBackgroundBorder = new Color(229, 237, 247, 150);
            HeaderBackgroundCornerRadius = 2f;
            HeaderBackgroundBorderThickness = 1f;
            NavigationArrowFill = new Color(14, 24, 39, 152);
            NavigationArrowBorder = new Color(219, 231, 244, 200);
            NavigationArrowGlyph = new Color(234, 243, 253, 235);
            return;
        }

        // Classic defaults.
        CornerRadius = 7f;
        UppercaseLabels = false;
        DrawHeaderBackground = false;
        DrawBodyBackground = false;
        SelectedFill = new Color(66, 145, 230, 255);
        SelectedBorder = new Color(33, 96, 166, 255);
        SelectedTextColor = Color.White;
        NormalFill = new Color(220, 229, 240, 255);
        NormalBorder = new Color(157, 171, 190, 255);
        NormalTextColor = new Color(58, 69, 84, 255);
        HeaderBackgroundFill = new Color(228, 237, 247, 214);
        HeaderBackgroundBorder = new Color(162, 176, 196, 220);
        BodyBackgroundFill = new Color(248, 252, 255, 236);
        BodyBackgroundBorder = new Color(168, 182, 202, 210);
        HeaderBackgroundCornerRadius = 9f;
        BodyBackgroundCornerRadius = 10f;
        HeaderBackgroundBorderThickness = 1.2f;
        BodyBackgroundBorderThickness = 1.2f;
        NavigationArrowFill = new Color(224, 233, 244, 232);
        NavigationArrowBorder = new Color(156, 170, 190, 220);
        NavigationArrowGlyph = new Color(66, 82, 106, 255);
    }

    /// <summary>
    /// Interpolates each channel linearly, and the byte cast truncates the result. For example, 58
    /// to 255 at t = 0.5 gives 156.5, which becomes 156.
    /// </summary>
    private static Color LerpColor(Color from, Color to, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        byte r = (byte)(from.R + (to.R - from.R) * t);
        byte g = (byte)(from.G + (to.G - from.G) * t);
        byte b = (byte)(from.B + (to.B - from.B) * t);
        byte a = (byte)(from.A + (to.A - from.A) * t);
        return new Color(r, g, b, a);
    }
}
