/*
 * Runs the store popup. Each Update advances the open/close animation, counts down the status
 * message, and turns keyboard, controller, wheel and mouse input into tab switches, list
 * selection, scrolling and purchases. Draw renders the dimmed overlay, the panel, the tab strip,
 * the scrollable item list with preview icons, and a status line. The selected tab decides which
 * catalog entries GetActiveItems wraps as StoreItem values, and that list is rebuilt on every
 * call. selectedIndex and scrollOffset are shared by input handling, EnsureSelectionVisible,
 * ScrollByLines and drawing, and SwitchTab resets them. All layout comes from GetPopupRect and
 * UiScale, so Update's hit tests and Draw's rows line up.
 */
using System;
using System.Collections.Generic;
using SFML.Game.Framework;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Scene.UI;
using SFML.System;
using SFML.Window;

namespace Absorb
{
    /// <summary>
    /// Popup scene that sells skins and power-ups, and also equips skins the player already owns.
    /// Its list state is kept per instance and lost when the popup closes.
    /// </summary>
    internal sealed class SkinStorePopupScene : AbsorbScene
    {
        /// <summary>
        /// Tab order carries meaning: GetActiveItems treats index 0 as skins, 1 as power-ups that
        /// are not coin boosts, and 2 as coin boosts. Reordering or adding labels here needs
        /// matching branches there, and ConfigureTabsLayout divides the strip width by this array's
        /// length.
        /// </summary>
        private static readonly string[] ShopTabs = new[] { "Skins", "Power Ups", "Absorb Coin Boosters" };
        /// <summary>
        /// Optional callback run once by FinalizeClose after the popup has been removed; null means
        /// nothing extra happens on close.
        /// </summary>
        private readonly Action? onClosed;
        /// <summary>
        /// Tab strip drawn inside this scene's own batch; its SelectionChanged event is the only
        /// path that updates selectedTab.
        /// </summary>
        private readonly SFML.Game.Framework.Scene.UI.TabControl tabsControl = new SFML.Game.Framework.Scene.UI.TabControl();

        /// <summary>
        /// Animation progress handed to UpdatePopupAnimation, ApplyPopupAnimation,
        /// PopupOverlayAlpha and the footer hints, so the panel, the overlay and every rectangle
        /// derived from GetPopupRect move together.
        /// </summary>
        private float popupAnim;
        /// <summary>
        /// Set by BeginClose and never cleared. Once true, Update only advances the animation and
        /// waits for the point where the popup can be finalized.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Index into the list GetActiveItems returns for the current tab, not into a whole
        /// catalog. It is clamped before every use because the list can change size between frames.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// Index of the item shown in the top visible row. EnsureSelectionVisible and ScrollByLines
        /// keep it between 0 and items.Count minus the visible row count.
        /// </summary>
        private int scrollOffset;
        /// <summary>
        /// Mirrors the tab control's selection. It is written only in SwitchTab and pushed back
        /// into the control every frame by ConfigureTabsLayout.
        /// </summary>
        private int selectedTab;
        /// <summary>
        /// These four values carry axis state between frames for the GameApp navigation-step
        /// helpers, which receive them by ref. Stick and POV are tracked separately for each
        /// direction.
        /// </summary>
        private float previousStickY;
        private float previousPovY;
        private float previousStickX;
        private float previousPovX;
        /// <summary>
        /// Message from the last confirm action. It is drawn only while statusSeconds is positive
        /// and the text is not blank.
        /// </summary>
        private string statusText = string.Empty;
        /// <summary>
        /// Seconds the status message remains visible. ConfirmSelection sets it to 2.2, and Update
        /// counts it down to zero but not below.
        /// </summary>
        private float statusSeconds;

        /// <summary>
        /// Scales all popup metrics against a 1366x768 reference, taking the tighter of the two
        /// axes. At 1920x1080 the ratios are about 1.405 and 1.406, clamped down to 1.06. At
        /// 1024x600 the result is about 0.75. At 800x600 it is about 0.586, clamped up to 0.72.
        /// </summary>
        private float UiScale => Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);

        public SkinStorePopupScene(AbsorbGame game, Action? onClosed = null)
            : base(game, "SkinStorePopup")
        {
            // Stored for FinalizeClose; the constructor does not validate it, since null is an
            // accepted value.
            this.onClosed = onClosed;
            IsPopup = true;
            tabsControl.SetTabs(ShopTabs);
            // The scene calls batch.Begin/End around the tab drawing itself in Draw, so the
            // control is told not to manage the batch. CanFocus is off because left/right input is
            // handled in Update rather than by the control.
            tabsControl.ManageBeginEnd = false;
            tabsControl.CanFocus = false;
            tabsControl.Theme = TabControlTheme.Classic;
            // The only place selectedTab changes: the handler forwards the new index to SwitchTab,
            // which resets the selection and scroll for the new list.
            tabsControl.SelectionChanged += (_, index, _) => SwitchTab(index);
        }

        /// <summary>
        /// Tagged wrapper so skins and power-ups can share one list. Kind decides which of the two
        /// definitions is meaningful. Id, Name and Cost forward to that one, so callers must check
        /// Kind before reading Skin or PowerUp directly, because the other field holds a default
        /// value.
        /// </summary>
        private readonly struct StoreItem
        {
            private readonly StoreItemKind kind;
            private readonly AbsorbGame.SkinDefinition skin;
            private readonly AbsorbGame.PowerUpDefinition powerUp;

            public StoreItemKind Kind => kind;
            public AbsorbGame.SkinDefinition Skin => skin;
            public AbsorbGame.PowerUpDefinition PowerUp => powerUp;
            /// <summary>
            /// Each of these three accessors picks the field named by Kind, so a power-up item
            /// never reads from its default skin field.
            /// </summary>
            public string Id => Kind == StoreItemKind.Skin ? Skin.Id : PowerUp.Id;
            public string Name => Kind == StoreItemKind.Skin ? Skin.Name : PowerUp.Name;
            public int Cost => Kind == StoreItemKind.Skin ? Skin.Cost : PowerUp.Cost;

            /// <summary>
            /// Skin constructor. Every field of a readonly struct must be assigned, so the unused
            /// power-up slot is set to default.
            /// </summary>
            public StoreItem(AbsorbGame.SkinDefinition skin)
            {
                kind = StoreItemKind.Skin;
                this.skin = skin;
                powerUp = default;
            }

            /// <summary>
            /// Power-up constructor; the skin slot is left at default and must not be read for this
            /// kind.
            /// </summary>
            public StoreItem(AbsorbGame.PowerUpDefinition powerUp)
            {
                kind = StoreItemKind.PowerUp;
                this.powerUp = powerUp;
                skin = default!;
            }
        }

        private enum StoreItemKind
        {
            Skin,
            PowerUp,
        }

