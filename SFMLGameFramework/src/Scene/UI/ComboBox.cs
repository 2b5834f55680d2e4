/*
 * A drop-down selection control that keeps a list of text items with optional values and one
 * selected index, and shows that list under the box when opened. HandleInput turns mouse clicks,
 * wheel movement and keys into changes of the open state, the hovered row, the scroll offset and
 * the selection. Update eases dropDownProgress toward 1 while open and toward 0 while closed, and
 * Draw fades the list by that amount. Drawing and hit-testing share GetDropDownRect and
 * GetDropDownItemRect, so clicks land on the rows that are drawn. Selection changes made through
 * SetSelectedIndex are clamped, scrolled into view and reported through SelectionChanged.
 */
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;

namespace SFML.Game.Framework.Scene.UI;

public class ComboBox : ControlBase
{
    private readonly List<ComboBoxItem> items = new();

    private bool dropDownOpen;
    /// <summary>
    /// Index of the row under the mouse, or -1 for none; only mouse handling sets it to a row.
    /// </summary>
    private int hoveredDropDownIndex = -1;

    /// <summary>
    /// Animated open amount from 0 to 1, used to scale the alpha of everything in the list, so the
    /// list keeps drawing while it fades out after closing.
    /// </summary>
    private float dropDownProgress;
    /// <summary>
    /// Index of the first item shown in the list.
    /// </summary>
    private int scrollIndex;
    /// <summary>
    /// Wheel value from the last frame; the wheel reading is compared against it to get this
    /// frame's scroll step.
    /// </summary>
    private float previousWheel;
    private int selectedIndex = -1;

    /// <summary>
    /// GetVisibleItemCount clamps this to between 1 and the item count.
    /// </summary>
    public int MaxVisibleItems { get; set; } = 7;
    /// <summary>
    /// Row pitch is never less than 18 pixels, whatever this is set to.
    /// </summary>
    public int ItemHeight { get; set; } = 30;
    public bool DrawDropDownShadow { get; set; } = true;
    public float CornerRadius { get; set; } = 8f;
    public float DropDownCornerRadius { get; set; } = 8f;
    public bool UseFillLightenOnHover { get; set; } = true;
    public bool UseFillLightenOnFocus { get; set; } = true;
    public float HoverLightenAmount { get; set; } = 0.04f;
    public float FocusLightenAmount { get; set; } = 0.08f;
    public float BorderThickness { get; set; } = 1.1f;
    public float FocusBorderThickness { get; set; } = 2f;
    public Color BorderColor { get; set; } = new(154, 171, 193, 228);
    public Color FocusBorderColor { get; set; } = new(88, 151, 230, 236);

    public Color DropDownBackgroundColor { get; set; } = new(247, 251, 255, 248);
    public Color DropDownBorderColor { get; set; } = new(150, 167, 189, 232);
    public Color SelectedItemFillColor { get; set; } = new(86, 149, 228, 212);
    public Color HoveredItemFillColor { get; set; } = new(213, 229, 249, 216);
    public Color SelectedItemTextColor { get; set; } = new(245, 250, 255, 255);
    public Color PlaceholderTextColor { get; set; } = new(122, 136, 156, 170);
    public Color ScrollTrackColor { get; set; } = new(220, 230, 244, 220);
    public Color ScrollThumbColor { get; set; } = new(148, 170, 198, 224);

    public IReadOnlyList<ComboBoxItem> Items => items;

    public int SelectedIndex
    {
        get => selectedIndex;
        // Goes through SetSelectedIndex, so out-of-range values are clamped (10 with 3 items
        // becomes 2), and the event fires only if the index actually changes.
        set => SetSelectedIndex(value, raiseEvent: true);
    }

    public ComboBoxItem? SelectedItem
    {
        get
        {
            if (selectedIndex < 0 || selectedIndex >= items.Count)
                return null;

            return items[selectedIndex];
        }
    }

    public string SelectedText => SelectedItem?.Text ?? string.Empty;

    public bool IsDropDownOpen
    {
        get => dropDownOpen;
        // Acts only on a real change: opening scrolls the selection into view, and closing clears
        // the hover so no stale row stays highlighted.
        set
        {
            if (dropDownOpen == value) return;

            dropDownOpen = value;

            if (dropDownOpen)
                EnsureSelectionVisible();
            else
                hoveredDropDownIndex = -1;
        }
    }

    public event ComboBoxChangedEventHandler? SelectionChanged;

    public ComboBox()
    {
        Size = new Point(260, 38);

        Background = new Color(242, 247, 255, 238);
        Foreground = new Color(42, 57, 78, 255);
        FontSize = 16;
        AutoSize = false;
        CanFocus = true;
    }

