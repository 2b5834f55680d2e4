/*
 * Shows rows of string cells under column headers in a rounded panel, with selection, hover
 * highlight, wheel and key scrolling, and double-click or Enter activation. HandleInput runs the
 * base input pass first, then selects the row under a left press, applies navigation keys and
 * moves the integer scrollIndex; SetSelectedIndex clamps the choice and scrolls it into view
 * before raising SelectionChanged. Update eases animatedScrollIndex toward scrollIndex, and Draw
 * places rows from that eased value, while hit testing and the scroll bar use scrollIndex. Header
 * and body share one inset and one column-width rule, so cells line up under their headers.
 */
using System;
using System.Collections.Generic;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework;

namespace SFML.Game.Framework.Scene.UI
{
    /// <summary>
    /// Header text and preferred pixel width; the constructor raises widths below 40 to 40, and
    /// ResolveColumnWidth applies the same floor to widths set through the property.
    /// </summary>
    public sealed class ListViewColumn
    {
        public string Header { get; set; } = string.Empty;
        public int Width { get; set; } = 120;

        public ListViewColumn() { }
        public ListViewColumn(string header, int width = 120)
        {
            Header = header ?? string.Empty;
            Width = Math.Max(40, width);
        }
    }

    /// <summary>
    /// Cell strings in column order plus an optional Tag for caller data; within ListView, Enabled
    /// only dims the row's text, and selection and activation do not check it.
    /// </summary>
    public sealed class ListViewRow
    {
        public object? Tag { get; set; }
        public List<string> Cells { get; } = new();
        public bool Enabled { get; set; } = true;

        public ListViewRow() { }
        public ListViewRow(IEnumerable<string> cells, object? tag = null)
        {
            if (cells is not null) Cells.AddRange(cells);
            Tag = tag;
        }
    }

    public class ListView : ControlBase
    {
        private readonly List<ListViewColumn> columns = new();
        private readonly List<ListViewRow> rows = new();

        public IReadOnlyList<ListViewColumn> Columns => columns;
        public IReadOnlyList<ListViewRow> Rows => rows;

        public int HeaderHeight { get; set; } = 34;
        public int RowHeight { get; set; } = 34;
        public bool ShowGridLines { get; set; } = true;
        public bool ShowScrollBar { get; set; } = true;
        public bool DrawPanelShadow { get; set; } = false;
        public int MaxVisibleRows { get; set; } = 12;

        /// <summary>
        /// -1 means no selection; AddRow sets it to 0 when the first row arrives, and Clear resets
        /// it.
        /// </summary>
        private int selectedIndex = -1;
        private int hoveredRowIndex = -1;
        /// <summary>
        /// First row shown when scrolling has settled, kept in 0..rows.Count minus the visible row
        /// count by the wheel handler and EnsureSelectionVisible.
        /// </summary>
        private int scrollIndex = 0;
        private float previousWheel = 0f;
        /// <summary>
        /// Time and row of the previous press in the body, used to spot a second press on the same
        /// row within 0.35 seconds.
        /// </summary>
        private double lastClickTime = 0;
        private int lastClickRowIndex = -1;
        /// <summary>
        /// Fractional scroll position eased toward scrollIndex in Update; only DrawRows reads it.
        /// </summary>
        private float animatedScrollIndex = 0f;

        public event ListViewSelectionChangedEventHandler? SelectionChanged;
        public event ListViewItemActivatedEventHandler? ItemActivated;

        public int SelectedIndex
        {
            get => selectedIndex;
            // Assigning clamps into range (99 with 5 rows becomes 4, anything with no rows becomes
            // -1) and raises SelectionChanged only when the index actually changes.
            set => SetSelectedIndex(value, raiseEvent: true);
        }

        public ListViewRow? SelectedRow =>
            selectedIndex >= 0 && selectedIndex < rows.Count ? rows[selectedIndex] : null;

        public ListView()
        {
            Size = new Point(520, 320);
            Background = new Color(245, 250, 255, 102);
            Foreground = new Color(45, 58, 79, 255);
            FontSize = 15;
            AutoSize = false;
            CanFocus = true;
        }

        /// <summary>
        /// Columns are kept; animatedScrollIndex is left to ease back to 0 over later updates.
        /// </summary>
        public void Clear()
        {
            rows.Clear();
            selectedIndex = -1;
            scrollIndex = 0;
            hoveredRowIndex = -1;
        }

        public void ClearColumns() => columns.Clear();

        public void AddColumn(string header, int width = 120)
        {
            columns.Add(new ListViewColumn(header, width));
        }

