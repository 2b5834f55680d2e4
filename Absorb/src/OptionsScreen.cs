/*
 * Options popup that copies the game's configured settings into local fields, lets the player edit
 * them across four tabs with keyboard, controller or mouse, and writes them back when saving.
 * Update runs once per frame: it advances the panel and toggle animations, then offers input to a
 * chain of handlers (binding capture, the animation-smoothing combo box, the mouse, an open
 * dropdown, the save shortcut, back, tab switching, row navigation), and the first handler that
 * uses the input ends the frame. Draw and the mouse handler both rebuild every rectangle from the
 * screen size, UiScale, the active tab and that tab's scroll offset, so what is drawn and what is
 * clicked always line up. Closing saves first, plays the popup's closing animation, and only then
 * runs a stored close action.
 */
namespace Absorb
{
    using SFML.Game.Framework;
    using SFML.Game.Framework.Content;
    using SFML.Game.Framework.Graphics;
    using SFML.Game.Framework.Input.Devices;
    using static Absorb.AbsorbGame;
    using SFML.Game.Framework.Scene.UI;
    using GameColor = SFML.Game.Framework.Color;
    using GameScene = SFML.Game.Framework.Scene.Scene;
    using GameTime = SFML.Game.Framework.GameTime;

    /// <summary>
    /// Edits a working copy of the settings; resolution, window mode, video, gameplay and audio
    /// values reach the game only through SaveSettings, while key, controller and mouse bindings
    /// are written to the game as soon as UpdateBindingCapture reads a press.
    /// </summary>
    internal sealed class OptionsScreen : AbsorbScene
    {
        public override bool NeedsBlurBackdrop => true;
        /// <summary>
        /// The numeric values double as indexes into TabNames, rowScrollByTab and
        /// tabsControl.SelectedIndex, so the order here must stay in step with TabNames.
        /// </summary>
        private enum OptionsTab
        {
            Video,
            Gameplay,
            Audio,
            Input
        }

        /// <summary>
        /// Names the device a binding chip or a pending capture refers to; IsBindingDeviceSupported
        /// decides for each action which of these may be bound.
        /// </summary>
        private enum BindingDevice
        {
            Keyboard,
            Controller,
            Mouse
        }

        /// <summary>
        /// Scales layout against a 1366x768 reference, using whichever axis is tighter, then
        /// clamps. For example, 1920x1080 gives min(1.405, 1.406), which clamps to 1.1; 1024x600
        /// gives min(0.75, 0.78) = 0.75; 800x600 gives 0.586, which clamps up to 0.72.
        /// </summary>
        private float UiScale => Math.Clamp(
            Math.Min(GameApp.ScreenWidth / 1366f, GameApp.ScreenHeight / 768f),
            0.72f,
            1.1f);

        /// <summary>
        /// Its length sets the number of tabs, the size of rowScrollByTab and the wrap-around
        /// modulus in NextTab and PreviousTab.
        /// </summary>
        private static readonly string[] TabNames = { "Video", "Gameplay", "Audio", "Input" };
        /// <summary>
        /// Parallel to MsaaOptionValues: the label at index i is shown for the value at index i,
        /// and selectedMsaaIndex indexes both arrays.
        /// </summary>
        private static readonly string[] MsaaOptionLabels = { "x2", "x4", "x6", "x8" };
        /// <summary>
        /// msaaAmount is always set from this table by index, so after construction it only ever
        /// holds one of these four values.
        /// </summary>
        private static readonly float[] MsaaOptionValues = { 0.25f, 0.50f, 0.75f, 1.00f };
        /// <summary>
        /// Indexed by the integer value of ResulotionMode; the code casts selectedWindowMode to
        /// int, clamps it into 0..2 and casts dropdown rows back, so the enum's first three values
        /// must follow this order.
        /// </summary>
        private static readonly string[] WindowModeLabels = { "Windowed", "Fullscreen", "Borderless" };
        /// <summary>
        /// Parallel to AnimationSmoothingValues; these strings fill the combo box, and the combo's
        /// selected index is mapped back to a mode through the same index.
        /// </summary>
        private static readonly string[] AnimationSmoothingLabels = { "Snappy", "Balenced", "Ultra-smooth" };
        /// <summary>
        /// SaveSettings turns selectedAnimationSmoothingIndex into a mode through this table, and
        /// FindAnimationSmoothingIndex goes the other way when the screen opens.
        /// </summary>
        private static readonly AnimationSmoothingMode[] AnimationSmoothingValues =
        {
            AnimationSmoothingMode.Snappy,
            AnimationSmoothingMode.Balanced,
            AnimationSmoothingMode.UltraSmooth
        };

        /// <summary>
        /// Shared palette for value boxes, binding chips, dropdowns and the combo box; the Accent
        /// colours mark the selected row's control.
        /// </summary>
        private static readonly GameColor ControlFill = new(235, 243, 252, 240);
        private static readonly GameColor ControlBorder = new(164, 182, 206, 224);
        private static readonly GameColor ControlAccentFill = new(93, 128, 170, 244);
        private static readonly GameColor ControlAccentBorder = new(70, 108, 155, 244);
        private static readonly GameColor ControlText = new(50, 62, 79, 244);
        private static readonly GameColor ControlTextOnAccent = new(246, 252, 255, 248);

        /// <summary>
        /// Captured once in the constructor; selectedResolutionIndex and resolutionScrollIndex are
        /// both indexes into this list.
        /// </summary>
        private readonly IReadOnlyList<(int Width, int Height)> supportedResolutions;
        /// <summary>
        /// Input tab rows map one to one onto this array, so row i always edits the action at index
        /// i.
        /// </summary>
        private AbsorbGame.ControlAction[] GetActiveInputActions() => inputActions;
        /// <summary>
        /// Row order of the Input tab; its 12 entries match the literal bound of 12 used in
        /// GetControlDescription.
        /// </summary>
        private readonly AbsorbGame.ControlAction[] inputActions = new[]
        {
            AbsorbGame.ControlAction.UiNavigateLeft,
            AbsorbGame.ControlAction.UiNavigateRight,
            AbsorbGame.ControlAction.UiNavigateDown,
            AbsorbGame.ControlAction.UiNavigateUp,
            AbsorbGame.ControlAction.UiBack,
            AbsorbGame.ControlAction.Split,
            AbsorbGame.ControlAction.Eject,
            AbsorbGame.ControlAction.Scoreboard,
            AbsorbGame.ControlAction.MusicPlay,
            AbsorbGame.ControlAction.MusicStop,
            AbsorbGame.ControlAction.MusicPrevious,
            AbsorbGame.ControlAction.MusicNext
        };

        /// <summary>
        /// Used both to draw the tab headers and to hit-test tab clicks; it does not manage the
        /// drawer's Begin/End and never takes focus, so keyboard focus stays with the rows.
        /// </summary>
        private readonly TabControl tabsControl = new();
        /// <summary>
        /// Value control for Gameplay row 2; it is repositioned and restyled every frame in
        /// ConfigureAnimationSmoothingCombo.
        /// </summary>
        private readonly ComboBox animationSmoothingCombo = new();

        private OptionsTab activeTab = OptionsTab.Video;
        /// <summary>
        /// Shown at the bottom of the panel when not blank; the binding flow sets it and a save
        /// clears it.
        /// </summary>
        private string statusText = "";

        /// <summary>
        /// One index shared by all tabs, not stored per tab; ClampSelectionToTab pulls it back into
        /// range after a tab change.
        /// </summary>
        private int selectedRowIndex;
        /// <summary>
        /// Index into supportedResolutions, changed live while the dropdown is browsed and applied
        /// only on save.
        /// </summary>
        private int selectedResolutionIndex;
        private bool resolutionDropdownOpen;
        /// <summary>
        /// Index of the first resolution shown in the dropdown window; kept within 0..Count-visible
        /// by EnsureResolutionVisible and by the draw and mouse code.
        /// </summary>
        private int resolutionScrollIndex;
        private const int ResolutionDropdownMaxVisibleItems = 8;
        /// <summary>
        /// Used as the item pitch for all three dropdowns and as the combo box's item height; each
        /// item is drawn 28 px tall, leaving a 2 px gap.
        /// </summary>
        private const int ResolutionDropdownRowHeight = 30;
        private int selectedMsaaIndex;
        private int selectedAnimationSmoothingIndex;
        /// <summary>
        /// At most one of the three dropdown flags is set at a time, because every opening path
        /// clears the other two.
        /// </summary>
        private bool msaaDropdownOpen;
        private bool windowModeDropdownOpen;
        /// <summary>
        /// Working copy of the window mode; SaveSettings compares it with the configured mode to
        /// decide whether a restart prompt is needed.
        /// </summary>
        private ResulotionMode selectedWindowMode;

        private bool vSyncEnabled;
        private bool entityShadowsEnabled;
        private bool entityBordersEnabled;
        private bool waveMotionEnabled;
        private bool miniMapEnabled;
        /// <summary>
        /// Network and FPS stats have no row on any tab; they are read in the constructor and
        /// passed back unchanged by SaveSettings so a save keeps them as they were.
        /// </summary>
        private bool networkStatsEnabled;
        private bool fpsStatsEnabled;

        private float msaaAmount;
        private float masterVolume;
        private float sfxVolume;
        private bool backgroundSongsEnabled;

        /// <summary>
        /// Knob positions from 0 (off) to 1 (on), eased toward the matching bool by
        /// UpdateToggleAnimations so switches slide instead of jumping.
        /// </summary>
        private float vSyncToggleVisual;
        private float entityShadowsToggleVisual;
        private float entityBordersToggleVisual;
        private float waveMotionToggleVisual;
        private float miniMapToggleVisual;
        private float backgroundSongsToggleVisual;

        /// <summary>
        /// Non-null while the screen is waiting for a press to bind; while set, Update hands every
        /// frame to UpdateBindingCapture and nothing else reacts.
        /// </summary>
        private ControlAction? waitingBindingAction;
        private BindingDevice waitingBindingDevice = BindingDevice.Keyboard;
        private BindingDevice selectedBindingDevice = BindingDevice.Keyboard;
        /// <summary>
        /// Seconds left before UpdateBindingCapture starts reading presses; StartBindingForAction
        /// sets it to 0.12.
        /// </summary>
        private float bindingCaptureDelay;

        /// <summary>
        /// Previous stick and POV readings are passed by ref to the game's navigation-step helpers,
        /// which keep them between frames to turn held analog input into single steps.
        /// </summary>
        private float previousStickX;
        private float previousStickY;
        private float previousPovX;
        private float previousPovY;
        /// <summary>
        /// Scroll offset of the row list for each tab, indexed by (int)activeTab, so each tab keeps
        /// its own position when the player switches away and back.
        /// </summary>
        private readonly int[] rowScrollByTab = new int[TabNames.Length];
        /// <summary>
        /// Open/close progress fed to the base popup helpers for the overlay alpha, panel rectangle
        /// and content fade.
        /// </summary>
        private float panelAnim;
        private float panelHeightAnimated;
        /// <summary>
        /// False until the first Update, which snaps panelHeightAnimated to the target height so
        /// the panel does not grow from zero.
        /// </summary>
        private bool panelHeightInitialized;
        private bool closing;
        /// <summary>
        /// Run once by Update after the closing animation ends; it is set only by BeginCloseToMenu.
        /// </summary>
        private Action? pendingCloseAction;
        private bool draggingSlider;
        /// <summary>
        /// -1 when no slider is being dragged; a drag belongs to the tab stored in
        /// draggingSliderTab and is applied only while that tab is active.
        /// </summary>
        private int draggingSliderRow = -1;
        private OptionsTab draggingSliderTab;
        /// <summary>
        /// Invoked after ClosePopup when the screen closes as a popup, so the caller can react to
        /// the close.
        /// </summary>
        private readonly Action? closedCallback;

        /// <summary>
        /// Copies every configured value into the working fields and sets the derived indexes;
        /// nothing is written back to the game here.
        /// </summary>
        public OptionsScreen(AbsorbGame game, Action? onClosed = null) : base(game, "Options")
        {
            closedCallback = onClosed;
            supportedResolutions = game.GetSupportedResolutions();
            // Binding chips start on the controller when one is connected;
            // GetVisibleBindingDevices shows the controller chip in the same case.
            selectedBindingDevice = game.ControllerConnected ? BindingDevice.Controller : BindingDevice.Keyboard;
            // Marks the screen as a popup, which picks the darkening overlay in Draw and the
            // ClosePopup path when closing.
            IsPopup = true;

            tabsControl.SetTabs(TabNames);
            tabsControl.ManageBeginEnd = false;
            tabsControl.CanFocus = false;
            tabsControl.Theme = TabControlTheme.Classic;
            // Each smoothing label is added as both the text and the value of a combo item, in the
            // same order as AnimationSmoothingValues.
            animationSmoothingCombo.ClearItems();
            foreach (var label in AnimationSmoothingLabels)
                animationSmoothingCombo.AddItem(label, label);
            animationSmoothingCombo.CanFocus = true;
            animationSmoothingCombo.MaxVisibleItems = AnimationSmoothingLabels.Length;
            animationSmoothingCombo.ItemHeight = ResolutionDropdownRowHeight;
            animationSmoothingCombo.DrawDropDownShadow = true;

            selectedWindowMode = game.ConfiguredWindowMode;
            vSyncEnabled = game.ConfiguredVSync;
            entityShadowsEnabled = game.ConfiguredEntityShadows;
            entityBordersEnabled = game.ConfiguredEntityBorders;
            waveMotionEnabled = game.ConfiguredWaveMotion;
            miniMapEnabled = game.ConfiguredMiniMap;
            networkStatsEnabled = game.ConfiguredNetworkStats;
            fpsStatsEnabled = game.ConfiguredFpsStats;

            msaaAmount = game.ConfiguredMsaaAmount;
            // Snaps the configured amount to the nearest table entry. For example, 0.6 is 0.35,
            // 0.10, 0.15 and 0.40 away from the four values, so index 1 wins and msaaAmount
            // becomes 0.50; since SaveSettings compares against the configured value, a saved
            // amount that was off the table counts as changed.
            selectedMsaaIndex = FindMsaaIndex(msaaAmount);
            msaaAmount = MsaaOptionValues[selectedMsaaIndex];
            selectedAnimationSmoothingIndex = FindAnimationSmoothingIndex(game.ConfiguredAnimationSmoothing);
            // The combo box's index is seeded here and re-synchronised every frame by
            // ConfigureAnimationSmoothingCombo.
            animationSmoothingCombo.SelectedIndex = selectedAnimationSmoothingIndex;
            masterVolume = game.ConfiguredMasterVolume;
            sfxVolume = game.ConfiguredSfxVolume;
            backgroundSongsEnabled = game.ConfiguredBackgroundSongs;

            // Visuals start exactly at the saved state so no switch animates when the screen
            // opens.
            vSyncToggleVisual = vSyncEnabled ? 1f : 0f;
            entityShadowsToggleVisual = entityShadowsEnabled ? 1f : 0f;
            entityBordersToggleVisual = entityBordersEnabled ? 1f : 0f;
            waveMotionToggleVisual = waveMotionEnabled ? 1f : 0f;
            miniMapToggleVisual = miniMapEnabled ? 1f : 0f;
            backgroundSongsToggleVisual = backgroundSongsEnabled ? 1f : 0f;

            // Picks the exact configured resolution or, if it is not in the list, the closest one.
            selectedResolutionIndex = FindResolutionIndex(game.ConfiguredWidth, game.ConfiguredHeight);
            // Opens the dropdown window three items above the selection, for example scroll 7 for
            // index 10; EnsureResolutionVisible and the dropdown drawing clamp it later if the
            // list is short.
            resolutionScrollIndex = Math.Max(0, selectedResolutionIndex - 3);
        }