    /// <summary>
    /// Resets the selection directly and raises no SelectionChanged.
    /// </summary>
    public void ClearItems()
    {
        items.Clear();
        scrollIndex = 0;
        hoveredDropDownIndex = -1;
        selectedIndex = -1;
    }

    /// <summary>
    /// The first item added becomes selected silently, without raising SelectionChanged.
    /// </summary>
    public void AddItem(string text, object? value = null)
    {
        items.Add(new ComboBoxItem(text, value));

        if (selectedIndex < 0)
            selectedIndex = 0;
    }

    /// <summary>
    /// Each string serves as both the item text and its value.
    /// </summary>
    public void AddItems(IEnumerable<string> values)
    {
        if (values == null) return;

        foreach (var value in values)
            AddItem(value, value);
    }

    public override void Update(GameTime frameTime)
    {
        // The step is kept between 1/240 s and 0.1 s, so a long stall cannot jump the animation
        // and a tiny frame still moves it.
        var dt = MathF.Min(Math.Max(frameTime.UnscaledDelta, 1f / 240f), 0.100f);
        var target = IsDropDownOpen ? 1f : 0f;
        var baseSpeed = 100f;
        var smooth = 0.085f;

        dropDownProgress = AnimateFloatChannel("dropdown", target, dt, smooth, baseSpeed);
    }

    /// <summary>
    /// The hit area also covers the open list, so a pointer over the list counts as over this
    /// control.
    /// </summary>
    public override bool Contains(Point point)
    {
        if (base.Contains(point))
            return true;

        return IsDropDownOpen && GetDropDownRect().Contains(point.X, point.Y);
    }

    public override void HandleInput()
    {
        base.HandleInput();

        if (!Visible || !Enabled)
            return;

        var mouse = InputSystem.GetDevice<Mouse>();
        var keyboard = InputSystem.GetDevice<Keyboard>();

        var bounds = Bounds;
        var dropDown = GetDropDownRect();

        if (mouse != null)
        {
            var pos = mouse.Position;
            var overBox = bounds.Contains(pos.X, pos.Y);
            var overDropDown = IsDropDownOpen && dropDown.Contains(pos.X, pos.Y);

            // Clicking the box toggles the list, clicking a row selects it and closes the list,
            // and clicking anywhere else closes the list and drops focus.
            if (mouse.IsButtonDown(MouseButton.Left))
            {
                if (overBox)
                {
                    Focus();
                    IsDropDownOpen = !IsDropDownOpen;
                }
                else if (overDropDown)
                {
                    // This is -1 over the list padding or the gap between rows, and then the list
                    // stays open.
                    var itemIndex = GetDropDownIndexAt(pos);
                    if (itemIndex >= 0)
                    {
                        SetSelectedIndex(itemIndex, true);
                        IsDropDownOpen = false;
                    }
                }
                else
                {
                    IsDropDownOpen = false;

                    if (Focused)
                        Blur();
                }
            }

            if (IsDropDownOpen)
            {
                hoveredDropDownIndex = GetDropDownIndexAt(pos);

                var wheelDelta = mouse.WheelDelta - previousWheel;
                previousWheel = mouse.WheelDelta;

                if (overDropDown && MathF.Abs(wheelDelta) > 0.001f)
                {
                    // A positive wheel step scrolls toward the start of the list. For example,
                    // with 12 items and 7 rows, scrolling stops at 5.
                    var direction = wheelDelta > 0f ? -1 : 1;
                    var maxStart = Math.Max(0, items.Count - GetVisibleItemCount());
                    scrollIndex = Math.Clamp(scrollIndex + direction, 0, maxStart);
                }
            }
            else
            {
                hoveredDropDownIndex = -1;
                // Keeps the stored reading current while the list is closed, so wheel movement
                // made before opening does not scroll the list on open.
                previousWheel = mouse.WheelDelta;
            }
        }

        if (keyboard == null || !Focused)
            return;

        var upDown = keyboard.IsKeyDown(Keys.Up);
        var downDown = keyboard.IsKeyDown(Keys.Down);
        var enterDown = keyboard.IsKeyDown(Keys.Enter);
        var escDown = keyboard.IsKeyDown(Keys.Escape);
        var homeDown = keyboard.IsKeyDown(Keys.Home);
        var endDown = keyboard.IsKeyDown(Keys.End);
        var pageUpDown = keyboard.IsKeyDown(Keys.PageUp);
        var pageDownDown = keyboard.IsKeyDown(Keys.PageDown);

        // Escape is checked first and overrides every other key held in the same frame.
        if (escDown)
        {
            IsDropDownOpen = false;
            return;
        }

        // Enter opens a closed list; on an open list it commits the row under the mouse, if any,
        // and closes.
        if (enterDown)
        {
            if (!IsDropDownOpen)
            {
                IsDropDownOpen = true;
                return;
            }

            if (hoveredDropDownIndex >= 0)
                SetSelectedIndex(hoveredDropDownIndex, true);

            IsDropDownOpen = false;
            return;
        }

        if (items.Count == 0)
            return;

        // With no selection, keys count from the first item.
        var current = selectedIndex < 0 ? 0 : selectedIndex;
        // A page moves one row less than the visible count, so one row stays in view: 7 rows gives
        // a step of 6, and the step is never below 1.
        var pageStep = Math.Max(1, GetVisibleItemCount() - 1);
        var changed = false;

        // Held keys are applied in this order, so later ones such as Home or End override earlier
        // ones within one frame.
        if (downDown)
        {
            current = Math.Min(items.Count - 1, current + 1);
            changed = true;
        }

        if (upDown)
        {
            current = Math.Max(0, current - 1);
            changed = true;
        }

        if (homeDown)
        {
            current = 0;
            changed = true;
        }

        if (endDown)
        {
            current = items.Count - 1;
            changed = true;
        }

        if (pageDownDown)
        {
            current = Math.Min(items.Count - 1, current + pageStep);
            changed = true;
        }

        if (pageUpDown)
        {
            current = Math.Max(0, current - pageStep);
            changed = true;
        }

        if (changed)
        {
            SetSelectedIndex(current, true);
            // This also scrolls when the index did not change but the list had been scrolled away
            // from it.
            EnsureSelectionVisible();
        }
    }