        public void AddRow(params string[] cells) => AddRow(new ListViewRow(cells));

        public void AddRow(IEnumerable<string> cells, object? tag = null) => AddRow(new ListViewRow(cells, tag));

        public void AddRow(ListViewRow row)
        {
            if (row is null) return;
            rows.Add(row);
            // The first row added becomes selected directly, without SelectionChanged or a scroll
            // adjustment.
            if (selectedIndex < 0) selectedIndex = 0;
        }

        public override void Update(GameTime frameTime)
        {
            // Clamping dt to 1/240..0.1 seconds makes a half-second stall advance the easing as if
            // only 0.1 s had passed.
            float dt = Math.Clamp(frameTime.UnscaledDelta, 1f / 240f, 0.1f);
            // A 0.09 smooth time and a speed cap of 120 make a jump of several rows glide instead
            // of snapping.
            animatedScrollIndex = AnimateFloatChannel("scroll", scrollIndex, dt, smoothTime: 0.09f, maxSpeed: 120f);
        }

        public override void HandleInput()
        {
            // The base pass updates hover, focus and the generic mouse and key events first; for a
            // hidden or disabled list it returns early, and so does the check below.
            base.HandleInput();
            if (!Visible || !Enabled) return;

            Mouse? mouse = InputSystem.GetDevice<Mouse>();
            Keyboard? keyboard = InputSystem.GetDevice<Keyboard>();

            Rectangle hit = Bounds;

            if (mouse is not null)
            {
                Point mousePos = mouse.Position;
                bool inside = hit.Contains(mousePos.X, mousePos.Y);
                bool inBody = GetBodyRect().Contains(mousePos.X, mousePos.Y);

                // IsButtonDown without read is the form the base class uses as its press check, so
                // selection follows a press rather than a held button.
                if (inside && mouse.IsButtonDown(MouseButton.Left))
                {
                    Focus();
                    if (inBody)
                    {
                        int rowIndex = GetRowIndexAt(mousePos);
                        if (rowIndex >= 0)
                        {
                            SetSelectedIndex(rowIndex, raiseEvent: true);

                            double now = DateTime.UtcNow.TimeOfDay.TotalSeconds;
                            // The press time is stored on every press, so presses on row 3 at
                            // 10.00, 10.30 and 10.60 s activate twice, each pair being under 0.35
                            // s apart.
                            if (lastClickRowIndex == rowIndex && (now - lastClickTime) <= 0.35)
                                RaiseActivate(rowIndex);

                            lastClickTime = now;
                            lastClickRowIndex = rowIndex;
                        }
                    }
                }
                else if (mouse.IsButtonDown(MouseButton.Left) && !inside && Focused)
                {
                    // A press outside the panel gives up focus, so navigation keys stop moving
                    // this list.
                    Blur();
                }

                // Over empty space below the last row GetRowIndexAt also yields -1, so nothing is
                // highlighted there.
                hoveredRowIndex = inBody ? GetRowIndexAt(mousePos) : -1;

                float wheel = mouse.WheelDelta;
                // The wheel value is treated as a running total and only its change since the last
                // call counts; previousWheel updates even outside the panel, so movement there is
                // not applied later.
                float wheelDelta = wheel - previousWheel;
                previousWheel = wheel;

                if (inside && MathF.Abs(wheelDelta) > 0.001f)
                {
                    // Each change moves exactly one row whatever its size, upward for positive
                    // values; 30 rows with 7 visible cap scrollIndex at 23 so the last page stays
                    // full.
                    int direction = wheelDelta > 0f ? -1 : 1;
                    scrollIndex = Math.Clamp(scrollIndex + direction, 0, Math.Max(0, rows.Count - GetVisibleRowCount()));
                }
            }

            if (keyboard is not null && Focused && rows.Count > 0)
            {
                bool moved = false;
                int next = selectedIndex < 0 ? 0 : selectedIndex;

                // Keys are applied in this order and combine when pressed together; PageUp and
                // PageDown step one row less than a page, e.g. 6 rows when 7 are visible.
                if (keyboard.IsKeyDown(Keys.Up)) { next = Math.Max(0, next - 1); moved = true; }
                if (keyboard.IsKeyDown(Keys.Down)) { next = Math.Min(rows.Count - 1, next + 1); moved = true; }
                if (keyboard.IsKeyDown(Keys.Home)) { next = 0; moved = true; }
                if (keyboard.IsKeyDown(Keys.End)) { next = rows.Count - 1; moved = true; }
                if (keyboard.IsKeyDown(Keys.PageUp)) { next = Math.Max(0, next - Math.Max(1, GetVisibleRowCount() - 1)); moved = true; }
                if (keyboard.IsKeyDown(Keys.PageDown)) { next = Math.Min(rows.Count - 1, next + Math.Max(1, GetVisibleRowCount() - 1)); moved = true; }

                // An unchanged result raises nothing, so Up on the first row is silent.
                if (moved) SetSelectedIndex(next, raiseEvent: true);

                if (keyboard.IsKeyDown(Keys.Enter) && selectedIndex >= 0 && selectedIndex < rows.Count)
                    RaiseActivate(selectedIndex);
            }
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer graphicsBatch)
        {
            if (!Visible || Font == null) return;

            Rectangle panel = Bounds;
            Rectangle header = GetHeaderRect();
            Rectangle body = GetBodyRect();
            int fontSize = Math.Max(8, FontSize);

            // One batch, drawn back to front: shadow, panel, header, rows, then the scroll bar on
            // top.
            graphicsBatch.Begin();

            if (DrawPanelShadow)
            {
                // The panel shifted 3 right and 5 down, drawn first so the panel covers all but
                // its offset edges.
                Rectangle shadow = new Rectangle(panel.X + 3, panel.Y + 5, panel.Width, panel.Height);
                graphicsBatch.DrawRectangleRounded(shadow, 10f, new Color(12, 21, 34, 34), filled: true);
            }

            graphicsBatch.DrawRectangleRounded(panel, 10f, Background, filled: true);
            graphicsBatch.DrawRectangleRounded(panel, 10f, new Color(151, 168, 190, 230), filled: false, 1.1f);

            graphicsBatch.DrawRectangleRounded(header, 7f, new Color(223, 235, 249, 244), filled: true);
            graphicsBatch.DrawRectangleRounded(header, 7f, new Color(168, 184, 204, 222), filled: false);

            DrawHeader(graphicsBatch, header, fontSize);
            DrawRows(graphicsBatch, body, fontSize);

            if (ShowScrollBar) DrawScrollBar(graphicsBatch, body);

            graphicsBatch.End();
        }