        /// <summary>
        /// Per-frame input and animation; every branch that handles input returns, so at most one
        /// kind of input is handled per frame.
        /// </summary>
        public override void Update(GameTime frameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // While another screen has focus, even the animations stop.
            if (otherScreenHasFocus)
                return;

            var dt = ClampDt(frameTime);
            // The panel height is updated before the popup animation so that GetPanelRect, which
            // the close check uses, sees this frame's height.
            UpdatePanelHeightAnimation(dt);
            panelAnim = UpdatePopupAnimation(panelAnim, dt, closing);
            // While closing, no input is read; the stored action runs once, only after the base
            // class reports the closing animation finished.
            if (closing)
            {
                if (!ShouldFinalizePopupClose(GetPanelRect(), panelAnim))
                    return;

                // The field is cleared before the action is invoked, so a second Update during or
                // after the scene change cannot run it again.
                var closeAction = pendingCloseAction;
                pendingCloseAction = null;
                closeAction?.Invoke();
                return;
            }

            UpdateToggleAnimations(dt);

            // Keeps the Input tab's row index and chip choice valid each frame, since a controller
            // can connect or disconnect while the screen is open and change which chip is shown.
            if (activeTab == OptionsTab.Input)
            {
                ClampSelectionToTab();
                EnsureSelectedBindingDeviceSupported();
            }
            EnsureSelectedRowVisible();

            // A pending binding takes all input, so navigation, save and back do not fire while a
            // key or button is being captured.
            if (waitingBindingAction.HasValue)
            {
                UpdateBindingCapture(dt);
                return;
            }

            // The combo box goes first so its clicks and keys are not also handled by the generic
            // mouse and row code.
            if (HandleAnimationSmoothingComboInput(frameTime))
                return;

            if (HandleMouseInteraction())
                return;

            // While a keyboard or controller dropdown is open, navigation keys move through its
            // items instead of the rows.
            if (resolutionDropdownOpen || windowModeDropdownOpen || msaaDropdownOpen)
            {
                UpdateDropdownNavigation();
                return;
            }

            // Checked before back, so a save press never also closes the screen in the same frame.
            if (IsSaveShortcutPressed())
            {
                SaveSettings();
                return;
            }

            // Back also saves, because BeginCloseToMenu calls SaveSettings before the closing
            // animation starts.
            if (GameApp.UiBackPressed())
            {
                BeginCloseToMenu();
                return;
            }

            bool tabChanged = false;
            // Q and E, or the bumpers, cycle tabs with wrap-around through NextTab and
            // PreviousTab.
            if (GameApp.KeyPressed(Keys.Q) ||
                    (GameApp.ControllerConnected && GameApp.ControllerPressed(SFML.Game.Framework.Input.Devices.ControllerButton.LBumper)))
            {
                activeTab = PreviousTab(activeTab);
                tabChanged = true;
            }
            else if (GameApp.KeyPressed(Keys.E) ||
                     (GameApp.ControllerConnected && GameApp.ControllerPressed(SFML.Game.Framework.Input.Devices.ControllerButton.RBumper)))
            {
                activeTab = NextTab(activeTab);
                tabChanged = true;
            }

            // After a tab switch the old row index may be past the new tab's last row, so it is
            // clamped, scrolled into view, and the frame ends before any row navigation.
            if (tabChanged)
            {
                ClampSelectionToTab();
                EnsureSelectedRowVisible();
                GameApp.PlayUiNavigateSound();
                return;
            }

            var step = GetVerticalStep();
            if (step != 0)
            {
                var total = GetTotalSelectableRows();
                // Row movement clamps instead of wrapping: on the six-row Video tab, pressing down
                // on row 5 stays on row 5.
                selectedRowIndex = Math.Clamp(selectedRowIndex + step, 0, total - 1);
                if (activeTab == OptionsTab.Input)
                    EnsureSelectedBindingDeviceSupported();
                EnsureSelectedRowVisible();
                GameApp.PlayUiNavigateSound();
            }

            var horizontalStep = GetHorizontalStep();
            if (horizontalStep != 0)
            {
                var controlRows = GetControlRowCount();
                // On the Input tab left and right move between binding chips; elsewhere they
                // change the selected row's value.
                if (activeTab == OptionsTab.Input && selectedRowIndex >= 0 && selectedRowIndex < controlRows)
                    MoveSelectedBindingDevice(horizontalStep);
                else
                    AdjustSelectedValueWithStep(horizontalStep);
            }

            // Confirm runs after any navigation in the same frame, so it acts on the newly
            // selected row.
            if (GameApp.UiConfirmPressed())
                ActivateSelectedRow();
        }

        /// <summary>
        /// Draws the whole popup between Begin and End calls, pausing the batch only around the
        /// combo box; it also clamps resolutionScrollIndex while drawing the resolution list.
        /// </summary>
        public override void Draw(GameTime frameTime, GraphicsDrawer batch)
        {
            // Without a UI font nothing is drawn, since every label and value needs it.
            if (GameApp.UiFont == null)
                return;

            var uiFont = GameApp.UiFont;
            // Values and the status line use the monospace font when one is loaded, falling back
            // to the UI font.
            var valueFont = GameApp.MonoFont ?? uiFont;
            // Status text size follows UiScale within 13..17, for example round(17*0.8) = 14 at a
            // scale of 0.8.
            var rowSize = Math.Clamp((int)MathF.Round(17f * UiScale), 13, 17);
            var panel = GetPanelRect();
            var content = GetContentRect();

            batch.Begin();
            // As a popup, the full-screen overlay's alpha follows panelAnim so it fades in and out
            // with the panel.
            if (IsPopup)
            {
                batch.DrawRectangle(
                    new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight),
                    new GameColor(6, 11, 18, PopupOverlayAlpha(179, panelAnim)));
            }
            else
            {
                batch.DrawRectangle(
                    new Rectangle(0, 0, GameApp.ScreenWidth, GameApp.ScreenHeight),
                    new GameColor(7, 10, 16, 88));
            }
            DrawPopupPanelBackground(
                batch,
                panel,
                12f,
                PopupOverlayAlpha(198, panelAnim),
                PopupOverlayAlpha(95, panelAnim));

            DrawTabs(frameTime, batch, uiFont, panel);

            // Only rows inside the current scroll window are drawn; rowEnd stops early when the
            // tab has fewer rows than fit.
            int rowCount = GetControlRowCount();
            int rowScrollIndex = GetCurrentRowScrollIndex();
            int visibleRows = GetVisibleControlRowCount();
            int rowEnd = Math.Min(rowCount, rowScrollIndex + visibleRows);
            for (int i = rowScrollIndex; i < rowEnd; i++)
            {
                var rowRect = GetControlRowRect(i);
                bool selected = selectedRowIndex == i;
                DrawControlRow(batch, uiFont, valueFont, rowRect, i, selected);
            }

            DrawControlScrollbar(batch);

            // The combo box draws itself, so the batch is ended first and restarted afterwards; it
            // uses the accent style when row 2 is selected, which for this combo only happens on
            // the Gameplay tab.
            if (TryGetAnimationSmoothingComboRects(out var animationRow, out var animationComboRect))
            {
                ConfigureAnimationSmoothingCombo(animationComboRect, selectedRowIndex == 2);
                batch.End();
                animationSmoothingCombo.Draw(frameTime, batch);
                batch.Begin();
            }
            else
            {
                // When the combo row is off-screen or another tab is active, its list is closed
                // and focus dropped so it cannot stay open unseen.
                animationSmoothingCombo.IsDropDownOpen = false;
                if (animationSmoothingCombo.Focused)
                    animationSmoothingCombo.Blur();
            }

            DrawOptionsFooterHints(batch, panel, uiFont);

            // Dropdowns are drawn after all rows so they lie over the rows beneath their value
            // box.
            if (resolutionDropdownOpen && activeTab == OptionsTab.Video)
                DrawResolutionDropdown(batch, uiFont, content);
            if (windowModeDropdownOpen && activeTab == OptionsTab.Video)
                DrawWindowModeDropdown(batch, uiFont);
            if (msaaDropdownOpen && activeTab == OptionsTab.Video)
                DrawMsaaDropdown(batch, uiFont);

            if (!string.IsNullOrWhiteSpace(statusText))
            {
                batch.DrawString(
                    statusText,
                    valueFont,
                    rowSize,
                    new Vector2(panel.X + 24, panel.Bottom - 28f * UiScale),
                    new GameColor(72, 84, 102));
            }
            // The content fade is drawn last so it covers everything on the panel during the open
            // and close animation.
            DrawPopupContentFade(batch, panel, panelAnim);
            batch.End();
        }

        /// <summary>
        /// Configures the tab control from GetTabLayout every frame, syncs its selection to
        /// activeTab so keyboard tab changes show, then updates and draws it.
        /// </summary>
        private void DrawTabs(GameTime frameTime, GraphicsDrawer batch, Font uiFont, Rectangle panel)
        {
            GetTabLayout(panel, out var tabWidth, out var tabGap, out var tabHeight, out var y, out var startX);
            var tabSize = Math.Clamp((int)MathF.Round(17f * UiScale), 13, 17);

            tabsControl.Font = uiFont;
            tabsControl.FontSize = tabSize;
            tabsControl.Position = new Point(startX, y);
            tabsControl.TabWidth = tabWidth;
            tabsControl.TabGap = tabGap;
            tabsControl.TabHeight = tabHeight;
            tabsControl.ShowNavigationArrows = true;
            tabsControl.DrawNavigationArrowBackground = false;
            // Arrow size and gap follow UiScale with their own clamps, for example 28 px and 10 px
            // at a scale of 1.
            tabsControl.NavigationArrowSize = Math.Clamp((int)MathF.Round(28f * UiScale), 20, 30);
            tabsControl.NavigationArrowGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            tabsControl.NavigationArrowGlyph = new GameColor(64, 82, 108, 232);
            tabsControl.NormalFill = new GameColor(233, 240, 250, 224);
            tabsControl.SelectedFill = new GameColor(86, 151, 226, 232);
            tabsControl.NormalBorder = new GameColor(167, 184, 206, 220);
            tabsControl.SelectedBorder = new GameColor(65, 124, 201, 236);
            tabsControl.NormalTextColor = new GameColor(56, 72, 96, 240);
            tabsControl.SelectedTextColor = new GameColor(245, 251, 255, 252);
            tabsControl.CornerRadius = 0f;
            // Pushed from activeTab every frame; a click on a tab changes it through TrySelectAt
            // in the mouse handler and is copied back into activeTab there.
            tabsControl.SelectedIndex = (int)activeTab;
            tabsControl.Update(frameTime);
            tabsControl.DrawHeaderBackground = false;
            tabsControl.DrawBodyBackground = false;
            tabsControl.Draw(frameTime, batch);
        }

        /// <summary>
        /// Draws one row's highlight and left label, then hands the value area on the right to the
        /// tab-specific drawer.
        /// </summary>
        private void DrawControlRow(
            GraphicsDrawer batch,
            Font uiFont,
            Font valueFont,
            Rectangle row,
            int rowIndex,
            bool selected)
        {
            // Label size is round(23*UiScale) clamped to 15..23, for example round(23*0.72) = 17
            // at the smallest scale.
            var rowSize = Math.Clamp((int)MathF.Round(23f * UiScale), 15, 23);
            GameColor labelColor = selected ? new GameColor(246, 252, 255, 248) : new GameColor(70, 85, 108, 234);

            if (selected)
            {
                batch.DrawRectangle(row, new GameColor(142, 170, 206, 240));
            }

            var label = GetControlLabel(rowIndex);
            // The label starts 12*UiScale from the row's left edge; only the vertical position
            // comes from CenterTextInRect.
            float leftX = row.X + 12f * UiScale;
            var labelPos = CenterTextInRect(uiFont, label, rowSize, row);
            batch.DrawString(label, uiFont, rowSize, new Vector2(leftX, labelPos.Y), labelColor);

            switch (activeTab)
            {
                case OptionsTab.Video:
                    DrawVideoRowValue(batch, valueFont, row, rowIndex, selected);
                    break;
                case OptionsTab.Gameplay:
                    DrawGameplayRowValue(batch, valueFont, row, rowIndex, selected);
                    break;
                case OptionsTab.Audio:
                    DrawAudioRowValue(batch, valueFont, row, rowIndex, selected);
                    break;
                case OptionsTab.Input:
                    DrawInputRowValue(batch, valueFont, row, rowIndex);
                    break;
            }
        }

        /// <summary>
        /// Row numbers here must match GetControlLabel, HandleControlRowValueClick,
        /// ActivateSelectedRow and AdjustSelectedValueWithStep, which all switch on the same
        /// indexes.
        /// </summary>
        private void DrawVideoRowValue(GraphicsDrawer batch, Font uiFont, Rectangle row, int rowIndex, bool selected)
        {
            switch (rowIndex)
            {
                case 0:
                    DrawResolutionBox(batch, uiFont, row, selected);
                    break;
                case 1:
                    DrawWindowModeBox(batch, uiFont, row, selected);
                    break;
                case 2:
                    DrawToggleValue(batch, uiFont, row, vSyncEnabled, vSyncToggleVisual, selected);
                    break;
                case 3:
                    DrawToggleValue(batch, uiFont, row, entityShadowsEnabled, entityShadowsToggleVisual, selected);
                    break;
                case 4:
                    DrawToggleValue(batch, uiFont, row, entityBordersEnabled, entityBordersToggleVisual, selected);
                    break;
                case 5:
                    DrawMsaaBox(batch, uiFont, row, selected);
                    break;
            }
        }

        /// <summary>
        /// Row 2 of Gameplay has no drawing here because the combo box draws itself over that row
        /// in Draw.
        /// </summary>
        private void DrawGameplayRowValue(GraphicsDrawer batch, Font uiFont, Rectangle row, int rowIndex, bool selected)
        {
            if (rowIndex == 0)
            {
                DrawToggleValue(batch, uiFont, row, waveMotionEnabled, waveMotionToggleVisual, selected);
                return;
            }

            if (rowIndex == 1)
                DrawToggleValue(batch, uiFont, row, miniMapEnabled, miniMapToggleVisual, selected);
        }

        private void DrawAudioRowValue(GraphicsDrawer batch, Font uiFont, Rectangle row, int rowIndex, bool selected)
        {
            if (rowIndex == 0)
            {
                DrawSliderValue(batch, uiFont, row, masterVolume, selected);
                return;
            }

            if (rowIndex == 1)
            {
                DrawSliderValue(batch, uiFont, row, sfxVolume, selected);
                return;
            }

            if (rowIndex == 2)
                DrawToggleValue(batch, uiFont, row, backgroundSongsEnabled, backgroundSongsToggleVisual, selected);
        }

        /// <summary>
        /// Shows either a capture prompt, while this row's action is being bound, or one binding
        /// chip per visible device.
        /// </summary>
        private void DrawInputRowValue(GraphicsDrawer batch, Font uiFont, Rectangle row, int rowIndex)
        {
            var action = GetActiveInputActions()[rowIndex];
            if (waitingBindingAction.HasValue && waitingBindingAction.Value == action)
            {
                // The prompt text follows the device being captured, defaulting to the keyboard
                // wording.
                var waitLabel = waitingBindingDevice switch
                {
                    BindingDevice.Controller => "Press any controller button...",
                    BindingDevice.Mouse => "Press any mouse button...",
                    _ => "Press any key..."
                };
                var waitSize = Math.Clamp((int)MathF.Round(19f * UiScale), 13, 19);
                var waitWidth = Math.Max(1f, uiFont.MeasureString(waitLabel, (uint)waitSize).X);
                // The prompt is right-aligned with a 12 px margin inside the row.
                var waitX = row.Right - waitWidth - 12f;
                batch.DrawString(
                    waitLabel,
                    uiFont,
                    waitSize,
                    new Vector2(waitX, row.Y + 9f * UiScale),
                    new GameColor(68, 108, 160));
                return;
            }

            // GetVisibleBindingDevices returns a single device, so each row draws one chip.
            var visibleDevices = GetVisibleBindingDevices(action);
            for (int deviceIndex = 0; deviceIndex < visibleDevices.Length; deviceIndex++)
            {
                var device = visibleDevices[deviceIndex];
                var chipRect = GetInputBindingChipRect(row, deviceIndex, visibleDevices.Length);
                bool selectedChip = selectedRowIndex == rowIndex && selectedBindingDevice == device;
                bool supported = IsBindingDeviceSupported(action, device);

                GameColor fill = selectedChip ? ControlAccentFill : ControlFill;
                GameColor border = selectedChip ? ControlAccentBorder : ControlBorder;
                GameColor textColor = selectedChip ? ControlTextOnAccent : new GameColor(56, 72, 96, 236);
                batch.DrawRectangle(chipRect, fill);
                batch.DrawRectangle(chipRect, border, false, selectedChip ? 2f : 1.2f);

                // "--" means the device supports the action but nothing is bound; "N/A" means the
                // device cannot bind it at all.
                var valueText = "--";
                if (supported)
                {
                    valueText = device switch
                    {
                        BindingDevice.Controller => GameApp.GetControllerBinding(action) is { } button
                            ? PrettyControllerButtonName(button)
                            : "--",
                        BindingDevice.Mouse => GameApp.GetMouseBinding(action) is { } button
                            ? PrettyMouseButtonName(button)
                            : "--",
                        _ => PrettyKeyName(GameApp.GetBinding(action))
                    };
                }
                else
                {
                    valueText = "N/A";
                }

                int chipTextSize = Math.Clamp((int)MathF.Round(20f * UiScale), 12, 20);
                var centeredPos = CenterTextInRect(uiFont, valueText, chipTextSize, chipRect);
                batch.DrawString(
                    valueText,
                    uiFont,
                    chipTextSize,
                    centeredPos,
                    textColor);
            }
        }