    public override void Draw(GameTime frameTime, GraphicsDrawer graphicsBatch)
    {
        if (!Visible || Font == null)
            return;

        var bounds = Bounds;
        var fontSize = Math.Max(8, FontSize);

        var fill = Background;
        var border = BorderColor;

        if (IsMouseOver)
        {
            fill = UseFillLightenOnHover ? fill.Lighten(HoverLightenAmount) : fill;
        }

        // The focus lighten is applied on top of any hover lighten.
        if (Focused)
        {
            fill = UseFillLightenOnFocus ? fill.Lighten(FocusLightenAmount) : fill;
            border = FocusBorderColor;
        }

        // With no selected text, Text is shown as a placeholder in PlaceholderTextColor.
        var display = SelectedText;
        if (string.IsNullOrWhiteSpace(display))
            display = Text ?? string.Empty;

        graphicsBatch.Begin();

        DrawRect(graphicsBatch, bounds, CornerRadius, fill, true);
        DrawRect(graphicsBatch, bounds, CornerRadius, border, false, Focused ? FocusBorderThickness : BorderThickness);

        // The text sits about 28% into the spare height, at least 4 px. A 38 px box with 16 px
        // text gives (38-16)*0.28 = 6.16.
        var textY = bounds.Y + MathF.Max(4f, (bounds.Height - fontSize) * 0.28f);

        graphicsBatch.DrawString(
            display,
            Font,
            fontSize,
            new(bounds.X + 12f, textY),
            string.IsNullOrWhiteSpace(SelectedText) ? PlaceholderTextColor : Foreground);

        DrawChevron(graphicsBatch, bounds, Foreground);

        // The list is drawn after the box in the same batch, so it overlaps anything under the
        // box.
        if (dropDownProgress > 0.001f)
            DrawDropDown(graphicsBatch, fontSize, dropDownProgress);

        graphicsBatch.End();
    }

    protected override Rectangle ComputeBounds()
    {
        // The box is never smaller than 120 by 30, whatever Size is.
        var width = Math.Max(120, Size.X);
        var height = Math.Max(30, Size.Y);

        return new(Position.X, Position.Y, width, height);
    }