        /// <summary>
        /// Per-frame input and state step. While closing, only the animation runs. Otherwise the
        /// order is: status timer, back input, tab layout, horizontal tab navigation, vertical list
        /// navigation, wheel scrolling, mouse clicks, then keyboard or controller confirm. A click
        /// that hits a tab or a row returns early, so the same frame never also applies the confirm
        /// input.
        /// </summary>
        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            var dt = ClampDt(frameTime);
            // The animation advances before the closing check so the close animation keeps running
            // on the frames where input is ignored.
            popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);

            if (closing)
            {
                // The closing test uses the animated popup rectangle, so the decision depends on
                // where the panel currently is as well as on the progress value.
                if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
                {
                    FinalizeClose();
                }

                // Returning here means no input is read once closing has started, so a purchase
                // cannot be made during the close animation.
                return;
            }

            if (statusSeconds > 0f)
            {
                statusSeconds = MathF.Max(0f, statusSeconds - dt);
            }

            // Back input begins closing and skips the rest of the frame's input.
            if (GameApp.UiBackPressed())
            {
                BeginClose();
                return;
            }

            var popup = GetPopupRect();
            // The tab control needs a font for layout. Without one it is not re-laid out this
            // frame, and Draw also returns early.
            if (GameApp.UiFont is not null)
            {
                // Font size round(15 × UiScale) clamped to 11..16 matches tabTextSize in Draw, so
                // the control gets the same metrics in both places. The layout must come first
                // because TrySelectAt below hit-tests against the control's current position.
                ConfigureTabsLayout(popup, GameApp.UiFont, Math.Clamp((int)MathF.Round(15f * UiScale), 11, 16));
            }

            var horizontalStep = GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
            if (horizontalStep != 0)
            {
                // Wraps in both directions. With 3 tabs, index 0 and a step of -1 gives (0 - 1 +
                // 3) % 3 = 2, and index 2 plus 1 gives 0. Adding the length before the modulo
                // keeps the operand non-negative for steps of -1.
                var targetTab = (tabsControl.SelectedIndex + horizontalStep + ShopTabs.Length) % ShopTabs.Length;
                // Assigning the control's index, rather than selectedTab directly, lets the
                // SelectionChanged handler run SwitchTab and reset the list state.
                tabsControl.SelectedIndex = targetTab;
                GameApp.PlayUiNavigateSound();
            }

            // Fetched after any tab change above, so vertical navigation and clicks act on the
            // list of the tab now selected.
            var items = GetActiveItems();
            if (items.Count > 0)
            {
                // Vertical input is read only when the list has items. With an empty tab the stick
                // and POV history is left untouched this frame.
                var verticalStep = GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
                if (verticalStep != 0)
                {
                    // Stops at either end instead of wrapping. With 7 items, index 6 plus 1 stays
                    // at 6, and 0 minus 1 stays at 0. The scroll offset is then adjusted so the
                    // row stays on screen.
                    selectedIndex = Math.Clamp(selectedIndex + verticalStep, 0, items.Count - 1);
                    EnsureSelectionVisible();
                    GameApp.PlayUiNavigateSound();
                }
            }

            var wheelDelta = GameApp.RawMouseWheelDelta();
            // The small threshold ignores near-zero wheel noise. Scrolling happens only while the
            // pointer is over the list area.
            if (MathF.Abs(wheelDelta) > 0.001f)
            {
                var listRect = GetListRect();
                var mouse = GameApp.MousePosition();
                if (Contains(listRect, mouse))
                {
                    // A positive wheel delta moves the list up by one row, and a negative one
                    // moves it down by one. The wheel's size is not used, so a large notch still
                    // scrolls a single row.
                    var lines = wheelDelta > 0f ? -1 : 1;
                    ScrollByLines(lines);
                }
            }

            if (GameApp.RawMouseClickedLeft())
            {
                var mouse = GameApp.MousePosition();
                var oldTab = tabsControl.SelectedIndex;
                // Tabs are tested before rows. A hit on the strip returns even when the
                // already-selected tab is clicked, so the click never falls through to the list.
                // The sound plays only when the index actually changed.
                if (tabsControl.TrySelectAt(new SFML.Game.Framework.Point((int)mouse.X, (int)mouse.Y)))
                {
                    if (tabsControl.SelectedIndex != oldTab)
                    {
                        GameApp.PlayUiNavigateSound();
                    }

                    return;
                }

                // Row hit testing rebuilds the same geometry Draw uses: rows are stacked at
                // rowHeight + rowGap and narrowed by the scrollbar padding. Any change to row
                // layout must be made in both places or clicks will land on the wrong item.
                if (items.Count > 0)
                {
                    var listRect = GetListRect();
                    GetRowMetrics(out var rowHeight, out var rowGap);
                    var visibleRows = GetVisibleRowCount();
                    var listRightPadding = GetListRightPadding(visibleRows, items.Count);
                    for (var row = 0; row < visibleRows; row++)
                    {
                        // Visible row r shows item scrollOffset + r. Rows past the end of a short
                        // list are skipped rather than treated as hits.
                        var itemIndex = scrollOffset + row;
                        if (itemIndex < 0 || itemIndex >= items.Count)
                        {
                            continue;
                        }

                        var rowRect = new SFML.Game.Framework.Rectangle(
                            listRect.X,
                            listRect.Y + row * (rowHeight + rowGap),
                            listRect.Width - listRightPadding,
                            rowHeight);
                        // The gaps between rows mean at most one row can contain the point.
                        // Clicking a row selects it and immediately confirms it, so one click buys
                        // or equips the item.
                        if (Contains(rowRect, mouse))
                        {
                            selectedIndex = itemIndex;
                            EnsureSelectionVisible();
                            ConfirmSelection(items[itemIndex]);
                            return;
                        }
                    }
                }
            }

            // The index is clamped again in case the list shrank since the selection was made;
            // this keeps items[...] in range for any stored index.
            if (GameApp.UiConfirmPressed() && items.Count > 0)
            {
                ConfirmSelection(items[Math.Clamp(selectedIndex, 0, items.Count - 1)]);
            }
        }

        /// <summary>
        /// Renders in two batch passes. The first draws the full-screen overlay, the panel and the
        /// row backgrounds. The second draws title, balance, tabs, row text and icons, the
        /// scrollbar, the status message and the footer, so those appear over the row fills.
        /// Nothing is drawn without a UI font.
        /// </summary>
        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            if (GameApp.UiFont is null)
            {
                return;
            }

            var popup = GetPopupRect();
            var listRect = GetListRect();
            var full = new SFML.Game.Framework.Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight);
            var items = GetActiveItems();
            GetRowMetrics(out var rowHeight, out var rowGap);
            var visibleRows = GetVisibleRowCount();

            batch.Begin();
            // The overlay and panel alphas pass through PopupOverlayAlpha with the animation
            // progress, so they fade together with the popup's movement.
            batch.DrawRectangle(full, new Color(6, 11, 18, PopupOverlayAlpha(179, popupAnim)));
            DrawPopupPanelBackground(
                batch,
                popup,
                12f,
                PopupOverlayAlpha(198, popupAnim),
                PopupOverlayAlpha(95, popupAnim));

            // The scrollbar, and the right padding that makes room for it, appear only when the
            // list has more items than fit. GetListRightPadding applies the same test, so both
            // stay consistent.
            var showScrollbar = items.Count > visibleRows;
            var listRightPadding = GetListRightPadding(visibleRows, items.Count);

            if (items.Count > 0)
            {
                for (var row = 0; row < visibleRows; row++)
                {
                    var itemIndex = scrollOffset + row;
                    if (itemIndex < 0 || itemIndex >= items.Count)
                    {
                        continue;
                    }

                    var rowRect = new SFML.Game.Framework.Rectangle(
                        listRect.X,
                        listRect.Y + row * (rowHeight + rowGap),
                        listRect.Width - listRightPadding,
                        rowHeight);
                    var selected = itemIndex == selectedIndex;
                    // The selected row gets a blue fill and a thicker 2-pixel border. Other rows
                    // are near-white with a 1.2-pixel grey border. Both passes use corner radius
                    // 7.
                    batch.DrawRectangleRounded(rowRect, 7, selected ? new Color(74, 146, 226, 215) : new Color(244, 249, 255, 248));
                    batch.DrawRectangleRounded(rowRect, 7, selected ? new Color(41, 120, 206, 235) : new Color(166, 179, 198, 218), false, selected ? 2f : 1.2f);
                }
            }
            batch.End();

            batch.Begin();
            var titleFont = GameApp.TitleFont ?? GameApp.UiFont;
            // Each text size is a base size times UiScale, rounded, then clamped. For example, the
            // title at scale 0.72 gives 23.04, which rounds to 23. At 1.06 it gives 33.92, which
            // rounds to 34 and is clamped to 32.
            var titleSize = Math.Clamp((int)MathF.Round(32f * UiScale), 22, 32);
            var coinsSize = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 16);
            var tabTextSize = Math.Clamp((int)MathF.Round(15f * UiScale), 11, 16);
            var itemNameSize = Math.Clamp((int)MathF.Round(18f * UiScale), 12, 18);
            var itemEffectSize = Math.Clamp((int)MathF.Round(13f * UiScale), 10, 13);
            var infoTextSize = Math.Clamp((int)MathF.Round(16f * UiScale), 11, 16);
            var title = "Absorb Store";
            _ = MathF.Max(1f, titleFont.MeasureString(title, (uint)titleSize).X);
            batch.DrawString(
                title,
                titleFont,
                titleSize,
                new Vector2(popup.X + 24, popup.Y + 18f * UiScale),
                new Color(46, 58, 76, 255));

            // The balance shown beside the coin icon is GameApp.AccountMmr. The same value is
            // compared with item costs to choose the affordable or unaffordable price color.
            var coinsLabel = $"{GameApp.AccountMmr}";
            var coinsY = popup.Y + 64f * UiScale;
            var coinIconRadius = MathF.Max(6f, coinsSize * 0.45f);
            var coinIconGap = MathF.Max(6f, coinsSize * 0.3f);
            // The icon sits at popup.X + 24 plus its radius, vertically centered on the text line,
            // and the label starts one diameter plus a gap to the right. At size 16 the radius is
            // max(6, 7.2) = 7.2 and the gap is max(6, 4.8) = 6.
            DrawCoinIcon(batch, new Vector2(popup.X + 24 + coinIconRadius, coinsY + coinsSize * 0.5f), coinIconRadius);
            batch.DrawString(
                coinsLabel,
                GameApp.UiFont,
                coinsSize,
                new Vector2(popup.X + 24 + coinIconRadius * 2f + coinIconGap, coinsY),
                new Color(92, 104, 121, 255));

            // The tab layout is reapplied here as well as in Update, so the strip follows the
            // animated popup rectangle during the draw. The control is updated and drawn inside
            // this pass because it does not manage Begin/End itself.
            ConfigureTabsLayout(popup, GameApp.UiFont, tabTextSize);
            tabsControl.Update(frameTime);
            tabsControl.DrawHeaderBackground = false;
            tabsControl.DrawBodyBackground = false;
            tabsControl.Draw(frameTime, batch);

            // An empty tab shows a centered placeholder instead of rows. The width measurement has
            // a floor of 1 so centering math never works with zero.
            if (items.Count == 0)
            {
                var emptyMessage = "Coming soon";
                var emptyMessageSize = Math.Clamp((int)MathF.Round(18f * UiScale), 12, 18);
                var emptyMessageWidth = MathF.Max(1f, GameApp.UiFont.MeasureString(emptyMessage, (uint)emptyMessageSize).X);
                var emptyX = listRect.X + (listRect.Width - emptyMessageWidth) * 0.5f;
                var emptyY = listRect.Y + (listRect.Height - emptyMessageSize) * 0.5f;
                batch.DrawString(
                    emptyMessage,
                    GameApp.UiFont,
                    emptyMessageSize,
                    new Vector2(emptyX, emptyY),
                    new Color(110, 124, 144, 255));
            }
            else
            {
                for (var row = 0; row < visibleRows; row++)
                {
                    var itemIndex = scrollOffset + row;
                    if (itemIndex < 0 || itemIndex >= items.Count)
                    {
                        continue;
                    }

                    var item = items[itemIndex];
                    var selected = itemIndex == selectedIndex;
                    var rowRect = new SFML.Game.Framework.Rectangle(
                        listRect.X,
                        listRect.Y + row * (rowHeight + rowGap),
                        listRect.Width - listRightPadding,
                        rowHeight);

                    var isSkin = item.Kind == StoreItemKind.Skin;
                    // Only skins can be owned or equipped. For power-ups these stay false, and the
                    // active state and remaining time are read instead.
                    var owned = isSkin && GameApp.IsSkinOwned(item.Skin.Id);
                    var equipped = isSkin && GameApp.IsSkinEquipped(item.Skin.Id);
                    var canAfford = GameApp.AccountMmr >= item.Cost;
                    var active = false;
                    var remainingActive = TimeSpan.Zero;
                    if (item.Kind == StoreItemKind.PowerUp)
                    {
                        active = GameApp.IsPowerUpActive(item.PowerUp.Kind, out remainingActive);
                    }

                    var effectLine = isSkin ? GetSkinEffectDescription(item.Skin) : item.PowerUp.Description;
                    var textBlockHeight = itemNameSize + itemEffectSize + 2f;
                    // The name line and the effect line are centered as one block in the row, but
                    // never start closer than 3 pixels to the row's top edge.
                    var textY = rowRect.Y + MathF.Max(3f, (rowRect.Height - textBlockHeight) * 0.5f);
                    var leftTextColor = selected ? new Color(248, 252, 255, 255) : new Color(55, 67, 84, 255);
                    var secondaryTextColor = selected ? new Color(228, 238, 252, 255) : new Color(110, 124, 144, 255);
                    // Text starts 70 pixels in from the row edge, leaving room for the preview
                    // icon placed 14 pixels in.
                    var middleTextX = rowRect.X + 70f;
                    batch.DrawString(item.Name, GameApp.UiFont, itemNameSize, new Vector2(middleTextX, textY), leftTextColor);
                    batch.DrawString(effectLine, GameApp.UiFont, itemEffectSize, new Vector2(middleTextX, textY + itemNameSize + 2f), secondaryTextColor);

                    // Right-hand label priority: an owned skin shows Equipped or Owned. Otherwise
                    // an active power-up shows Active with its remaining time, and anything else
                    // shows its cost.
                    var rightText = owned
                        ? (equipped ? "Equipped" : "Owned")
                        : (active ? "Active " + FormatPowerUpRemaining(remainingActive) : item.Cost.ToString());
                    var rightTextColor = owned
                        ? (equipped ? new Color(64, 138, 198, 255) : new Color(96, 116, 140, 255))
                        : active
                            ? new Color(64, 138, 198, 255)
                            : (canAfford ? new Color(76, 132, 92, 255) : new Color(150, 110, 110, 255));
                    // On a selected row the label color is overridden to near-white for contrast
                    // against the blue fill, whatever state picked the color above.
                    if (selected)
                    {
                        rightTextColor = new Color(245, 250, 255, 255);
                    }

                    var rightTextWidth = MathF.Max(1f, GameApp.UiFont.MeasureString(rightText, (uint)infoTextSize).X);
                    // The 0.36 factor puts the label somewhat above the row's vertical center
                    // rather than exactly centered, with a minimum top offset of 3 pixels.
                    var rowTextY = rowRect.Y + MathF.Max(3f, (rowRect.Height - infoTextSize) * 0.36f);
                    // The coin icon appears only beside a price, never beside Owned, Equipped or
                    // Active labels.
                    var coinIcon = !owned && !active;
                    var iconRadius = 0f;
                    var iconGap = 0f;
                    var rightTextX = rowRect.Right - rightTextWidth - 16f;
                    if (coinIcon)
                    {
                        iconRadius = MathF.Max(6f, infoTextSize * 0.45f);
                        iconGap = MathF.Max(6f, infoTextSize * 0.3f);
                        // Right alignment with an icon: the text is first placed so that icon, gap
                        // and text together end 16 pixels from the row's right edge. The icon is
                        // drawn at that start point, then the text is moved right past the icon.
                        // At size 16 the shift is 7.2 × 2 + 6 = 20.4 pixels.
                        rightTextX = rowRect.Right - rightTextWidth - iconRadius * 2f - iconGap - 16f;
                        DrawCoinIcon(batch, new Vector2(rightTextX + iconRadius, rowTextY + infoTextSize * 0.5f), iconRadius);
                        rightTextX += iconRadius * 2f + iconGap;
                    }

                    batch.DrawString(rightText, GameApp.UiFont, infoTextSize, new Vector2(rightTextX, rowTextY), rightTextColor);

                    // Preview size round(36 × UiScale) clamped to 30..42. At scale 0.72 this gives
                    // 26, raised to 30. The icon is vertically centered in the row, 14 pixels from
                    // its left edge.
                    var previewSize = Math.Clamp((int)MathF.Round(36f * UiScale), 30, 42);
                    var previewRect = new SFML.Game.Framework.Rectangle(
                        rowRect.X + 14,
                        rowRect.Y + (rowRect.Height - previewSize) / 2,
                        previewSize,
                        previewSize);
                    if (item.Kind == StoreItemKind.Skin)
                    {
                        DrawSkinPreviewIcon(batch, previewRect, item.Skin);
                    }
                    else
                    {
                        DrawPowerUpIcon(batch, previewRect, item.PowerUp.Kind);
                    }
                }
            }

            if (showScrollbar)
            {
                // The scrollbar is drawn after the rows so it sits on top, in the padding that
                // GetListRightPadding reserved.
                DrawListScrollbar(batch, listRect, visibleRows, rowHeight, rowGap);
            }

            if (statusSeconds > 0f && !string.IsNullOrWhiteSpace(statusText))
            {
                var statusSize = coinsSize;
                var messageWidth = MathF.Max(1f, GameApp.UiFont.MeasureString(statusText, (uint)statusSize).X);
                var messageX = popup.X + (popup.Width - messageWidth) * 0.5f;
                // The status line is centered horizontally and placed at least 36 pixels, or 42 ×
                // UiScale pixels, above the popup's bottom edge.
                var messageY = popup.Bottom - MathF.Max(36f, 42f * UiScale);
                batch.DrawString(
                    statusText,
                    GameApp.UiFont,
                    statusSize,
                    new Vector2(messageX, messageY),
                    new Color(76, 98, 124, 255));
            }

            DrawPopupFooterHints(batch, popup, "Select", "Back", true, "Up/Down", false, popupAnim, 12f);

            batch.End();
        }

        /// <summary>
        /// Handles a confirm on one item and always leaves a status message up for 2.2 seconds. For
        /// a power-up, the purchase result message is shown either way, with a confirm or back
        /// sound on success or failure. For a skin, the order is: already equipped, which shows a
        /// message only; owned, which equips it; otherwise an attempted purchase.
        /// </summary>
        private void ConfirmSelection(StoreItem item)
        {
            if (item.Kind == StoreItemKind.PowerUp)
            {
                if (GameApp.TryPurchasePowerUp(item.PowerUp.Kind, out var powerUpMessage))
                {
                    statusText = powerUpMessage;
                    GameApp.PlayUiConfirmSound();
                }
                else
                {
                    statusText = powerUpMessage;
                    GameApp.PlayUiBackSound();
                }

                statusSeconds = 2.2f;
                return;
            }

            // The ownership check comes before the purchase attempt, so selecting an owned skin
            // equips it instead of charging again.
            if (GameApp.IsSkinOwned(item.Skin.Id))
            {
                if (GameApp.IsSkinEquipped(item.Skin.Id))
                {
                    // This path plays no sound, unlike the other outcomes.
                    statusText = "Already equipped.";
                    statusSeconds = 2.2f;
                    return;
                }

                GameApp.EquipSkin(item.Skin.Id);
                statusText = $"Equipped {item.Skin.Name}.";
                statusSeconds = 2.2f;
                GameApp.PlayUiConfirmSound();
                return;
            }

            if (GameApp.TryPurchaseSkin(item.Skin.Id, out var message))
            {
                statusText = message;
                statusSeconds = 2.2f;
                GameApp.PlayUiConfirmSound();
                return;
            }

            statusText = message;
            statusSeconds = 2.2f;
            GameApp.PlayUiBackSound();
        }

        /// <summary>
        /// Maps the skin's effect to the short second line under its name. Any effect not listed
        /// here, including ones added later, shows the fallback text.
        /// </summary>
        private static string GetSkinEffectDescription(AbsorbGame.SkinDefinition skin)
        {
            return skin.Effect switch
            {
                AbsorbGame.SkinEffect.Pulse => "Pulsing glow",
                AbsorbGame.SkinEffect.Orbit => "Orbiting spark",
                AbsorbGame.SkinEffect.Sparks => "Crackling sparks",
                AbsorbGame.SkinEffect.Ripple => "Rippling ring",
                AbsorbGame.SkinEffect.Halo => "Soft halo",
                _ => "Classic finish",
            };
        }

        /// <summary>
        /// Builds a new list on every call from the catalogs for the selected tab; nothing is
        /// cached. Update, Draw and the scroll helpers call it several times per frame, so each of
        /// them sees the current catalog. An unknown tab index yields an empty array, which the
        /// callers treat as an empty list.
        /// </summary>
        private IReadOnlyList<StoreItem> GetActiveItems()
        {
            if (selectedTab == 0)
            {
                var skinCatalog = GameApp.GetSkinCatalog();
                var skinItems = new List<StoreItem>(skinCatalog.Count);
                for (var i = 0; i < skinCatalog.Count; i++)
                {
                    skinItems.Add(new StoreItem(skinCatalog[i]));
                }

                return skinItems;
            }

            if (selectedTab == 1)
            {
                var powerUpCatalog = GameApp.GetPowerUpCatalog();
                var powerUpItems = new List<StoreItem>(powerUpCatalog.Count);
                // Tabs 1 and 2 split the same power-up catalog using IsCoinBoost, so every
                // power-up appears in exactly one of the two tabs and keeps its catalog order.
                for (var i = 0; i < powerUpCatalog.Count; i++)
                {
                    if (!IsCoinBoost(powerUpCatalog[i].Kind))
                    {
                        powerUpItems.Add(new StoreItem(powerUpCatalog[i]));
                    }
                }

                return powerUpItems;
            }

            if (selectedTab == 2)
            {
                var powerUpCatalog = GameApp.GetPowerUpCatalog();
                var coinBoostItems = new List<StoreItem>(powerUpCatalog.Count);
                for (var i = 0; i < powerUpCatalog.Count; i++)
                {
                    if (IsCoinBoost(powerUpCatalog[i].Kind))
                    {
                        coinBoostItems.Add(new StoreItem(powerUpCatalog[i]));
                    }
                }

                return coinBoostItems;
            }

            return Array.Empty<StoreItem>();
        }

        /// <summary>
        /// These four kinds are the only ones treated as coin boosts. The tab filters, the gold
        /// icon style and GetCoinBoostLabel all depend on this test, so a new boost kind has to be
        /// added here and given a label.
        /// </summary>
        private static bool IsCoinBoost(AbsorbGame.PowerUpKind kind)
        {
            return kind == AbsorbGame.PowerUpKind.CoinBoost2
                   || kind == AbsorbGame.PowerUpKind.CoinBoost6
                   || kind == AbsorbGame.PowerUpKind.CoinBoost8
                   || kind == AbsorbGame.PowerUpKind.CoinBoost10;
        }

        /// <summary>
        /// Rounds up to a single unit, so time left is never understated. For example, 1.5 hours
        /// shows 2h, 59.5 minutes shows 60m, and 0.2 seconds, or zero, shows 1s because of the
        /// floor.
        /// </summary>
        private static string FormatPowerUpRemaining(TimeSpan remaining)
        {
            if (remaining.TotalHours >= 1d)
            {
                var hours = (int)Math.Ceiling(remaining.TotalHours);
                return $"{hours}h";
            }

            if (remaining.TotalMinutes >= 1d)
            {
                var minutes = (int)Math.Ceiling(remaining.TotalMinutes);
                return $"{minutes}m";
            }

            var seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
            return $"{seconds}s";
        }

        /// <summary>
        /// Draws a rounded badge colored by category: gold for coin boosts, blue for Teleport,
        /// purple for every other kind. A small glyph is drawn on top, and each branch returns
        /// after its glyph.
        /// </summary>
        private void DrawPowerUpIcon(GraphicsDrawer batch, SFML.Game.Framework.Rectangle rect, AbsorbGame.PowerUpKind kind)
        {
            var coinBoost = IsCoinBoost(kind);
            Color baseFill;
            Color border;
            if (coinBoost)
            {
                baseFill = new Color(218, 184, 92, 220);
                border = new Color(168, 128, 48, 240);
            }
            else if (kind == AbsorbGame.PowerUpKind.Teleport)
            {
                baseFill = new Color(84, 168, 214, 220);
                border = new Color(44, 118, 178, 240);
            }
            else
            {
                baseFill = new Color(148, 126, 214, 220);
                border = new Color(106, 86, 168, 240);
            }

            batch.DrawRectangleRounded(rect, 6, baseFill);
            batch.DrawRectangleRounded(rect, 6, border, false, 1.3f);

            var cx = rect.X + rect.Width * 0.5f;
            var cy = rect.Y + rect.Height * 0.5f;
            var center = new Vector2(cx, cy);

            if (coinBoost)
            {
                // The coin disc radius is 30% of the badge width with a 6-pixel minimum. The
                // multiplier label is centered on it only when a UI font exists; otherwise the
                // disc is drawn without text.
                var radius = MathF.Max(6f, rect.Width * 0.3f);
                batch.DrawCircle(center, radius, new Color(246, 234, 178, 230), true);
                batch.DrawCircle(center, radius, new Color(138, 98, 34, 220), false, 1.2f);
                var glyph = GetCoinBoostLabel(kind);
                if (GameApp.UiFont is not null)
                {
                    var glyphSize = Math.Clamp((int)MathF.Round(10f * UiScale), 9, 12);
                    var glyphWidth = MathF.Max(1f, GameApp.UiFont.MeasureString(glyph, (uint)glyphSize).X);
                    var glyphX = center.X - glyphWidth * 0.5f;
                    var glyphY = center.Y - glyphSize * 0.5f;
                    batch.DrawString(glyph, GameApp.UiFont, glyphSize, new Vector2(glyphX, glyphY), new Color(58, 44, 20, 255));
                }

                return;
            }

            if (kind == AbsorbGame.PowerUpKind.Teleport)
            {
                // A fixed-size triangle about 11 by 8 pixels, pointing right. It does not scale
                // with the badge.
                var arrow = new[]
                {
                    new Vector2(center.X - 5f, center.Y - 4f),
                    new Vector2(center.X + 6f, center.Y),
                    new Vector2(center.X - 5f, center.Y + 4f),
                };
                batch.DrawPolygon(arrow, new Color(242, 248, 255, 230));
                return;
            }

            // Fallback glyph for non-Teleport, non-coin kinds: a 12x9 rounded block with a small
            // circle above it, both at fixed pixel sizes.
            var cartRect = new SFML.Game.Framework.Rectangle((int)MathF.Round(center.X - 6f), (int)MathF.Round(center.Y - 4f), 12, 9);
            batch.DrawRectangleRounded(cartRect, 2, new Color(242, 248, 255, 230));
            batch.DrawCircle(center + new Vector2(0f, -6f), 2.2f, new Color(242, 248, 255, 230));
        }

        /// <summary>
        /// Draws a skin's body shape in its primary color with an accent outline, then adds face
        /// details chosen by skin Id. Ids are compared case-insensitively, and each recognised Id
        /// draws its own features and returns. Any other Id gets the default pair of white eyes at
        /// the end. A new themed skin needs its own branch placed before that fallback.
        /// </summary>
        private static void DrawSkinPreviewIcon(GraphicsDrawer batch, SFML.Game.Framework.Rectangle rect, AbsorbGame.SkinDefinition skin)
        {
            var center = new Vector2(rect.X + rect.Width * 0.5f, rect.Y + rect.Height * 0.5f);
            // The radius is 40% of the smaller side with an 8-pixel minimum. A 36-pixel preview
            // gives 14.4, and every feature offset below is a fraction of this radius.
            var radius = MathF.Max(8f, Math.Min(rect.Width, rect.Height) * 0.40f);
            // The stack buffer holds at most 24 points for BuildShapePoints. The returned count
            // says how many were filled, and only that prefix is copied into an exact-length array
            // for DrawPolygon.
            Span<Vector2> shapePoints = stackalloc Vector2[24];

            var pointCount = SkinShapeHelper.BuildShapePoints(skin.Shape, center, radius, new Vector2(1f, 0f), shapePoints);
            // Fewer than 3 points cannot form a polygon, so a circle of the same radius and colors
            // is drawn instead.
            if (pointCount >= 3)
            {
                var shapePolygon = new Vector2[pointCount];
                for (var i = 0; i < pointCount; i++)
                {
                    shapePolygon[i] = shapePoints[i];
                }

                batch.DrawPolygon(shapePolygon, new Color(skin.Primary.R, skin.Primary.G, skin.Primary.B, 232));
                batch.DrawPolygon(shapePolygon, new Color(skin.Accent.R, skin.Accent.G, skin.Accent.B, 246), false, 1.5f);
            }
            else
            {
                batch.DrawCircle(center, radius, new Color(skin.Primary.R, skin.Primary.G, skin.Primary.B, 232));
                batch.DrawCircle(center, radius, new Color(skin.Accent.R, skin.Accent.G, skin.Accent.B, 246), false, 1.5f);
            }

            var skinId = skin.Id;
            // Dark outline for mouths and whiskers: each accent channel minus 72, clamped at 0. An
            // accent of (100, 50, 200) becomes (28, 0, 128). The alpha is fixed at 236.
            var outlineColor = new Color(
                Math.Clamp(skin.Accent.R - 72, 0, 255),
                Math.Clamp(skin.Accent.G - 72, 0, 255),
                Math.Clamp(skin.Accent.B - 72, 0, 255),
                236);
            var pigEarColor = new Color(skin.Accent.R, skin.Accent.G, skin.Accent.B, 240);
            // Shared base metrics: eyeRadius is at least 1.3 pixels, and the eyes sit 26% of the
            // radius to each side and 12% above center. Most branches scale these offsets rather
            // than using them directly.
            var eyeRadius = MathF.Max(1.3f, radius * 0.12f);
            var eyeDx = radius * 0.26f;
            var eyeDy = radius * 0.12f;

            if (string.Equals(skinId, "smiley", StringComparison.OrdinalIgnoreCase))
            {
                var smallEyeRadius = MathF.Max(1.5f, radius * 0.13f);
                batch.DrawCircle(center + new Vector2(-eyeDx, -eyeDy), smallEyeRadius, new Color(30, 30, 36, 236));
                batch.DrawCircle(center + new Vector2(eyeDx, -eyeDy), smallEyeRadius, new Color(30, 30, 36, 236));
                // The smile is two line segments meeting at a point 0.12 × radius below the mouth
                // line, forming a shallow V.
                var mouthWidth = radius * 0.52f;
                var mouthY = radius * 0.2f;
                var mouthThickness = MathF.Max(1f, radius * 0.06f);
                batch.DrawLine(
                    center + new Vector2(-mouthWidth * 0.5f, mouthY),
                    center + new Vector2(0f, mouthY + radius * 0.12f),
                    outlineColor,
                    mouthThickness);
                batch.DrawLine(
                    center + new Vector2(0f, mouthY + radius * 0.12f),
                    center + new Vector2(mouthWidth * 0.5f, mouthY),
                    outlineColor,
                    mouthThickness);
                return;
            }

            if (string.Equals(skinId, "pig", StringComparison.OrdinalIgnoreCase))
            {
                // Pig: two accent-colored ears near the top edge, dark eyes with white highlights
                // offset up and right, and a pink snout with two nostrils drawn over it.
                batch.DrawCircle(center + new Vector2(-radius * 0.44f, -radius * 0.86f), radius * 0.22f, pigEarColor);
                batch.DrawCircle(center + new Vector2(radius * 0.44f, -radius * 0.86f), radius * 0.22f, pigEarColor);
                var pigEyeLeft = center + new Vector2(-eyeDx * 0.9f, -eyeDy * 0.62f);
                var pigEyeRight = center + new Vector2(eyeDx * 0.9f, -eyeDy * 0.62f);
                var pigEyeRadius = MathF.Max(1.5f, radius * 0.16f);
                batch.DrawCircle(pigEyeLeft, pigEyeRadius, new Color(16, 16, 20, 242));
                batch.DrawCircle(pigEyeRight, pigEyeRadius, new Color(16, 16, 20, 242));
                batch.DrawCircle(pigEyeLeft + new Vector2(pigEyeRadius * 0.26f, -pigEyeRadius * 0.24f), pigEyeRadius * 0.46f, new Color(255, 255, 255, 242));
                batch.DrawCircle(pigEyeRight + new Vector2(pigEyeRadius * 0.26f, -pigEyeRadius * 0.24f), pigEyeRadius * 0.46f, new Color(255, 255, 255, 242));
                var snout = center + new Vector2(0f, radius * 0.20f);
                var snoutRadius = radius * 0.34f;
                batch.DrawCircle(snout, snoutRadius, new Color(236, 148, 176, 242));
                batch.DrawCircle(snout + new Vector2(-snoutRadius * 0.34f, 0f), snoutRadius * 0.28f, new Color(140, 54, 90, 236));
                batch.DrawCircle(snout + new Vector2(snoutRadius * 0.34f, 0f), snoutRadius * 0.28f, new Color(140, 54, 90, 236));
                return;
            }

            if (string.Equals(skinId, "cat", StringComparison.OrdinalIgnoreCase))
            {
                var catEarLeftTip = center + new Vector2(-radius * 0.42f, -radius * 1.0f);
                var catEarRightTip = center + new Vector2(radius * 0.42f, -radius * 1.0f);
                var catEarLeftOuter = center + new Vector2(-radius * 0.62f, -radius * 0.56f);
                var catEarLeftInner = center + new Vector2(-radius * 0.18f, -radius * 0.56f);
                var catEarRightInner = center + new Vector2(radius * 0.18f, -radius * 0.56f);
                var catEarRightOuter = center + new Vector2(radius * 0.62f, -radius * 0.56f);
                // Cat: the grey outer ear triangles are drawn before the smaller pink inner
                // triangles so the inner ones show on top. The eyes, nose and three short lines
                // follow.
                batch.DrawPolygon(new[] { catEarLeftTip, catEarLeftOuter, catEarLeftInner }, new Color(168, 172, 180, 242));
                batch.DrawPolygon(new[] { catEarRightTip, catEarRightInner, catEarRightOuter }, new Color(168, 172, 180, 242));
                batch.DrawPolygon(new[]
                {
                    center + new Vector2(-radius * 0.42f, -radius * 0.9f),
                    center + new Vector2(-radius * 0.53f, -radius * 0.62f),
                    center + new Vector2(-radius * 0.27f, -radius * 0.62f),
                }, new Color(246, 150, 172, 242));
                batch.DrawPolygon(new[]
                {
                    center + new Vector2(radius * 0.42f, -radius * 0.9f),
                    center + new Vector2(radius * 0.27f, -radius * 0.62f),
                    center + new Vector2(radius * 0.53f, -radius * 0.62f),
                }, new Color(246, 150, 172, 242));
                var catEyeLeft = center + new Vector2(-eyeDx * 1.0f, -eyeDy * 0.64f);
                var catEyeRight = center + new Vector2(eyeDx * 1.0f, -eyeDy * 0.64f);
                var catEyeOuter = MathF.Max(1.3f, radius * 0.12f);
                var catEyeInner = MathF.Max(0.9f, catEyeOuter * 0.54f);
                batch.DrawCircle(catEyeLeft, catEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(catEyeRight, catEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(catEyeLeft + new Vector2(catEyeOuter * 0.26f, -catEyeOuter * 0.22f), catEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(catEyeRight + new Vector2(catEyeOuter * 0.26f, -catEyeOuter * 0.22f), catEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.13f), radius * 0.12f, new Color(246, 150, 172, 242));
                var whiskerThickness = MathF.Max(1f, radius * 0.045f);
                batch.DrawLine(center + new Vector2(-radius * 0.04f, radius * 0.22f), center + new Vector2(-radius * 0.17f, radius * 0.31f), outlineColor, whiskerThickness);
                batch.DrawLine(center + new Vector2(radius * 0.04f, radius * 0.22f), center + new Vector2(radius * 0.17f, radius * 0.31f), outlineColor, whiskerThickness);
                batch.DrawLine(center + new Vector2(0f, radius * 0.22f), center + new Vector2(0f, radius * 0.28f), outlineColor, whiskerThickness);
                return;
            }

            if (string.Equals(skinId, "fox", StringComparison.OrdinalIgnoreCase))
            {
                // Fox: the same ear layout as the cat with slightly higher tips (1.02 × radius),
                // orange outer and cream inner ears. The cream muzzle circle is drawn before the
                // eyes and nose so they appear on it.
                var foxEarLeftTip = center + new Vector2(-radius * 0.42f, -radius * 1.02f);
                var foxEarRightTip = center + new Vector2(radius * 0.42f, -radius * 1.02f);
                var foxEarLeftOuter = center + new Vector2(-radius * 0.62f, -radius * 0.56f);
                var foxEarLeftInner = center + new Vector2(-radius * 0.18f, -radius * 0.56f);
                var foxEarRightInner = center + new Vector2(radius * 0.18f, -radius * 0.56f);
                var foxEarRightOuter = center + new Vector2(radius * 0.62f, -radius * 0.56f);
                batch.DrawPolygon(new[] { foxEarLeftTip, foxEarLeftOuter, foxEarLeftInner }, new Color(248, 140, 56, 242));
                batch.DrawPolygon(new[] { foxEarRightTip, foxEarRightInner, foxEarRightOuter }, new Color(248, 140, 56, 242));
                batch.DrawPolygon(new[]
                {
                    center + new Vector2(-radius * 0.42f, -radius * 0.9f),
                    center + new Vector2(-radius * 0.53f, -radius * 0.62f),
                    center + new Vector2(-radius * 0.27f, -radius * 0.62f),
                }, new Color(246, 220, 168, 242));
                batch.DrawPolygon(new[]
                {
                    center + new Vector2(radius * 0.42f, -radius * 0.9f),
                    center + new Vector2(radius * 0.27f, -radius * 0.62f),
                    center + new Vector2(radius * 0.53f, -radius * 0.62f),
                }, new Color(246, 220, 168, 242));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.36f), radius * 0.44f, new Color(246, 220, 168, 236));
                var foxEyeLeft = center + new Vector2(-eyeDx * 0.94f, -eyeDy * 0.58f);
                var foxEyeRight = center + new Vector2(eyeDx * 0.94f, -eyeDy * 0.58f);
                var foxEyeOuter = MathF.Max(1.3f, radius * 0.12f);
                var foxEyeInner = MathF.Max(0.9f, foxEyeOuter * 0.54f);
                batch.DrawCircle(foxEyeLeft, foxEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(foxEyeRight, foxEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(foxEyeLeft + new Vector2(foxEyeOuter * 0.26f, -foxEyeOuter * 0.22f), foxEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(foxEyeRight + new Vector2(foxEyeOuter * 0.26f, -foxEyeOuter * 0.22f), foxEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.20f), radius * 0.14f, new Color(18, 18, 24, 238));
                var foxWhiskerThickness = MathF.Max(1f, radius * 0.046f);
                batch.DrawLine(center + new Vector2(-radius * 0.04f, radius * 0.25f), center + new Vector2(-radius * 0.17f, radius * 0.32f), outlineColor, foxWhiskerThickness);
                batch.DrawLine(center + new Vector2(radius * 0.04f, radius * 0.25f), center + new Vector2(radius * 0.17f, radius * 0.32f), outlineColor, foxWhiskerThickness);
                batch.DrawLine(center + new Vector2(0f, radius * 0.25f), center + new Vector2(0f, radius * 0.29f), outlineColor, foxWhiskerThickness);
                return;
            }

            if (string.Equals(skinId, "dog", StringComparison.OrdinalIgnoreCase))
            {
                batch.DrawCircle(center + new Vector2(-radius * 0.62f, -radius * 0.42f), radius * 0.28f, new Color(140, 84, 48, 238));
                batch.DrawCircle(center + new Vector2(radius * 0.62f, -radius * 0.42f), radius * 0.28f, new Color(140, 84, 48, 238));
                var dogEyeLeft = center + new Vector2(-eyeDx * 0.82f, -eyeDy * 0.58f);
                var dogEyeRight = center + new Vector2(eyeDx * 0.82f, -eyeDy * 0.58f);
                var dogEye = MathF.Max(1.4f, radius * 0.14f);
                // Dog: the brown patch around the right eye only is drawn before both eyes, so the
                // eyes sit on top of it. The pink circle at the bottom is drawn last.
                batch.DrawCircle(dogEyeRight, dogEye * 1.65f, new Color(132, 72, 42, 228));
                batch.DrawCircle(dogEyeLeft, dogEye, new Color(14, 16, 20, 244));
                batch.DrawCircle(dogEyeRight, dogEye, new Color(14, 16, 20, 244));
                batch.DrawCircle(dogEyeLeft + new Vector2(dogEye * 0.28f, -dogEye * 0.24f), dogEye * 0.56f, new Color(255, 255, 255, 242));
                batch.DrawCircle(dogEyeRight + new Vector2(dogEye * 0.28f, -dogEye * 0.24f), dogEye * 0.56f, new Color(255, 255, 255, 242));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.21f), radius * 0.13f, new Color(18, 18, 24, 236));
                var dogMouthThickness = MathF.Max(1f, radius * 0.045f);
                batch.DrawLine(center + new Vector2(-radius * 0.04f, radius * 0.25f), center + new Vector2(-radius * 0.17f, radius * 0.31f), outlineColor, dogMouthThickness);
                batch.DrawLine(center + new Vector2(radius * 0.04f, radius * 0.25f), center + new Vector2(radius * 0.17f, radius * 0.31f), outlineColor, dogMouthThickness);
                batch.DrawLine(center + new Vector2(0f, radius * 0.25f), center + new Vector2(0f, radius * 0.3f), outlineColor, dogMouthThickness);
                batch.DrawCircle(center + new Vector2(0f, radius * 0.41f), radius * 0.1f, new Color(242, 132, 154, 236));
                return;
            }
            if (string.Equals(skinId, "owl", StringComparison.OrdinalIgnoreCase))
            {
                // Owl: side circles are drawn first, then the large belly disc, then layered eyes
                // (pale outer, dark inner, white highlight) and an orange beak triangle.
                batch.DrawCircle(center + new Vector2(-radius * 0.62f, 0f), radius * 0.30f, new Color(132, 84, 46, 218));
                batch.DrawCircle(center + new Vector2(radius * 0.62f, 0f), radius * 0.30f, new Color(132, 84, 46, 218));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.20f), radius * 0.58f, new Color(212, 170, 114, 236));
                var owlEyeLeft = center + new Vector2(-eyeDx * 0.74f, -eyeDy * 0.5f);
                var owlEyeRight = center + new Vector2(eyeDx * 0.74f, -eyeDy * 0.5f);
                var owlEyeOuter = MathF.Max(1.8f, radius * 0.20f);
                var owlEyeInner = MathF.Max(1.1f, owlEyeOuter * 0.4f);
                batch.DrawCircle(owlEyeLeft, owlEyeOuter, new Color(248, 238, 214, 242));
                batch.DrawCircle(owlEyeRight, owlEyeOuter, new Color(248, 238, 214, 242));
                batch.DrawCircle(owlEyeLeft, owlEyeInner, new Color(18, 18, 24, 244));
                batch.DrawCircle(owlEyeRight, owlEyeInner, new Color(18, 18, 24, 244));
                batch.DrawCircle(owlEyeLeft + new Vector2(owlEyeInner * 0.25f, -owlEyeInner * 0.25f), owlEyeInner * 0.5f, new Color(255, 255, 255, 242));
                batch.DrawCircle(owlEyeRight + new Vector2(owlEyeInner * 0.25f, -owlEyeInner * 0.25f), owlEyeInner * 0.5f, new Color(255, 255, 255, 242));
                batch.DrawPolygon(new[]
                {
                    center + new Vector2(0f, radius * 0.03f),
                    center + new Vector2(-radius * 0.12f, radius * 0.24f),
                    center + new Vector2(radius * 0.12f, radius * 0.24f),
                }, new Color(250, 150, 26, 242));
                return;
            }
            if (string.Equals(skinId, "frog", StringComparison.OrdinalIgnoreCase))
            {
                // Frog: the eyes sit higher than on other skins, at 0.38 × radius above center
                // rather than an eyeDy offset, above a light green lower face with pink cheeks and
                // a V-shaped mouth.
                batch.DrawCircle(center + new Vector2(0f, radius * 0.35f), radius * 0.46f, new Color(176, 220, 104, 236));
                var frogEyeRadius = MathF.Max(1.8f, radius * 0.19f);
                var frogEyeLeft = center + new Vector2(-eyeDx * 0.90f, -radius * 0.38f);
                var frogEyeRight = center + new Vector2(eyeDx * 0.90f, -radius * 0.38f);
                var frogEyeInner = MathF.Max(1.1f, frogEyeRadius * 0.44f);
                batch.DrawCircle(frogEyeLeft, frogEyeRadius, new Color(164, 216, 88, 242));
                batch.DrawCircle(frogEyeRight, frogEyeRadius, new Color(164, 216, 88, 242));
                batch.DrawCircle(frogEyeLeft, frogEyeInner, new Color(18, 18, 24, 244));
                batch.DrawCircle(frogEyeRight, frogEyeInner, new Color(18, 18, 24, 244));
                batch.DrawCircle(frogEyeLeft + new Vector2(frogEyeInner * 0.25f, -frogEyeInner * 0.25f), frogEyeInner * 0.5f, new Color(255, 255, 255, 242));
                batch.DrawCircle(frogEyeRight + new Vector2(frogEyeInner * 0.25f, -frogEyeInner * 0.25f), frogEyeInner * 0.5f, new Color(255, 255, 255, 242));
                batch.DrawCircle(center + new Vector2(-radius * 0.34f, radius * 0.03f), radius * 0.10f, new Color(246, 156, 156, 236));
                batch.DrawCircle(center + new Vector2(radius * 0.34f, radius * 0.03f), radius * 0.10f, new Color(246, 156, 156, 236));
                batch.DrawLine(center + new Vector2(-radius * 0.20f, radius * 0.22f), center + new Vector2(0f, radius * 0.31f), outlineColor, MathF.Max(1f, radius * 0.05f));
                batch.DrawLine(center + new Vector2(0f, radius * 0.31f), center + new Vector2(radius * 0.20f, radius * 0.22f), outlineColor, MathF.Max(1f, radius * 0.05f));
                return;
            }
            if (string.Equals(skinId, "panda", StringComparison.OrdinalIgnoreCase))
            {
                // Panda: dark ears near the top, grey eye patches larger than the dark pupils,
                // white highlights, a nose and a three-line mouth like the cat's.
                batch.DrawCircle(center + new Vector2(-radius * 0.38f, -radius * 0.92f), radius * 0.20f, new Color(36, 38, 44, 236));
                batch.DrawCircle(center + new Vector2(radius * 0.38f, -radius * 0.92f), radius * 0.20f, new Color(36, 38, 44, 236));
                var pandaEyeLeft = center + new Vector2(-eyeDx * 0.9f, -eyeDy * 0.5f);
                var pandaEyeRight = center + new Vector2(eyeDx * 0.9f, -eyeDy * 0.5f);
                var pandaEyeOuter = MathF.Max(1.8f, radius * 0.22f);
                var pandaEyeInner = MathF.Max(1.3f, radius * 0.12f);
                var pandaEyeShine = MathF.Max(0.9f, pandaEyeInner * 0.54f);
                batch.DrawCircle(pandaEyeLeft, pandaEyeOuter, new Color(52, 54, 60, 236));
                batch.DrawCircle(pandaEyeRight, pandaEyeOuter, new Color(52, 54, 60, 236));
                batch.DrawCircle(pandaEyeLeft, pandaEyeInner, new Color(12, 14, 18, 244));
                batch.DrawCircle(pandaEyeRight, pandaEyeInner, new Color(12, 14, 18, 244));
                batch.DrawCircle(pandaEyeLeft + new Vector2(pandaEyeInner * 0.26f, -pandaEyeInner * 0.22f), pandaEyeShine, new Color(255, 255, 255, 242));
                batch.DrawCircle(pandaEyeRight + new Vector2(pandaEyeInner * 0.26f, -pandaEyeInner * 0.22f), pandaEyeShine, new Color(255, 255, 255, 242));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.18f), radius * 0.14f, new Color(18, 18, 24, 236));
                var mouthThickness = MathF.Max(1f, radius * 0.046f);
                batch.DrawLine(center + new Vector2(-radius * 0.04f, radius * 0.25f), center + new Vector2(-radius * 0.17f, radius * 0.32f), outlineColor, mouthThickness);
                batch.DrawLine(center + new Vector2(radius * 0.04f, radius * 0.25f), center + new Vector2(radius * 0.17f, radius * 0.32f), outlineColor, mouthThickness);
                batch.DrawLine(center + new Vector2(0f, radius * 0.25f), center + new Vector2(0f, radius * 0.31f), outlineColor, mouthThickness);
                return;
            }
            if (string.Equals(skinId, "bee", StringComparison.OrdinalIgnoreCase))
            {
                // Bee: the wings use eyeRadius rather than radius for their size. Antennae end in
                // dots 1.10 × radius above center, and two dark horizontal stripes cross the body.
                var wingLeftCenter = center + new Vector2(-radius * 0.24f, -radius * 0.44f);
                var wingRightCenter = center + new Vector2(radius * 0.24f, -radius * 0.44f);
                batch.DrawCircle(wingLeftCenter, eyeRadius * 0.85f, new Color(200, 224, 246, 228));
                batch.DrawCircle(wingRightCenter, eyeRadius * 0.85f, new Color(200, 224, 246, 228));
                var beeAntennaThickness = MathF.Max(1f, radius * 0.04f);
                batch.DrawLine(center + new Vector2(-radius * 0.12f, -radius * 0.82f), center + new Vector2(-radius * 0.24f, -radius * 1.10f), new Color(24, 26, 30, 242), beeAntennaThickness);
                batch.DrawLine(center + new Vector2(radius * 0.12f, -radius * 0.82f), center + new Vector2(radius * 0.24f, -radius * 1.10f), new Color(24, 26, 30, 242), beeAntennaThickness);
                batch.DrawCircle(center + new Vector2(-radius * 0.24f, -radius * 1.10f), radius * 0.08f, new Color(24, 26, 30, 242));
                batch.DrawCircle(center + new Vector2(radius * 0.24f, -radius * 1.10f), radius * 0.08f, new Color(24, 26, 30, 242));
                var beeStripeThickness = MathF.Max(1f, radius * 0.09f);
                batch.DrawLine(center + new Vector2(-radius * 0.42f, -radius * 0.02f), center + new Vector2(radius * 0.42f, -radius * 0.02f), new Color(26, 28, 34, 242), beeStripeThickness);
                batch.DrawLine(center + new Vector2(-radius * 0.40f, radius * 0.20f), center + new Vector2(radius * 0.40f, radius * 0.20f), new Color(26, 28, 34, 242), beeStripeThickness);
                var beeEyeLeft = center + new Vector2(-eyeDx * 0.8f, -eyeDy);
                var beeEyeRight = center + new Vector2(eyeDx * 0.8f, -eyeDy);
                var beeEyeOuter = MathF.Max(1.3f, eyeRadius * 1.0f);
                var beeEyeInner = MathF.Max(0.9f, beeEyeOuter * 0.54f);
                batch.DrawCircle(beeEyeLeft, beeEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(beeEyeRight, beeEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(beeEyeLeft + new Vector2(beeEyeOuter * 0.26f, -beeEyeOuter * 0.22f), beeEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(beeEyeRight + new Vector2(beeEyeOuter * 0.26f, -beeEyeOuter * 0.22f), beeEyeInner, new Color(255, 255, 255, 242));
                batch.DrawLine(center + new Vector2(-radius * 0.15f, radius * 0.2f), center + new Vector2(0f, radius * 0.29f), outlineColor, MathF.Max(1f, radius * 0.045f));
                batch.DrawLine(center + new Vector2(0f, radius * 0.29f), center + new Vector2(radius * 0.15f, radius * 0.2f), outlineColor, MathF.Max(1f, radius * 0.045f));
                return;
            }
            if (string.Equals(skinId, "jelly", StringComparison.OrdinalIgnoreCase))
            {
                batch.DrawCircle(center + new Vector2(-eyeDx * 0.64f, -eyeDy * 0.14f), eyeRadius * 0.82f, new Color(14, 16, 20, 240));
                batch.DrawCircle(center + new Vector2(eyeDx * 0.64f, -eyeDy * 0.14f), eyeRadius * 0.82f, new Color(14, 16, 20, 240));
                batch.DrawCircle(center + new Vector2((-eyeDx * 0.64f) + eyeRadius * 0.16f, (-eyeDy * 0.14f) - eyeRadius * 0.16f), eyeRadius * 0.38f, new Color(255, 255, 255, 242));
                batch.DrawCircle(center + new Vector2((eyeDx * 0.64f) + eyeRadius * 0.16f, (-eyeDy * 0.14f) - eyeRadius * 0.16f), eyeRadius * 0.38f, new Color(255, 255, 255, 242));
                var jellyMouthThickness = MathF.Max(1f, radius * 0.042f);
                batch.DrawLine(center + new Vector2(-radius * 0.14f, radius * 0.16f), center + new Vector2(0f, radius * 0.24f), new Color(114, 56, 86, 230), jellyMouthThickness);
                batch.DrawLine(center + new Vector2(0f, radius * 0.24f), center + new Vector2(radius * 0.14f, radius * 0.16f), new Color(114, 56, 86, 230), jellyMouthThickness);
                // Five legs at x offsets from -0.36 to +0.36 × radius. In C# the remainder of a
                // negative odd number is -1, not 1, so i = -2, 0 and 2 bend one way (+0.03 ×
                // radius) and i = -1 and 1 bend the other.
                for (var i = -2; i <= 2; i++)
                {
                    var legBaseX = i * radius * 0.18f;
                    var wave = i % 2 == 0 ? radius * 0.03f : -radius * 0.03f;
                    var start = center + new Vector2(legBaseX, radius * 0.46f);
                    var end = center + new Vector2(legBaseX + wave, radius * 0.74f);
                    batch.DrawLine(start, end, new Color(242, 150, 190, 232), MathF.Max(1f, radius * 0.045f));
                }

                // Bulbs are drawn after the legs at the same five x positions, slightly higher, so
                // they cover the legs' upper ends.
                for (var i = -2; i <= 2; i++)
                {
                    var bulb = center + new Vector2(i * radius * 0.18f, radius * 0.32f);
                    batch.DrawCircle(bulb, radius * 0.07f, new Color(244, 166, 198, 236));
                }

                return;
            }
            if (string.Equals(skinId, "shark", StringComparison.OrdinalIgnoreCase))
            {
                // Shark: the fin triangle rises above the body from a point 0.54 × radius up. The
                // belly disc, two side fins, eyes, small nostrils, a layered mouth and three tooth
                // dots follow in that order.
                var sharkFin = center + new Vector2(0f, -radius * 0.54f);
                var sharkFinBaseLeft = sharkFin + new Vector2(-radius * 0.12f, -radius * 0.26f);
                var sharkFinBaseRight = sharkFin + new Vector2(radius * 0.12f, -radius * 0.26f);
                batch.DrawPolygon(new[] { sharkFin, sharkFinBaseLeft, sharkFinBaseRight }, new Color(112, 138, 164, 236));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.34f), radius * 0.56f, new Color(214, 222, 232, 236));
                batch.DrawPolygon(new[]
                {
                    center + new Vector2(-radius * 0.84f, radius * 0.18f),
                    center + new Vector2(-radius * 0.56f, radius * 0.08f),
                    center + new Vector2(-radius * 0.58f, radius * 0.34f),
                }, new Color(112, 138, 164, 236));
                batch.DrawPolygon(new[]
                {
                    center + new Vector2(radius * 0.84f, radius * 0.18f),
                    center + new Vector2(radius * 0.56f, radius * 0.08f),
                    center + new Vector2(radius * 0.58f, radius * 0.34f),
                }, new Color(112, 138, 164, 236));
                var sharkEyeLeft = center + new Vector2(-eyeDx * 0.86f, -eyeDy * 0.14f);
                var sharkEyeRight = center + new Vector2(eyeDx * 0.86f, -eyeDy * 0.14f);
                var sharkEyeOuter = MathF.Max(1.3f, eyeRadius * 1.0f);
                var sharkEyeInner = MathF.Max(0.9f, sharkEyeOuter * 0.54f);
                batch.DrawCircle(sharkEyeLeft, sharkEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(sharkEyeRight, sharkEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(sharkEyeLeft + new Vector2(sharkEyeOuter * 0.24f, -sharkEyeOuter * 0.22f), sharkEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(sharkEyeRight + new Vector2(sharkEyeOuter * 0.24f, -sharkEyeOuter * 0.22f), sharkEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(center + new Vector2(-radius * 0.08f, radius * 0.16f), radius * 0.03f, new Color(40, 48, 60, 232));
                batch.DrawCircle(center + new Vector2(radius * 0.08f, radius * 0.16f), radius * 0.03f, new Color(40, 48, 60, 232));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.42f), radius * 0.28f, new Color(156, 48, 52, 232));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.46f), radius * 0.20f, new Color(238, 132, 150, 236));
                batch.DrawCircle(center + new Vector2(-radius * 0.11f, radius * 0.30f), radius * 0.06f, new Color(244, 248, 252, 242));
                batch.DrawCircle(center + new Vector2(0f, radius * 0.28f), radius * 0.065f, new Color(244, 248, 252, 242));
                batch.DrawCircle(center + new Vector2(radius * 0.11f, radius * 0.30f), radius * 0.06f, new Color(244, 248, 252, 242));
                return;
            }
            if (string.Equals(skinId, "ladybug", StringComparison.OrdinalIgnoreCase))
            {
                // Ladybug: a dark head disc sits above center with antennae. A vertical split line
                // and four spots cross the body, and the eyes are placed on the head at 0.46 ×
                // radius up.
                batch.DrawCircle(center + new Vector2(0f, -radius * 0.46f), radius * 0.44f, new Color(24, 24, 28, 238));
                var ladybugAntennaThickness = MathF.Max(1f, radius * 0.04f);
                batch.DrawLine(center + new Vector2(-radius * 0.12f, -radius * 0.82f), center + new Vector2(-radius * 0.24f, -radius * 1.08f), new Color(24, 24, 28, 242), ladybugAntennaThickness);
                batch.DrawLine(center + new Vector2(radius * 0.12f, -radius * 0.82f), center + new Vector2(radius * 0.24f, -radius * 1.08f), new Color(24, 24, 28, 242), ladybugAntennaThickness);
                batch.DrawCircle(center + new Vector2(-radius * 0.24f, -radius * 1.08f), radius * 0.08f, new Color(24, 24, 28, 242));
                batch.DrawCircle(center + new Vector2(radius * 0.24f, -radius * 1.08f), radius * 0.08f, new Color(24, 24, 28, 242));
                var ladybugSplitThickness = MathF.Max(1f, radius * 0.052f);
                batch.DrawLine(center + new Vector2(0f, -radius * 0.06f), center + new Vector2(0f, radius * 0.82f), new Color(22, 22, 28, 236), ladybugSplitThickness);
                batch.DrawCircle(center + new Vector2(-radius * 0.46f, radius * 0.12f), radius * 0.12f, new Color(24, 24, 28, 236));
                batch.DrawCircle(center + new Vector2(-radius * 0.20f, radius * 0.36f), radius * 0.12f, new Color(24, 24, 28, 236));
                batch.DrawCircle(center + new Vector2(radius * 0.46f, radius * 0.12f), radius * 0.12f, new Color(24, 24, 28, 236));
                batch.DrawCircle(center + new Vector2(radius * 0.20f, radius * 0.36f), radius * 0.12f, new Color(24, 24, 28, 236));
                var ladybugEyeLeft = center + new Vector2(-eyeDx * 0.66f, -radius * 0.46f);
                var ladybugEyeRight = center + new Vector2(eyeDx * 0.66f, -radius * 0.46f);
                var ladybugEye = MathF.Max(1.2f, eyeRadius * 0.92f);
                var ladybugEyeIris = MathF.Max(0.8f, ladybugEye * 0.5f);
                batch.DrawCircle(ladybugEyeLeft, ladybugEye, new Color(12, 14, 18, 244));
                batch.DrawCircle(ladybugEyeRight, ladybugEye, new Color(12, 14, 18, 244));
                batch.DrawCircle(ladybugEyeLeft + new Vector2(ladybugEye * 0.24f, -ladybugEye * 0.22f), ladybugEyeIris, new Color(255, 255, 255, 242));
                batch.DrawCircle(ladybugEyeRight + new Vector2(ladybugEye * 0.24f, -ladybugEye * 0.22f), ladybugEyeIris, new Color(255, 255, 255, 242));
                return;
            }
            if (string.Equals(skinId, "octopus", StringComparison.OrdinalIgnoreCase))
            {
                var octopusEyeLeft = center + new Vector2(-eyeDx * 0.66f, -eyeDy * 0.2f);
                var octopusEyeRight = center + new Vector2(eyeDx * 0.66f, -eyeDy * 0.2f);
                var octopusEyeOuter = MathF.Max(1.3f, eyeRadius * 1.0f);
                var octopusEyeInner = MathF.Max(0.9f, octopusEyeOuter * 0.54f);
                batch.DrawCircle(octopusEyeLeft, octopusEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(octopusEyeRight, octopusEyeOuter, new Color(12, 14, 18, 244));
                batch.DrawCircle(octopusEyeLeft + new Vector2(octopusEyeOuter * 0.24f, -octopusEyeOuter * 0.22f), octopusEyeInner, new Color(255, 255, 255, 242));
                batch.DrawCircle(octopusEyeRight + new Vector2(octopusEyeOuter * 0.24f, -octopusEyeOuter * 0.22f), octopusEyeInner, new Color(255, 255, 255, 242));
                batch.DrawLine(center + new Vector2(-radius * 0.14f, radius * 0.16f), center + new Vector2(0f, radius * 0.24f), new Color(86, 46, 116, 232), MathF.Max(1f, radius * 0.043f));
                batch.DrawLine(center + new Vector2(0f, radius * 0.24f), center + new Vector2(radius * 0.14f, radius * 0.16f), new Color(86, 46, 116, 232), MathF.Max(1f, radius * 0.043f));
                // Octopus: for each of five x positions a light dot sits at 0.32 × radius and a
                // darker dot lower at 0.54 × radius.
                for (var i = -2; i <= 2; i++)
                {
                    var tentacle = center + new Vector2(i * radius * 0.18f, radius * 0.32f);
                    batch.DrawCircle(tentacle, radius * 0.07f, new Color(202, 166, 230, 236));
                    batch.DrawCircle(center + new Vector2(i * radius * 0.18f, radius * 0.54f), radius * 0.06f, new Color(140, 82, 174, 226));
                }

                return;
            }
            if (string.Equals(skinId, "spider", StringComparison.OrdinalIgnoreCase))
            {
                var spiderEyeLeft = center + new Vector2(-eyeDx * 0.70f, -eyeDy * 0.24f);
                var spiderEyeRight = center + new Vector2(eyeDx * 0.70f, -eyeDy * 0.24f);
                var spiderEye = MathF.Max(1.2f, radius * 0.11f);
                var spiderEyeIris = MathF.Max(0.8f, spiderEye * 0.54f);
                batch.DrawCircle(spiderEyeLeft, spiderEye, new Color(12, 14, 18, 242));
                batch.DrawCircle(spiderEyeRight, spiderEye, new Color(12, 14, 18, 242));
                batch.DrawCircle(spiderEyeLeft + new Vector2(spiderEye * 0.26f, -spiderEye * 0.22f), spiderEyeIris, new Color(255, 255, 255, 242));
                batch.DrawCircle(spiderEyeRight + new Vector2(spiderEye * 0.26f, -spiderEye * 0.22f), spiderEyeIris, new Color(255, 255, 255, 242));
                var spiderLegThickness = MathF.Max(1f, radius * 0.042f);
                // Spider: three leg lines on each side, mirrored, all drawn in the darkened accent
                // outline color.
                batch.DrawLine(center + new Vector2(-radius * 0.24f, -radius * 0.24f), center + new Vector2(-radius * 0.62f, -radius * 0.50f), outlineColor, spiderLegThickness);
                batch.DrawLine(center + new Vector2(-radius * 0.28f, -radius * 0.02f), center + new Vector2(-radius * 0.66f, -radius * 0.06f), outlineColor, spiderLegThickness);
                batch.DrawLine(center + new Vector2(-radius * 0.24f, radius * 0.20f), center + new Vector2(-radius * 0.62f, radius * 0.46f), outlineColor, spiderLegThickness);
                batch.DrawLine(center + new Vector2(radius * 0.24f, -radius * 0.24f), center + new Vector2(radius * 0.62f, -radius * 0.50f), outlineColor, spiderLegThickness);
                batch.DrawLine(center + new Vector2(radius * 0.28f, -radius * 0.02f), center + new Vector2(radius * 0.66f, -radius * 0.06f), outlineColor, spiderLegThickness);
                batch.DrawLine(center + new Vector2(radius * 0.24f, radius * 0.20f), center + new Vector2(radius * 0.62f, radius * 0.46f), outlineColor, spiderLegThickness);
                var spiderMouthThickness = MathF.Max(1f, radius * 0.044f);
                batch.DrawLine(center + new Vector2(-radius * 0.1f, radius * 0.14f), center + new Vector2(0f, radius * 0.2f), new Color(18, 18, 24, 232), spiderMouthThickness);
                batch.DrawLine(center + new Vector2(0f, radius * 0.2f), center + new Vector2(radius * 0.1f, radius * 0.14f), new Color(18, 18, 24, 232), spiderMouthThickness);
                return;
            }
            // Default face for any Id not matched above: two plain white eyes at the base offsets.
            batch.DrawCircle(center + new Vector2(-eyeDx, -eyeDy), eyeRadius, new Color(255, 255, 255, 244));
            batch.DrawCircle(center + new Vector2(eyeDx, -eyeDy), eyeRadius, new Color(255, 255, 255, 244));
        }

        /// <summary>
        /// Label drawn on a coin-boost badge. Kinds outside the four listed fall back to x2.
        /// </summary>
        private static string GetCoinBoostLabel(AbsorbGame.PowerUpKind kind)
        {
            return kind switch
            {
                AbsorbGame.PowerUpKind.CoinBoost2 => "x2",
                AbsorbGame.PowerUpKind.CoinBoost6 => "x6",
                AbsorbGame.PowerUpKind.CoinBoost8 => "x8",
                AbsorbGame.PowerUpKind.CoinBoost10 => "x10",
                _ => "x2",
            };
        }

        /// <summary>
        /// Lays out and styles the tab strip relative to the current, possibly animated, popup
        /// rectangle. Called in both Update and Draw so hit tests and rendering use the same
        /// positions. It also re-assigns SelectedIndex from selectedTab on every call.
        /// </summary>
        private void ConfigureTabsLayout(SFML.Game.Framework.Rectangle popup, SFML.Game.Framework.Content.Font font, int tabSize)
        {
            tabsControl.Font = font;
            tabsControl.FontSize = tabSize;
            var tabHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 22, 34);
            var tabGap = Math.Clamp((int)MathF.Round(8f * UiScale), 6, 10);
            // Tab width comes from the popup width minus 48 pixels (never below 200), less the
            // gaps, split evenly, then clamped to 110..200. At scale 1 with a 720-pixel popup:
            // (672 - 2 × 8) / 3 = 218, clamped to 200. The total is 3 × 200 + 16 = 616, so the
            // strip starts 52 pixels in from the popup's left edge.
            var calculatedTabWidth = (Math.Max(200, popup.Width - 48) - tabGap * Math.Max(0, ShopTabs.Length - 1)) / Math.Max(1, ShopTabs.Length);
            var tabWidth = Math.Clamp(calculatedTabWidth, 110, 200);
            var totalTabsWidth = tabWidth * ShopTabs.Length + tabGap * Math.Max(0, ShopTabs.Length - 1);
            var tabLeft = popup.X + (popup.Width - totalTabsWidth) / 2;
            // The strip sits round(96 × UiScale) pixels below the popup top, clamped to 76..112,
            // just above the list, which starts at about 148 × UiScale.
            var tabY = popup.Y + Math.Clamp((int)MathF.Round(96f * UiScale), 76, 112);
            tabsControl.TabHeight = tabHeight;
            tabsControl.TabGap = tabGap;
            tabsControl.TabWidth = tabWidth;
            tabsControl.Position = new SFML.Game.Framework.Point(
                tabLeft,
                tabY);
            tabsControl.ShowNavigationArrows = false;
            tabsControl.DrawNavigationArrowBackground = false;
            tabsControl.NavigationArrowSize = Math.Clamp((int)MathF.Round(28f * UiScale), 20, 30);
            tabsControl.NavigationArrowGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            tabsControl.NavigationArrowGlyph = new Color(64, 82, 108, 232);
            tabsControl.NormalFill = new Color(233, 240, 250, 224);
            tabsControl.SelectedFill = new Color(86, 151, 226, 232);
            tabsControl.NormalBorder = new Color(167, 184, 206, 220);
            tabsControl.SelectedBorder = new Color(65, 124, 201, 236);
            tabsControl.NormalTextColor = new Color(56, 72, 96, 240);
            tabsControl.SelectedTextColor = new Color(245, 251, 255, 252);
            tabsControl.CornerRadius = 0f;
            tabsControl.SelectedIndex = selectedTab;
        }

        /// <summary>
        /// Returns early for the current tab, so the selection and scroll position survive when the
        /// same index is reported again. A real change is clamped to a valid tab and restarts the
        /// list at its first item.
        /// </summary>
        private void SwitchTab(int newIndex)
        {
            if (selectedTab == newIndex)
            {
                return;
            }

            selectedTab = Math.Clamp(newIndex, 0, ShopTabs.Length - 1);
            selectedIndex = 0;
            scrollOffset = 0;
        }

        /// <summary>
        /// The base size is 720x540 scaled by UiScale, passed with fixed extra arguments to
        /// BuildResponsivePopupRect and then offset by the animation. Every other layout rectangle
        /// is derived from this result, so everything follows the animation.
        /// </summary>
        private SFML.Game.Framework.Rectangle GetPopupRect()
        {
            var width = 720f * UiScale;
            var height = 540f * UiScale;

            var rect = BuildResponsivePopupRect(width, height, 420f, 300f, 18f, 18f, 76f);
            return ApplyPopupAnimation(rect, popupAnim, closing);
        }

        /// <summary>
        /// The list area is inset 24 × UiScale on each side (clamped to 16..24), starts 148 ×
        /// UiScale below the popup top (clamped to 110..170), and is at least 120 pixels tall. For
        /// a 540-pixel-tall popup at scale 1, that gives 540 - 148 - 22 = 370 pixels of height.
        /// </summary>
        private SFML.Game.Framework.Rectangle GetListRect()
        {
            var popup = GetPopupRect();
            var listTop = Math.Clamp((int)MathF.Round(148f * UiScale), 110, 170);
            var listPadX = Math.Clamp((int)MathF.Round(24f * UiScale), 16, 24);
            var listBottomPad = Math.Clamp((int)MathF.Round(22f * UiScale), 14, 28);
            return new SFML.Game.Framework.Rectangle(
                popup.X + listPadX,
                popup.Y + listTop,
                popup.Width - listPadX * 2,
                Math.Max(120, popup.Height - listTop - listBottomPad));
        }

        /// <summary>
        /// Row height round(58 × UiScale) clamped to 46..60, and gap round(8 × UiScale) clamped to
        /// 6..8. At scale 1 each row occupies 58 + 8 = 66 pixels.
        /// </summary>
        private void GetRowMetrics(out int rowHeight, out int rowGap)
        {
            rowHeight = Math.Clamp((int)MathF.Round(58f * UiScale), 46, 60);
            rowGap = Math.Clamp((int)MathF.Round(8f * UiScale), 6, 8);
        }

        /// <summary>
        /// Number of whole rows that fit, never less than 1. For a 370-pixel list with a 66-pixel
        /// step this is 370 / 66 = 5 in integer division, so a partly fitting sixth row is not
        /// shown.
        /// </summary>
        private int GetVisibleRowCount()
        {
            var list = GetListRect();
            GetRowMetrics(out var rowHeight, out var rowGap);
            var step = Math.Max(1, rowHeight + rowGap);
            return Math.Max(1, list.Height / step);
        }

        /// <summary>
        /// Scrolls just enough to bring selectedIndex into view, then clamps the offset so the
        /// window never runs past the end of the list. With 5 visible rows, offset 0 and selection
        /// 6, the offset becomes 6 - 5 + 1 = 2, showing items 2 to 6.
        /// </summary>
        private void EnsureSelectionVisible()
        {
            var visibleRows = GetVisibleRowCount();
            if (selectedIndex < scrollOffset)
            {
                scrollOffset = selectedIndex;
            }
            else if (selectedIndex >= scrollOffset + visibleRows)
            {
                scrollOffset = selectedIndex - visibleRows + 1;
            }

            var items = GetActiveItems();
            scrollOffset = Math.Clamp(scrollOffset, 0, Math.Max(0, items.Count - visibleRows));
        }

        /// <summary>
        /// Moves the window by the given number of rows within 0..(count - visible), then pulls the
        /// selection into the visible range. With 10 items, 5 visible, offset 0 and selection 0,
        /// scrolling down 1 gives offset 1 and selection 1. With an empty list both end at 0.
        /// </summary>
        private void ScrollByLines(int lines)
        {
            var visibleRows = GetVisibleRowCount();
            var maxScroll = Math.Max(0, GetActiveItems().Count - visibleRows);
            scrollOffset = Math.Clamp(scrollOffset + lines, 0, maxScroll);
            selectedIndex = Math.Clamp(selectedIndex, scrollOffset, Math.Min(scrollOffset + visibleRows - 1, Math.Max(0, GetActiveItems().Count - 1)));
        }

        /// <summary>
        /// Draws the track along the list's right edge and a thumb whose height is proportional to
        /// visible rows over total rows. The ratio is limited to at least 20% of the track, and the
        /// thumb is never shorter than one row or 18 pixels. With a 370-pixel track, 5 of 10 rows
        /// and offset 5 of a maximum of 5, the thumb is 185 pixels tall and sits at the bottom.
        /// </summary>
        private void DrawListScrollbar(GraphicsDrawer batch, SFML.Game.Framework.Rectangle list, int visibleRows, int rowHeight, int rowGap)
        {
            var totalRows = GetActiveItems().Count;
            // A floor of 1 keeps the division below defined even when no scrolling is possible.
            // This method is only called when items exceed the visible rows.
            var maxScroll = Math.Max(1, totalRows - visibleRows);
            var barWidth = Math.Clamp((int)MathF.Round(6f * UiScale), 5, 8);
            var barRect = new SFML.Game.Framework.Rectangle(
                list.Right - barWidth,
                list.Y,
                barWidth,
                list.Height);
            batch.DrawRectangle(barRect, new Color(210, 224, 240, 120));
            batch.DrawRectangle(barRect, new Color(170, 190, 216, 200), false, 1f);

            var normalized = Math.Clamp((float)scrollOffset / maxScroll, 0f, 1f);
            var thumbHeight = Math.Max(Math.Max(18, rowHeight), (int)(barRect.Height * Math.Clamp((float)visibleRows / Math.Max(visibleRows, totalRows), 0.2f, 1f)));
            var thumbY = barRect.Y + (int)((barRect.Height - thumbHeight) * normalized);
            var thumbRect = new SFML.Game.Framework.Rectangle(barRect.X, thumbY, barRect.Width, thumbHeight);
            batch.DrawRectangle(thumbRect, new Color(92, 138, 198, 190));
            batch.DrawRectangle(thumbRect, new Color(54, 116, 182, 220), false, 1f);
        }

        /// <summary>
        /// Width that rows give up to the scrollbar: nothing when every item fits, otherwise gap
        /// plus width. At scale 1 that is 6 + 16 = 22 pixels, wider than the 6-pixel bar, so rows
        /// keep clear of it.
        /// </summary>
        private int GetListRightPadding(int visibleRows, int totalRows)
        {
            if (totalRows <= visibleRows)
            {
                return 0;
            }

            var gap = Math.Clamp((int)MathF.Round(6f * UiScale), 5, 8);
            var width = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 20);
            return gap + width;
        }

        /// <summary>
        /// Only sets the flag. Update then advances the close animation and calls FinalizeClose
        /// when ShouldFinalizePopupClose allows it.
        /// </summary>
        private void BeginClose()
        {
            closing = true;
        }

        /// <summary>
        /// The popup is removed first and the caller's callback runs afterwards.
        /// </summary>
        private void FinalizeClose()
        {
            GameApp.ClosePopup(this);
            onClosed?.Invoke();
        }

        /// <summary>
        /// Inclusive on all four edges, so a point exactly on the right or bottom edge counts as
        /// inside. The gaps between rows keep two rows from matching the same point.
        /// </summary>
        private static bool Contains(SFML.Game.Framework.Rectangle rect, Vector2 point)
        {
            return point.X >= rect.X
                   && point.X <= rect.X + rect.Width
                   && point.Y >= rect.Y
                   && point.Y <= rect.Y + rect.Height;
        }
    }
}