        protected override Rectangle ComputeBounds()
        {
            // Text is never measured here, so AutoSize has no effect on this control's size.
            int width = Math.Max(180, Size.X);
            int height = Math.Max(120, Size.Y);
            return new Rectangle(Position.X, Position.Y, width, height);
        }

        /// <summary>
        /// Default 520x320 bounds at the origin with HeaderHeight 34 give (8, 8, 504, 34); heights
        /// below 22 become 22.
        /// </summary>
        private Rectangle GetHeaderRect()
        {
            Rectangle panel = Bounds;
            int inset = 8;
            int height = Math.Max(22, HeaderHeight);
            return new Rectangle(panel.X + inset, panel.Y + inset, panel.Width - inset * 2, height);
        }

        /// <summary>
        /// With the same defaults the body starts at y = 8 + 34 + 6 = 48 and is 320 - 8 - 48 = 264
        /// high, never under 32.
        /// </summary>
        private Rectangle GetBodyRect()
        {
            Rectangle panel = Bounds;
            int inset = 8;
            int headerBottom = panel.Y + inset + Math.Max(22, HeaderHeight) + 6;
            int height = Math.Max(32, panel.Bottom - inset - headerBottom);
            return new Rectangle(panel.X + inset, headerBottom, panel.Width - inset * 2, height);
        }

        /// <summary>
        /// Defaults give 264 / 34 = 7 whole rows, fewer than the MaxVisibleRows of 12; the result
        /// is at least 1.
        /// </summary>
        private int GetVisibleRowCount()
        {
            int rowHeight = Math.Max(20, RowHeight);
            int available = Math.Max(1, GetBodyRect().Height / rowHeight);
            return Math.Max(1, Math.Min(available, Math.Max(1, MaxVisibleRows)));
        }

        /// <summary>
        /// Uses scrollIndex, not the eased offset, so during an easing scroll the row found is
        /// where the list is heading; y 120 with body top 48 and 34-pixel rows is offset 2 from
        /// scrollIndex.
        /// </summary>
        private int GetRowIndexAt(Point point)
        {
            Rectangle body = GetBodyRect();
            if (!body.Contains(point.X, point.Y)) return -1;

            int localY = point.Y - body.Y;
            int rowOffset = localY / Math.Max(20, RowHeight);
            int index = scrollIndex + rowOffset;
            if (index < 0 || index >= rows.Count) return -1;
            return index;
        }