    private void DrawDropDown(GraphicsDrawer graphicsBatch, int fontSize, float progress)
    {
        progress = Math.Clamp(progress, 0f, 1f);

        var dropDown = GetDropDownRect();

        // GetDropDownRect returns an empty rectangle when there are no items or the list has fully
        // faded.
        if (dropDown.Height <= 0)
            return;

        // Three stacked translucent rounded rectangles, wider and fainter outward and shifted
        // downward, form a soft shadow whose alpha follows progress.
        if (DrawDropDownShadow)
        {
            var outerShadow = new Rectangle(
                dropDown.X - 7,
                dropDown.Y - 2,
                dropDown.Width + 14,
                dropDown.Height + 16
            );

            var midShadow = new Rectangle(
                dropDown.X - 3,
                dropDown.Y + 1,
                dropDown.Width + 6,
                dropDown.Height + 10
            );

            var innerShadow = new Rectangle(
                dropDown.X + 1,
                dropDown.Y + 4,
                dropDown.Width,
                dropDown.Height + 6
            );

            graphicsBatch.DrawRectangleRounded(
                outerShadow,
                11f,
                ScaleAlpha(new Color(8, 15, 24, 16), progress),
                true
            );

            graphicsBatch.DrawRectangleRounded(
                midShadow,
                10f,
                ScaleAlpha(new Color(8, 15, 24, 28), progress),
                true
            );

            graphicsBatch.DrawRectangleRounded(
                innerShadow,
                9f,
                ScaleAlpha(new Color(8, 15, 24, 40), progress),
                true
            );
        }

        DrawRect(graphicsBatch, dropDown, DropDownCornerRadius, ScaleAlpha(DropDownBackgroundColor, progress), true);
        DrawRect(graphicsBatch, dropDown, DropDownCornerRadius, ScaleAlpha(DropDownBorderColor, progress), false, BorderThickness);

        var visibleCount = GetVisibleItemCount();
        // The start is clamped the same way as in GetDropDownIndexAt, so the drawn rows match the
        // rows that can be hit.
        var start = Math.Clamp(scrollIndex, 0, Math.Max(0, items.Count - visibleCount));
        var end = Math.Min(items.Count, start + visibleCount);

        for (var itemIndex = start; itemIndex < end; itemIndex++)
        {
            var itemRect = GetDropDownItemRect(itemIndex);
            var isSelected = itemIndex == selectedIndex;
            var isHover = itemIndex == hoveredDropDownIndex;

            if (isSelected || isHover)
            {
                // A selected row under the mouse gets 16 more alpha, capped at 255.
                var fill = isSelected
                    ? new Color(SelectedItemFillColor.R, SelectedItemFillColor.G, SelectedItemFillColor.B, isHover ? Math.Min(255, SelectedItemFillColor.A + 16) : SelectedItemFillColor.A)
                    : HoveredItemFillColor;

                DrawRect(graphicsBatch, itemRect, Math.Max(0f, DropDownCornerRadius - 2f), ScaleAlpha(fill, progress), true);
            }

            var text = items[itemIndex].Text;
            var color = isSelected ? SelectedItemTextColor : Foreground;
            color = ScaleAlpha(color, progress);

            var textY = itemRect.Y + MathF.Max(2f, (itemRect.Height - fontSize) * 0.28f);
            graphicsBatch.DrawString(text, Font!, fontSize, new(itemRect.X + 10f, textY), color);
        }

        DrawDropDownScrollBar(graphicsBatch, dropDown, visibleCount);
    }

    private void DrawDropDownScrollBar(GraphicsDrawer graphicsBatch, Rectangle dropDown, int visibleCount)
    {
        // The scroll bar appears only when the items outnumber the visible rows.
        if (items.Count <= visibleCount || visibleCount <= 0)
            return;

        var barWidth = 8;
        var barX = dropDown.Right - barWidth - 5;
        var barY = dropDown.Y + 6;
        var barHeight = dropDown.Height - 12;
        var barRect = new Rectangle(barX, barY, barWidth, barHeight);

        DrawRect(graphicsBatch, barRect, Math.Max(0f, DropDownCornerRadius - 4f), ScaleAlpha(ScrollTrackColor, dropDownProgress), true);

        // The thumb height is proportional to the visible share, with a minimum of 16 px. For 7 of
        // 14 items with 30 px rows, the list is 218 px, the bar 206 px, the thumb 103 px, and at
        // scrollIndex 7 the thumb sits at the bottom.
        var ratio = visibleCount / Math.Max(1f, items.Count);
        var thumbHeight = Math.Max(16, (int)MathF.Round(barHeight * ratio));

        var maxStart = Math.Max(1, items.Count - visibleCount);
        var startRatio = (float)scrollIndex / maxStart;

        var thumbY = barY + (int)MathF.Round((barHeight - thumbHeight) * startRatio);
        var thumb = new Rectangle(barX, thumbY, barWidth, thumbHeight);

        DrawRect(graphicsBatch, thumb, Math.Max(0f, DropDownCornerRadius - 4f), ScaleAlpha(ScrollThumbColor, dropDownProgress), true);
    }