        /// <summary>
        /// Builds three input hints (navigate, save, cancel), measures them, centres the row under
        /// the panel and draws them left to right.
        /// </summary>
        private void DrawOptionsFooterHints(GraphicsDrawer batch, Rectangle panel, Font uiFont)
        {
            var hintSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            var hints = new (string Key, ControllerButton? Button, string Label)[]
            {
                ($"{GameApp.GetKeyBindingLabel(ControlAction.UiNavigateUp)}/{GameApp.GetKeyBindingLabel(ControlAction.UiNavigateDown)}", ControllerButton.LStick, "Navigate"),
                ("S", ControllerButton.Y, "Save"),
                (GameApp.GetKeyBindingLabel(ControlAction.UiBack), ControllerButton.B, "Cancel")
            };

            float totalWidth = 0f;
            for (int i = 0; i < hints.Length; i++)
                totalWidth += GameApp.MeasureInputHintWidth(uiFont, hints[i].Key, hints[i].Button, hints[i].Label, hintSize);
            if (hints.Length > 0)
                totalWidth -= 18f;

            // Centres the hint row within the panel but never starts closer than 12 px to its left
            // edge.
            float drawX = panel.X + MathF.Max(12f, (panel.Width - totalWidth) * 0.5f);
            float hintY = panel.Bottom + 5f;
            GameColor hintColor = new(255, 255, 255);

            for (int i = 0; i < hints.Length; i++)
            {
                // DrawInputHint returns the x where the next hint should start, which chains the
                // hints along the line.
                drawX = GameApp.DrawInputHint(
                    batch,
                    uiFont,
                    drawX,
                    hintY,
                    hints[i].Key,
                    hints[i].Button,
                    hints[i].Label,
                    hintColor,
                    hintSize);
            }
        }

        /// <summary>
        /// Draws the resolution value box with its current text and an arrow that shows "^" while
        /// the dropdown is open and "v" while it is closed.
        /// </summary>
        private void DrawResolutionBox(GraphicsDrawer batch, Font uiFont, Rectangle row, bool selected)
        {
            var valueRect = GetResolutionValueRect(row);
            bool valueSelected = selected;
            GameColor valueFill = valueSelected ? ControlAccentFill : ControlFill;
            GameColor valueBorder = valueSelected ? ControlAccentBorder : ControlBorder;
            batch.DrawRectangle(valueRect, valueFill);
            batch.DrawRectangle(valueRect, valueBorder, false, valueSelected ? 2f : 1.2f);

            // The index is clamped before use so a stale index cannot read past the list.
            var resolution = supportedResolutions[Math.Clamp(selectedResolutionIndex, 0, supportedResolutions.Count - 1)];
            var text = $"{resolution.Width}x{resolution.Height}";
            int valueTextSize = Math.Clamp((int)MathF.Round(20f * UiScale), 14, 20);
            var centered = CenterTextInRect(uiFont, text, valueTextSize, valueRect);
            batch.DrawString(
                text,
                uiFont,
                valueTextSize,
                new Vector2(valueRect.X + 10f * UiScale, centered.Y),
                valueSelected ? ControlTextOnAccent : ControlText);

            var arrow = resolutionDropdownOpen ? "^" : "v";
            int arrowSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            float arrowWidth = Math.Max(1f, uiFont.MeasureString(arrow, (uint)arrowSize).X);
            var arrowCentered = CenterTextInRect(uiFont, arrow, arrowSize, valueRect);
            batch.DrawString(
                arrow,
                uiFont,
                arrowSize,
                new Vector2(valueRect.Right - arrowWidth - 12f * UiScale, arrowCentered.Y),
                valueSelected ? new GameColor(246, 252, 255, 238) : new GameColor(72, 94, 122, 244));
        }

        /// <summary>
        /// Draws the visible window of resolutions, highlights the selected one, and adds up/down
        /// buttons and a scroll thumb when the list is longer than the window.
        /// </summary>
        private void DrawResolutionDropdown(GraphicsDrawer batch, Font uiFont, Rectangle content)
        {
            var dropRect = GetResolutionDropdownRect();
            int visibleCount = GetResolutionDropdownVisibleCount();

            batch.DrawRectangle(dropRect, ControlFill);
            batch.DrawRectangle(dropRect, ControlBorder, false, 1.2f);

            int maxScroll = Math.Max(0, supportedResolutions.Count - visibleCount);
            // Clamps the stored scroll during drawing, so a scroll set before the window size was
            // known is corrected before use.
            resolutionScrollIndex = Math.Clamp(resolutionScrollIndex, 0, maxScroll);
            var itemsArea = GetResolutionDropdownItemsAreaRect(dropRect);

            for (int row = 0; row < visibleCount; row++)
            {
                int itemIndex = resolutionScrollIndex + row;
                if (itemIndex >= supportedResolutions.Count)
                    break;

                // Items sit 4 px inside the items area and step by ResolutionDropdownRowHeight;
                // the mouse handler uses the same 4 px offset and pitch to map a click back to an
                // item.
                var itemRect = new Rectangle(
                    itemsArea.X + 4,
                    itemsArea.Y + 4 + row * ResolutionDropdownRowHeight,
                    itemsArea.Width - 8,
                    28);

                bool selected = itemIndex == selectedResolutionIndex;
                if (selected)
                    batch.DrawRectangle(itemRect, ControlAccentFill);

                var entry = supportedResolutions[itemIndex];
                var label = $"{entry.Width}x{entry.Height}";
                batch.DrawString(
                    label,
                    uiFont,
                    18,
                    new Vector2(itemRect.X + 8, itemRect.Y + 5),
                    selected ? ControlTextOnAccent : new GameColor(62, 77, 99, 236));
            }

            if (supportedResolutions.Count > visibleCount)
            {
                var up = GetResolutionDropdownUpButtonRect(dropRect);
                var down = GetResolutionDropdownDownButtonRect(dropRect);
                var track = GetResolutionDropdownScrollTrackRect(dropRect);
                batch.DrawRectangle(up, ControlFill);
                batch.DrawRectangle(up, ControlBorder, false, 1f);
                batch.DrawRectangle(down, ControlFill);
                batch.DrawRectangle(down, ControlBorder, false, 1f);
                batch.DrawRectangle(track, new GameColor(203, 219, 238, 208));

                DrawCenteredTriangle(batch, up, up: true);
                DrawCenteredTriangle(batch, down, up: false);

                // Thumb position is the scroll fraction of the free track. For 12 resolutions and
                // 8 visible the range is 4; at scroll 2, t = 0.5. The list is 248 px tall, so the
                // track is 192 px, the thumb max(22, 48) = 48 px, and it sits round(144*0.5) = 72
                // px down.
                int scrollRange = Math.Max(1, supportedResolutions.Count - visibleCount);
                float t = Math.Clamp(resolutionScrollIndex / (float)scrollRange, 0f, 1f);
                int thumbHeight = Math.Max(22, track.Height / 4);
                int thumbY = track.Y + (int)MathF.Round((track.Height - thumbHeight) * t);
                var thumb = new Rectangle(track.X + 2, thumbY, track.Width - 4, thumbHeight);
                batch.DrawRectangle(thumb, ControlAccentFill);
            }
        }

        /// <summary>
        /// Same layout as the resolution box but narrower, showing the label of the selected MSAA
        /// entry.
        /// </summary>
        private void DrawMsaaBox(GraphicsDrawer batch, Font uiFont, Rectangle row, bool selected)
        {
            var valueRect = GetMsaaValueRect(row);
            bool valueSelected = selected;

            batch.DrawRectangle(valueRect, valueSelected ? ControlAccentFill : ControlFill);
            batch.DrawRectangle(valueRect, valueSelected ? ControlAccentBorder : ControlBorder, false, valueSelected ? 2f : 1.2f);

            var value = MsaaOptionLabels[Math.Clamp(selectedMsaaIndex, 0, MsaaOptionLabels.Length - 1)];
            int valueTextSize = Math.Clamp((int)MathF.Round(20f * UiScale), 14, 20);
            var centered = CenterTextInRect(uiFont, value, valueTextSize, valueRect);
            batch.DrawString(
                value,
                uiFont,
                valueTextSize,
                new Vector2(valueRect.X + 10f * UiScale, centered.Y),
                valueSelected ? ControlTextOnAccent : ControlText);

            var arrow = msaaDropdownOpen ? "^" : "v";
            int arrowSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            float arrowWidth = Math.Max(1f, uiFont.MeasureString(arrow, (uint)arrowSize).X);
            var arrowCentered = CenterTextInRect(uiFont, arrow, arrowSize, valueRect);
            batch.DrawString(
                arrow,
                uiFont,
                arrowSize,
                new Vector2(valueRect.Right - arrowWidth - 12f * UiScale, arrowCentered.Y),
                valueSelected ? new GameColor(246, 252, 255, 238) : new GameColor(72, 94, 122, 244));
        }

        /// <summary>
        /// Same layout as the resolution box, showing the window mode label and using a text size
        /// clamped to 13..18.
        /// </summary>
        private void DrawWindowModeBox(GraphicsDrawer batch, Font uiFont, Rectangle row, bool selected)
        {
            var valueRect = GetWindowModeValueRect(row);
            bool valueSelected = selected;

            batch.DrawRectangle(valueRect, valueSelected ? ControlAccentFill : ControlFill);
            batch.DrawRectangle(
                valueRect,
                valueSelected ? ControlAccentBorder : ControlBorder,
                false,
                valueSelected ? 2f : 1.2f);

            // The enum is cast to int and clamped so an out-of-range mode still shows a label.
            int modeIndex = Math.Clamp((int)selectedWindowMode, 0, WindowModeLabels.Length - 1);
            var value = WindowModeLabels[modeIndex];
            int valueTextSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            var centered = CenterTextInRect(uiFont, value, valueTextSize, valueRect);
            batch.DrawString(
                value,
                uiFont,
                valueTextSize,
                new Vector2(valueRect.X + 10f * UiScale, centered.Y),
                valueSelected ? ControlTextOnAccent : ControlText);

            var arrow = windowModeDropdownOpen ? "^" : "v";
            int arrowSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            float arrowWidth = Math.Max(1f, uiFont.MeasureString(arrow, (uint)arrowSize).X);
            var arrowCentered = CenterTextInRect(uiFont, arrow, arrowSize, valueRect);
            batch.DrawString(
                arrow,
                uiFont,
                arrowSize,
                new Vector2(valueRect.Right - arrowWidth - 12f * UiScale, arrowCentered.Y),
                valueSelected ? new GameColor(246, 252, 255, 238) : new GameColor(72, 94, 122, 244));
        }

        /// <summary>
        /// Lists every window mode with the current one highlighted; item rectangles match those
        /// used for mouse hit testing.
        /// </summary>
        private void DrawWindowModeDropdown(GraphicsDrawer batch, Font uiFont)
        {
            var dropRect = GetWindowModeDropdownRect();
            batch.DrawRectangle(dropRect, ControlFill);
            batch.DrawRectangle(dropRect, ControlBorder, false, 1.2f);

            for (int i = 0; i < WindowModeLabels.Length; i++)
            {
                var itemRect = new Rectangle(
                    dropRect.X + 4,
                    dropRect.Y + 4 + i * ResolutionDropdownRowHeight,
                    dropRect.Width - 8,
                    28);

                bool selected = i == (int)selectedWindowMode;
                if (selected)
                    batch.DrawRectangle(itemRect, ControlAccentFill);

                batch.DrawString(
                    WindowModeLabels[i],
                    uiFont,
                    18,
                    new Vector2(itemRect.X + 8, itemRect.Y + 5),
                    selected ? ControlTextOnAccent : new GameColor(62, 77, 99, 236));
            }
        }

        /// <summary>
        /// Lists every MSAA option with the current one highlighted; item geometry matches the
        /// click mapping in HandleMouseInteraction.
        /// </summary>
        private void DrawMsaaDropdown(GraphicsDrawer batch, Font uiFont)
        {
            var dropRect = GetMsaaDropdownRect();
            batch.DrawRectangle(dropRect, ControlFill);
            batch.DrawRectangle(dropRect, ControlBorder, false, 1.2f);

            for (int i = 0; i < MsaaOptionLabels.Length; i++)
            {
                var itemRect = new Rectangle(
                    dropRect.X + 4,
                    dropRect.Y + 4 + i * ResolutionDropdownRowHeight,
                    dropRect.Width - 8,
                    28);

                bool selected = i == selectedMsaaIndex;
                if (selected)
                    batch.DrawRectangle(itemRect, ControlAccentFill);

                batch.DrawString(
                    MsaaOptionLabels[i],
                    uiFont,
                    18,
                    new Vector2(itemRect.X + 8, itemRect.Y + 5),
                    selected ? ControlTextOnAccent : new GameColor(62, 77, 99, 236));
            }
        }

        /// <summary>
        /// Draws a two-half track with OFF and ON labels and a square knob whose x comes from the
        /// eased visual value, while colours and label emphasis come from the real bool.
        /// </summary>
        private void DrawToggleValue(GraphicsDrawer batch, Font uiFont, Rectangle row, bool enabled, float visualOn, bool selected)
        {
            var trackRect = GetToggleTrackRect(row);
            visualOn = Math.Clamp(visualOn, 0f, 1f);

            // The knob is 2 px shorter than the track but at least 12 px, so with track heights of
            // 16..20 it ends up 14..18 px.
            var switchSize = Math.Clamp(trackRect.Height - 2, 12, trackRect.Height);
            GameColor labelColor = selected
                ? ControlTextOnAccent
                : new GameColor(85, 103, 126, 216);
            GameColor trackFill = enabled
                ? new GameColor(89, 198, 109, 190)
                : new GameColor(164, 176, 193, 150);
            GameColor trackBorder = enabled
                ? new GameColor(73, 171, 92, 230)
                : new GameColor(133, 148, 169, 220);
            batch.DrawRectangle(trackRect, trackFill);
            batch.DrawRectangle(trackRect, trackBorder, false, 1f);

            var leftHalf = new Rectangle(trackRect.X, trackRect.Y, trackRect.Width / 2, trackRect.Height);
            var rightHalf = new Rectangle(trackRect.X + trackRect.Width / 2, trackRect.Y, trackRect.Width - trackRect.Width / 2, trackRect.Height);

            int stateTextSize = Math.Clamp((int)MathF.Round(11f * UiScale), 9, 11);
            var offPos = CenterTextInRect(uiFont, "OFF", stateTextSize, leftHalf);
            var onPos = CenterTextInRect(uiFont, "ON", stateTextSize, rightHalf);
            // The inactive label drops to alpha 102 while the active one keeps the full label
            // colour.
            batch.DrawString("OFF", uiFont, stateTextSize, offPos, enabled ? new GameColor(labelColor.R, labelColor.G, labelColor.B, 102) : labelColor);
            batch.DrawString("ON", uiFont, stateTextSize, onPos, enabled ? labelColor : new GameColor(labelColor.R, labelColor.G, labelColor.B, 102));

            // The knob travels width - size - 2 px. For a 96x20 track and an 18 px knob that is 76
            // px, so visualOn 0.5 places it at X + 1 + 38.
            var switchRect = new Rectangle(
                (int)MathF.Round(trackRect.X + 1f + (trackRect.Width - switchSize - 2f) * visualOn),
                trackRect.Y + (trackRect.Height - switchSize) / 2,
                switchSize,
                switchSize);

            batch.DrawRectangle(switchRect, new GameColor(241, 248, 255, 232));
            batch.DrawRectangle(switchRect, new GameColor(143, 161, 184, 220), false, 1f);
        }

        /// <summary>
        /// Draws a slider track, a filled part up to the value, a round knob at the value, and the
        /// percentage centred on the knob.
        /// </summary>
        private void DrawSliderValue(GraphicsDrawer batch, Font uiFont, Rectangle row, float value, bool selected)
        {
            var trackRect = GetSliderTrackRect(row);
            value = Math.Clamp(value, 0f, 1f);

            GameColor percentColor = selected
                ? ControlTextOnAccent
                : new GameColor(85, 103, 126, 216);

            batch.DrawRectangle(trackRect, new GameColor(169, 184, 204, 170));
            batch.DrawRectangle(trackRect, new GameColor(133, 148, 169, 220), false, 1f);

            // The fill width is the rounded fraction of the track; for a 148 px track at 0.35 it
            // is 52 px, and nothing is drawn at 0.
            var fillRect = new Rectangle(
                trackRect.X,
                trackRect.Y,
                (int)MathF.Round(trackRect.Width * value),
                trackRect.Height);

            if (fillRect.Width > 0)
                batch.DrawRectangle(fillRect, new GameColor(95, 165, 236, 214));

            var knobCenter = new Vector2(
                trackRect.X + trackRect.Width * value,
                trackRect.Y + trackRect.Height * 0.5f);
            // The knob radius is 1.6 times the track height, but at least 8.5 px; a 6 px track
            // gives 9.6.
            float knobRadius = Math.Max(8.5f, trackRect.Height * 1.6f);
            batch.DrawCircle(knobCenter, knobRadius, new GameColor(241, 248, 255, 232), true, 1f);
            batch.DrawCircle(knobCenter, knobRadius, new GameColor(143, 161, 184, 220), false, 1.4f);

            // The percentage is the value times 100, rounded; 0.35 shows "35%".
            int percent = (int)MathF.Round(value * 100f);
            var percentText = $"{percent}%";
            int percentTextSize = 10;
            var knobRect = new Rectangle(
                (int)MathF.Round(knobCenter.X - knobRadius),
                (int)MathF.Round(knobCenter.Y - knobRadius),
                (int)MathF.Round(knobRadius * 2f),
                (int)MathF.Round(knobRadius * 2f));
            var textPos = CenterTextInRect(uiFont, percentText, percentTextSize, knobRect);
            batch.DrawString(percentText, uiFont, percentTextSize, textPos, percentColor);
        }