        private void DrawHeader(GraphicsDrawer graphicsBatch, Rectangle header, int fontSize)
        {
            // Without columns the header shows a fixed Items caption and rows show only their
            // first cell.
            if (columns.Count == 0)
            {
                graphicsBatch.DrawString("Items", Font!, fontSize, new Vector2(header.X + 10f, header.Y + 6f), Foreground);
                return;
            }

            int cursorX = header.X;
            int totalWidth = Math.Max(1, header.Width);
            int used = 0;

            for (int i = 0; i < columns.Count; i++)
            {
                int colWidth = ResolveColumnWidth(i, totalWidth, used);
                Rectangle cell = new Rectangle(cursorX, header.Y, colWidth, header.Height);
                // Text sits 8 pixels in and 28% of the spare height down, at least 2: a 34-pixel
                // cell with 15-point text puts it 5.32 pixels below the top.
                graphicsBatch.DrawString(columns[i].Header ?? string.Empty, Font!, fontSize, new Vector2(cell.X + 8f, cell.Y + MathF.Max(2f, (cell.Height - fontSize) * 0.28f)), new Color(66, 80, 102, 255));

                if (ShowGridLines && i < columns.Count - 1)
                    graphicsBatch.DrawLine(new Vector2(cell.Right, header.Y + 4f), new Vector2(cell.Right, header.Bottom - 4f), new Color(170, 186, 207, 194));

                cursorX += colWidth;
                used += colWidth;
            }
        }

        private void DrawRows(GraphicsDrawer graphicsBatch, Rectangle body, int fontSize)
        {
            int visibleCount = GetVisibleRowCount();
            float rowHeight = Math.Max(20, RowHeight);

            // The eased offset is clamped to the scrollable range and split into a whole first row
            // and a fraction; 2.5 with 34-pixel rows starts at row 2 drawn 17 pixels above the
            // body top.
            float maxAnimatedScroll = Math.Max(0f, rows.Count - visibleCount);
            float animatedBase = Math.Clamp(animatedScrollIndex, 0f, maxAnimatedScroll);
            int baseRow = Math.Clamp((int)MathF.Floor(animatedBase), 0, Math.Max(0, rows.Count - 1));

            // Two extra rows cover partly shown rows at both edges; with no rows this is 0 and
            // nothing is drawn.
            int rowsToDraw = Math.Min(rows.Count - baseRow, visibleCount + 2);
            float top = body.Y - (animatedBase - baseRow) * rowHeight;

            for (int i = 0; i < rowsToDraw; i++)
            {
                int rowIndex = baseRow + i;
                Rectangle rowRect = new Rectangle(body.X, (int)MathF.Round(top), body.Width, (int)rowHeight);
                // Rows wholly above the body are skipped, and the loop stops at the first row that
                // starts below it.
                if (rowRect.Bottom < body.Y)
                {
                    top += rowHeight;
                    continue;
                }

                if (rowRect.Y > body.Bottom) break;

                bool selected = rowIndex == selectedIndex;
                bool hovered = rowIndex == hoveredRowIndex;

                if (selected || hovered)
                {
                    // A selected row stays blue and only gets more opaque when hovered; hover
                    // alone gives a pale fill.
                    Color fill = selected ? new Color(88, 151, 230, hovered ? 224 : 210) : new Color(214, 231, 250, 214);
                    graphicsBatch.DrawRectangleRounded(rowRect, 6f, fill, filled: true);
                }

                DrawRowCells(graphicsBatch, rowRect, rows[rowIndex], fontSize, selected);

                if (ShowGridLines)
                    graphicsBatch.DrawLine(new Vector2(rowRect.X + 1f, rowRect.Bottom), new Vector2(rowRect.Right - 1f, rowRect.Bottom), new Color(190, 204, 221, 140));

                top += rowHeight;
            }
        }

