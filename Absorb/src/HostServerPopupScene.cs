/*
 * A modal popup that edits a working copy of the host-server settings across two tabs, then hands
 * the confirmed copy to a callback once the closing animation has finished. Update sends each
 * frame's input through a chain of stages that return early: the closing animation, Back, the open
 * game-mode dropdown, a focused text field, mouse clicks and wheel, and finally keyboard or stick
 * navigation and value changes. The active tab decides which field array is live, and
 * selectedIndex, scrollOffset and FieldCount all index into that array. Layout is recomputed from
 * UiScale and the animated popup rectangle on every call, so drawing and mouse hit tests use the
 * same geometry. Numeric edits are clamped to the same ranges that NormalizePending enforces.
 */
using System;
using System.Linq;
using SFML.Game;
using SFML.Game.Framework;
using SFML.Game.Framework.Content;
using SFML.Game.Framework.Graphics;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;
using SFML.Game.Framework.Scene.UI;

namespace Absorb
{
    /// <summary>
    /// Marked as a popup in the constructor; its close is animated and ends in GameApp.ClosePopup.
    /// </summary>
    internal sealed class HostServerPopupScene : AbsorbScene
    {
        /// <summary>
        /// Number of game-mode choices. It must match the cases in GetCurrentModeDropdownIndex,
        /// SetModeFromDropdownIndex and DrawModeDropdown, where indices 0 to 3 map to ffa, teams,
        /// rotation and ranked.
        /// </summary>
        private const int ModeOptionCount = 4;

        /// <summary>
        /// The numeric values double as tab indices, since they are cast to and from
        /// tabsControl.SelectedIndex. The order must therefore follow the SetTabs array in the
        /// constructor.
        /// </summary>
        private enum HostTab
        {
            Details = 0,
            Gameplay = 1
        }

        /// <summary>
        /// Every editable setting. Which ones appear, and in what order, is decided by DetailFields
        /// and GameplayFields, not by these values.
        /// </summary>
        private enum HostField
        {
            ServerName = 0,
            GamePort,
            AdvertiseAddress,
            WorldWidth,
            WorldHeight,
            BotCount,
            PelletCount,
            VirusCount,
            TargetWinMass,
            GameMode
        }

        /// <summary>
        /// Row order for the Details tab; selectedIndex and scrollOffset index into this array
        /// while that tab is active.
        /// </summary>
        private static readonly HostField[] DetailFields =
        {
            HostField.ServerName,
            HostField.GamePort,
            HostField.AdvertiseAddress
        };

        /// <summary>
        /// Seven rows for the Gameplay tab, the only tab that holds GameMode, so the dropdown
        /// rectangle is empty while Details is shown.
        /// </summary>
        private static readonly HostField[] GameplayFields =
        {
            HostField.WorldWidth,
            HostField.WorldHeight,
            HostField.BotCount,
            HostField.PelletCount,
            HostField.VirusCount,
            HostField.TargetWinMass,
            HostField.GameMode
        };

        /// <summary>
        /// Receives the confirmed settings; invoked from FinalizeClosePopup only when the popup was
        /// closed by confirming.
        /// </summary>
        private readonly Action<HostServerSettings> onConfirmHost;
        /// <summary>
        /// Optional; runs on every close, whether confirmed or cancelled, and before onConfirmHost.
        /// </summary>
        private readonly Action onClosed;
        /// <summary>
        /// Working copy edited in place by every field handler; all value changes go here until the
        /// player confirms.
        /// </summary>
        private HostServerSettings pending;
        private HostTab activeTab;
        private int selectedIndex;
        /// <summary>
        /// Index of the first visible row in the active field array, kept between 0 and FieldCount
        /// minus the visible row count.
        /// </summary>
        private int scrollOffset;
        private readonly TabControl tabsControl = new TabControl();
        /// <summary>
        /// Seconds accumulated while the popup is shown, used only to blink the text caret.
        /// </summary>
        private float blinkTime;
        /// <summary>
        /// These four previous axis values are passed by reference to the navigation-step helpers,
        /// so their state carries over from frame to frame.
        /// </summary>
        private float previousStickX;
        private float previousStickY;
        private float previousPovX;
        private float previousPovY;
        /// <summary>
        /// Animation progress shared with the base-class popup animation, rectangle and footer
        /// helpers; it runs toward closing while closing is set.
        /// </summary>
        private float popupAnim;
        private bool closing;
        private bool modeDropdownOpen;
        /// <summary>
        /// The text field that captures typing, or null when none has focus. It is cleared on a tab
        /// switch, on Confirm, or when the selection moves off the field.
        /// </summary>
        private HostField? textInputFocusField;
        /// <summary>
        /// Snapshot taken when the player confirms. It stays null on cancel, which is how
        /// FinalizeClosePopup tells the two kinds of close apart.
        /// </summary>
        private HostServerSettings pendingConfirmedSettings;

        /// <summary>
        /// Uses the smaller of the width and height ratios against 1366x768 so the layout fits both
        /// axes, then clamps to 0.72 to 1.06. A 1280x720 screen gives min(0.937, 0.9375) = 0.937,
        /// and 1920x1080 gives about 1.406, which is clamped to 1.06.
        /// </summary>
        private float UiScale
        {
            get
            {
                return Math.Clamp(Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f), 0.72f, 1.06f);
            }
        }