        /// <summary>
        /// Handles all mouse input in a fixed priority order (active drag, wheel, dropdown wheel,
        /// then on click: dropdown items, tabs, scrollbar, rows, and closing a dropdown on an
        /// outside click); true means input was used and Update stops for this frame.
        /// </summary>
        private bool HandleMouseInteraction()
        {
            var mouse = GameApp.MousePosition();
            // Releasing the left button ends any slider drag, even if the release happened off the
            // slider.
            if (!GameApp.RawMouseHeldLeft())
            {
                draggingSlider = false;
                draggingSliderRow = -1;
            }

            // While a drag is active on this tab, the slider follows the mouse x and everything
            // else is ignored.
            if (draggingSlider && draggingSliderTab == activeTab)
            {
                ApplyDraggedSlider(mouse.X);
                return true;
            }

            // The wheel only moves rows when no dropdown is open; with a dropdown open, the blocks
            // below handle the wheel inside that dropdown.
            if (!resolutionDropdownOpen && !windowModeDropdownOpen && !msaaDropdownOpen)
            {
                float wheel = GameApp.RawMouseWheelDelta();
                if (MathF.Abs(wheel) > 0.001f && Contains(GetPanelRect(), mouse))
                {
                    // Wheel up (positive delta) gives -1, moving toward earlier rows.
                    var wheelStep = wheel > 0f ? -1 : 1;
                    // When the row list scrolls, the wheel over the rows scrolls the view and
                    // pulls the selection into it. For example, at scroll 3 with 5 visible the
                    // last visible row is 7, so a selected row 9 becomes 7.
                    if (HasControlScrollbar() && Contains(GetContentRect(), mouse))
                    {
                        SetCurrentRowScrollIndex(GetCurrentRowScrollIndex() + wheelStep);
                        int scroll = GetCurrentRowScrollIndex();
                        int visible = GetVisibleControlRowCount();
                        int lastVisible = scroll + visible - 1;
                        if (selectedRowIndex >= 0 && selectedRowIndex < GetControlRowCount())
                        {
                            if (selectedRowIndex < scroll)
                                selectedRowIndex = scroll;
                            else if (selectedRowIndex > lastVisible)
                                selectedRowIndex = lastVisible;
                        }
                        GameApp.PlayUiNavigateSound();
                        return true;
                    }

                    // When the list does not scroll, or the mouse is over the panel but outside
                    // the rows, the wheel moves the selection by one row with clamping.
                    selectedRowIndex = Math.Clamp(selectedRowIndex + wheelStep, 0, GetTotalSelectableRows() - 1);
                    if (activeTab == OptionsTab.Input)
                        EnsureSelectedBindingDeviceSupported();
                    EnsureSelectedRowVisible();
                    GameApp.PlayUiNavigateSound();
                    return true;
                }
            }

            // The wheel over the open MSAA list steps the selection directly, clamped at both
            // ends.
            if (msaaDropdownOpen && activeTab == OptionsTab.Video)
            {
                var dropRect = GetMsaaDropdownRect();
                float wheel = GameApp.RawMouseWheelDelta();
                if (MathF.Abs(wheel) > 0.001f && Contains(dropRect, mouse))
                {
                    var scrollStep = wheel > 0f ? -1 : 1;
                    selectedMsaaIndex = Math.Clamp(selectedMsaaIndex + scrollStep, 0, MsaaOptionLabels.Length - 1);
                    msaaAmount = MsaaOptionValues[selectedMsaaIndex];
                    GameApp.PlayUiNavigateSound();
                    return true;
                }
            }

            if (windowModeDropdownOpen && activeTab == OptionsTab.Video)
            {
                var dropRect = GetWindowModeDropdownRect();
                float wheel = GameApp.RawMouseWheelDelta();
                if (MathF.Abs(wheel) > 0.001f && Contains(dropRect, mouse))
                {
                    var scrollStep = wheel > 0f ? -1 : 1;
                    selectedWindowMode = (ResulotionMode)Math.Clamp((int)selectedWindowMode + scrollStep, 0, WindowModeLabels.Length - 1);
                    GameApp.PlayUiNavigateSound();
                    return true;
                }
            }

            // The wheel scrolls the resolution window and pulls the selection into it. With 12
            // entries and 8 visible, scroll 4 keeps the selection within 4..11.
            if (resolutionDropdownOpen && activeTab == OptionsTab.Video)
            {
                var dropRect = GetResolutionDropdownRect();
                float wheel = GameApp.RawMouseWheelDelta();
                if (MathF.Abs(wheel) > 0.001f && Contains(dropRect, mouse))
                {
                    var scrollStep = wheel > 0f ? -1 : 1;
                    int maxScroll = Math.Max(0, supportedResolutions.Count - GetResolutionDropdownVisibleCount());
                    resolutionScrollIndex = Math.Clamp(resolutionScrollIndex + scrollStep, 0, maxScroll);
                    selectedResolutionIndex = Math.Clamp(
                        selectedResolutionIndex,
                        resolutionScrollIndex,
                        Math.Min(supportedResolutions.Count - 1, resolutionScrollIndex + GetResolutionDropdownVisibleCount() - 1));
                    GameApp.PlayUiNavigateSound();
                    return true;
                }
            }

            // Everything after this point reacts only to a left click in this frame.
            if (!GameApp.RawMouseClickedLeft())
                return false;

            if (msaaDropdownOpen && activeTab == OptionsTab.Video)
            {
                var dropRect = GetMsaaDropdownRect();
                if (Contains(dropRect, mouse))
                {
                    // The row is the distance below the first item's top divided by the 30 px
                    // pitch; a click in the 4 px bottom padding gives a row equal to the item
                    // count, which is rejected but still uses up the click.
                    int row = (int)(mouse.Y - (dropRect.Y + 4)) / ResolutionDropdownRowHeight;
                    if (row >= 0 && row < MsaaOptionLabels.Length)
                    {
                        selectedMsaaIndex = row;
                        msaaAmount = MsaaOptionValues[selectedMsaaIndex];
                        msaaDropdownOpen = false;
                        GameApp.PlayUiConfirmSound();
                    }
                    return true;
                }
            }

            if (windowModeDropdownOpen && activeTab == OptionsTab.Video)
            {
                var dropRect = GetWindowModeDropdownRect();
                if (Contains(dropRect, mouse))
                {
                    int row = (int)(mouse.Y - (dropRect.Y + 4)) / ResolutionDropdownRowHeight;
                    if (row >= 0 && row < WindowModeLabels.Length)
                    {
                        selectedWindowMode = (ResulotionMode)row;
                        windowModeDropdownOpen = false;
                        GameApp.PlayUiConfirmSound();
                    }
                    return true;
                }
            }

            // Scroll controls exist only when the list is longer than its window, matching what
            // DrawResolutionDropdown draws.
            if (resolutionDropdownOpen && activeTab == OptionsTab.Video)
            {
                var dropRect = GetResolutionDropdownRect();
                if (supportedResolutions.Count > GetResolutionDropdownVisibleCount())
                {
                    var up = GetResolutionDropdownUpButtonRect(dropRect);
                    var down = GetResolutionDropdownDownButtonRect(dropRect);
                    var track = GetResolutionDropdownScrollTrackRect(dropRect);
                    int maxScroll = Math.Max(0, supportedResolutions.Count - GetResolutionDropdownVisibleCount());

                    // The up and down buttons scroll by one item and keep the selection inside the
                    // new window.
                    if (Contains(up, mouse))
                    {
                        resolutionScrollIndex = Math.Max(0, resolutionScrollIndex - 1);
                        selectedResolutionIndex = Math.Clamp(
                            selectedResolutionIndex,
                            resolutionScrollIndex,
                            resolutionScrollIndex + GetResolutionDropdownVisibleCount() - 1);
                        GameApp.PlayUiNavigateSound();
                        return true;
                    }

                    if (Contains(down, mouse))
                    {
                        resolutionScrollIndex = Math.Min(maxScroll, resolutionScrollIndex + 1);
                        selectedResolutionIndex = Math.Clamp(
                            selectedResolutionIndex,
                            resolutionScrollIndex,
                            resolutionScrollIndex + GetResolutionDropdownVisibleCount() - 1);
                        GameApp.PlayUiNavigateSound();
                        return true;
                    }

                    if (Contains(track, mouse))
                    {
                        // A track click jumps proportionally: 48 px down a 192 px track gives t =
                        // 0.25, which with a max scroll of 4 gives scroll 1.
                        float t = Math.Clamp((mouse.Y - track.Y) / Math.Max(1f, track.Height), 0f, 1f);
                        resolutionScrollIndex = (int)MathF.Round(t * maxScroll);
                        selectedResolutionIndex = Math.Clamp(
                            selectedResolutionIndex,
                            resolutionScrollIndex,
                            resolutionScrollIndex + GetResolutionDropdownVisibleCount() - 1);
                        GameApp.PlayUiNavigateSound();
                        return true;
                    }
                }

                // A click anywhere in the dropdown uses up the click; only clicks in the items
                // area, which excludes the 30 px scroll column, pick an item.
                if (Contains(dropRect, mouse))
                {
                    var itemsArea = GetResolutionDropdownItemsAreaRect(dropRect);
                    if (Contains(itemsArea, mouse))
                    {
                        int visibleRow = (int)(mouse.Y - (itemsArea.Y + 4)) / ResolutionDropdownRowHeight;
                        int clickedIndex = resolutionScrollIndex + visibleRow;
                        if (clickedIndex >= 0 && clickedIndex < supportedResolutions.Count)
                        {
                            selectedResolutionIndex = clickedIndex;
                            resolutionDropdownOpen = false;
                            EnsureResolutionVisible();
                            GameApp.PlayUiConfirmSound();
                        }
                    }
                    return true;
                }
            }

            // Mouse handling runs in Update before this frame's Draw, so the tab control's
            // geometry is refreshed here before hit testing.
            var panel = GetPanelRect();
            GetTabLayout(panel, out var tabWidth, out var tabGap, out var tabHeight, out var tabY, out var tabStartX);
            tabsControl.Position = new Point(tabStartX, tabY);
            tabsControl.TabWidth = tabWidth;
            tabsControl.TabGap = tabGap;
            tabsControl.TabHeight = tabHeight;
            tabsControl.ShowNavigationArrows = true;
            tabsControl.DrawNavigationArrowBackground = false;
            tabsControl.NavigationArrowSize = Math.Clamp((int)MathF.Round(28f * UiScale), 20, 30);
            tabsControl.NavigationArrowGap = Math.Clamp((int)MathF.Round(10f * UiScale), 6, 12);
            tabsControl.NavigationArrowGlyph = new GameColor(237, 245, 255, 235);

            // A tab click switches tabs, clamps the selection and closes any dropdown, since
            // dropdowns belong to the Video tab.
            if (tabsControl.TrySelectAt(new Point((int)mouse.X, (int)mouse.Y)))
            {
                activeTab = (OptionsTab)Math.Clamp(tabsControl.SelectedIndex, 0, TabNames.Length - 1);
                ClampSelectionToTab();
                EnsureSelectedRowVisible();
                resolutionDropdownOpen = false;
                windowModeDropdownOpen = false;
                msaaDropdownOpen = false;
                GameApp.PlayUiNavigateSound();
                return true;
            }

            // A thumb click jumps so the thumb centre sits at the mouse. With a 300 px track and a
            // 100 px thumb the range is 200, so a click 150 px down gives 100/200 = half of the
            // maximum scroll; a click elsewhere on the track pages by one screen of rows.
            if (HasControlScrollbar())
            {
                var track = GetControlScrollbarTrackRect();
                if (Contains(track, mouse))
                {
                    var thumb = GetControlScrollbarThumbRect();
                    if (Contains(thumb, mouse))
                    {
                        float dragRange = Math.Max(1f, track.Height - thumb.Height);
                        float center = Math.Clamp(mouse.Y - track.Y - thumb.Height * 0.5f, 0f, dragRange);
                        int maxScroll = GetMaxControlRowScrollIndex();
                        int nextScroll = (int)MathF.Round((center / dragRange) * maxScroll);
                        SetCurrentRowScrollIndex(nextScroll);
                    }
                    else
                    {
                        int dir = mouse.Y < thumb.Y ? -GetVisibleControlRowCount() : GetVisibleControlRowCount();
                        SetCurrentRowScrollIndex(GetCurrentRowScrollIndex() + dir);
                    }
                    GameApp.PlayUiNavigateSound();
                    return true;
                }
            }

            int rowCount = GetControlRowCount();
            int rowScrollIndex = GetCurrentRowScrollIndex();
            int visibleRows = GetVisibleControlRowCount();
            int rowEnd = Math.Min(rowCount, rowScrollIndex + visibleRows);
            // Clicking a visible row selects it; if the click also hit the row's value control,
            // that handler's sound replaces the plain navigation sound.
            for (int i = rowScrollIndex; i < rowEnd; i++)
            {
                var row = GetControlRowRect(i);
                if (Contains(row, mouse))
                {
                    selectedRowIndex = i;
                    EnsureSelectedRowVisible();
                    if (HandleControlRowValueClick(i, mouse, row))
                        return true;
                    GameApp.PlayUiNavigateSound();
                    return true;
                }
            }

            // A click outside every handled area closes whichever dropdown is open and uses up the
            // click.
            if (resolutionDropdownOpen)
            {
                resolutionDropdownOpen = false;
                return true;
            }

            if (windowModeDropdownOpen)
            {
                windowModeDropdownOpen = false;
                return true;
            }

            if (msaaDropdownOpen)
            {
                msaaDropdownOpen = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the click landed on the row's value control and acted on it; false
        /// lets the caller treat it as a plain row selection.
        /// </summary>
        private bool HandleControlRowValueClick(int rowIndex, Vector2 mouse, Rectangle rowRect)
        {
            switch (activeTab)
            {
                case OptionsTab.Video:
                    switch (rowIndex)
                    {
                        case 0:
                        {
                            var resolutionValueRect = GetResolutionValueRect(rowRect);
                            if (Contains(resolutionValueRect, mouse))
                            {
                                // Opening one dropdown closes the other two; opening the
                                // resolution list scrolls it to the current choice.
                                resolutionDropdownOpen = !resolutionDropdownOpen;
                                windowModeDropdownOpen = false;
                                msaaDropdownOpen = false;
                                if (resolutionDropdownOpen)
                                    EnsureResolutionVisible();
                                GameApp.PlayUiConfirmSound();
                                return true;
                            }
                            return false;
                        }
                        case 1:
                        {
                            var modeValueRect = GetWindowModeValueRect(rowRect);
                            if (Contains(modeValueRect, mouse))
                            {
                                windowModeDropdownOpen = !windowModeDropdownOpen;
                                resolutionDropdownOpen = false;
                                msaaDropdownOpen = false;
                                GameApp.PlayUiConfirmSound();
                                return true;
                            }
                            return false;
                        }
                        case 2:
                        {
                            var trackRect = GetToggleTrackRect(rowRect);
                            if (Contains(trackRect, mouse))
                            {
                                // ToggleValueFromMouse picks the state from the half of the track
                                // that was clicked, instead of always flipping it.
                                vSyncEnabled = ToggleValueFromMouse(vSyncEnabled, trackRect, mouse.X);
                                GameApp.PlayUiConfirmSound();
                                return true;
                            }
                            return false;
                        }
                        case 3:
                        {
                            var trackRect = GetToggleTrackRect(rowRect);
                            if (Contains(trackRect, mouse))
                            {
                                entityShadowsEnabled = ToggleValueFromMouse(entityShadowsEnabled, trackRect, mouse.X);
                                GameApp.PlayUiConfirmSound();
                                return true;
                            }
                            return false;
                        }
                        case 4:
                        {
                            var trackRect = GetToggleTrackRect(rowRect);
                            if (Contains(trackRect, mouse))
                            {
                                entityBordersEnabled = ToggleValueFromMouse(entityBordersEnabled, trackRect, mouse.X);
                                GameApp.PlayUiConfirmSound();
                                return true;
                            }
                            return false;
                        }
                        case 5:
                        {
                            var msaaValueRect = GetMsaaValueRect(rowRect);
                            if (Contains(msaaValueRect, mouse))
                            {
                                msaaDropdownOpen = !msaaDropdownOpen;
                                resolutionDropdownOpen = false;
                                windowModeDropdownOpen = false;
                                GameApp.PlayUiConfirmSound();
                                return true;
                            }
                            return false;
                        }
                    }
                    break;

                case OptionsTab.Gameplay:
                {
                    // Rows 0 and 1 are toggles; any other Gameplay row returns false here, which
                    // includes the combo row whose input the combo box handles itself.
                    var trackRect = GetToggleTrackRect(rowRect);
                    if (Contains(trackRect, mouse))
                    {
                        if (rowIndex == 0)
                            waveMotionEnabled = ToggleValueFromMouse(waveMotionEnabled, trackRect, mouse.X);
                        else if (rowIndex == 1)
                            miniMapEnabled = ToggleValueFromMouse(miniMapEnabled, trackRect, mouse.X);
                        else
                            return false;

                        GameApp.PlayUiConfirmSound();
                        return true;
                    }
                    return false;
                }

                case OptionsTab.Audio:
                {
                    if (rowIndex == 2)
                    {
                        var trackRect = GetToggleTrackRect(rowRect);
                        if (Contains(trackRect, mouse))
                        {
                            backgroundSongsEnabled = ToggleValueFromMouse(backgroundSongsEnabled, trackRect, mouse.X);
                            GameApp.PlayUiConfirmSound();
                            return true;
                        }
                        return false;
                    }

                    // A click inside the padded slider area sets the volume at once and starts a
                    // drag, which ApplyDraggedSlider continues on later frames.
                    var sliderTrackRect = GetSliderTrackRect(rowRect);
                    var interactionRect = GetSliderInteractionRect(rowRect);
                    if (!Contains(interactionRect, mouse))
                        return false;

                    if (rowIndex == 0)
                        masterVolume = ValueFromSliderMouse(sliderTrackRect, mouse.X);
                    else if (rowIndex == 1)
                        sfxVolume = ValueFromSliderMouse(sliderTrackRect, mouse.X);
                    else
                        return false;

                    draggingSlider = true;
                    draggingSliderRow = rowIndex;
                    draggingSliderTab = activeTab;
                    GameApp.PlayUiNavigateSound();
                    return true;
                }

                case OptionsTab.Input:
                {
                    // On the Input tab a click anywhere in a row counts as used; a chip click
                    // either reports an unsupported device in the status text or starts capture.
                    if (rowIndex >= 0 && rowIndex < GetActiveInputActions().Length)
                    {
                        var clickedAction = GetActiveInputActions()[rowIndex];
                        var visibleDevices = GetVisibleBindingDevices(clickedAction);
                        for (int chipIndex = 0; chipIndex < visibleDevices.Length; chipIndex++)
                        {
                            var chip = GetInputBindingChipRect(rowRect, chipIndex, visibleDevices.Length);
                            if (!Contains(chip, mouse))
                                continue;

                            var clickedDevice = visibleDevices[chipIndex];
                            selectedBindingDevice = clickedDevice;
                            if (!IsBindingDeviceSupported(clickedAction, clickedDevice))
                            {
                                statusText = $"{ActionLabel(clickedAction)} does not support {clickedDevice} binding.";
                                GameApp.PlayUiBackSound();
                                return true;
                            }

                            StartBindingForAction(clickedAction, clickedDevice);
                            return true;
                        }
                        return true;
                    }
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Keyboard and controller handling while a dropdown is open: back closes all dropdowns,
        /// both vertical and horizontal steps move the choice with clamping, and confirm closes the
        /// list keeping the value.
        /// </summary>
        private void UpdateDropdownNavigation()
        {
            if (GameApp.UiBackPressed())
            {
                resolutionDropdownOpen = false;
                windowModeDropdownOpen = false;
                msaaDropdownOpen = false;
                GameApp.PlayUiBackSound();
                return;
            }

            // The dropdowns are checked in a fixed order and the resolution branch comes last, so
            // reaching it means the resolution list is the one open.
            if (msaaDropdownOpen)
            {
                var step = GetVerticalStep();
                if (step != 0)
                {
                    // The value changes live as the highlight moves; closing the list keeps
                    // whatever is highlighted at that moment.
                    selectedMsaaIndex = Math.Clamp(selectedMsaaIndex + step, 0, MsaaOptionLabels.Length - 1);
                    msaaAmount = MsaaOptionValues[selectedMsaaIndex];
                    GameApp.PlayUiNavigateSound();
                    return;
                }

                var horizontalStep = GetHorizontalStep();
                if (horizontalStep != 0)
                {
                    selectedMsaaIndex = Math.Clamp(selectedMsaaIndex + horizontalStep, 0, MsaaOptionLabels.Length - 1);
                    msaaAmount = MsaaOptionValues[selectedMsaaIndex];
                    GameApp.PlayUiNavigateSound();
                    return;
                }

                if (GameApp.UiConfirmPressed())
                {
                    msaaDropdownOpen = false;
                    GameApp.PlayUiConfirmSound();
                }
                return;
            }

            if (windowModeDropdownOpen)
            {
                var step = GetVerticalStep();
                if (step != 0)
                {
                    selectedWindowMode = (ResulotionMode)Math.Clamp((int)selectedWindowMode + step, 0, WindowModeLabels.Length - 1);
                    GameApp.PlayUiNavigateSound();
                    return;
                }

                var horizontalStep = GetHorizontalStep();
                if (horizontalStep != 0)
                {
                    selectedWindowMode = (ResulotionMode)Math.Clamp((int)selectedWindowMode + horizontalStep, 0, WindowModeLabels.Length - 1);
                    GameApp.PlayUiNavigateSound();
                    return;
                }

                if (GameApp.UiConfirmPressed())
                {
                    windowModeDropdownOpen = false;
                    GameApp.PlayUiConfirmSound();
                }
                return;
            }

            var resolutionStep = GetVerticalStep();
            if (resolutionStep != 0)
            {
                selectedResolutionIndex = Math.Clamp(selectedResolutionIndex + resolutionStep, 0, supportedResolutions.Count - 1);
                EnsureResolutionVisible();
                GameApp.PlayUiNavigateSound();
                return;
            }

            var resolutionHorizontalStep = GetHorizontalStep();
            if (resolutionHorizontalStep != 0)
            {
                selectedResolutionIndex = Math.Clamp(selectedResolutionIndex + resolutionHorizontalStep, 0, supportedResolutions.Count - 1);
                EnsureResolutionVisible();
                GameApp.PlayUiNavigateSound();
                return;
            }

            if (GameApp.UiConfirmPressed())
            {
                resolutionDropdownOpen = false;
                GameApp.PlayUiConfirmSound();
            }
        }

        /// <summary>
        /// Drives the combo box for the Gameplay smoothing row and returns true when it used input:
        /// the value changed, the list opened or closed, focus changed, or the list is still open.
        /// </summary>
        private bool HandleAnimationSmoothingComboInput(GameTime frameTime)
        {
            if (!TryGetAnimationSmoothingComboRects(out var row, out var comboRect))
            {
                animationSmoothingCombo.IsDropDownOpen = false;
                if (animationSmoothingCombo.Focused)
                    animationSmoothingCombo.Blur();
                return false;
            }

            // Re-applying the expected index before Update means keyboard changes made elsewhere
            // show in the combo before it reads input.
            ConfigureAnimationSmoothingCombo(comboRect, selectedRowIndex == 2);
            int previousIndex = selectedAnimationSmoothingIndex;
            bool previouslyOpen = animationSmoothingCombo.IsDropDownOpen;
            bool previouslyFocused = animationSmoothingCombo.Focused;

            animationSmoothingCombo.Update(frameTime);
            animationSmoothingCombo.HandleInput();

            // A negative SelectedIndex is ignored so a cleared combo cannot reset the stored
            // choice.
            if (animationSmoothingCombo.SelectedIndex >= 0)
            {
                selectedAnimationSmoothingIndex = Math.Clamp(
                    animationSmoothingCombo.SelectedIndex,
                    0,
                    AnimationSmoothingLabels.Length - 1);
            }

            bool changedValue = selectedAnimationSmoothingIndex != previousIndex;
            if (changedValue)
                GameApp.PlayUiNavigateSound();

            bool stateChanged = previouslyOpen != animationSmoothingCombo.IsDropDownOpen ||
                                previouslyFocused != animationSmoothingCombo.Focused;
            // Returning true while the list is open stops the row and mouse code from reacting to
            // clicks meant for the list.
            return changedValue || stateChanged || animationSmoothingCombo.IsDropDownOpen;
        }

        /// <summary>
        /// The combo exists only on the Gameplay tab and only while row 2 is inside the scroll
        /// window; it shares the window mode box's geometry.
        /// </summary>
        private bool TryGetAnimationSmoothingComboRects(out Rectangle rowRect, out Rectangle comboRect)
        {
            rowRect = Rectangle.Empty;
            comboRect = Rectangle.Empty;
            if (activeTab != OptionsTab.Gameplay)
                return false;

            int rowIndex = 2;
            int scroll = GetCurrentRowScrollIndex();
            int visible = GetVisibleControlRowCount();
            if (rowIndex < scroll || rowIndex >= scroll + visible)
                return false;

            rowRect = GetControlRowRect(rowIndex);
            comboRect = GetWindowModeValueRect(rowRect);
            return true;
        }

        /// <summary>
        /// Applied every frame because the row rectangle, scale and selection highlight can all
        /// change between frames.
        /// </summary>
        private void ConfigureAnimationSmoothingCombo(Rectangle comboRect, bool selectedRow)
        {
            animationSmoothingCombo.Position = new Point(comboRect.X, comboRect.Y);
            animationSmoothingCombo.Size = new Point(comboRect.Width, comboRect.Height);
            animationSmoothingCombo.Font = GameApp.MonoFont ?? GameApp.UiFont;
            animationSmoothingCombo.FontSize = Math.Clamp((int)MathF.Round(18f * UiScale), 13, 18);
            animationSmoothingCombo.Background = selectedRow ? ControlAccentFill : ControlFill;
            animationSmoothingCombo.Foreground = selectedRow ? ControlTextOnAccent : ControlText;
            animationSmoothingCombo.BorderColor = ControlBorder;
            animationSmoothingCombo.FocusBorderColor = selectedRow ? ControlAccentBorder : ControlBorder;
            animationSmoothingCombo.PlaceholderTextColor = new GameColor(122, 136, 156, 170);
            animationSmoothingCombo.DropDownBackgroundColor = ControlFill;
            animationSmoothingCombo.DropDownBorderColor = ControlBorder;
            animationSmoothingCombo.SelectedItemFillColor = ControlAccentFill;
            animationSmoothingCombo.HoveredItemFillColor = new GameColor(213, 229, 249, 216);
            animationSmoothingCombo.SelectedItemTextColor = ControlTextOnAccent;
            animationSmoothingCombo.ScrollTrackColor = new GameColor(203, 219, 238, 208);
            animationSmoothingCombo.ScrollThumbColor = ControlAccentFill;
            animationSmoothingCombo.CornerRadius = 0f;
            animationSmoothingCombo.DropDownCornerRadius = 0f;
            animationSmoothingCombo.UseFillLightenOnHover = false;
            animationSmoothingCombo.UseFillLightenOnFocus = false;
            animationSmoothingCombo.BorderThickness = selectedRow ? 2f : 1.2f;
            animationSmoothingCombo.FocusBorderThickness = selectedRow ? 2f : 1.2f;
            animationSmoothingCombo.DrawDropDownShadow = true;

            // Only writes SelectedIndex when it differs, so the combo's own selection changes are
            // not overwritten.
            int expectedIndex = Math.Clamp(selectedAnimationSmoothingIndex, 0, AnimationSmoothingLabels.Length - 1);
            if (animationSmoothingCombo.SelectedIndex != expectedIndex)
                animationSmoothingCombo.SelectedIndex = expectedIndex;
        }

        /// <summary>
        /// Confirm on a row: Input rows start capture on the selected device, Video rows 0, 1 and 5
        /// toggle their dropdowns, and other rows go to ToggleOrStepCurrentRowByConfirm.
        /// </summary>
        private void ActivateSelectedRow()
        {
            var controlRows = GetControlRowCount();
            // Keeps a confirm from acting when the index is past the tab's last row.
            if (selectedRowIndex < controlRows)
            {
                if (activeTab == OptionsTab.Input)
                {
                    var actions = GetActiveInputActions();
                    if (selectedRowIndex >= 0 && selectedRowIndex < actions.Length)
                    {
                        StartBindingForAction(actions[selectedRowIndex], selectedBindingDevice);
                    }
                    return;
                }

                if (activeTab == OptionsTab.Video && selectedRowIndex == 0)
                {
                    resolutionDropdownOpen = !resolutionDropdownOpen;
                    windowModeDropdownOpen = false;
                    msaaDropdownOpen = false;
                    if (resolutionDropdownOpen)
                        EnsureResolutionVisible();
                    GameApp.PlayUiConfirmSound();
                    return;
                }

                if (activeTab == OptionsTab.Video && selectedRowIndex == 1)
                {
                    windowModeDropdownOpen = !windowModeDropdownOpen;
                    resolutionDropdownOpen = false;
                    msaaDropdownOpen = false;
                    GameApp.PlayUiConfirmSound();
                    return;
                }

                if (activeTab == OptionsTab.Video && selectedRowIndex == 5)
                {
                    msaaDropdownOpen = !msaaDropdownOpen;
                    resolutionDropdownOpen = false;
                    windowModeDropdownOpen = false;
                    GameApp.PlayUiConfirmSound();
                    return;
                }

                ToggleOrStepCurrentRowByConfirm();
            }
        }

        /// <summary>
        /// Starts closing once; further calls while the closing animation runs are ignored.
        /// </summary>
        private void BeginCloseToMenu()
        {
            if (closing)
                return;

            // Persist display settings immediately; restart prompt may depend on resolution/window changes.
            SaveSettings();

            // The close action only runs after Update sees the closing animation finish, so the
            // panel animates out before the popup is removed or the scene changes.
            closing = true;
            pendingCloseAction = () =>
            {
                if (IsPopup)
                {
                    // As a popup the screen removes itself and then notifies the creator;
                    // otherwise it replaces the scene with a new menu screen.
                    GameApp.ClosePopup(this);
                    closedCallback?.Invoke();
                    return;
                }

                GameApp.ChangeScene(new MenuScreen(GameApp));
            };
        }

        /// <summary>
        /// Confirm on rows without a dropdown: toggles flip, the MSAA and smoothing choices advance
        /// with wrap-around, and volumes rise by 0.05 up to 1.
        /// </summary>
        private void ToggleOrStepCurrentRowByConfirm()
        {
            switch (activeTab)
            {
                case OptionsTab.Video:
                    switch (selectedRowIndex)
                    {
                        case 1:
                            windowModeDropdownOpen = !windowModeDropdownOpen;
                            resolutionDropdownOpen = false;
                            msaaDropdownOpen = false;
                            GameApp.PlayUiConfirmSound();
                            break;
                        case 2:
                            vSyncEnabled = !vSyncEnabled;
                            GameApp.PlayUiConfirmSound();
                            break;
                        case 3:
                            entityShadowsEnabled = !entityShadowsEnabled;
                            GameApp.PlayUiConfirmSound();
                            break;
                        case 4:
                            entityBordersEnabled = !entityBordersEnabled;
                            GameApp.PlayUiConfirmSound();
                            break;
                        case 5:
                            // Wraps: from the last MSAA entry, (3 + 1) % 4 gives index 0.
                            selectedMsaaIndex = (selectedMsaaIndex + 1) % MsaaOptionLabels.Length;
                            msaaAmount = MsaaOptionValues[selectedMsaaIndex];
                            GameApp.PlayUiNavigateSound();
                            break;
                    }
                    break;
                case OptionsTab.Gameplay:
                    if (selectedRowIndex == 0)
                    {
                        waveMotionEnabled = !waveMotionEnabled;
                        GameApp.PlayUiConfirmSound();
                    }
                    else if (selectedRowIndex == 1)
                    {
                        miniMapEnabled = !miniMapEnabled;
                        GameApp.PlayUiConfirmSound();
                    }
                    else if (selectedRowIndex == 2)
                    {
                        // Wraps through the three smoothing modes, so after index 2 comes 0.
                        selectedAnimationSmoothingIndex = (selectedAnimationSmoothingIndex + 1) % AnimationSmoothingLabels.Length;
                        GameApp.PlayUiConfirmSound();
                    }
                    break;

                case OptionsTab.Audio:
                    // Confirm only raises a volume: 0.95 becomes 1.0 and then stays at 1.0.
                    if (selectedRowIndex == 0)
                        masterVolume = Math.Clamp(masterVolume + 0.05f, 0f, 1f);
                    else if (selectedRowIndex == 1)
                        sfxVolume = Math.Clamp(sfxVolume + 0.05f, 0f, 1f);
                    else
                        backgroundSongsEnabled = !backgroundSongsEnabled;
                    GameApp.PlayUiNavigateSound();
                    break;
            }
        }

        /// <summary>
        /// Left and right changes: toggles are set by direction (right on, left off) instead of
        /// flipping, resolution and MSAA clamp at their ends, window mode wraps, and volumes move
        /// by 0.05 per step.
        /// </summary>
        private void AdjustSelectedValueWithStep(int step)
        {
            var controlRows = GetControlRowCount();
            if (selectedRowIndex >= controlRows)
                return;

            switch (activeTab)
            {
                case OptionsTab.Video:
                    switch (selectedRowIndex)
                    {
                        case 0:
                            selectedResolutionIndex = Math.Clamp(selectedResolutionIndex + step, 0, supportedResolutions.Count - 1);
                            EnsureResolutionVisible();
                            GameApp.PlayUiNavigateSound();
                            break;
                        case 1:
                            // Unlike resolution and MSAA, window mode wraps around through
                            // NextWindowMode.
                            selectedWindowMode = NextWindowMode(selectedWindowMode, step);
                            GameApp.PlayUiNavigateSound();
                            break;
                        case 2:
                            vSyncEnabled = step > 0;
                            GameApp.PlayUiNavigateSound();
                            break;
                        case 3:
                            entityShadowsEnabled = step > 0;
                            GameApp.PlayUiNavigateSound();
                            break;
                        case 4:
                            entityBordersEnabled = step > 0;
                            GameApp.PlayUiNavigateSound();
                            break;
                        case 5:
                            selectedMsaaIndex = Math.Clamp(selectedMsaaIndex + step, 0, MsaaOptionLabels.Length - 1);
                            msaaAmount = MsaaOptionValues[selectedMsaaIndex];
                            GameApp.PlayUiNavigateSound();
                            break;
                    }
                    break;
                case OptionsTab.Gameplay:
                    if (selectedRowIndex == 0)
                        waveMotionEnabled = step > 0;
                    else if (selectedRowIndex == 1)
                        miniMapEnabled = step > 0;
                    else if (selectedRowIndex == 2)
                    {
                        selectedAnimationSmoothingIndex = Math.Clamp(
                            selectedAnimationSmoothingIndex + step,
                            0,
                            AnimationSmoothingLabels.Length - 1);
                    }
                    else
                        return;
                    GameApp.PlayUiNavigateSound();
                    break;

                case OptionsTab.Audio:
                    if (selectedRowIndex == 0)
                        masterVolume = Math.Clamp(masterVolume + step * 0.05f, 0f, 1f);
                    else if (selectedRowIndex == 1)
                        sfxVolume = Math.Clamp(sfxVolume + step * 0.05f, 0f, 1f);
                    else
                        backgroundSongsEnabled = step > 0;
                    GameApp.PlayUiNavigateSound();
                    break;
            }
        }

        /// <summary>
        /// Pushes every working value into the game, persists the settings, and shows either a
        /// restart prompt or a success notice.
        /// </summary>
        private void SaveSettings()
        {
            // The previous configuration is read before any setter runs, so the comparison below
            // sees the old values rather than the ones just applied.
            var previousWidth = GameApp.ConfiguredWidth;
            var previousHeight = GameApp.ConfiguredHeight;
            var previousMode = GameApp.ConfiguredWindowMode;
            var previousMsaaAmount = GameApp.ConfiguredMsaaAmount;

            var resolution = supportedResolutions[Math.Clamp(selectedResolutionIndex, 0, supportedResolutions.Count - 1)];

            var resolutionOrModeChanged =
                previousWidth != resolution.Width ||
                previousHeight != resolution.Height ||
                previousMode != selectedWindowMode;
            // MSAA counts as changed only when the amounts differ by more than 0.001.
            var msaaChanged = MathF.Abs(previousMsaaAmount - msaaAmount) > 0.001f;
            var restartRequired = resolutionOrModeChanged || msaaChanged;

            // The settings are written to the game in this order, and SaveClientSettings runs only
            // after all of them are set.
            GameApp.SetDisplaySettings(resolution.Width, resolution.Height, selectedWindowMode);
            GameApp.SetVSyncSetting(vSyncEnabled);
            // The second argument is always 0 here.
            GameApp.SetVisualSettings(msaaAmount, 0f);
            GameApp.SetGameplayVisualSettings(entityShadowsEnabled, entityBordersEnabled, waveMotionEnabled, miniMapEnabled,
                AnimationSmoothingValues[Math.Clamp(selectedAnimationSmoothingIndex, 0, AnimationSmoothingValues.Length - 1)]);
            GameApp.SetNetworkSettings(networkStatsEnabled, fpsStatsEnabled);
            GameApp.SetAudioSettings(masterVolume, sfxVolume, backgroundSongsEnabled);
            GameApp.SaveClientSettings();
            GameApp.PlayUiConfirmSound();
            statusText = string.Empty;

            if (restartRequired)
            {
                // A restart needs a choice, so the notice does not close by itself; both buttons
                // close it, and only Restart calls RestartApplication.
                var restartToast = new NotificationMessage
                {
                    Title = "Restart Required",
                    Message = "Display settings were saved. Restart now to apply resolution/fullscreen changes.",
                    Icon = NotificationIconType.Warning,
                    Anchor = NotificationAnchor.Center,
                    Animation = NotificationAnimationStyle.Fade,
                    AutoDismiss = false,
                    Width = Math.Clamp(GameApp.ScreenWidth >= 1600 ? 500 : 450, 380, 560)
                };
                restartToast.AddButton("Restart", _ => GameApp.RestartApplication(), closeAfterClick: true);
                restartToast.AddButton("Later", _ => { }, closeAfterClick: true);
                GameApp.Notifications.Show(restartToast);
            }
            else
                GameApp.NotifySuccess("Settings Saved", "Your settings were saved successfully.", 4.5f);
        }

        /// <summary>
        /// Starts waiting for a press on the given device, or explains in the status text why the
        /// device cannot bind this action.
        /// </summary>
        private void StartBindingForAction(ControlAction action, BindingDevice device)
        {
            if (!IsBindingDeviceSupported(action, device))
            {
                statusText = $"{ActionLabel(action)} does not support {device} binding.";
                GameApp.PlayUiBackSound();
                return;
            }

            waitingBindingAction = action;
            waitingBindingDevice = device;
            // Presses are ignored for 0.12 s after capture starts; UpdateBindingCapture counts
            // this down.
            bindingCaptureDelay = 0.12f;
            statusText = waitingBindingDevice switch
            {
                BindingDevice.Controller => $"Binding {ActionLabel(action)}: press a controller button.",
                BindingDevice.Mouse => $"Binding {ActionLabel(action)}: press a mouse button.",
                _ => $"Binding {ActionLabel(action)}: press a keyboard key."
            };
            GameApp.PlayUiConfirmSound();
        }

        /// <summary>
        /// Called each frame while a binding is pending: back cancels at once, and after the delay
        /// the first press from the chosen device becomes the new binding.
        /// </summary>
        private void UpdateBindingCapture(float dt)
        {
            if (!waitingBindingAction.HasValue)
                return;

            // Back is checked before any press is read, so the back input itself is never captured
            // as a binding.
            if (GameApp.UiBackPressed())
            {
                waitingBindingAction = null;
                statusText = "Binding canceled.";
                GameApp.PlayUiBackSound();
                return;
            }

            bindingCaptureDelay -= dt;
            if (bindingCaptureDelay > 0f)
                return;

            var action = waitingBindingAction.Value;
            if (waitingBindingDevice == BindingDevice.Controller)
            {
                if (GameApp.TryGetAnyPressedControllerButton(out var button))
                {
                    // If the controller binding is refused, capture still ends and the status text
                    // keeps the "Binding ..." prompt.
                    if (GameApp.SetControllerBinding(action, button))
                    {
                        statusText = ActionLabel(action) + " bound to " + PrettyControllerButtonName(button) + ".";
                        GameApp.PlayUiConfirmSound();
                    }
                    waitingBindingAction = null;
                }
                return;
            }

            if (waitingBindingDevice == BindingDevice.Mouse)
            {
                if (GameApp.TryGetAnyPressedMouseButton(out var button))
                {
                    if (GameApp.SetMouseBinding(action, button))
                    {
                        statusText = ActionLabel(action) + " bound to " + PrettyMouseButtonName(button) + ".";
                        GameApp.PlayUiConfirmSound();
                    }
                    waitingBindingAction = null;
                }
                return;
            }

            // Keyboard capture waits until a key is pressed; SetBinding is applied without a
            // result check.
            if (GameApp.TryGetAnyPressedKey(out var key))
            {
                GameApp.SetBinding(action, key);
                statusText = ActionLabel(action) + " bound to " + PrettyKeyName(key) + ".";
                waitingBindingAction = null;
                GameApp.PlayUiConfirmSound();
            }
        }

        /// <summary>
        /// Actions a controller button may be bound to; the Spectate actions are in this list but
        /// not in inputActions.
        /// </summary>
        private static bool SupportsControllerBinding(ControlAction action)
        {
            return action is ControlAction.Split or ControlAction.Eject or ControlAction.Scoreboard
                or ControlAction.SpectatePrevious or ControlAction.SpectateNext
                or ControlAction.UiNavigateUp or ControlAction.UiNavigateDown or ControlAction.UiNavigateLeft
                or ControlAction.UiNavigateRight or ControlAction.UiBack
                or ControlAction.MusicPlay or ControlAction.MusicStop or ControlAction.MusicPrevious or ControlAction.MusicNext;
        }

        /// <summary>
        /// Mouse buttons may bind only the gameplay actions listed here; no UI or music action
        /// qualifies.
        /// </summary>
        private static bool SupportsMouseBinding(ControlAction action)
        {
            return action is ControlAction.Split or ControlAction.Eject or ControlAction.Scoreboard
                or ControlAction.SpectatePrevious or ControlAction.SpectateNext;
        }

        /// <summary>
        /// Keyboard binding is allowed for every action.
        /// </summary>
        private bool IsBindingDeviceSupported(ControlAction action, BindingDevice device)
        {
            return device switch
            {
                BindingDevice.Keyboard => true,
                BindingDevice.Controller => SupportsControllerBinding(action),
                BindingDevice.Mouse => SupportsMouseBinding(action),
                _ => false
            };
        }

        /// <summary>
        /// Returns the same text a binding chip shows, "N/A" for unsupported devices and "--" when
        /// nothing is bound.
        /// </summary>
        private string GetBindingValueLabel(ControlAction action, BindingDevice device)
        {
            if (!IsBindingDeviceSupported(action, device))
                return "N/A";

            return device switch
            {
                BindingDevice.Keyboard => PrettyKeyName(GameApp.GetBinding(action)),
                BindingDevice.Controller => GameApp.GetControllerBinding(action) is { } button
                    ? PrettyControllerButtonName(button)
                    : "--",
                BindingDevice.Mouse => GameApp.GetMouseBinding(action) is { } button
                    ? PrettyMouseButtonName(button)
                    : "--",
                _ => "--"
            };
        }

        /// <summary>
        /// Returns exactly one device: the controller when one is connected and can bind this
        /// action, otherwise the keyboard.
        /// </summary>
        private BindingDevice[] GetVisibleBindingDevices(ControlAction action)
        {
            if (GameApp.ControllerConnected && SupportsControllerBinding(action))
                return new[] { BindingDevice.Controller };
            return new[] { BindingDevice.Keyboard };
        }

        /// <summary>
        /// Chips are right-aligned in the row with a 12*UiScale margin. At scale 1 with one chip,
        /// the chip is 126 px wide starting at row.Right - 138.
        /// </summary>
        private Rectangle GetInputBindingChipRect(Rectangle row, int chipIndex, int visibleCount)
        {
            int chipHeight = Math.Clamp((int)MathF.Round(26f * UiScale), 20, 26);
            int chipWidth = Math.Clamp((int)MathF.Round(126f * UiScale), 92, 126);
            int chipGap = Math.Clamp((int)MathF.Round(8f * UiScale), 5, 8);
            int count = Math.Max(1, visibleCount);
            int totalWidth = chipWidth * count + chipGap * (count - 1);
            int x = row.Right - totalWidth - (int)(12f * UiScale) + (chipIndex * (chipWidth + chipGap));
            int y = row.Y + (row.Height - chipHeight) / 2;
            return new Rectangle(x, y, chipWidth, chipHeight);
        }

        /// <summary>
        /// Steps through the visible devices with wrap-around, skipping unsupported ones; the guard
        /// limits the search to one full pass. With the single device that is shown, it lands on
        /// that same device.
        /// </summary>
        private void MoveSelectedBindingDevice(int step)
        {
            var action = GetActiveInputActions()[selectedRowIndex];
            var visibleDevices = GetVisibleBindingDevices(action);
            int current = Array.IndexOf(visibleDevices, selectedBindingDevice);
            if (current < 0)
                current = 0;

            for (int guard = 0; guard < visibleDevices.Length; guard++)
            {
                current = (current + (step > 0 ? 1 : -1) + visibleDevices.Length) % visibleDevices.Length;
                if (IsBindingDeviceSupported(action, visibleDevices[current]))
                {
                    selectedBindingDevice = visibleDevices[current];
                    GameApp.PlayUiNavigateSound();
                    return;
                }
            }
        }

        /// <summary>
        /// If the selected device is not shown or cannot bind the current row's action, falls back
        /// to the first supported visible device, or to the first visible device if none qualifies.
        /// </summary>
        private void EnsureSelectedBindingDeviceSupported()
        {
            int controlRows = GetControlRowCount();
            if (selectedRowIndex < 0 || selectedRowIndex >= controlRows || activeTab != OptionsTab.Input)
                return;

            var action = GetActiveInputActions()[selectedRowIndex];
            var visibleDevices = GetVisibleBindingDevices(action);
            if (Array.IndexOf(visibleDevices, selectedBindingDevice) >= 0 && IsBindingDeviceSupported(action, selectedBindingDevice))
                return;

            foreach (var device in visibleDevices)
            {
                if (IsBindingDeviceSupported(action, device))
                {
                    selectedBindingDevice = device;
                    return;
                }
            }

            selectedBindingDevice = visibleDevices[0];
        }

        /// <summary>
        /// Row counts per tab; every row switch in the class assumes these counts.
        /// </summary>
        private int GetControlRowCount()
        {
            return activeTab switch
            {
                OptionsTab.Video => 6,
                OptionsTab.Gameplay => 3,
                OptionsTab.Audio => 3,
                OptionsTab.Input => GetActiveInputActions().Length,
                _ => 0
            };
        }

        private int GetTotalSelectableRows()
        {
            return GetControlRowCount();
        }

        /// <summary>
        /// Input rows use the action's display label; other tabs use fixed names, with an empty
        /// string for unknown indexes.
        /// </summary>
        private string GetControlLabel(int rowIndex)
        {
            switch (activeTab)
            {
                case OptionsTab.Video:
                    return rowIndex switch
                    {
                        0 => "Resolution",
                        1 => "Window Mode",
                        2 => "VSync",
                        3 => "Shadows",
                        4 => "Borders",
                        5 => "MSAA",
                        _ => string.Empty
                    };
                case OptionsTab.Gameplay:
                    return rowIndex switch
                    {
                        0 => "Wave Motion",
                        1 => "Mini Map",
                        2 => "Animation Smoothing",
                        _ => string.Empty
                    };

                case OptionsTab.Audio:
                    return rowIndex switch
                    {
                        0 => "Master Volume",
                        1 => "SFX Volume",
                        2 => "Background Songs",
                        _ => string.Empty
                    };

                case OptionsTab.Input:
                    return ActionLabel(GetActiveInputActions()[rowIndex]);
            }

            return string.Empty;
        }

        /// <summary>
        /// Per-row help text; Input rows look up their action's description only for indexes 0..11.
        /// </summary>
        private string GetControlDescription(int rowIndex)
        {
            switch (activeTab)
            {
                case OptionsTab.Video:
                    return rowIndex switch
                    {
                        0 => "Sets the game resolution from supported modes.",
                        1 => "Selects Fullscreen, Borderless, or Windowed mode.",
                        2 => "Synchronizes frames to monitor refresh.",
                        3 => "Controls all shadows (gameplay, UI, and popups).",
                        4 => "Draws outlines around entities.",
                        5 => "Adjusts anti-aliasing smoothness level.",
                        _ => string.Empty
                    };
                case OptionsTab.Gameplay:
                    return rowIndex switch
                    {
                        0 => "Adds directional wave motion to visuals.",
                        1 => "Shows or hides the in-game minimap.",
                        2 => "Controls animation responsiveness from snappy to ultra-smooth.",
                        _ => string.Empty
                    };

                case OptionsTab.Audio:
                    return rowIndex switch
                    {
                        0 => "Controls overall game audio volume.",
                        1 => "Controls sound effect volume only.",
                        2 => "Enables or disables global music playback.",
                        _ => string.Empty
                    };

                case OptionsTab.Input:
                    return rowIndex >= 0 && rowIndex < 12
                        ? ActionDescription(GetActiveInputActions()[rowIndex])
                        : string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Enum values without an entry fall back to the enum name.
        /// </summary>
        private static string ActionLabel(ControlAction action)
        {
            return action switch
            {
                ControlAction.MoveUp => "Move Up",
                ControlAction.MoveDown => "Move Down",
                ControlAction.MoveLeft => "Move Left",
                ControlAction.MoveRight => "Move Right",
                ControlAction.Split => "Split",
                ControlAction.Eject => "Eject",
                ControlAction.Scoreboard => "Scoreboard",
                ControlAction.SpectatePrevious => "Spectate Prev",
                ControlAction.SpectateNext => "Spectate Next",
                ControlAction.UiNavigateUp => "UI Nav Up",
                ControlAction.UiNavigateDown => "UI Nav Down",
                ControlAction.UiNavigateLeft => "UI Nav Left",
                ControlAction.UiNavigateRight => "UI Nav Right",
                ControlAction.UiBack => "UI Back",
                ControlAction.MusicPlay => "Music Play",
                ControlAction.MusicStop => "Music Stop",
                ControlAction.MusicPrevious => "Music Prev",
                ControlAction.MusicNext => "Music Next",
                _ => action.ToString()
            };
        }

        private static string ActionDescription(ControlAction action)
        {
            return action switch
            {
                ControlAction.MoveUp => "Moves your cell upward.",
                ControlAction.MoveDown => "Moves your cell downward.",
                ControlAction.MoveLeft => "Moves your cell left.",
                ControlAction.MoveRight => "Moves your cell right.",
                ControlAction.Split => "Splits your cell for speed or attacks.",
                ControlAction.Eject => "Ejects mass to feed or lure enemies.",
                ControlAction.Scoreboard => "Shows the leaderboard while held.",
                ControlAction.SpectatePrevious => "Switches to previous spectate target.",
                ControlAction.SpectateNext => "Switches to next spectate target.",
                ControlAction.UiNavigateUp => "Moves UI selection upward.",
                ControlAction.UiNavigateDown => "Moves UI selection downward.",
                ControlAction.UiNavigateLeft => "Moves UI selection left.",
                ControlAction.UiNavigateRight => "Moves UI selection right.",
                ControlAction.UiBack => "Moves back/cancels in menus and popups.",
                ControlAction.MusicPlay => "Starts or resumes menu music.",
                ControlAction.MusicStop => "Stops menu music playback.",
                ControlAction.MusicPrevious => "Plays previous menu music track.",
                ControlAction.MusicNext => "Skips to next menu music track.",
                _ => action.ToString()
            };
        }

        /// <summary>
        /// Returns the index of the exact match, or else the entry with the smallest squared size
        /// difference. For 1900x1000, 1920x1080 scores 400+6400 = 6800 and beats 1600x900 at
        /// 100000. An empty list returns 0.
        /// </summary>
        private int FindResolutionIndex(int width, int height)
        {
            if (supportedResolutions.Count == 0)
                return 0;

            int exact = -1;
            int nearest = 0;
            long best = long.MaxValue;

            for (int i = 0; i < supportedResolutions.Count; i++)
            {
                var resolution = supportedResolutions[i];
                if (resolution.Width == width && resolution.Height == height)
                {
                    exact = i;
                    break;
                }

                // Differences are squared as long so large sizes cannot overflow an int.
                long dw = resolution.Width - width;
                long dh = resolution.Height - height;
                long score = (dw * dw) + (dh * dh);
                // Strict less-than keeps the earlier entry on a tie.
                if (score < best)
                {
                    best = score;
                    nearest = i;
                }
            }

            return exact >= 0 ? exact : nearest;
        }

        /// <summary>
        /// Scrolls as little as possible to bring the selection into the window. With 8 visible at
        /// scroll 0, selecting index 10 moves the scroll to 3.
        /// </summary>
        private void EnsureResolutionVisible()
        {
            int visibleCount = GetResolutionDropdownVisibleCount();
            int maxScroll = Math.Max(0, supportedResolutions.Count - visibleCount);
            if (selectedResolutionIndex < resolutionScrollIndex)
                resolutionScrollIndex = selectedResolutionIndex;
            else if (selectedResolutionIndex >= resolutionScrollIndex + visibleCount)
                resolutionScrollIndex = selectedResolutionIndex - visibleCount + 1;

            resolutionScrollIndex = Math.Clamp(resolutionScrollIndex, 0, maxScroll);
        }

        /// <summary>
        /// For the Video tab, max is 5, so an index of 9 carried over from the Input tab becomes 5.
        /// </summary>
        private void ClampSelectionToTab()
        {
            int max = GetTotalSelectableRows() - 1;
            selectedRowIndex = Math.Clamp(selectedRowIndex, 0, max);
        }

        /// <summary>
        /// The panel is at most 1080 px wide with at least 20 px on each side, and as tall as the
        /// animated height clamped between one row's worth and the screen height minus 70; it is
        /// centred and then shaped by the popup animation.
        /// </summary>
        private Rectangle GetPanelRect()
        {
            int width = Math.Min(1080, GameApp.ScreenWidth - 40);
            int height = (int)MathF.Round(panelHeightInitialized ? panelHeightAnimated : GetTargetPanelHeight());
            int minHeight = GetMinimumPanelHeight();
            int maxHeight = Math.Max(minHeight, GameApp.ScreenHeight - 70);
            height = Math.Clamp(height, minHeight, maxHeight);
            int x = (GameApp.ScreenWidth - width) / 2;
            int y = (GameApp.ScreenHeight - height) / 2;
            return ApplyPopupAnimation(new Rectangle(x, y, width, height), panelAnim, closing);
        }

        /// <summary>
        /// The row area starts 20 px below the tab strip and stops 5 px above the panel bottom,
        /// never less than 10 px tall.
        /// </summary>
        private Rectangle GetContentRect()
        {
            var panel = GetPanelRect();
            GetTabLayout(panel, out _, out _, out var tabHeight, out var tabY, out _);
            int padding = 20;
            int tabGap = 5;
            int y = tabY + tabHeight + padding;
            int height = Math.Max(10, panel.Bottom - y - tabGap);
            return new Rectangle(panel.X, y, panel.Width, height);
        }

        /// <summary>
        /// Rows are placed relative to the current scroll, so rows above the window get positions
        /// above the content area; 14 px on the right is kept for the scrollbar when there is one.
        /// </summary>
        private Rectangle GetControlRowRect(int rowIndex)
        {
            var content = GetContentRect();
            GetAdaptiveRowMetrics(out var rowHeight, out var rowGap);
            int scroll = GetCurrentRowScrollIndex();
            var y = content.Y + (rowIndex - scroll) * (rowHeight + rowGap);
            int scrollbarWidth = HasControlScrollbar() ? 14 : 0;
            return new Rectangle(content.X, y, Math.Max(10, content.Width - scrollbarWidth), rowHeight);
        }

        /// <summary>
        /// Right-aligned 12 px from the row edge. The width is 29% of the row clamped to 188..264,
        /// so a 1080 px row gives 264; the height is the row height minus 12, at least 24.
        /// </summary>
        private static Rectangle GetResolutionValueRect(Rectangle row)
        {
            int width = Math.Clamp((int)MathF.Round(row.Width * 0.29f), 188, 264);
            int height = Math.Max(24, row.Height - 12);
            return new Rectangle(row.Right - width - 12, row.Y + (row.Height - height) / 2, width, height);
        }

        /// <summary>
        /// 20% of the row clamped to 132..176, so a 1080 px row gives 176.
        /// </summary>
        private static Rectangle GetMsaaValueRect(Rectangle row)
        {
            int width = Math.Clamp((int)MathF.Round(row.Width * 0.20f), 132, 176);
            int height = Math.Max(24, row.Height - 12);
            return new Rectangle(row.Right - width - 12, row.Y + (row.Height - height) / 2, width, height);
        }

        private static Rectangle GetWindowModeValueRect(Rectangle row)
        {
            int width = Math.Clamp((int)MathF.Round(row.Width * 0.29f), 188, 264);
            int height = Math.Max(24, row.Height - 12);
            return new Rectangle(row.Right - width - 12, row.Y + (row.Height - height) / 2, width, height);
        }

        /// <summary>
        /// 10.8% of the row clamped to 72..96 wide and 16..20 tall, placed 24 px in from the right
        /// edge.
        /// </summary>
        private static Rectangle GetToggleTrackRect(Rectangle row)
        {
            int width = Math.Clamp((int)MathF.Round(row.Width * 0.108f), 72, 96);
            int height = Math.Clamp(row.Height - 24, 16, 20);
            return new Rectangle(row.Right - width - 24, row.Y + (row.Height - height) / 2, width, height);
        }

        /// <summary>
        /// 15.5% of the row clamped to 112..148 wide and 4..6 tall, placed 42 px in from the right
        /// edge.
        /// </summary>
        private static Rectangle GetSliderTrackRect(Rectangle row)
        {
            int width = Math.Clamp((int)MathF.Round(row.Width * 0.155f), 112, 148);
            int height = Math.Clamp(row.Height / 8, 4, 6);
            return new Rectangle(row.Right - width - 42, row.Y + (row.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Widens the thin track by 6 px on each side and extends it up to 15 px above and below,
        /// staying 2 px inside the row, so the slider is easy to hit.
        /// </summary>
        private static Rectangle GetSliderInteractionRect(Rectangle row)
        {
            var track = GetSliderTrackRect(row);
            int pad = 13;
            int y = Math.Max(row.Y + 2, track.Y - pad - 2);
            int bottom = Math.Min(row.Bottom - 2, track.Bottom + pad + 2);
            return new Rectangle(track.X - 6, y, track.Width + 12, Math.Max(10, bottom - y));
        }

        /// <summary>
        /// Opens 4 px below the resolution value box; its height is the visible count times 30 plus
        /// 8, so 8 visible items give 248 px.
        /// </summary>
        private Rectangle GetResolutionDropdownRect()
        {
            var value = GetResolutionValueRect(GetControlRowRect(0));
            int visibleCount = GetResolutionDropdownVisibleCount();
            return new Rectangle(value.X, value.Bottom + 4, value.Width, visibleCount * ResolutionDropdownRowHeight + 8);
        }

        private Rectangle GetMsaaDropdownRect()
        {
            var value = GetMsaaValueRect(GetControlRowRect(5));
            return new Rectangle(value.X, value.Bottom + 4, value.Width, MsaaOptionLabels.Length * ResolutionDropdownRowHeight + 8);
        }

        private Rectangle GetWindowModeDropdownRect()
        {
            var value = GetWindowModeValueRect(GetControlRowRect(1));
            return new Rectangle(value.X, value.Bottom + 4, value.Width, WindowModeLabels.Length * ResolutionDropdownRowHeight + 8);
        }

        /// <summary>
        /// Between 1 and 8; an empty list still gives one slot.
        /// </summary>
        private int GetResolutionDropdownVisibleCount()
        {
            return Math.Min(ResolutionDropdownMaxVisibleItems, Math.Max(1, supportedResolutions.Count));
        }

        /// <summary>
        /// Leaves the rightmost 30 px for the scroll buttons and track.
        /// </summary>
        private static Rectangle GetResolutionDropdownItemsAreaRect(Rectangle dropRect)
        {
            return new Rectangle(
                dropRect.X,
                dropRect.Y,
                Math.Max(8, dropRect.Width - ResolutionDropdownRowHeight),
                dropRect.Height);
        }

        private static Rectangle GetResolutionDropdownUpButtonRect(Rectangle dropRect)
        {
            return new Rectangle(dropRect.Right - 24, dropRect.Y + 4, 20, 20);
        }

        private static Rectangle GetResolutionDropdownDownButtonRect(Rectangle dropRect)
        {
            return new Rectangle(dropRect.Right - 24, dropRect.Bottom - 24, 20, 20);
        }

        /// <summary>
        /// The track fills the gap between the two 20 px buttons, starting 28 px from the top and
        /// ending 28 px from the bottom.
        /// </summary>
        private static Rectangle GetResolutionDropdownScrollTrackRect(Rectangle dropRect)
        {
            return new Rectangle(dropRect.Right - 24, dropRect.Y + 28, 20, Math.Max(12, dropRect.Height - 56));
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
        /// Uses the raw S key rather than a binding, matching the fixed "S" in the footer hint.
        /// </summary>
        private bool IsSaveShortcutPressed()
        {
            if (GameApp.ControllerConnected && GameApp.ControllerPressed(ControllerButton.Y))
                return true;

            return GameApp.RawKeyPressed(Keys.S);
        }

        /// <summary>
        /// Maps mouse x to 0..1 along the track. For a track at x 800 that is 148 wide, a mouse at
        /// 874 gives 0.5.
        /// </summary>
        private static float ValueFromSliderMouse(Rectangle sliderRect, float mouseX)
        {
            return Math.Clamp((mouseX - sliderRect.X) / Math.Max(1f, sliderRect.Width), 0f, 1f);
        }

        /// <summary>
        /// Inside the track the clicked half decides the result (left off, right on); outside it
        /// the current state flips.
        /// </summary>
        private static bool ToggleValueFromMouse(bool current, Rectangle trackRect, float mouseX)
        {
            if (mouseX < trackRect.X || mouseX > trackRect.Right)
                return !current;

            float mid = trackRect.X + trackRect.Width * 0.5f;
            return mouseX >= mid;
        }

        /// <summary>
        /// Recomputes the row rectangle every frame so the drag follows the slider even if the list
        /// scrolls while dragging.
        /// </summary>
        private void ApplyDraggedSlider(float mouseX)
        {
            if (draggingSliderRow < 0)
                return;

            var row = GetControlRowRect(draggingSliderRow);
            var trackRect = GetSliderTrackRect(row);
            var value = ValueFromSliderMouse(trackRect, mouseX);

            if (draggingSliderTab == OptionsTab.Audio)
            {
                if (draggingSliderRow == 0)
                    masterVolume = value;
                else if (draggingSliderRow == 1)
                    sfxVolume = value;
            }
        }

        private static OptionsTab NextTab(OptionsTab tab)
        {
            return (OptionsTab)(((int)tab + 1) % TabNames.Length);
        }

        /// <summary>
        /// Adds TabNames.Length before the modulus so going back from Video gives (0 - 1 + 4) % 4 =
        /// 3, the Input tab.
        /// </summary>
        private static OptionsTab PreviousTab(OptionsTab tab)
        {
            return (OptionsTab)(((int)tab - 1 + TabNames.Length) % TabNames.Length);
        }

        /// <summary>
        /// Short names for common keys; any other key falls back to its enum name.
        /// </summary>
        private static string PrettyKeyName(Keys key)
        {
            return key switch
            {
                Keys.Escape => "Esc",
                Keys.LControl => "Ctrl",
                Keys.RControl => "Ctrl",
                Keys.LShift => "Shift",
                Keys.RShift => "Shift",
                Keys.LAlt => "Alt",
                Keys.RAlt => "Alt",
                Keys.Space => "Space",
                Keys.Enter => "Enter",
                Keys.BackSpace => "Back",
                Keys.PageUp => "PgUp",
                Keys.PageDown => "PgDn",
                Keys.LBracket => "[",
                Keys.RBracket => "]",
                Keys.SemiColon => ";",
                Keys.Quote => "'",
                Keys.Comma => ",",
                Keys.Period => ".",
                Keys.Slash => "/",
                Keys.BackSlash => "\\",
                Keys.Dash => "-",
                Keys.Equal => "=",
                Keys.Numpad0 => "Num 0",
                Keys.Numpad1 => "Num 1",
                Keys.Numpad2 => "Num 2",
                Keys.Numpad3 => "Num 3",
                Keys.Numpad4 => "Num 4",
                Keys.Numpad5 => "Num 5",
                Keys.Numpad6 => "Num 6",
                Keys.Numpad7 => "Num 7",
                Keys.Numpad8 => "Num 8",
                Keys.Numpad9 => "Num 9",
                Keys.Num0 => "0",
                Keys.Num1 => "1",
                Keys.Num2 => "2",
                Keys.Num3 => "3",
                Keys.Num4 => "4",
                Keys.Num5 => "5",
                Keys.Num6 => "6",
                Keys.Num7 => "7",
                Keys.Num8 => "8",
                Keys.Num9 => "9",

                Keys.Up => "Up",
                Keys.Down => "Down",
                Keys.Left => "Left",
                Keys.Right => "Right",
                _ => key.ToString()
            };
        }

        private static string PrettyControllerButtonName(ControllerButton button)
        {
            return button switch
            {
                ControllerButton.A => "A",
                ControllerButton.B => "B",
                ControllerButton.X => "X",
                ControllerButton.Y => "Y",
                ControllerButton.Back => "Back",
                ControllerButton.Start => "Start",
                ControllerButton.LBumper => "LB",
                ControllerButton.RBumper => "RB",
                ControllerButton.LStick => "L Stick",
                ControllerButton.RStick => "R Stick",
                ControllerButton.LTrigger => "LT",
                ControllerButton.RTrigger => "RT",
                ControllerButton.Guide => "Guide",
                _ => button.ToString()
            };
        }

        private static string PrettyMouseButtonName(MouseButton button)
        {
            return button switch
            {
                MouseButton.Left => "LMB",
                MouseButton.Right => "RMB",
                MouseButton.Middle => "MMB",
                MouseButton.XButton1 => "M4",
                MouseButton.XButton2 => "M5",
                _ => button.ToString()
            };
        }

        /// <summary>
        /// Starts from the preferred metrics and shrinks in stages until the rows fit: first the
        /// gap loses up to 2 px, then row height is reduced, but not below 32 px on Input or 26 px
        /// elsewhere.
        /// </summary>
        private void GetAdaptiveRowMetrics(out int rowHeight, out int rowGap)
        {
            GetPreferredRowMetrics(out rowHeight, out rowGap);

            var content = GetContentRect();
            int rowCount = Math.Max(1, GetControlRowCount());
            int totalNeeded = rowCount * rowHeight + (rowCount - 1) * rowGap;

            if (totalNeeded <= content.Height)
                return;

            // For content 300 px tall and six 44 px rows with a 10 px gap, 314 px is needed; an 8
            // px gap still needs 304 px, so the rows shrink to (300 - 40) / 6 = 43 px.
            int minGap = Math.Max(2, rowGap - 2);
            int neededWithMinGap = rowCount * rowHeight + (rowCount - 1) * minGap;
            if (neededWithMinGap <= content.Height)
            {
                rowGap = minGap;
                return;
            }

            rowGap = minGap;
            int minRowHeight = activeTab == OptionsTab.Input ? 32 : 26;
            int computedRowHeight = (content.Height - (rowCount - 1) * rowGap) / rowCount;
            rowHeight = Math.Max(minRowHeight, computedRowHeight);
        }

        /// <summary>
        /// The first call snaps to the target; later calls ease toward it, since the target changes
        /// with the tab's row count and the screen size.
        /// </summary>
        private void UpdatePanelHeightAnimation(float dt)
        {
            float target = GetTargetPanelHeight();
            if (!panelHeightInitialized)
            {
                panelHeightAnimated = target;
                panelHeightInitialized = true;
                return;
            }

            // Animate height changes caused by longer/shorter page content.
            panelHeightAnimated = SmoothTo(panelHeightAnimated, target, 14f, dt);
            // Snaps once within half a pixel so the height settles exactly instead of creeping.
            if (MathF.Abs(panelHeightAnimated - target) <= 0.5f)
                panelHeightAnimated = target;
        }

        /// <summary>
        /// The panel height that fits every row of the active tab. At scale 1 on Video: rows 6*44 +
        /// 5*10 = 314, plus 10 + 30 + 20 + 10, gives 384; capped at screen height minus 70, but
        /// never below the minimum height.
        /// </summary>
        private int GetTargetPanelHeight()
        {
            GetPreferredRowMetrics(out var rowHeight, out var rowGap);
            int rowCount = Math.Max(1, GetControlRowCount());
            int tabHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 30);
            int contentPadding = 20;
            int rowsBlock = rowCount * rowHeight + Math.Max(0, rowCount - 1) * rowGap;
            int target = 10 + tabHeight + contentPadding + rowsBlock + 10;
            return Math.Min(target, Math.Max(GetMinimumPanelHeight(), GameApp.ScreenHeight - 70));
        }

        /// <summary>
        /// Room for the tab strip, padding and one row; at scale 1 that is 10 + 30 + 20 + 44 + 10 =
        /// 114.
        /// </summary>
        private int GetMinimumPanelHeight()
        {
            GetPreferredRowMetrics(out var rowHeight, out var rowGap);
            int tabHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 30);
            int contentPadding = 20;
            return 10 + tabHeight + contentPadding + Math.Max(10, rowHeight) + 10;
        }

        /// <summary>
        /// Input rows use a higher minimum height (34) and smaller gaps than the other tabs.
        /// </summary>
        private void GetPreferredRowMetrics(out int rowHeight, out int rowGap)
        {
            if (activeTab == OptionsTab.Input)
            {
                rowHeight = Math.Clamp((int)MathF.Round(44f * UiScale), 34, 46);
                rowGap = Math.Clamp((int)MathF.Round(8f * UiScale), 3, 8);
                return;
            }

            rowHeight = Math.Clamp((int)MathF.Round(44f * UiScale), 30, 44);
            rowGap = Math.Clamp((int)MathF.Round(10f * UiScale), 4, 10);
        }

        /// <summary>
        /// Centres the tab strip horizontally 10 px below the panel top. At scale 1 it is 4*136 +
        /// 3*8 = 568 wide, so on a 1080 px panel it starts 256 px in.
        /// </summary>
        private void GetTabLayout(
            Rectangle panel,
            out int tabWidth,
            out int tabGap,
            out int tabHeight,
            out int y,
            out int startX)
        {
            tabWidth = Math.Clamp((int)MathF.Round(136f * UiScale), 102, 136);
            tabGap = Math.Clamp((int)MathF.Round(8f * UiScale), 4, 8);
            tabHeight = Math.Clamp((int)MathF.Round(30f * UiScale), 24, 30);
            y = panel.Y + 10;
            int totalWidth = TabNames.Length * tabWidth + Math.Max(0, TabNames.Length - 1) * tabGap;
            startX = panel.X + Math.Max(0, (panel.Width - totalWidth) / 2);
        }

        /// <summary>
        /// Counts whole rows that fit, adding one gap to the height because the last row needs no
        /// gap after it; 300 px with 44 px rows and 10 px gaps gives 310/54 = 5.
        /// </summary>
        private int GetVisibleControlRowCount()
        {
            var content = GetContentRect();
            GetAdaptiveRowMetrics(out var rowHeight, out var rowGap);
            int pitch = Math.Max(1, rowHeight + rowGap);
            return Math.Max(1, (content.Height + rowGap) / pitch);
        }

        private int GetMaxControlRowScrollIndex()
        {
            int rows = GetControlRowCount();
            int visible = GetVisibleControlRowCount();
            return Math.Max(0, rows - visible);
        }

        /// <summary>
        /// The stored value is clamped on every read because the maximum changes with screen size
        /// and the row metrics.
        /// </summary>
        private int GetCurrentRowScrollIndex()
        {
            var value = rowScrollByTab[(int)activeTab];
            var max = GetMaxControlRowScrollIndex();
            return Math.Clamp(value, 0, max);
        }

        private void SetCurrentRowScrollIndex(int value)
        {
            var max = GetMaxControlRowScrollIndex();
            rowScrollByTab[(int)activeTab] = Math.Clamp(value, 0, max);
        }

        /// <summary>
        /// A scrollbar appears only when the tab has more rows than fit.
        /// </summary>
        private bool HasControlScrollbar()
        {
            return GetMaxControlRowScrollIndex() > 0;
        }

        /// <summary>
        /// Scrolls as little as possible so the selected row is inside the window.
        /// </summary>
        private void EnsureSelectedRowVisible()
        {
            int controlRows = GetControlRowCount();
            if (selectedRowIndex < 0 || selectedRowIndex >= controlRows)
                return;

            int scroll = GetCurrentRowScrollIndex();
            int visible = GetVisibleControlRowCount();
            if (selectedRowIndex < scroll)
                scroll = selectedRowIndex;
            else if (selectedRowIndex >= scroll + visible)
                scroll = selectedRowIndex - visible + 1;

            SetCurrentRowScrollIndex(scroll);
        }

        private Rectangle GetControlScrollbarTrackRect()
        {
            var content = GetContentRect();
            // An 8 px track set 10 px in from the content's right edge, inside the 14 px kept free
            // by GetControlRowRect.
            return new Rectangle(content.Right - 10, content.Y, 8, content.Height);
        }

        /// <summary>
        /// The thumb height is the visible share of the track, at least 22 px. With a 300 px track,
        /// 12 rows and 5 visible it is 125 px; at the maximum scroll of 7 it sits 175 px down.
        /// </summary>
        private Rectangle GetControlScrollbarThumbRect()
        {
            var track = GetControlScrollbarTrackRect();
            int rows = Math.Max(1, GetControlRowCount());
            int visible = Math.Max(1, GetVisibleControlRowCount());
            int maxScroll = Math.Max(1, GetMaxControlRowScrollIndex());
            int thumbH = Math.Clamp((int)MathF.Round(track.Height * (visible / (float)rows)), 22, track.Height);
            float t = GetCurrentRowScrollIndex() / (float)maxScroll;
            int thumbY = track.Y + (int)MathF.Round((track.Height - thumbH) * t);
            return new Rectangle(track.X, thumbY, track.Width, thumbH);
        }

        private void DrawControlScrollbar(GraphicsDrawer batch)
        {
            if (!HasControlScrollbar())
                return;

            var track = GetControlScrollbarTrackRect();
            var thumb = GetControlScrollbarThumbRect();
            batch.DrawRectangle(track, new GameColor(178, 192, 212, 170));
            batch.DrawRectangle(track, new GameColor(145, 163, 187, 220), false, 1f);
            batch.DrawRectangle(thumb, new GameColor(96, 160, 232, 214));
            batch.DrawRectangle(thumb, new GameColor(66, 126, 202, 236), false, 1f);
        }

        /// <summary>
        /// Draws text in white with a light-blue copy just below it; when entity shadows are
        /// configured, two rings of faint black copies are drawn first. It reads the saved setting,
        /// not the working copy.
        /// </summary>
        private void DrawWhiteTextWithBlurShadow(
            GraphicsDrawer batch,
            Font font,
            string text,
            int size,
            Vector2 position)
        {
            if (GameApp.ConfiguredEntityShadows)
            {
                // Two-pass soft blur to mimic shadow-blur:10px without requiring per-glyph shader filters.
                for (int i = 0; i < 18; i++)
                {
                    float angle = (i / 18f) * MathF.PI * 2f;
                    Vector2 offset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 8.8f;
                    batch.DrawString(text, font, size, position + offset, new GameColor(0, 0, 0, 3));
                }
                for (int i = 0; i < 24; i++)
                {
                    float angle = (i / 24f) * MathF.PI * 2f;
                    Vector2 offset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 11.8f;
                    batch.DrawString(text, font, size, position + offset, new GameColor(0, 0, 0, 2));
                }
            }

            // The light-blue copy 0.6 px down and the white copy 0.35 px up give the text a slight
            // bevelled edge.
            batch.DrawString(text, font, size, position + new Vector2(0f, 0.6f), new GameColor(206, 222, 244, 255));
            batch.DrawString(text, font, size, position + new Vector2(0f, -0.35f), GameColor.White);
        }

        /// <summary>
        /// The triangle is sized from the smaller side of the rectangle, at least 3.5 px; a 20x20
        /// button gives a half-width of 4.4.
        /// </summary>
        private static void DrawCenteredTriangle(GraphicsDrawer batch, Rectangle rect, bool up)
        {
            var center = new Vector2(rect.X + rect.Width * 0.5f, rect.Y + rect.Height * 0.5f);
            float halfW = MathF.Max(3.5f, MathF.Min(rect.Width, rect.Height) * 0.22f);
            Vector2[] points = up
                ? new[]
                {
                    new Vector2(center.X, center.Y - halfW),
                    new Vector2(center.X - halfW, center.Y + halfW * 0.75f),
                    new Vector2(center.X + halfW, center.Y + halfW * 0.75f)
                }
                : new[]
                {
                    new Vector2(center.X, center.Y + halfW),
                    new Vector2(center.X - halfW, center.Y - halfW * 0.75f),
                    new Vector2(center.X + halfW, center.Y - halfW * 0.75f)
                };

            batch.DrawPolygon(points, new GameColor(71, 85, 103), true, 1f);
        }

        /// <summary>
        /// Includes all four edges, so a point exactly on the right or bottom border counts as
        /// inside.
        /// </summary>
        private static bool Contains(Rectangle rect, Vector2 point)
        {
            return point.X >= rect.X && point.X <= rect.X + rect.Width
                && point.Y >= rect.Y && point.Y <= rect.Y + rect.Height;
        }

        /// <summary>
        /// All six switches ease toward their bool states at the same rate.
        /// </summary>
        private void UpdateToggleAnimations(float dt)
        {
            vSyncToggleVisual = SmoothTo(vSyncToggleVisual, vSyncEnabled ? 1f : 0f, 14f, dt);
            entityShadowsToggleVisual = SmoothTo(entityShadowsToggleVisual, entityShadowsEnabled ? 1f : 0f, 14f, dt);
            entityBordersToggleVisual = SmoothTo(entityBordersToggleVisual, entityBordersEnabled ? 1f : 0f, 14f, dt);
            waveMotionToggleVisual = SmoothTo(waveMotionToggleVisual, waveMotionEnabled ? 1f : 0f, 14f, dt);
            miniMapToggleVisual = SmoothTo(miniMapToggleVisual, miniMapEnabled ? 1f : 0f, 14f, dt);
            backgroundSongsToggleVisual = SmoothTo(backgroundSongsToggleVisual, backgroundSongsEnabled ? 1f : 0f, 14f, dt);
        }

        /// <summary>
        /// Wraps in both directions; a step of 0 counts as forward.
        /// </summary>
        private static ResulotionMode NextWindowMode(ResulotionMode mode, int step)
        {
            int count = WindowModeLabels.Length;
            int current = Math.Clamp((int)mode, 0, count - 1);
            int delta = step >= 0 ? 1 : -1;
            return (ResulotionMode)((current + delta + count) % count);
        }

        /// <summary>
        /// Returns the nearest table entry to the clamped amount; strict less-than keeps the lower
        /// index on a tie.
        /// </summary>
        private static int FindMsaaIndex(float amount)
        {
            float normalized = Math.Clamp(amount, 0f, 1f);
            int best = 0;
            float bestDelta = float.MaxValue;
            for (int i = 0; i < MsaaOptionValues.Length; i++)
            {
                float delta = MathF.Abs(MsaaOptionValues[i] - normalized);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// A mode missing from the table falls back to index 1.
        /// </summary>
        private static int FindAnimationSmoothingIndex(AnimationSmoothingMode mode)
        {
            for (int i = 0; i < AnimationSmoothingValues.Length; i++)
            {
                if (AnimationSmoothingValues[i] == mode)
                    return i;
            }
            return 1;
        }

        /// <summary>
        /// Exponential easing that does not depend on frame rate. At speed 14 and dt 1/60 the
        /// factor is 1 - e^-0.233, about 0.21 of the remaining distance per frame; a negative dt
        /// counts as 0.
        /// </summary>
        private static float SmoothTo(float current, float target, float speed, float dt)
        {
            var factor = 1f - MathF.Exp(-speed * Math.Max(0f, dt));
            return current + (target - current) * factor;
        }

        /// <summary>
        /// Centres using the text's measured bounds, including their left and top offsets, so
        /// glyphs sit visually centred rather than by their origin; width and height are at least
        /// 1.
        /// </summary>
        private static Vector2 CenterTextInRect(Font font, string text, int textSize, Rectangle rect)
        {
            var bounds = font.MeasureStringBounds(text, (uint)Math.Max(1, textSize));
            float left = bounds.Left;
            float top = bounds.Top;
            float width = Math.Max(1f, bounds.Width);
            float height = Math.Max(1f, bounds.Height);

            var x = rect.X + rect.Width * 0.5f - (left + width * 0.5f);
            var y = rect.Y + rect.Height * 0.5f - (top + height * 0.5f);

            return new Vector2(x, y);
        }
    }
}