        private void DrawRowCells(GraphicsDrawer graphicsBatch, Rectangle rowRect, ListViewRow row, int fontSize, bool selected)
        {
            Color textColor = selected ? new Color(245, 250, 255, 255) : Foreground;
            // Disabled rows keep their color but drop to alpha 132.
            if (row?.Enabled == false) textColor = new Color(textColor.R, textColor.G, textColor.B, 132);

            if (columns.Count == 0)
            {
                string firstCell = row?.Cells?.Count > 0 ? row.Cells[0] : string.Empty;
                graphicsBatch.DrawString(firstCell, Font!, fontSize, new Vector2(rowRect.X + 8f, rowRect.Y + MathF.Max(2f, (rowRect.Height - fontSize) * 0.28f)), textColor);
                return;
            }

            int cursorX = rowRect.X;
            int totalWidth = Math.Max(1, rowRect.Width);
            int used = 0;

            for (int i = 0; i < columns.Count; i++)
            {
                int colWidth = ResolveColumnWidth(i, totalWidth, used);
                Rectangle cell = new Rectangle(cursorX, rowRect.Y, colWidth, rowRect.Height);
                // Rows shorter than the column list draw blanks, and cells past the last column
                // are not drawn.
                string text = i < row.Cells.Count ? row.Cells[i] : string.Empty;
                graphicsBatch.DrawString(text, Font!, fontSize, new Vector2(cell.X + 8f, cell.Y + MathF.Max(2f, (cell.Height - fontSize) * 0.28f)), textColor);

                if (ShowGridLines && i < columns.Count - 1)
                    graphicsBatch.DrawLine(new Vector2(cell.Right, rowRect.Y + 3f), new Vector2(cell.Right, rowRect.Bottom - 3f), new Color(182, 198, 217, 140));

                cursorX += colWidth;
                used += colWidth;
            }
        }

        /// <summary>
        /// Each column gets its width, at least 40, but never so much that later columns get under
        /// 40 each, and the last takes the remainder. For 504 pixels and widths 300, 300, 120: 300,
        /// then min(300, 504 - 300 - 40) = 164, then 504 - 464 = 40.
        /// </summary>
        private int ResolveColumnWidth(int columnIndex, int totalWidth, int usedWidth)
        {
            if (columns.Count == 0) return totalWidth;
            int desired = Math.Max(40, columns[columnIndex].Width);
            if (columnIndex == columns.Count - 1) return Math.Max(40, totalWidth - usedWidth);
            return Math.Min(desired, Math.Max(40, totalWidth - usedWidth - 40 * (columns.Count - columnIndex - 1)));
        }

        private void DrawScrollBar(GraphicsDrawer graphicsBatch, Rectangle body)
        {
            int visible = GetVisibleRowCount();
            if (rows.Count <= visible || visible <= 0) return;

            int barWidth = 8;
            Rectangle track = new Rectangle(body.Right - barWidth - 2, body.Y + 4, barWidth, body.Height - 8);
            graphicsBatch.DrawRectangleRounded(track, 4f, new Color(220, 230, 244, 220), filled: true);

            // Thumb length follows the visible share of rows, at least 20, and its position
            // follows scrollIndex; a 256-pixel track with 30 rows and 7 visible gives a 60-pixel
            // thumb that reaches the end at scrollIndex 23.
            float thumbRatio = visible / Math.Max(1f, rows.Count);
            int thumbHeight = Math.Max(20, (int)MathF.Round(track.Height * thumbRatio));
            int maxScroll = Math.Max(1, rows.Count - visible);
            float t = scrollIndex / (float)maxScroll;
            int thumbY = track.Y + (int)MathF.Round((track.Height - thumbHeight) * t);

            Rectangle thumb = new Rectangle(track.X, thumbY, track.Width, thumbHeight);
            graphicsBatch.DrawRectangleRounded(thumb, 4f, new Color(148, 170, 198, 224), filled: true);
        }

        private void SetSelectedIndex(int value, bool raiseEvent)
        {
            int next = rows.Count <= 0 ? -1 : Math.Clamp(value, 0, rows.Count - 1);
            // An unchanged result returns before any scrolling or event.
            if (selectedIndex == next) return;
            selectedIndex = next;
            EnsureSelectionVisible();

            if (raiseEvent && selectedIndex >= 0 && selectedIndex < rows.Count)
                SelectionChanged?.Invoke(this, selectedIndex, rows[selectedIndex]);
        }

        /// <summary>
        /// Scrolls the least amount that shows the selection: with 7 visible rows and scrollIndex
        /// 0, selecting row 9 sets scrollIndex to 3 so rows 3 to 9 show.
        /// </summary>
        private void EnsureSelectionVisible()
        {
            if (selectedIndex < 0 || rows.Count <= 0) return;
            int visible = GetVisibleRowCount();

            if (selectedIndex < scrollIndex) scrollIndex = selectedIndex;
            else if (selectedIndex >= scrollIndex + visible) scrollIndex = selectedIndex - visible + 1;

            scrollIndex = Math.Clamp(scrollIndex, 0, Math.Max(0, rows.Count - visible));
        }

        private void RaiseActivate(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= rows.Count) return;
            ItemActivated?.Invoke(this, rowIndex, rows[rowIndex]);
        }
    }
}