        public HostServerPopupScene(AbsorbGame game, HostServerSettings initialSettings, Action<HostServerSettings> onConfirmHost, Action onClosed = null) : base(game, "HostServerPopup")
        {
            this.onConfirmHost = onConfirmHost;
            this.onClosed = onClosed;
            // Clones the caller's settings; with no initial settings it falls back to the game's
            // current host settings. NormalizePending then fills blank text and clamps ranges
            // before anything is drawn.
            this.pending = initialSettings?.Clone() ?? game.GetHostServerSettings();
            NormalizePending();

            IsPopup = true;
            // Tab order must match HostTab's values, because the selected tab index is cast
            // straight to HostTab.
            tabsControl.SetTabs(new[] { "Details", "Gameplay" });
            // Draw calls Begin and End around the tab control itself, and tab clicks reach it only
            // through TrySelectAt in HandleMouseClick.
            tabsControl.ManageBeginEnd = false;
            tabsControl.CanFocus = false;
            tabsControl.Theme = TabControlTheme.Classic;
            tabsControl.CornerRadius = 0f;
            // The tab size set here is recomputed from UiScale by ConfigureTabsLayout on every
            // Draw; at scale 0.8 it is 30 * 0.8 = 24.
            tabsControl.TabHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 30);
            tabsControl.TabGap = Math.Clamp((int)MathF.Round(8f * UiScale), 4, 8);
            tabsControl.ShowNavigationArrows = false;
            tabsControl.SelectedFill = new Color(87, 134, 194, 212);
            tabsControl.SelectedBorder = new Color(124, 166, 217, 236);
            tabsControl.SelectedTextColor = new Color(242, 250, 255, 248);
            tabsControl.NormalFill = new Color(18, 28, 42, 0);
            tabsControl.NormalBorder = new Color(164, 183, 208, 212);
            tabsControl.NormalTextColor = new Color(74, 90, 112, 224);
        }

        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // The order of the stages below matters. Each stage returns early, so a closing popup
            // ignores input, Back closes an open dropdown before it can close the popup, and an
            // open dropdown or focused text field takes the navigation input that would otherwise
            // go to the list.
            float dt = ClampDt(frameTime);
            blinkTime += dt;
            popupAnim = UpdatePopupAnimation(popupAnim, dt, closing);

            // While closing, only the animation runs. Once the base helper reports the close is
            // done, FinalizeClosePopup removes the popup and fires the callbacks.
            if (closing)
            {
                if (ShouldFinalizePopupClose(GetPopupRect(), popupAnim))
                    FinalizeClosePopup();

                return;
            }

            // Back with the dropdown open only closes the dropdown and leaves the popup open.
            if (modeDropdownOpen && GameApp.UiBackPressed())
            {
                modeDropdownOpen = false;
                GameApp.PlayUiBackSound();
                return;
            }

            // Back otherwise cancels: pendingConfirmedSettings stays null, so onConfirmHost will
            // not run.
            if (GameApp.UiBackPressed())
            {
                GameApp.PlayUiBackSound();
                BeginClosePopup();
                return;
            }

            // While the dropdown is open, a click, the wheel, vertical or horizontal steps and
            // Confirm all act on the mode choice, and every later stage is skipped.
            if (modeDropdownOpen)
            {
                if (HandleMouseClick())
                    return;

                float wheelDelta = GameApp.RawMouseWheelDelta();
                if (MathF.Abs(wheelDelta) > 0.001f)
                {
                    // Wheel up (a positive delta) moves to the previous option. The index is
                    // clamped, so it stops at FFA and Ranked instead of wrapping.
                    int wheelDir = wheelDelta > 0f ? -1 : 1;
                    int wheelIndex = Math.Clamp(GetCurrentModeDropdownIndex() + wheelDir, 0, ModeOptionCount - 1);
                    SetModeFromDropdownIndex(wheelIndex);
                    GameApp.PlayUiNavigateSound();
                }

                // Horizontal input is used only when there was no vertical step this frame, so
                // either axis moves through the four options.
                int modeStep = GetVerticalStep();
                if (modeStep == 0) modeStep = GetHorizontalStep();
                if (modeStep != 0)
                {
                    int nextModeIndex = Math.Clamp(GetCurrentModeDropdownIndex() + modeStep, 0, ModeOptionCount - 1);
                    SetModeFromDropdownIndex(nextModeIndex);
                    GameApp.PlayUiNavigateSound();
                }

                // The mode was already written to pending while stepping, so Confirm only closes
                // the list.
                if (GameApp.UiConfirmPressed())
                {
                    modeDropdownOpen = false;
                    GameApp.PlayUiConfirmSound();
                }

                return;
            }

            // A focused text field keeps the typed characters, and Confirm here only ends editing
            // instead of confirming the whole popup.
            if (textInputFocusField.HasValue)
            {
                HostField focusField = textInputFocusField.Value;
                HostField[] activeFields = GetActiveFields();
                // Drops focus if the selection no longer points at the focused field, for example
                // after the wheel moved it. Processing then falls through to normal navigation in
                // the same frame.
                if (selectedIndex < 0 || selectedIndex >= FieldCount || activeFields[selectedIndex] != focusField)
                {
                    textInputFocusField = null;
                }
                else
                {
                    HandleMouseScroll();
                    if (HandleMouseClick())
                        return;

                    UpdateFieldTextInput(focusField);
                    if (GameApp.UiConfirmPressed())
                    {
                        textInputFocusField = null;
                        GameApp.PlayUiConfirmSound();
                    }

                    return;
                }
            }

            // Normal list mode. The mouse is handled first, so a click that selects a row uses up
            // the frame.
            HandleMouseScroll();
            if (HandleMouseClick())
                return;

            if (selectedIndex >= 0 && selectedIndex < FieldCount)
            {
                HostField selectedField = GetActiveFields()[selectedIndex];
                // Pressing a letter, digit, space, hyphen, period or Backspace on a selected text
                // field gives it focus. That frame's input is applied at once so the first key is
                // not lost.
                if (IsTextInputField(selectedField) && HasTextInputIntent())
                {
                    textInputFocusField = selectedField;
                    UpdateFieldTextInput(selectedField);
                    return;
                }
            }

            // Vertical steps move the selection and clamp at both ends. EnsureSelectionVisible
            // then scrolls the list so the row stays on screen.
            int verticalStep = GetVerticalStep();
            if (verticalStep != 0)
            {
                selectedIndex = Math.Clamp(selectedIndex + verticalStep, 0, FieldCount - 1);
                EnsureSelectionVisible();
                GameApp.PlayUiNavigateSound();
            }

            // Horizontal steps change the selected value; on GameMode they open the dropdown
            // instead.
            int horizontalStep = GetHorizontalStep();
            if (horizontalStep != 0)
            {
                AdjustSelectedField(horizontalStep);
                GameApp.PlayUiNavigateSound();
            }

            // Typed characters reach the selected row even without focus. UpdateFieldTextInput
            // does nothing for rows other than ServerName and AdvertiseAddress.
            if (selectedIndex < FieldCount)
                UpdateFieldTextInput(GetActiveFields()[selectedIndex]);

            // Confirm toggles the dropdown on the GameMode row and confirms the whole popup on any
            // other row.
            if (GameApp.UiConfirmPressed())
            {
                ActivateSelected();
            }
        }

        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            // Nothing is drawn until the UI font exists, because every row needs it to draw and
            // measure text.
            if (GameApp.UiFont == null)
                return;

            Rectangle popup = GetPopupRect();
            // Tab geometry is refreshed from the current popup rectangle each frame, so the tabs
            // follow the open and close animation.
            ConfigureTabsLayout(popup);

            // The dimming overlay and panel background get their own batch, so they are drawn
            // beneath the tabs and rows.
            batch.Begin();
            batch.DrawRectangle(new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight), new Color(5, 9, 15, 178));
            DrawPopupPanelBackground(batch, popup, 12f, 198, 95);
            batch.End();

            batch.Begin();
            Font uiFont = GameApp.UiFont;
            tabsControl.Font = uiFont;
            tabsControl.FontSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            // Set from activeTab before updating, so tab changes made in Update match what is
            // drawn.
            tabsControl.SelectedIndex = (int)activeTab;
            tabsControl.Update(frameTime);
            tabsControl.Draw(frameTime, batch);

            DrawFields(batch, uiFont);

            // Drawn after the rows so the open list covers the rows beneath it.
            if (modeDropdownOpen)
                DrawModeDropdown(batch, uiFont);
            
            DrawPopupFooterHints(batch, popup, "Create", "Cancel", includeNavigationHint: true, navigationLabel: "Up/Down", navigationIsHorizontal: false, popupAnim, 12f);
            batch.End();
        }

        private void DrawFields(GraphicsDrawer batch, Font uiFont)
        {
            // Row positions here must match GetRowRectForFieldIndex and the hit test in
            // HandleMouseClick. Rows start 5 pixels below the list top and repeat every rowHeight
            // + rowGap pixels.
            Rectangle listRect = GetListRect();
            GetRowMetrics(out int rowHeight, out int rowGap);
            int visibleRows = GetVisibleRowCount();
            int labelSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            int valueSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            bool hasScrollbar = FieldCount > visibleRows;
            int firstRowY = listRect.Y + 5;

            // Only the rows from scrollOffset onward that fit are drawn. For example, 7 Gameplay
            // fields with 5 visible rows and scrollOffset 2 show fields 2 to 6.
            for (int i = 0; i < visibleRows; i++)
            {
                int fieldIndex = scrollOffset + i;
                if (fieldIndex >= FieldCount)
                    break;

                HostField currentField = GetActiveFields()[fieldIndex];

                // Rows are 14 pixels narrower when a scrollbar is needed, so values stay clear of
                // the track drawn at the right edge.
                int scrollbarReserve = hasScrollbar ? 14 : 0;
                Rectangle row = new Rectangle(listRect.X, firstRowY + i * (rowHeight + rowGap), Math.Max(10, listRect.Width - scrollbarReserve), rowHeight);
                bool selected = selectedIndex == fieldIndex;

                if (selected)
                    batch.DrawRectangle(row, new Color(133, 160, 197, 190));

                string label = GetFieldLabel(currentField);
                batch.DrawString(label, uiFont, labelSize, new Vector2(row.X + 11, row.Y + MathF.Max(4f, (row.Height - labelSize) * 0.36f)),
                    selected ? new Color(245, 252, 255, 255) : new Color(56, 69, 88, 230));

                string value = GetFieldValueText(currentField);
                if (currentField == HostField.ServerName || currentField == HostField.AdvertiseAddress)
                {
                    if (selected)
                    {
                        // Each visible or hidden phase of the caret lasts about 0.45 seconds.
                        // blinkTime 0.3 gives (int)0.66 = 0, so the caret shows; 0.5 gives
                        // (int)1.1 = 1, so it is hidden. The caret appears on any selected text
                        // row, focused or not.
                        bool showCaret = ((int)(blinkTime * 2.2f) % 2) == 0;
                        if (showCaret)
                            value += "|";
                    }
                }

                if (currentField == HostField.GameMode)
                {
                    // GameMode is drawn as a boxed value with a chevron. When clipping the text,
                    // 36 pixels are kept free on the right for the chevron.
                    Rectangle modeValueRect = GetModeValueRect(row);
                    batch.DrawRectangle(modeValueRect, selected ? new Color(223, 234, 246, 240) : new Color(241, 247, 255, 210));
                    batch.DrawRectangle(modeValueRect, selected ? new Color(77, 132, 198, 245) : new Color(167, 180, 199, 208), filled: false, thickness: selected ? 1.4f : 1f);

                    string clipped = FitTextByWidth(uiFont, value, valueSize, modeValueRect.Width - 36f);
                    batch.DrawString(clipped, uiFont, valueSize, new Vector2(modeValueRect.X + 10, modeValueRect.Y + MathF.Max(3f, (modeValueRect.Height - valueSize) * 0.35f)),
                        new Color(40, 56, 77, 255));

                    string chevron = modeDropdownOpen ? "^" : "v";
                    int chevronSize = Math.Max(12, valueSize - 1);
                    float chevronWidth = Math.Max(1f, uiFont.MeasureString(chevron, (uint)chevronSize).X);
                    batch.DrawString(chevron, uiFont, chevronSize, new Vector2(modeValueRect.Right - chevronWidth - 10f, modeValueRect.Y + MathF.Max(3f, (modeValueRect.Height - chevronSize) * 0.34f)),
                        new Color(77, 90, 109, 255));
                }
                else
                {
                    // Other values are right-aligned 12 pixels from the row edge and clipped to 53
                    // percent of the row width, leaving the left side for the label.
                    float valueMaxWidth = row.Width * 0.53f;
                    string clipped = FitTextByWidth(uiFont, value, valueSize, valueMaxWidth);
                    float valueWidth = Math.Max(1f, uiFont.MeasureString(clipped, (uint)valueSize).X);
                    float valueX = row.Right - valueWidth - 12f;

                    batch.DrawString(clipped, uiFont, valueSize, new Vector2(valueX, row.Y + MathF.Max(4f, (row.Height - valueSize) * 0.36f)),
                        selected ? new Color(245, 252, 255, 255) : new Color(40, 56, 77, 255));
                }
            }

            if (hasScrollbar)
                DrawScrollbar(batch, listRect, visibleRows, rowHeight, rowGap);
        }

        /// <summary>
        /// Returns true when a left click was used, so Update stops processing that frame. Checks
        /// run in this order: tabs first, then the open dropdown, then list rows.
        /// </summary>
        private bool HandleMouseClick()
        {
            if (!GameApp.RawMouseClickedLeft())
                return false;

            Vector2 mouse = GameApp.MousePosition();
            if (tabsControl.TrySelectAt(new SFML.Game.Framework.Point((int)mouse.X, (int)mouse.Y)))
            {
                // A tab index of 0 or below maps to Details, and anything higher maps to Gameplay.
                SwitchTab(tabsControl.SelectedIndex <= 0 ? HostTab.Details : HostTab.Gameplay);
                GameApp.PlayUiNavigateSound();
                return true;
            }

            if (modeDropdownOpen)
            {
                Rectangle dropdown = GetModeDropdownRect();
                // A click inside the dropdown picks the item under the cursor, if there is one,
                // and closes the list. A click in the padding between items closes it without
                // changing the mode.
                if (Contains(dropdown, mouse))
                {
                    for (int i = 0; i < ModeOptionCount; i++)
                    {
                        Rectangle item = GetModeDropdownItemRect(dropdown, i);
                        if (!Contains(item, mouse))
                            continue;

                        SetModeFromDropdownIndex(i);
                        break;
                    }

                    modeDropdownOpen = false;
                    GameApp.PlayUiConfirmSound();
                    return true;
                }

                // A click outside the open dropdown closes it and still counts as handled, so it
                // does not also select a row.
                modeDropdownOpen = false;
                return true;
            }

            Rectangle listRect = GetListRect();
            if (!Contains(listRect, mouse))
                return false;

            GetRowMetrics(out int rowHeight, out int rowGap);
            // Mirrors the DrawFields layout. With a row step of 45, a click 50 pixels below the
            // first row's top gives local index 1. A click in the gap under a row counts as that
            // row, and the cast truncates toward zero, so the 5-pixel band above the first row
            // maps to 0.
            int localIndex = (int)((mouse.Y - (listRect.Y + 5)) / Math.Max(1, rowHeight + rowGap));
            int clickedIndex = scrollOffset + localIndex;
            // Clicks in the empty part of the list below the last field fall through and are not
            // handled.
            if (clickedIndex < 0 || clickedIndex >= FieldCount)
                return false;

            selectedIndex = clickedIndex;
            EnsureSelectionVisible();

            HostField clickedField = GetActiveFields()[clickedIndex];
            // Clicking a text row focuses it, and clicking any other row removes text focus.
            // Clicking GameMode also opens its dropdown.
            textInputFocusField = IsTextInputField(clickedField) ? clickedField : null;
            if (clickedField == HostField.GameMode)
                modeDropdownOpen = true;
                
            GameApp.PlayUiNavigateSound();

            return true;
        }

        /// <summary>
        /// The wheel moves the selection one row instead of scrolling freely; scrolling follows
        /// from EnsureSelectionVisible. It only reacts while the cursor is over the list.
        /// </summary>
        private void HandleMouseScroll()
        {
            float wheelDelta = GameApp.RawMouseWheelDelta();
            if (MathF.Abs(wheelDelta) < 0.001f)
                return;

            Rectangle listRect = GetListRect();
            Vector2 mouse = GameApp.MousePosition();
            if (!Contains(listRect, mouse))
                return;

            int scrollDir = wheelDelta > 0f ? -1 : 1;
            selectedIndex = Math.Clamp(selectedIndex + scrollDir, 0, FieldCount - 1);
            EnsureSelectionVisible();

            // maxOffset never goes below zero, so a list that fits on screen stays at offset 0.
            int maxOffset = Math.Max(0, FieldCount - GetVisibleRowCount());
            scrollOffset = Math.Clamp(scrollOffset, 0, maxOffset);
        }

        private void AdjustSelectedField(int step)
        {
            if (selectedIndex < 0 || selectedIndex >= FieldCount)
                return;

            AdjustField(GetActiveFields()[selectedIndex], step);
        }

        /// <summary>
        /// Steps are scaled per field and clamped to the same ranges as NormalizePending: port by
        /// 1, world size by 100, pellets by 10, win mass by 25. For example, WorldWidth 23950 plus
        /// one step gives 24050, which is clamped to 24000. Text fields fall through the switch and
        /// are left unchanged.
        /// </summary>
        private void AdjustField(HostField field, int step)
        {
            switch (field)
            {
                case HostField.GamePort:
                    pending.GamePort = Math.Clamp(pending.GamePort + step, 1, 65535);
                    break;
                case HostField.WorldWidth:
                    pending.WorldWidth = Math.Clamp(pending.WorldWidth + step * 100f, 1200f, 24000f);
                    break;
                case HostField.WorldHeight:
                    pending.WorldHeight = Math.Clamp(pending.WorldHeight + step * 100f, 1200f, 24000f);
                    break;
                case HostField.PelletCount:
                    pending.PelletCount = Math.Clamp(pending.PelletCount + step * 10, 50, 4000);
                    break;
                case HostField.BotCount:
                    pending.BotCount = Math.Clamp(pending.BotCount + step, 0, 200);
                    break;
                case HostField.VirusCount:
                    pending.VirusCount = Math.Clamp(pending.VirusCount + step, 0, 500);
                    break;
                case HostField.TargetWinMass:
                    pending.TargetWinMass = Math.Clamp(pending.TargetWinMass + step * 25, 200, 50000);
                    break;
                case HostField.GameMode:
                    modeDropdownOpen = true;
                    break;
            }
        }

        /// <summary>
        /// The server name allows spaces and up to 32 characters; the advertise address allows no
        /// spaces and up to 64 characters. Any other field is ignored, so calling this every frame
        /// on a non-text row has no effect.
        /// </summary>
        private void UpdateFieldTextInput(HostField field)
        {
            switch (field)
            {
                case HostField.ServerName:
                    pending.ServerName = AppendTypedCharacters(pending.ServerName,
                        maxLength: 32,
                        allowLetters: true,
                        allowDigits: true,
                        allowSpace: true,
                        allowDot: true,
                        allowHyphen: true,
                        allowSlash: false,
                        allowColon: false);
                    break;
                case HostField.AdvertiseAddress:
                    pending.AdvertiseAddress = AppendTypedCharacters(pending.AdvertiseAddress,
                        maxLength: 64,
                        allowLetters: true,
                        allowDigits: true,
                        allowSpace: false,
                        allowDot: true,
                        allowHyphen: true,
                        allowSlash: false,
                        allowColon: false);
                    break;
            }
        }

        /// <summary>
        /// Appends this frame's typed characters in order until maxLength is reached, then applies
        /// Backspace once by removing the last character. With maxLength 32 and a 31-character
        /// name, typing two characters keeps only the first. A character typed in the same frame as
        /// Backspace is the one removed. Null input is treated as empty.
        /// </summary>
        private string AppendTypedCharacters(
            string current,
            int maxLength,
            bool allowLetters,
            bool allowDigits,
            bool allowSpace,
            bool allowDot,
            bool allowHyphen,
            bool allowSlash,
            bool allowColon)
        {
            string value = current ?? string.Empty;
            foreach (char c in GameApp.GetTypedCharacters(allowLetters, allowDigits, allowSpace, allowDot, allowHyphen, true, allowSlash, allowColon, true))
            {
                if (value.Length >= maxLength)
                    break;

                value += c;
            }

            if (GameApp.RawKeyPressed(Keys.Back) && value.Length > 0)
                value = value.Substring(0, value.Length - 1);

            return value;
        }

        /// <summary>
        /// Confirm on GameMode only toggles the dropdown, with the navigate sound when opening and
        /// the confirm sound when closing. On any other row it normalizes the working copy,
        /// snapshots it and starts the close animation; FinalizeClosePopup delivers the snapshot.
        /// </summary>
        private void ActivateSelected()
        {
            if (selectedIndex < 0 || selectedIndex >= FieldCount)
                return;

            HostField field = GetActiveFields()[selectedIndex];
            if (field == HostField.GameMode)
            {
                modeDropdownOpen = !modeDropdownOpen;
                if (modeDropdownOpen)
                    GameApp.PlayUiNavigateSound();
                else
                    GameApp.PlayUiConfirmSound();
                return;
            }

            NormalizePending();
            GameApp.PlayUiConfirmSound();
            pendingConfirmedSettings = pending.Clone();
            BeginClosePopup();
        }

        /// <summary>
        /// Maps the stored mode string to its dropdown row, ignoring case. Anything unrecognized,
        /// including null, counts as row 0 (FFA). Only the canonical names are matched, because
        /// NormalizePending has already rewritten aliases such as "team".
        /// </summary>
        private int GetCurrentModeDropdownIndex()
        {
            if (string.Equals(pending.GameMode, "teams", StringComparison.OrdinalIgnoreCase))
                return 1;

            if (string.Equals(pending.GameMode, "rotation", StringComparison.OrdinalIgnoreCase))
                return 2;

            if (string.Equals(pending.GameMode, "ranked", StringComparison.OrdinalIgnoreCase))
                return 3;

            return 0;
        }

        /// <summary>
        /// Inverse of GetCurrentModeDropdownIndex; any index outside 1 to 3 stores ffa.
        /// </summary>
        private void SetModeFromDropdownIndex(int index)
        {
            pending.GameMode = index switch
            {
                1 => "teams",
                2 => "rotation",
                3 => "ranked",
                _ => "ffa"
            };
        }

        /// <summary>
        /// Fills a blank name and address with defaults, clamps every number into the ranges
        /// AdjustField uses, and folds mode aliases to the four canonical names. For example, "
        /// Team " is trimmed and lowered to "team" and stored as teams, while null or an unknown
        /// value becomes ffa. This runs on open and again before confirming.
        /// </summary>
        private void NormalizePending()
        {
            if (string.IsNullOrWhiteSpace(pending.ServerName))
                pending.ServerName = GameApp.DisplayPlayerName + "'s Server";
            if (string.IsNullOrWhiteSpace(pending.AdvertiseAddress))
                pending.AdvertiseAddress = "127.0.0.1";

            pending.GamePort = Math.Clamp(pending.GamePort, 1, 65535);
            pending.WorldWidth = Math.Clamp(pending.WorldWidth, 1200f, 24000f);
            pending.WorldHeight = Math.Clamp(pending.WorldHeight, 1200f, 24000f);
            pending.BotCount = Math.Clamp(pending.BotCount, 0, 200);
            pending.PelletCount = Math.Clamp(pending.PelletCount, 50, 4000);
            pending.VirusCount = Math.Clamp(pending.VirusCount, 0, 500);
            pending.TargetWinMass = Math.Clamp(pending.TargetWinMass, 200, 50000);
            pending.GameMode = pending.GameMode?.Trim().ToLowerInvariant() switch
            {
                "teams" => "teams",
                "team" => "teams",
                "rotation" => "rotation",
                "rotate" => "rotation",
                "ranked" => "ranked",
                "competitive" => "ranked",
                _ => "ffa"
            };
        }

        private string GetFieldLabel(HostField field)
        {
            return field switch
            {
                HostField.ServerName => "Server Name",
                HostField.GamePort => "Game Port",
                HostField.AdvertiseAddress => "Advertise Address",
                HostField.WorldWidth => "World Width",
                HostField.WorldHeight => "World Height",
                HostField.BotCount => "Bot Count",
                HostField.PelletCount => "Pellet Count",
                HostField.VirusCount => "Virus Count",
                HostField.TargetWinMass => "Target Win Mass",
                HostField.GameMode => "Game Mode",
                _ => field.ToString()
            };
        }

        /// <summary>
        /// World sizes are floats but are shown truncated to integers, so 1250.7 shows as 1250.
        /// </summary>
        private string GetFieldValueText(HostField field)
        {
            return field switch
            {
                HostField.ServerName => pending.ServerName,
                HostField.GamePort => pending.GamePort.ToString(),
                HostField.AdvertiseAddress => pending.AdvertiseAddress,
                HostField.WorldWidth => ((int)pending.WorldWidth).ToString(),
                HostField.WorldHeight => ((int)pending.WorldHeight).ToString(),
                HostField.BotCount => pending.BotCount.ToString(),
                HostField.PelletCount => pending.PelletCount.ToString(),
                HostField.VirusCount => pending.VirusCount.ToString(),
                HostField.TargetWinMass => pending.TargetWinMass.ToString(),
                HostField.GameMode => GetModeDisplayName(pending.GameMode),
                _ => string.Empty
            };
        }

        private int GetVerticalStep()
        {
            return GameApp.GetUiVerticalNavigationStep(ref previousStickY, ref previousPovY);
        }

        private int GetHorizontalStep()
        {
            return GameApp.GetUiHorizontalNavigationStep(ref previousStickX, ref previousPovX);
        }

        /// <summary>
        /// Scrolls by the smallest amount needed. With 5 visible rows, offset 0 and selection 6,
        /// the offset becomes 6 - 5 + 1 = 2, which puts the selection on the last visible row.
        /// </summary>
        private void EnsureSelectionVisible()
        {
            if (selectedIndex >= FieldCount)
                return;

            int visibleRows = GetVisibleRowCount();
            if (selectedIndex < scrollOffset)
                scrollOffset = selectedIndex;
            else if (selectedIndex >= scrollOffset + visibleRows)
                scrollOffset = selectedIndex - visibleRows + 1;

            int maxOffset = Math.Max(0, FieldCount - visibleRows);
            scrollOffset = Math.Clamp(scrollOffset, 0, maxOffset);
        }

        /// <summary>
        /// Subtracts the 5-pixel top and bottom padding, then divides by the row step. A 400-pixel
        /// list with a step of 45 gives 390 / 45 = 8 rows. The result is never less than 1.
        /// </summary>
        private int GetVisibleRowCount()
        {
            Rectangle list = GetListRect();
            GetRowMetrics(out int rowHeight, out int rowGap);
            int usable = list.Height - 10;
            int step = Math.Max(1, rowHeight + rowGap);
            return Math.Max(1, usable / step);
        }

        private void GetRowMetrics(out int rowHeight, out int rowGap)
        {
            // At UiScale 1.06 the row is 40, clamped to 38, with a gap of 7. At 0.72 the row is
            // 27, clamped up to 30, with a gap of 5.
            rowHeight = Math.Clamp((int)MathF.Round(38f * UiScale), 30, 38);
            rowGap = Math.Clamp((int)MathF.Round(7f * UiScale), 4, 8);
        }

        private Rectangle GetPopupRect()
        {
            GetRowMetrics(out int rowHeight, out int rowGap);
            // The content height mirrors GetListRect's layout: top padding, tab height, gap, rows
            // plus 24, and bottom padding, with the row count capped at 8. At scale 1 the Details
            // tab asks for 10 + 30 + 8 + (3 * 45 - 7 + 24) + 10 = 210 pixels, and Gameplay asks
            // for 390.
            int contentHeight = 10 + Math.Clamp((int)MathF.Round(30f * UiScale), 24, 30) + 8 + (Math.Clamp(FieldCount, 1, 8) * (rowHeight + rowGap) - rowGap + 24) + 10;
            Rectangle popup = BuildResponsivePopupRect(980f, contentHeight, 520f, 220f, 20f, 18f, 80f);
            // Returns the animated rectangle, so every layout derived from it, including the mouse
            // hit tests, moves with the popup animation.
            return ApplyPopupAnimation(popup, popupAnim, closing);
        }

        /// <summary>
        /// The list area sits under the tabs with the same offsets ConfigureTabsLayout and
        /// GetPopupRect use (10 above the tabs, 8 below) and 12-pixel side margins. Changing only
        /// one of these places misaligns the tabs and rows.
        /// </summary>
        private Rectangle GetListRect()
        {
            Rectangle popup = GetPopupRect();
            int listX = popup.X + 12;
            int tabHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 30);
            int listY = popup.Y + 10 + tabHeight + 8;
            int listWidth = popup.Width - 24;
            int listHeight = popup.Height - (listY - popup.Y) - 10;
            return new Rectangle(listX, listY, listWidth, listHeight);
        }

        /// <summary>
        /// Uses the same row geometry as DrawFields and is used to anchor the mode dropdown. A
        /// field scrolled above the view gives a negative localIndex and a rectangle above the
        /// list.
        /// </summary>
        private Rectangle GetRowRectForFieldIndex(int fieldIndex)
        {
            Rectangle listRect = GetListRect();
            GetRowMetrics(out int rowHeight, out int rowGap);
            int localIndex = fieldIndex - scrollOffset;

            bool hasScrollbar = FieldCount > GetVisibleRowCount();
            int scrollbarReserve = hasScrollbar ? 14 : 0;
            return new Rectangle(listRect.X, listRect.Y + 5 + localIndex * (rowHeight + rowGap), Math.Max(10, listRect.Width - scrollbarReserve), rowHeight);
        }

        private static bool IsNumericField(HostField field)
        {
            return field == HostField.GamePort
                || field == HostField.WorldWidth
                || field == HostField.WorldHeight
                || field == HostField.BotCount
                || field == HostField.PelletCount
                || field == HostField.VirusCount
                || field == HostField.TargetWinMass;
        }

        private static bool IsTextInputField(HostField field)
        {
            return field == HostField.ServerName || field == HostField.AdvertiseAddress;
        }

        /// <summary>
        /// Only character-producing keys and Backspace start editing, so navigation keys on a text
        /// row still move the selection.
        /// </summary>
        private bool HasTextInputIntent()
        {
            if (GameApp.RawKeyPressed(Keys.Back) || GameApp.RawKeyPressed(Keys.Space) || GameApp.RawKeyPressed(Keys.Hyphen) || GameApp.RawKeyPressed(Keys.Period))
                return true;

            for (Keys key = Keys.A; key <= Keys.Z; key++)
            {
                if (GameApp.RawKeyPressed(key)) return true;
            }

            Keys[] digitKeys = 
            {
                Keys.Num0, Keys.Num1, Keys.Num2, Keys.Num3, Keys.Num4,
                Keys.Num5, Keys.Num6, Keys.Num7, Keys.Num8, Keys.Num9,
                Keys.Numpad0, Keys.Numpad1, Keys.Numpad2, Keys.Numpad3, Keys.Numpad4,
                Keys.Numpad5, Keys.Numpad6, Keys.Numpad7, Keys.Numpad8, Keys.Numpad9
            };

            if (digitKeys.Any(GameApp.RawKeyPressed)) return true;
            return false;
        }

        /// <summary>
        /// The thumb height is the visible fraction of the fields, at least 20 percent of the track
        /// and at least 20 pixels. Its position is scrollOffset divided by its maximum. With 7
        /// fields, 5 visible and offset 1, pos is 1 / 2 = 0.5, and the thumb is 5/7 of the track,
        /// placed halfway down the remaining space.
        /// </summary>
        private void DrawScrollbar(GraphicsDrawer batch, Rectangle listRect, int visibleRows, int rowHeight, int rowGap)
        {
            int visibleHeight = Math.Max(1, visibleRows * (rowHeight + rowGap) - rowGap);
            Rectangle track = new Rectangle(listRect.Right - 10, listRect.Y + 5, 5, Math.Min(visibleHeight, listRect.Height - 10));
            batch.DrawRectangleRounded(track, 3f, new Color(209, 218, 229, 196), filled: true);

            // The floor of 1 keeps the division defined even when every field fits.
            int maxOffset = Math.Max(1, FieldCount - visibleRows);
            float pos = Math.Clamp((float)scrollOffset / (float)maxOffset, 0f, 1f);
            int thumbHeight = Math.Max(20, (int)(track.Height * Math.Clamp((float)visibleRows / (float)FieldCount, 0.2f, 1f)));
            int thumbY = track.Y + (int)((track.Height - thumbHeight) * pos);
            Rectangle thumb = new Rectangle(track.X, thumbY, track.Width, thumbHeight);
            batch.DrawRectangleRounded(thumb, 3f, new Color(92, 146, 212, 220), filled: true);
        }

        /// <summary>
        /// Returns an empty rectangle when GameMode is not on the active tab, so hit tests against
        /// it fail. Otherwise the list opens 4 pixels below the mode box but is pulled up so that
        /// its bottom never goes past the list bottom.
        /// </summary>
        private Rectangle GetModeDropdownRect()
        {
            HostField[] activeFields = GetActiveFields();
            int modeIndex = System.Array.IndexOf(activeFields, HostField.GameMode);
            if (modeIndex < 0)
                return new Rectangle(0, 0, 0, 0);

            Rectangle row = GetRowRectForFieldIndex(modeIndex);
            Rectangle modeValue = GetModeValueRect(row);
            int width = modeValue.Width;
            int height = Math.Clamp((int)MathF.Round(134f * UiScale), 98, 172);
            int x = modeValue.X;
            int y = Math.Min(row.Bottom + 4, GetListRect().Bottom - height);
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// A right-aligned box 10 pixels in from the row edge, 240 wide at scale 1, and centred
        /// vertically; a 38-pixel row gives a height of 30 at a y offset of 4.
        /// </summary>
        private Rectangle GetModeValueRect(Rectangle row)
        {
            int width = Math.Clamp((int)MathF.Round(240f * UiScale), 164, 240);
            int height = Math.Max(24, row.Height - 8);
            int x = row.Right - width - 10;
            int y = row.Y + (row.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Splits the dropdown, minus 6 pixels of padding at top and bottom, into four equal slots,
        /// and stretches the last slot to the padding edge to absorb rounding. At scale 1 the
        /// dropdown is 134 high, so slots are 122 / 4 = 30. Item 0 is 28 high at y + 6, and the
        /// last item spans y + 96 to y + 128, giving 30 after the 2-pixel spacing.
        /// </summary>
        private Rectangle GetModeDropdownItemRect(Rectangle dropdown, int index)
        {
            int availableHeight = Math.Max(3, dropdown.Height - 12);
            int itemHeight = Math.Max(22, availableHeight / ModeOptionCount);
            int itemY = dropdown.Y + 6 + index * itemHeight;
            int maxBottom = dropdown.Bottom - 6;
            int itemHeightClamped = index >= ModeOptionCount - 1 ? maxBottom - itemY : itemHeight;
            return new Rectangle(dropdown.X + 6, itemY, dropdown.Width - 12, Math.Max(18, itemHeightClamped - 2));
        }

        /// <summary>
        /// The option labels must equal the strings GetModeDisplayName returns, because the
        /// highlighted item is found by comparing display names.
        /// </summary>
        private void DrawModeDropdown(GraphicsDrawer batch, Font uiFont)
        {
            Rectangle dropdown = GetModeDropdownRect();
            batch.DrawRectangleRounded(dropdown, 7f, new Color(244, 250, 255, 252), filled: true);
            batch.DrawRectangleRounded(dropdown, 7f, new Color(157, 171, 190, 232), filled: false, thickness: 1.2f);

            string current = GetModeDisplayName(pending.GameMode);
            Vector2 mouse = GameApp.MousePosition();

            for (int i = 0; i < ModeOptionCount; i++)
            {
                string option = i switch
                {
                    1 => "Teams v Teams",
                    2 => "Rotation",
                    3 => "Ranked (FFA)",
                    _ => "FFA"
                };

                Rectangle itemRect = GetModeDropdownItemRect(dropdown, i);
                bool selected = string.Equals(current, option, StringComparison.OrdinalIgnoreCase);
                // Hover follows the live mouse position each frame, independent of the current
                // mode.
                bool hover = Contains(itemRect, mouse);

                Color fill = selected
                    ? new Color(214, 229, 247, 252)
                    : hover
                        ? new Color(230, 240, 252, 244)
                        : new Color(242, 248, 255, 220);
                Color border = selected
                    ? new Color(84, 151, 228, 242)
                    : hover
                        ? new Color(129, 168, 216, 224)
                        : new Color(173, 187, 208, 214);

                batch.DrawRectangleRounded(itemRect, 5f, fill, filled: true);
                batch.DrawRectangleRounded(itemRect, 5f, border, filled: false, thickness: selected ? 1.5f : 1f);

                int size = Math.Clamp((int)MathF.Round(16f * UiScale), 12, 17);
                batch.DrawString(option, uiFont, size, new Vector2(itemRect.X + 10, itemRect.Y + MathF.Max(3f, (itemRect.Height - size) * 0.33f)),
                    new Color(43, 58, 79, 255));
            }
        }

        /// <summary>
        /// Accepts the same aliases as NormalizePending, so it names a mode correctly even before
        /// normalization. Null or blank shows FFA.
        /// </summary>
        private static string GetModeDisplayName(string gameMode)
        {
            string normalized = string.IsNullOrWhiteSpace(gameMode)
                ? "ffa"
                : gameMode.Trim().ToLowerInvariant();

            return normalized switch
            {
                "teams" => "Teams v Teams",
                "team" => "Teams v Teams",
                "rotation" => "Rotation",
                "rotate" => "Rotation",
                "ranked" => "Ranked (FFA)",
                "competitive" => "Ranked (FFA)",
                _ => "FFA"
            };
        }

        /// <summary>
        /// Returns the text unchanged when it fits. Otherwise it drops one character at a time from
        /// the end and appends "..." until the result fits, falling back to "..." alone. Blank text
        /// returns empty. Each attempt measures again, so a long string costs one measurement per
        /// removed character.
        /// </summary>
        private static string FitTextByWidth(Font font, string value, int size, float maxWidth)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            if (font.MeasureString(value, (uint)size).X <= maxWidth)
                return value;

            string result = value;
            while (result.Length > 1)
            {
                result = result.Substring(0, result.Length - 1);
                string candidate = result + "...";
                if (font.MeasureString(candidate, (uint)size).X <= maxWidth)
                    return candidate;
            }

            return "...";
        }

        /// <summary>
        /// All four edges are inclusive, so a point on the right or bottom edge counts as inside.
        /// </summary>
        private static bool Contains(Rectangle rect, Vector2 point)
        {
            return point.X >= rect.X
                && point.X <= rect.X + rect.Width
                && point.Y >= rect.Y
                && point.Y <= rect.Y + rect.Height;
        }

        /// <summary>
        /// Returns the shared static arrays directly; callers only read them.
        /// </summary>
        private HostField[] GetActiveFields()
        {
            return activeTab == HostTab.Details
                ? DetailFields
                : GameplayFields;
        }

        /// <summary>
        /// Either 3 (Details) or 7 (Gameplay), depending on the active tab.
        /// </summary>
        private int FieldCount => GetActiveFields().Length;

        /// <summary>
        /// Keeps the selected row number where possible, clamped to the new tab, so row 6 on
        /// Gameplay becomes row 2 on Details. Scrolling resets to the top, and the dropdown and
        /// text focus are cleared because they refer to rows of the old tab.
        /// </summary>
        private void SwitchTab(HostTab tab)
        {
            if (activeTab == tab)
                return;

            activeTab = tab;
            tabsControl.SelectedIndex = (int)activeTab;
            selectedIndex = Math.Clamp(selectedIndex, 0, Math.Max(0, FieldCount - 1));
            scrollOffset = 0;
            modeDropdownOpen = false;
            textInputFocusField = null;
        }

        /// <summary>
        /// Centres the two tabs horizontally. At scale 1 they are 156 wide with an 8-pixel gap, 320
        /// in all, so a 980-wide popup starts them 330 pixels in. Max(0) keeps them at the left
        /// edge when the popup is narrower than the tabs.
        /// </summary>
        private void ConfigureTabsLayout(Rectangle popup)
        {
            int tabHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 30);
            int tabGap = Math.Clamp((int)MathF.Round(8f * UiScale), 4, 8);
            int tabWidth = Math.Clamp((int)MathF.Round(156f * UiScale), 118, 180);
            int totalW = tabWidth * 2 + tabGap;
            int startX = popup.X + Math.Max(0, (popup.Width - totalW) / 2);

            tabsControl.TabHeight = tabHeight;
            tabsControl.TabGap = tabGap;
            tabsControl.TabWidth = tabWidth;
            tabsControl.Position = new SFML.Game.Framework.Point(startX, popup.Y + 10);
        }

        /// <summary>
        /// Only sets the flag. The popup stays until the animation ends and Update calls
        /// FinalizeClosePopup.
        /// </summary>
        private void BeginClosePopup()
        {
            closing = true;
        }

        /// <summary>
        /// Takes and clears the confirmed snapshot before closing, then runs onClosed, then runs
        /// onConfirmHost only if the player confirmed. A cancel therefore never reaches
        /// onConfirmHost.
        /// </summary>
        private void FinalizeClosePopup()
        {
            HostServerSettings applied = pendingConfirmedSettings;
            pendingConfirmedSettings = null;
            GameApp.ClosePopup(this);
            onClosed?.Invoke();

            if (applied != null)
                onConfirmHost(applied);
        }
    }
}