    private void DrawChevron(GraphicsDrawer graphicsBatch, Rectangle bounds, Color color)
    {
        // Two 1.6 px lines form a V that is 10 px wide, centred 16 px from the right edge.
        var centerX = bounds.Right - 16f;
        var y = bounds.Y + bounds.Height * 0.5f + 1f;

        var start = new Vector2(centerX - 5f, y - 2f);
        var middle = new Vector2(centerX, y + 3f);
        var end = new Vector2(centerX + 5f, y - 2f);

        graphicsBatch.DrawLine(start, middle, color, 1.6f);
        graphicsBatch.DrawLine(middle, end, color, 1.6f);
    }

    private Rectangle GetDropDownRect()
    {
        // The list lies 4 px below the box with the same width, and its height is rows × pitch
        // plus 8 px of padding; 7 rows at 30 px gives 218 px.
        if ((!IsDropDownOpen && dropDownProgress <= 0.001f) || items.Count == 0)
            return Rectangle.Empty;

        var bounds = Bounds;
        var visibleCount = GetVisibleItemCount();
        var height = visibleCount * Math.Max(18, ItemHeight) + 8;

        return new(
            bounds.X,
            bounds.Bottom + 4,
            bounds.Width,
            height
        );
    }

    private Rectangle GetDropDownItemRect(int itemIndex)
    {
        var dropDown = GetDropDownRect();
        // Rows are placed relative to scrollIndex, inset 4 px, and made 2 px shorter than the
        // pitch, which leaves a gap between rows. The width gives up 12 px, leaving room on the
        // right for the scroll bar.
        var relative = itemIndex - scrollIndex;
        var y = dropDown.Y + 4 + relative * Math.Max(18, ItemHeight);

        return new(
            dropDown.X + 4,
            y,
            dropDown.Width - 12,
            Math.Max(18, ItemHeight - 2)
        );
    }

    private int GetDropDownIndexAt(Point mousePos)
    {
        // Returns -1 when the list is closed or no visible row contains the point.
        if (!IsDropDownOpen)
            return -1;

        var visibleCount = GetVisibleItemCount();
        var start = Math.Clamp(scrollIndex, 0, Math.Max(0, items.Count - visibleCount));
        var end = Math.Min(items.Count, start + visibleCount);

        for (var i = start; i < end; i++)
        {
            if (GetDropDownItemRect(i).Contains(mousePos.X, mousePos.Y))
                return i;
        }

        return -1;
    }

    private int GetVisibleItemCount()
    {
        // For example, 7 allowed with 3 items gives 3, and no items gives 1.
        return Math.Clamp(MaxVisibleItems, 1, Math.Max(1, items.Count));
    }

    /// <summary>
    /// Scrolls as little as needed. With 7 rows and scrollIndex 0, selecting 9 sets scrollIndex to
    /// 3.
    /// </summary>
    private void EnsureSelectionVisible()
    {
        if (selectedIndex < 0 || items.Count == 0)
            return;

        var visibleCount = GetVisibleItemCount();

        if (selectedIndex < scrollIndex)
        {
            scrollIndex = selectedIndex;
        }
        else if (selectedIndex >= scrollIndex + visibleCount)
        {
            scrollIndex = selectedIndex - visibleCount + 1;
        }

        scrollIndex = Math.Clamp(scrollIndex, 0, Math.Max(0, items.Count - visibleCount));
    }

    private void SetSelectedIndex(int value, bool raiseEvent)
    {
        // An empty list always gives -1; otherwise the value is clamped into range.
        var normalized = items.Count <= 0 ? -1 : Math.Clamp(value, 0, items.Count - 1);

        if (selectedIndex == normalized)
            return;

        selectedIndex = normalized;
        EnsureSelectionVisible();

        if (raiseEvent && selectedIndex >= 0 && selectedIndex < items.Count)
            SelectionChanged?.Invoke(this, selectedIndex, items[selectedIndex]);
    }

    private static void DrawRect(GraphicsDrawer graphicsBatch, Rectangle rect, float radius, Color color, bool filled, float lineWidth = 1f)
    {
        // A near-zero radius falls back to a plain rectangle.
        if (radius <= 0.01f)
        {
            graphicsBatch.DrawRectangle(rect, color, filled, lineWidth);
            return;
        }

        graphicsBatch.DrawRectangleRounded(rect, radius, color, filled, lineWidth);
    }

    private static Color ScaleAlpha(Color color, float progress)
    {
        // Alpha is multiplied by the clamped progress and rounded; alpha 212 at progress 0.5 gives
        // 106.
        var alpha = (int)MathF.Round(color.A * Math.Clamp(progress, 0f, 1f));
        return new Color(color.R, color.G, color.B, (byte)Math.Clamp(alpha, 0, 255));
    }
}
