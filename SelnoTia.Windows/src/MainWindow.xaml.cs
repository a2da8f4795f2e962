/*
 * Drives the booth's main kiosk screen by turning the view model's phase and state into panel
 * visibility, and by turning touch, key and button input into view-model calls. The view model
 * raises StateChanged and PreviewFrameReady, and RefreshUi repaints the whole screen from the
 * current phase each time. A one-second DispatcherTimer pulses the network, keeps the screen
 * awake, advances the post-session hints and dims the screen after inactivity. Other flows run as
 * separate UI paths that share the configuration store: the account gate (password or
 * browser-based Google sign-in), the update notice, settings, the QR and print overlays, and the
 * style picker.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SelnoTia.Core.AI;
using SelnoTia.Core.Account;
using SelnoTia.Core.Data;
using SelnoTia.Core.Models;
using SelnoTia.Core.Rendering;
using SelnoTia.Core.Session;
using SelnoTia.Core.Updates;
using SelnoTia.Windows.Archive;
using SelnoTia.Windows.Controls;
using SelnoTia.Windows.Settings;
using SelnoTia.Windows.Services;
using SelnoTia.Windows.UI;

namespace SelnoTia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancels the browser-sign-in polling loop; replaced on each new attempt and cancelled by the
    /// back button and on window close.
    /// </summary>
    private CancellationTokenSource? _googleLogin;
    private readonly BoothConfigurationStore _configStore = new();
    private readonly ViewModels.MainViewModel _vm;
    /// <summary>
    /// True while a chain of style-preview loading passes is queued, so BindPromptList never starts
    /// a second, parallel chain.
    /// </summary>
    private bool _stylePump;
    private readonly System.Windows.Threading.DispatcherTimer _idleTimer;
    /// <summary>
    /// Starts at MinValue so the first timer tick pulses the network at once; after that, pulses
    /// are spaced 15 seconds apart.
    /// </summary>
    private DateTime _nextNetworkPulseUtc = DateTime.MinValue;
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    /// <summary>
    /// Guards WakeFromIdle so repeated taps on the dimmed screen start only one live-view resume.
    /// </summary>
    private bool _waking;
    /// <summary>
    /// Set while a print request is in flight, so extra taps on the print button are dropped
    /// instead of queuing duplicate prints.
    /// </summary>
    private bool _printBusy;
    /// <summary>
    /// Element the hint bubble points at; PositionCoach reads it on resize, and HideCoach clears
    /// it.
    /// </summary>
    private FrameworkElement? _coachTarget;
    /// <summary>
    /// Current hint in the post-session sequence Print, Download, Next; None means no hint has been
    /// shown yet for this preview.
    /// </summary>
    private CoachStep _coach = CoachStep.None;
    /// <summary>
    /// Set when the guest acts in the preview; it stops further hints until the phase leaves
    /// Preview, where HideCoach resets it.
    /// </summary>
    private bool _coachDismissed;
    /// <summary>
    /// Earliest time the next hint may replace the current one; AdvanceCoach waits until this
    /// passes.
    /// </summary>
    private DateTime _coachUntilUtc = DateTime.MinValue;
    private enum CoachStep { None, Print, Download, Next }
    private FirstStepsWindow? _firstSteps;
    private bool _updateDismissed;
    private bool _updateDownloading;
    private string? _updateDownloadedPath;
    /// <summary>
    /// Shot index the style list was last built for; -1 forces a rebuild the next time
    /// ChoosingPrompt is shown.
    /// </summary>
    private int _styleListShot = -1;

    public MainWindow()
    {
        // StartProcessingShine must run after InitializeComponent because it paints the caption
        // element the XAML creates.
        InitializeComponent();
        StartProcessingShine();
        _vm = new ViewModels.MainViewModel(_configStore);
        _vm.AttachCameraEvents();
        // RefreshUi marshals through Dispatcher.Invoke, so the view model may raise this event
        // from any thread.
        _vm.StateChanged += RefreshUi;
        _vm.PreviewFrameReady += OnPreviewFrameReady;
        TouchButton.TapFeedback = _vm.PlayTap;
        TouchKiosk.ConfigureWindow(this);
        TouchKiosk.ConfigureInteractiveRoot(RootGrid);
        // Both full-screen overlays start a session, and UpdateTapOverlay shows or hides them
        // together depending on whether the booth is idle.
        TouchKiosk.WireFullScreenTap(TapOverlay, OnTapStartAsync);
        TouchKiosk.WireFullScreenTap(TapOverlayTop, OnTapStartAsync);
        // Applied before the window is shown, so a full-screen start opens borderless and
        // maximized without first drawing a normal window.
        ApplyWindowMode();
        Loaded += OnLoaded;
        // Stops any pending browser-sign-in polling so it does not keep running against a closed
        // window.
        Closed += (_, _) => _googleLogin?.Cancel();
        // Preview events reach this handler before child controls can mark them handled, so any
        // touch counts as activity and can wake the dimmed screen.
        PreviewMouseDown += (_, _) => NoteActivity(false);
        PreviewStylusDown += (_, _) => NoteActivity(false);
        PreviewTouchDown += (_, _) => NoteActivity(false);
        // One-second tick: the 15-second network pulse and the dim timeout are both measured
        // against this cadence.
        _idleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _idleTimer.Tick += (_, _) => OnIdleTick();
        _idleTimer.Start();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Keyboard wiring needs the loaded visual tree; its enabled state follows the operational
        // setting.
        TouchKeyboard.Attach(this);
        TouchKeyboard.SetEnabled(
            _configStore.Configuration.Operational.OnScreenKeyboard);
        TouchKiosk.PrepareElement(AttractPanel, focusable: false);
        WirePreviewToolbarButtons();
        BoothKioskLock.Apply(_configStore.Configuration.Security, this);
        // ActualWidth and ActualHeight are only real after layout, so the capture viewport is set
        // again here even though SizeChanged also updates it.
        _vm.SetCaptureViewport(ActualWidth, ActualHeight);
        RefreshUi();
        UpdateTapOverlay();
        // Camera warm-up is started without awaiting so the attract screen shows at once.
        _vm.WarmupCameraAsync();
        // Deferring to ApplicationIdle lets the main window finish rendering before the
        // first-steps guide opens on top of it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (FirstStepsWindow.ShouldAutoShow())
            {
                ShowFirstSteps();
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // ---------------------------------------------------------------- onboarding

    private void ShowFirstSteps()
    {
        // Reuses an open guide window and brings it forward instead of stacking a second one.
        if (_firstSteps is { IsLoaded: true }) { _firstSteps.Activate(); return; }
        var host = new FirstStepsHost
        {
            Store = _configStore,
            ShowLogin = () =>
            {
                if (!_configStore.Configuration.Account.IsSignedIn)
                {
                    GateHaveAccount_Click(this, new RoutedEventArgs());
                }
            },
            OpenSettingsTab = tab =>
            {
                SettingsWindow.InitialTab = tab;
                OpenSettings();
            },
            StartTestSession = () =>
            {
                if (!_configStore.Configuration.Account.IsSignedIn)
                {
                    GateHaveAccount_Click(this, new RoutedEventArgs());
                    return;
                }

                if (_vm.Phase.Phase == BoothPhase.Idle && !_vm.IsBusy)
                {
                    _ = _vm.TapStartAsync();
                }
            }
        };
        _firstSteps = new FirstStepsWindow(host, this);
        // Clearing the field on close lets the next ShowFirstSteps create a fresh window.
        _firstSteps.Closed += (_, _) => _firstSteps = null;
        _firstSteps.Show();
    }

    private void FirstSteps_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ShowFirstSteps();
    }

    private void WirePreviewToolbarButtons()
    {
        // Wired in code rather than XAML; Print_Click and Qr_Click then ignore any sender other
        // than these two buttons.
        PrintToolbarButton.Click += Print_Click;
        QrToolbarButton.Click += Qr_Click;
    }

    private void ApplyWindowMode()
    {
        // Only switches into full screen; turning the setting off does not restore a bordered
        // window here.
        if (_configStore.Configuration.Operational.StartFullscreen)
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
    }

    // ---------------------------------------------------------------- input

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // BoothViewport works out one scale from the window size, and the same factor goes to both
        // axes so the UI keeps its proportions.
        BoothViewport.Update(ActualWidth, ActualHeight);
        var scale = BoothViewport.Scale;
        UiScale.ScaleX = scale;
        UiScale.ScaleY = scale;

        // Capture geometry, the capture frame and the hint bubble all depend on window size, so
        // each is recomputed on every resize.
        _vm.SetCaptureViewport(ActualWidth, ActualHeight);
        UpdateCaptureFrame();
        PositionCoach();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Swallows Escape, both Windows keys, F11 and Key.System (keys pressed together with Alt)
        // so guests cannot leave or rearrange the kiosk from a keyboard.
        if (e.Key is Key.Escape or Key.LWin or Key.RWin or Key.F11 or Key.System)
        {
            e.Handled = true;
            return;
        }

        // Enter or Space acts like a tap on the attract screen, but only when idle and not busy.
        if (e.Key is Key.Enter or Key.Space)
        {
            if (_vm.Phase.Phase == BoothPhase.Idle && !_vm.IsBusy)
            {
                _ = _vm.TapStartAsync();
            }
        }
    }

    private void Gallery_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Modal, so the main screen cannot change while the guest gallery is open.
        new GuestGalleryWindow(_configStore) { Owner = this }.ShowDialog();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        OpenSettings();
    }

    private void OpenSettings()
    {
        // Takes the camera values before the dialog opens so they can be compared with what the
        // settings window saves.
        var previous = _configStore.Configuration.Camera;
        var backend = previous.Backend;
        var webcamIndex = previous.WebcamDeviceIndex;
        var digiCamUrl = previous.DigiCamControlBaseUrl;
        var externalFlash = previous.ExternalFlash;
        var withoutAutofocus = previous.CaptureWithoutAutofocus;
        var mirror = previous.MirrorPreview;
        var iso = previous.Iso;

        // The follow-up below runs only when TryOpen returns true; otherwise nothing is reapplied.
        if (SettingsWindow.TryOpen(_configStore, this, _vm.Camera))
        {
            BoothCameraSettings current = _configStore.Configuration.Camera;
            // Any change among these seven camera fields needs a new camera backend; other setting
            // changes only need a repaint.
            bool cameraChanged = backend != current.Backend ||
                webcamIndex != current.WebcamDeviceIndex ||
                digiCamUrl != current.DigiCamControlBaseUrl ||
                externalFlash != current.ExternalFlash ||
                withoutAutofocus != current.CaptureWithoutAutofocus ||
                mirror != current.MirrorPreview ||
                iso != current.Iso;

            // Window mode and kiosk lock are reapplied because the settings window may have
            // changed either.
            ApplyWindowMode();
            BoothKioskLock.Apply(_configStore.Configuration.Security, this);

            if (cameraChanged)
            {
                // RebuildCameraSafeAsync ends with its own RefreshUi, so the method returns here
                // to avoid a second repaint.
                _ = RebuildCameraSafeAsync();
                return;
            }

            RefreshUi();
        }
    }

    private async Task RebuildCameraSafeAsync()
    {
        // Rebuilds, then warms up the camera; a failure in either is shown to the operator instead
        // of escaping from this fire-and-forget task.
        try
        {
            await _vm.RebuildCameraAsync();
            await _vm.WarmupCameraAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kamera: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Runs on success and on failure, so the screen always reflects the camera state after the
        // attempt.
        RefreshUi();
    }

    private Task OnTapStartAsync()
    {
        // Taps outside the idle phase, or while the camera is still loading, are ignored, so a
        // double tap cannot start two sessions.
        if (_vm.Phase.Phase != BoothPhase.Idle || _vm.IsBusy)
        {
            return Task.CompletedTask;
        }

        _vm.PlayTap();
        return _vm.TapStartAsync();
    }

    private async void Classic_Click(object sender, RoutedEventArgs e)
    {
        await _vm.ChooseClassicAsync();
    }

    private async void Ai_Click(object sender, RoutedEventArgs e)
    {
        await _vm.ChooseAiAsync();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        _vm.AcceptShot();
    }

    private void Retake_Click(object sender, RoutedEventArgs e)
    {
        _vm.RetakeShot();
    }

    private void NewSession_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the preview ends the hints and closes any QR overlay before the view model
        // resets, so no overlay from the old session remains.
        DismissCoach();
        QrOverlay.Visibility = Visibility.Collapsed;
        _vm.NewSession();
    }

    private async void ReconnectCamera_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole attempt so repeated taps cannot start overlapping camera
        // rebuilds; the finally block re-enables it even if the rebuild throws.
        ReconnectCameraButton.IsEnabled = false;
        try
        {
            // Shown on the error panel while the rebuild runs, since that panel stays visible
            // until the phase changes.
            ErrorText.Text = "Łączę się z aparatem… Upewnij się, że Canon jest włączony i podłączony kablem.";
            await RebuildCameraSafeAsync();
            DismissCoach();
            QrOverlay.Visibility = Visibility.Collapsed;
            // After a reconnect attempt, successful or not, a fresh session is started from the
            // attract screen.
            _vm.NewSession();
        }
        finally
        {
            ReconnectCameraButton.IsEnabled = true;
        }
    }

    private void Abort_Click(object sender, RoutedEventArgs e)
    {
        // The QR overlay is closed first so it does not float over the attract screen after the
        // abort.
        QrOverlay.Visibility = Visibility.Collapsed;
        _vm.AbortSession();
    }

    private void PromptCancel_Click(object sender, RoutedEventArgs e)
    {
        _vm.CancelPromptSelection();
    }

    private void CustomPromptBack_Click(object sender, RoutedEventArgs e)
    {
        // Closes the custom-prompt panel and stays in the style list; no selection is made.
        PromptCustomPanel.Visibility = Visibility.Collapsed;
    }

    private void CustomPromptOk_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are trimmed; the prompt is required and the name is optional.
        var name = CustomPromptNameBox.Text.Trim();
        var prompt = CustomPromptTextBox.Text.Trim();
        if (string.IsNullOrEmpty(prompt)) return;

        // The prompt is always checked by BoothPromptGuard; the name is checked only when not
        // empty. A rejection shows the error and keeps the panel open.
        if (!BoothPromptGuard.IsAllowed(prompt) || (name.Length > 0 && !BoothPromptGuard.IsAllowed(name)))
        {
            CustomPromptError.Visibility = Visibility.Visible;
            return;
        }
        CustomPromptError.Visibility = Visibility.Collapsed;

        PromptCustomPanel.Visibility = Visibility.Collapsed;
        // An empty or blank name falls back to the generic custom-idea title for the chosen-style
        // display.
        ShowStyleChosen(string.IsNullOrWhiteSpace(name) ? "Własny pomysł" : name);
        _vm.SubmitCustomPrompt(name, prompt);
    }

    // ---------------------------------------------------------------- styles

    private void PickPrompt(PromptPickerItem item)
    {
        // Real styles give tap feedback here; the custom tile stays silent and opens the entry
        // panel instead.
        if (!item.IsCustomEntry) _vm.PlayTap();

        if (item.IsCustomEntry)
        {
            CustomPromptNameBox.Text = "";
            CustomPromptTextBox.Text = "";
            CustomPromptError.Visibility = Visibility.Collapsed;
            PromptCustomPanel.Visibility = Visibility.Visible;
            // Focus goes to the prompt box so the on-screen keyboard, when enabled, can open
            // straight away.
            CustomPromptTextBox.Focus();
            return;
        }

        // A card with neither a custom flag nor an entry does nothing.
        if (item.Entry is null) return;

        // The chosen-style display is shown before SelectPrompt so the guest sees feedback while
        // the view model moves on.
        ShowStyleChosen(item.Title);
        _vm.SelectPrompt(item.Entry.Id);
    }

    /// <summary>Duża zapowiedź wybranego stylu z jego podglądem.</summary>
    private void ShowStyleChosen(string title)
    {
        StyleChosenName.Text = title;
        // The preview image is looked up by display title; with no match, the image is hidden and
        // only the name shows.
        var path = BoothStylePreview.FindImagePath(title);
        StyleChosenImage.Source = string.IsNullOrWhiteSpace(path)
            ? null
            : BoothStylePreview.Decode(path, 640);   // spokojnie pod zdjęcie na pół ekranu
        StyleChosenImage.Visibility = StyleChosenImage.Source is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        StyleChosenOverlay.Visibility = Visibility.Visible;
    }

    private void QrDismiss_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        QrOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A tap on the dimmed backdrop closes the overlay; the card handler below marks taps on the
    /// card as handled so they do not count as backdrop taps.
    /// </summary>
    private void QrOverlay_Backdrop_Click(object sender, MouseButtonEventArgs e)
    {
        QrOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private void QrOverlay_Card_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void ShowQrOverlay()
    {
        QrOverlay.Visibility = Visibility.Visible;
        UpdateQrOverlay();
    }

    private void UpdateQrOverlay()
    {
        // Loading, error and code panels are chosen from three flags. The error shows only when
        // not busy and no code exists, so a stale error never covers a ready code.
        var busy = _vm.IsQrBusy;
        var hasCode = _vm.QrCodeImage is not null;
        var hasError = !string.IsNullOrWhiteSpace(_vm.QrErrorText);

        QrLoadingPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        QrErrorPanel.Visibility = !busy && hasError && !hasCode ? Visibility.Visible : Visibility.Collapsed;
        QrErrorText.Text = _vm.QrErrorText ?? "";

        QrCodePanel.Visibility = hasCode ? Visibility.Visible : Visibility.Collapsed;
        // The URL line appears only next to a code and only when a gallery URL is known.
        QrUrlText.Visibility = hasCode && !string.IsNullOrWhiteSpace(_vm.QrGalleryUrl)
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (hasCode)
        {
            QrCodeImage.Source = _vm.QrCodeImage;
            QrUrlText.Text = _vm.QrGalleryUrl ?? "";
        }
    }

    private async void Qr_Click(object sender, RoutedEventArgs e)
    {
        // Only the toolbar button may trigger this; the sender check stops any other route to this
        // handler.
        if (!ReferenceEquals(sender, QrToolbarButton))
        {
            return;
        }

        // Clicks that TouchKiosk.IsGhostMouseClick reports are dropped, so one touch is not
        // handled twice.
        if (TouchKiosk.IsGhostMouseClick(sender))
        {
            return;
        }

        e.Handled = true;
        DismissCoach();
        try
        {
            // The overlay opens at once with the loading panel, and the code is generated only
            // when none exists and none is already being prepared, so repeated taps reuse one
            // result.
            ShowQrOverlay();
            if (_vm.QrCodeImage is null && !_vm.IsQrBusy)
            {
                await _vm.PrepareQrShareAsync();
            }

            UpdateQrOverlay();
            RefreshUi();
        }
        catch (Exception ex)
        {
            App.Log($"QR: {ex.Message}");
        }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, PrintToolbarButton))
        {
            return;
        }

        if (TouchKiosk.IsGhostMouseClick(sender))
        {
            return;
        }

        e.Handled = true;
        DismissCoach();
        // The hint is dismissed even when a print is already running; only the print request
        // itself is skipped.
        if (_printBusy)
        {
            return;
        }

        _printBusy = true;
        // The status overlay shows straight away so the guest gets feedback before the print call
        // returns.
        ShowPrintStatus("TRWA DRUKOWANIE", "Chwila…");
        try
        {
            var result = await _vm.PrintAsync();
            // Ignored means the view model did not send this request because the same print was
            // sent moments earlier, so the guest is told the earlier one is on its way.
            if (result.Ignored)
            {
                ShowPrintStatus("WYSŁANO DO DRUKU", "Ta odbitka już poszła. Kolejna może iść za 5 sekund.");
                return;
            }

            if (!result.Ok)
            {
                ShowPrintStatus("DRUK NIE WYSZEDŁ", result.Error ?? "Nie udało się wysłać wydruku.");
                return;
            }

            ShowPrintStatus("WYSŁANO DO DRUKU", "Możesz robić kolejne zdjęcia.");
        }
        finally
        {
            // Cleared in finally so a thrown print error cannot leave the button blocked for good.
            _printBusy = false;
        }
    }

    private void ShowPrintStatus(string title, string detail)
    {
        PrintStatusTitle.Text = title;
        PrintStatusDetail.Text = detail;
        PrintStatusOverlay.Visibility = Visibility.Visible;
    }

    private void PrintStatusOk_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        PrintStatusOverlay.Visibility = Visibility.Collapsed;
    }

    private void BindPromptList()
    {
        // Rebuilt from scratch: built-in styles first, user-created styles after them, and the
        // custom-idea tile last.
        PromptGrid.Children.Clear();

        foreach (var entry in _vm.VisiblePrompts.Where(entry => !entry.IsUserCreated))
        {
            AddStyleCard(entry);
        }

        foreach (var entry in _vm.VisiblePrompts.Where(entry => entry.IsUserCreated))
        {
            AddStyleCard(entry);
        }

        // Kafelek własnego pomysłu tylko wtedy, gdy biblioteka stylów na to pozwala.
        if (_configStore.Configuration.AI.PromptLibrary.AllowCustomStyles)
        {
            PromptGrid.Children.Add(new StylePickCard(
                new PromptPickerItem { Title = "MAM WŁASNY POMYSŁ", IsCustomEntry = true },
                null, PickPrompt));
        }

        // A fresh list also resets the custom panel and the chosen-style display and scrolls back
        // to the top.
        PromptCustomPanel.Visibility = Visibility.Collapsed;
        StyleChosenOverlay.Visibility = Visibility.Collapsed;
        PromptScroll.ScrollToTop();
        // Preview images are loaded afterwards in small batches instead of all at once when the
        // cards are created.
        StartStylePump();
    }

    private void AddStyleCard(BoothAIPromptEntry entry)
    {
        PromptGrid.Children.Add(new StylePickCard(
            new PromptPickerItem { Title = entry.DisplayName, Entry = entry },
            BoothStylePreview.FindImagePath(entry.DisplayName),
            PickPrompt));
    }

    private void PromptScroll_Changed(object sender, RoutedEventArgs e) => LayoutStyleCards();

    private void LayoutStyleCards()
    {
        // Before the first layout the viewport width is 0, and sizing cards from it would make
        // them all collapse to the minimum.
        if (PromptScroll.ViewportWidth < 1)
        {
            return;
        }

        // Two columns of square cards: 16 is removed for the scroll padding and 32 for card
        // margins. For a 1000-wide viewport, (984 − 32) / 2 gives 476 per card; a 300-wide
        // viewport gives 126, which is raised to the 160 minimum.
        var viewport = Math.Max(0, PromptScroll.ViewportWidth - 16); // 2 × Padding="8"
        var width = Math.Max(160, (viewport - 32) / 2);             // 2 × Margin="8", kafelek 1:1
        foreach (var child in PromptGrid.Children)
        {
            // Cards already within half a pixel of the target width are skipped, so repeated
            // scroll events do not refit every photo.
            if (child is not StylePickCard card || Math.Abs(card.Width - width) < 0.5)
            {
                continue;
            }
            card.Width = width;
            card.FitPhoto();
        }
    }

    private void StartStylePump()
    {
        // A pump chain is already queued, so starting another would load images twice as often.
        if (_stylePump)
        {
            return;
        }

        _stylePump = true;
        // Loaded priority runs the first pass after layout, when the viewport width is known.
        Dispatcher.BeginInvoke(new Action(PumpStylePreviews), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void PumpStylePreviews()
    {
        // Once the style list is hidden, the chain stops and clears the flag, so the next
        // BindPromptList can start a new one.
        if (PromptPanel.Visibility != Visibility.Visible)
        {
            _stylePump = false;
            return;
        }

        // Layout has not happened yet, so this pass is queued again instead of sizing cards
        // against a zero width.
        if (PromptScroll.ViewportWidth < 1)
        {
            Dispatcher.BeginInvoke(new Action(PumpStylePreviews),
                System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }

        LayoutStyleCards();
        // Each pass loads at most six previews, those closest to the middle of the visible area,
        // so the list stays responsive while images arrive.
        foreach (var card in NextStyleCards(6))
        {
            card.EnsureImage();
        }

        // While any card with an image path still lacks a photo, another pass is queued at
        // Background priority, behind input and rendering work.
        if (PromptGrid.Children.OfType<StylePickCard>().Any(card => card.ImagePath != null && !card.HasPhoto))
        {
            Dispatcher.BeginInvoke(new Action(PumpStylePreviews),
                System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        _stylePump = false;
    }

    private List<StylePickCard> NextStyleCards(int count)
    {
        // The focus point is the vertical middle of the visible area in PromptGrid coordinates;
        // cards are ranked by distance from it.
        var focus = PromptScroll.VerticalOffset + PromptScroll.ViewportHeight / 2;
        return PromptGrid.Children.OfType<StylePickCard>()
            .Where(card => card.ImagePath != null && !card.HasPhoto)
            .Select(card =>
            {
                double y;
                // A card that cannot be placed in PromptGrid gets distance 0 and ranks first, so
                // it is still loaded instead of skipped.
                try { y = card.TranslatePoint(new Point(0, 0), PromptGrid).Y; }
                catch { y = focus; }
                return (card, distance: Math.Abs(y - focus));
            })
            .OrderBy(item => item.distance)
            .Take(count)
            .Select(item => item.card)
            .ToList();
    }

    /// <summary>
    /// Phases in which the abort button is shown; Idle, Preview and Error are not included.
    /// </summary>
    private static bool CanAbortSession(BoothPhase phase) => phase
        is BoothPhase.ChoosingMode
        or BoothPhase.Countdown
        or BoothPhase.Processing
        or BoothPhase.Reviewing
        or BoothPhase.ChoosingPrompt
        or BoothPhase.AiFinishing;

    private void UpdateTapOverlay()
    {
        // Both overlays get visibility and hit-testing together, so a hidden overlay can never
        // capture a tap.
        var show = _vm.Phase.Phase == BoothPhase.Idle && !_vm.IsBusy;
        TapOverlay.IsHitTestVisible = show;
        TapOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        TapOverlayTop.IsHitTestVisible = show;
        TapOverlayTop.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateCaptureFrame()
    {
        var phase = _vm.Phase.Phase;
        // The guide frame exists only while the camera image is on screen; in any other phase, or
        // in a window under 40 pixels a side, the preview is reset to its stretched, hidden state.
        var liveFrame = phase is BoothPhase.ChoosingMode or BoothPhase.Countdown or BoothPhase.Reviewing;
        if (!liveFrame || ActualWidth < 40 || ActualHeight < 40)
        {
            HideCaptureFrame();
            return;
        }

        HideSlotMasks();

        var template = _configStore.Configuration.Template;
        // The guide rectangle follows the template's capture slot aspect and shape, so the guest
        // frames themselves the way the slot will crop them.
        var slotAspect = BoothImageProcessing.TemplateSlotAspectRatio(template);
        var circle = template.CaptureSlotShape == TemplateCaptureShape.Circle;
        var (x, y, width, height) = BoothImageProcessing.CountdownGuideFrame(ActualWidth, ActualHeight, slotAspect, circle);

        // Left/top alignment plus margin places the preview exactly at the computed rectangle; the
        // 2-pixel minimum avoids a zero-size element.
        PreviewImage.HorizontalAlignment = HorizontalAlignment.Left;
        PreviewImage.VerticalAlignment = VerticalAlignment.Top;
        PreviewImage.Width = Math.Max(2, width);
        PreviewImage.Height = Math.Max(2, height);
        PreviewImage.Margin = new Thickness(x, y, 0, 0);
        PreviewImage.Visibility = Visibility.Visible;
    }

    private void ShowFramedPreview(BitmapSource? source)
    {
        // A missing or tiny frame clears the brush instead of keeping the last image.
        if (source is null || source.PixelWidth < 2 || source.PixelHeight < 2)
        {
            PreviewBrush.ImageSource = null;
            return;
        }

        var slotAspect = BoothImageProcessing.TemplateSlotAspectRatio(_configStore.Configuration.Template);

        // The crop is the centred region of the source that matches the slot aspect.
        var crop = BoothImageProcessing.CenteredSourceRect(source.PixelWidth, source.PixelHeight, slotAspect);

        PreviewBrush.ImageSource = source;
        PreviewBrush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
        // The Viewbox uses fractions of the source size. A crop of X 420, W 1080 on a 1920-wide
        // frame gives X 0.21 and width 0.5625; the 0.01 floor keeps the box from collapsing.
        PreviewBrush.Viewbox = new Rect(
            crop.X / (double)source.PixelWidth,
            crop.Y / (double)source.PixelHeight,
            Math.Max(.01, crop.W / (double)source.PixelWidth),
            Math.Max(.01, crop.H / (double)source.PixelHeight));
        PreviewBrush.Stretch = Stretch.Fill;
        PreviewBrush.AlignmentX = AlignmentX.Center;
        PreviewBrush.AlignmentY = AlignmentY.Center;

        var mirror = _configStore.Configuration.Camera.MirrorPreview;
        // The brush is flipped only when mirroring is on, the phase is not Reviewing and the
        // backend is not a webcam; a webcam with mirroring on is left unflipped here, and review
        // images are always shown unflipped.
        var liveWebcam = _vm.Camera.Kind == CameraBackendKind.Webcam && mirror;
        var mirrorPreview = _vm.Phase.Phase != BoothPhase.Reviewing && mirror && !liveWebcam;
        // The flip is centred (0.5, 0.5) so the image mirrors in place instead of moving out of
        // its box.
        PreviewBrush.RelativeTransform = mirrorPreview
            ? new ScaleTransform(-1, 1, 0.5, 0.5)
            : Transform.Identity;
        PreviewImage.Visibility = Visibility.Visible;
    }

    private void HideSlotMasks()
    {
        MaskTop.Visibility = Visibility.Collapsed;
        MaskBottom.Visibility = Visibility.Collapsed;
        MaskLeft.Visibility = Visibility.Collapsed;
        MaskRight.Visibility = Visibility.Collapsed;
        CaptureFrame.Visibility = Visibility.Collapsed;
    }

    private void HideCaptureFrame()
    {
        HideSlotMasks();
        // NaN restores automatic sizing, undoing the fixed size and margin that UpdateCaptureFrame
        // set.
        PreviewImage.Width = double.NaN;
        PreviewImage.Height = double.NaN;
        PreviewImage.Margin = new Thickness(0);
        PreviewImage.HorizontalAlignment = HorizontalAlignment.Stretch;
        PreviewImage.VerticalAlignment = VerticalAlignment.Stretch;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewBrush.ImageSource = null;
        // The Viewbox is reset to the full source so a later image is not drawn with an old crop.
        PreviewBrush.Viewbox = new Rect(0, 0, 1, 1);
    }

    private void OnPreviewFrameReady()
    {
        // Live frames are drawn only during mode choice and countdown; in Reviewing the still
        // review image from RefreshUi must not be replaced by camera frames.
        if (_vm.Phase.Phase is not (BoothPhase.ChoosingMode or BoothPhase.Countdown))
        {
            return;
        }

        ShowFramedPreview(_vm.PreviewImage);
    }

    /// <summary>
    /// Invoke runs the repaint synchronously on the UI thread, so callers on other threads see the
    /// screen updated when this returns.
    /// </summary>
    private void RefreshUi() => Dispatcher.Invoke(() =>
    {
        var livePhase = _vm.Phase.Phase is BoothPhase.ChoosingMode or BoothPhase.Countdown;
        var reviewPhase = _vm.Phase.Phase == BoothPhase.Reviewing;

        var showBackgroundFrame = livePhase || reviewPhase;
        // Review shows the accepted-or-rejected still, while live phases show the latest camera
        // frame.
        var previewImage = reviewPhase ? _vm.ReviewImage : _vm.PreviewImage;
        if (showBackgroundFrame)
        {
            ShowFramedPreview(previewImage);
            UpdateCaptureFrame();
        }
        else
        {
            HideCaptureFrame();
        }

        StatusBar.Visibility = _vm.Phase.Phase is BoothPhase.Idle or BoothPhase.ChoosingMode or BoothPhase.Error ? Visibility.Visible : Visibility.Collapsed;
        StatusBar.Text = _vm.StatusText;

        StartTitleText.Text = _vm.StartTitle;
        StartHint.Text = _vm.IsBusy
            ? "Ładowanie kamery…"
            : _vm.StartInstruction;
        StartSubtitleText.Text = _vm.StartSubtitle;

        // On the attract screen, an account that BoothMachineStamp says cannot start a session
        // replaces the start hint with the demo-ended message, and the subtitle is forced visible.
        if (_vm.Phase.Phase == BoothPhase.Idle && !BoothMachineStamp.AllowsSession(_configStore.Configuration.Account))
        {
            StartHint.Text = "DEMO SIĘ SKOŃCZYŁO";
            StartSubtitleText.Text =
                "Minęły 2 tygodnie. Opłać abonament w zakładce Twoje konto. Same tokeny nie przedłużają okresu.";
            StartSubtitleText.Visibility = Visibility.Visible;
        }
        else
        {
            StartSubtitleText.Visibility = string.IsNullOrWhiteSpace(_vm.StartSubtitle)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        // A configured logo replaces the start title text; without one the title shows.
        if (_vm.StartLogoImage is not null)
        {
            StartLogoImage.Source = _vm.StartLogoImage;
            StartLogoImage.Visibility = Visibility.Visible;
            StartTitleText.Visibility = Visibility.Collapsed;
        }
        else
        {
            StartLogoImage.Visibility = Visibility.Collapsed;
            StartTitleText.Visibility = Visibility.Visible;
        }
        UpdateTapOverlay();
        AbortButton.Visibility = CanAbortSession(_vm.Phase.Phase) ? Visibility.Visible : Visibility.Collapsed;
        var operational = _configStore.Configuration.Operational;
        PrintToolbarButton.Visibility = operational.Print.Enabled ? Visibility.Visible : Visibility.Collapsed;
        OfflineBadge.Visibility = _vm.IsOffline ? Visibility.Visible : Visibility.Collapsed;

        // The QR button shows when a code already exists, even offline, or when online and a code
        // is being prepared or can be prepared.
        var qrVisible = _vm.QrCodeImage is not null || (!_vm.IsOffline && (_vm.IsQrBusy || _vm.QrAvailable));
        QrToolbarButton.Visibility = qrVisible ? Visibility.Visible : Visibility.Collapsed;
        // The spinner replaces the icon only while a code is being prepared and none exists yet.
        var qrBusy = _vm.IsQrBusy && _vm.QrCodeImage is null;
        QrSpinner.Visibility = qrBusy ? Visibility.Visible : Visibility.Collapsed;
        QrIcon.Visibility = qrBusy ? Visibility.Collapsed : Visibility.Visible;

        // Every phase panel is collapsed first and the switch below shows only the one for the
        // current phase, so stale panels never stay on screen.
        AttractPanel.Visibility = Visibility.Collapsed;
        ChooseModePanel.Visibility = Visibility.Collapsed;
        PromptPanel.Visibility = Visibility.Collapsed;
        AiFinishingPanel.Visibility = Visibility.Collapsed;
        CountdownLayer.Visibility = Visibility.Collapsed;
        CountdownText.Visibility = Visibility.Collapsed;
        CapturingBadge.Visibility = Visibility.Collapsed;
        ProcessingPanel.Visibility = Visibility.Collapsed;
        AiLab.Visibility = Visibility.Collapsed;
        ReviewPanel.Visibility = Visibility.Collapsed;
        PreviewPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        QualityBanner.Visibility = Visibility.Collapsed;
        ClassicModeButton.Visibility = _vm.ShowClassicModeButton ? Visibility.Visible : Visibility.Collapsed;
        AiModeButton.Visibility = _vm.ShowAiModeButton ? Visibility.Visible : Visibility.Collapsed;

        // Being out of tokens counts only for a signed-in account; signed out, the AI button stays
        // enabled and the gate covers the screen anyway.
        var noTokens = _configStore.Configuration.Account.IsSignedIn
                       && _configStore.Configuration.Account.Tokens <= 0;
        AiNoTokensText.Visibility = noTokens && _vm.ShowAiModeButton ? Visibility.Visible : Visibility.Collapsed;
        AiModeButton.IsEnabled = !noTokens;

        // Leaving Preview hides the hint and resets the hint sequence and dismissal through
        // HideCoach.
        if (_vm.Phase.Phase != BoothPhase.Preview)
        {
            HideCoach();
        }

        // Resetting outside ChoosingPrompt means returning to the style list later always rebuilds
        // it.
        if (_vm.Phase.Phase != BoothPhase.ChoosingPrompt)
        {
            _styleListShot = -1;
        }

        switch (_vm.Phase.Phase)
        {
            case BoothPhase.Idle:
                AttractPanel.Visibility = Visibility.Visible;
                break;
            case BoothPhase.ChoosingMode:
                ChooseModePanel.Visibility = Visibility.Visible;
                break;
            case BoothPhase.ChoosingPrompt:
                PromptPanel.Visibility = Visibility.Visible;
                PromptHeader.Text = "Wybierz styl";
                PromptShotLabel.Text = _vm.Phase.ShotTotal is > 0
                    ? $"Zdjęcie {_vm.Phase.ShotIndex}/{_vm.Phase.ShotTotal}"
                    : "";
                PromptShotLabel.Visibility = _vm.Phase.ShotTotal is > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // The list is rebuilt only when the shot index changes; a null index counts as 0,
                // so repaints within the same shot keep the current cards and scroll position.
                if (_styleListShot != (_vm.Phase.ShotIndex ?? 0))
                {
                    _styleListShot = _vm.Phase.ShotIndex ?? 0;
                    BindPromptList();
                }
                break;
            case BoothPhase.AiFinishing:
                AiLab.Visibility = Visibility.Visible;
                AiLab.Show(_vm.AiLabImages, _vm.AiStatusText, _vm.AiWaitStartedUtc, _vm.AiPredictedSeconds);
                break;
            case BoothPhase.Countdown:
                CountdownLayer.Visibility = Visibility.Visible;
                CountdownText.Visibility = Visibility.Visible;
                // A null tick shows an empty countdown instead of a stale number.
                CountdownText.Text = _vm.Phase.CountdownTick?.ToString() ?? "";
                break;
            case BoothPhase.Processing:
                ProcessingPanel.Visibility = Visibility.Visible;
                break;
            case BoothPhase.Reviewing:
                ReviewPanel.Visibility = Visibility.Visible;
                ReviewShotLabel.Text = $"Zdjęcie {_vm.Phase.ShotIndex}/{_vm.Phase.ShotTotal}";
                // A reject reason hides the accept button and shows both the inline text and the
                // quality banner, so the guest can only retake.
                var reject = _vm.ReviewRejectReason;
                ReviewRejectText.Text = reject ?? "";
                ReviewRejectText.Visibility = reject is null ? Visibility.Collapsed : Visibility.Visible;
                AcceptShotButton.Visibility = reject is null ? Visibility.Visible : Visibility.Collapsed;
                QualityBanner.Visibility = reject is null ? Visibility.Collapsed : Visibility.Visible;
                QualityBannerText.Text = reject ?? "";
                break;
            case BoothPhase.Preview:
                PreviewPanel.Visibility = Visibility.Visible;
                ComposedImage.Source = _vm.ComposedImage;
                // An open QR overlay is refreshed on every repaint so it picks up a code that
                // finished preparing.
                if (QrOverlay.Visibility == Visibility.Visible)
                {
                    UpdateQrOverlay();
                }

                // Called on each repaint in Preview and on each timer tick, so hints can move
                // forward from either path.
                AdvanceCoach();
                break;
            case BoothPhase.Error:
                ErrorPanel.Visibility = Visibility.Visible;
                ErrorText.Text = _vm.Phase.ErrorMessage ?? "Nieznany błąd";
                // Reconnect is offered only for the two tethered-camera backends; the button is
                // re-enabled in case a previous attempt left it off.
                ReconnectCameraButton.Visibility = _vm.Camera.Kind is CameraBackendKind.CanonSdk or CameraBackendKind.DigiCamControl
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                ReconnectCameraButton.IsEnabled = true;
                break;
        }
        var signedIn = _configStore.Configuration.Account.IsSignedIn;

        // The account gate covers the whole screen whenever no account is signed in, whatever the
        // phase.
        AccountGate.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;

        PaintUpdateNotice(_vm.Phase.Phase);
    });

    private void PaintUpdateNotice(BoothPhase phase)
    {
        var signedIn = _configStore.Configuration.Account.IsSignedIn;

        // A downloaded installer takes precedence over an offer and stays offered even after the
        // notice was dismissed, but only for a signed-in, idle booth.
        if (!string.IsNullOrEmpty(_updateDownloadedPath))
        {
            UpdateNotice.Visibility = signedIn && phase == BoothPhase.Idle ? Visibility.Visible : Visibility.Collapsed;
            ShowUpdateReady(_updateDownloadedPath);
            return;
        }

        var offer = BoothUpdateClient.Available;
        // An offer shows only for a signed-in account, on the attract screen, and until the
        // operator picks "later" in this run.
        var show = signedIn && offer is not null && !_updateDismissed && phase == BoothPhase.Idle;
        UpdateNotice.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        // The offer panel is reset to visible even when the notice is hidden, so a later show
        // never starts on the ready panel.
        UpdateOfferPanel.Visibility = Visibility.Visible;
        UpdateReadyPanel.Visibility = Visibility.Collapsed;
        if (!show || offer is null)
        {
            return;
        }
        UpdateNoticeTitle.Text = "JEST NOWA WERSJA " + offer.Version.ToString(3);
        UpdateNoticeChanges.Text = string.IsNullOrWhiteSpace(offer.Changelog) ? "" : offer.Changelog;
    }

    private void ShowUpdateReady(string path)
    {
        UpdateOfferPanel.Visibility = Visibility.Collapsed;
        UpdateReadyPanel.Visibility = Visibility.Visible;
        UpdateReadyFile.Text = System.IO.Path.GetFileName(path);
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // Hides the offer until the app restarts; a later downloaded installer is still shown.
        _updateDismissed = true;
        UpdateNotice.Visibility = Visibility.Collapsed;
    }

    private void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        var installer = _updateDownloadedPath;
        // Launches only when the downloaded file still exists; without one, the app just shuts
        // down.
        if (!string.IsNullOrEmpty(installer) && System.IO.File.Exists(installer))
        {
            try
            {
                // The single-instance hold is released before the installer starts, so a process
                // started by it is not blocked by this still-running instance.
                App.ReleaseSingleInstance();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer)
                {
                    UseShellExecute = true
                });
                App.Log("Aktualizacja: uruchomiono " + installer);
            }
            catch (Exception ex)
            {
                App.Log("Aktualizacja: nie uruchomiono instalatora — " + ex.Message);
                // On a failed launch the app stays open and shows the installer path so the
                // operator can run it by hand.
                UpdateReadyFile.Text = "Nie udało się uruchomić instalatora. Uruchom ręcznie: " + installer;
                return;
            }
        }

        Application.Current.Shutdown();
    }

    private void GateHaveAccount_Click(object sender, RoutedEventArgs e)
    {
        GateChoicePanel.Visibility = Visibility.Collapsed;
        GateLoginPanel.Visibility = Visibility.Visible;
        GateStatus.Text = "";
        // A saved account email is prefilled only when the box is empty, so typed text is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(GateEmailBox.Text))
        {
            GateEmailBox.Text = _configStore.Configuration.Account.Email;
        }
    }

    private void GateBack_Click(object sender, RoutedEventArgs e)
    {
        // Going back also ends any pending browser-sign-in wait and clears the password.
        _googleLogin?.Cancel();
        GatePasswordBox.Password = "";
        GateLoginPanel.Visibility = Visibility.Collapsed;
        GateChoicePanel.Visibility = Visibility.Visible;
    }

    private void GateRegister_Click(object sender, RoutedEventArgs e)
    {
        GateHaveAccount_Click(sender, e);
    }

    public void ResumeFirstStepsAfterLogin()
    {
        // Finished guides stay closed; a guide the operator dismissed before signing in is
        // undismissed and saved so it appears again.
        var state = FirstStepsState.Load();
        if (state.CompletedAt.HasValue)
        {
            return;
        }

        if (state.Dismissed)
        {
            state.Dismissed = false;
            state.Save();
        }

        // A camera error from startup is cleared so the guide opens over a usable screen.
        if (_vm.Phase.Phase == BoothPhase.Error)
        {
            _vm.ClearStartupCameraError();
        }

        ShowFirstSteps();
    }

    public void ShowWelcomeTokens(int count)
    {
        if (count <= 0)
        {
            return;
        }

        // The dialog is owned by the guide window when that is visible, so it appears above the
        // guide instead of behind it.
        var owner = _firstSteps is { IsVisible: true } ? _firstSteps : (Window)this;
        new WelcomeTokensWindow(count) { Owner = owner }.ShowDialog();
    }

    private async void GateForgot_Click(object sender, RoutedEventArgs e)
    {
        var email = GateEmailBox.Text.Trim();
        if (email.Length == 0)
        {
            GateStatus.Text = "Wpisz e-mail, na który mam wysłać hasło.";
            return;
        }

        GateStatus.Text = "Wysyłam hasło tymczasowe…";
        try
        {
            // ConfigureAwait(true) returns to the UI thread, where the status text may be set; the
            // server's reply text is shown as is.
            GateStatus.Text = await BoothAccountClient.RequestTemporaryPasswordAsync(email).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            GateStatus.Text = ex.Message;
        }
    }

    private async void GateLogin_Click(object sender, RoutedEventArgs e)
    {
        var email = GateEmailBox.Text.Trim();
        var password = GatePasswordBox.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            GateStatus.Text = "Wpisz e-mail i hasło ze strony.";
            return;
        }

        GateStatus.Text = "Sprawdzam konto…";
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, because the rest of
            // the method touches controls.
            var snapshot = await BoothAccountClient.LoginAsync(_configStore.Configuration.Account, email, password, default, true).ConfigureAwait(true);
            // When the server returns no email, the typed one is stored instead so the account
            // keeps an address.
            if (string.IsNullOrWhiteSpace(snapshot.Email))
            {
                snapshot = snapshot with { Email = email };
            }

            // The snapshot is applied inside the store's update so the account change is stored as
            // well as used.
            _configStore.Update(cfg => BoothAccountClient.Apply(cfg.Account, snapshot));

            GatePasswordBox.Password = "";
            AccountGate.Visibility = Visibility.Collapsed;
            ShowWelcomeTokens(snapshot.WelcomeTokens);
            // A successful login shows any welcome tokens first, then resumes the first-steps
            // guide.
            ResumeFirstStepsAfterLogin();
        }
        catch (BoothAccountClient.BoothBoundException bound)
        {
            // A booth bound to another account shows that account's email and the server message
            // instead of a generic error.
            ShowBoundBooth(bound);
        }
        catch (Exception ex)
        {
            // Failed logins clear the password but keep the email for another try.
            GatePasswordBox.Password = "";
            GateStatus.Text = ex.Message;
        }
    }

    private void ShowBoundBooth(BoothAccountClient.BoothBoundException bound)
    {
        GateChoicePanel.Visibility = Visibility.Collapsed;
        GateLoginPanel.Visibility = Visibility.Visible;
        // Prefills the bound account's email so the operator signs in with the account this booth
        // belongs to.
        GateEmailBox.Text = bound.BoundEmail;
        GatePasswordBox.Password = "";
        GateStatus.Text = bound.Message;
    }

    private async void GateGoogle_Click(object sender, RoutedEventArgs e)
    {
        // A second tap cancels the earlier polling loop before starting a new one, so only one
        // loop ever writes the account.
        _googleLogin?.Cancel();
        _googleLogin = new CancellationTokenSource();
        var ct = _googleLogin.Token;
        GateGoogleButton.IsEnabled = false;
        try
        {
            var account = _configStore.Configuration.Account;
            // The account is clamped and its booth id stored before the browser URL is built, so
            // the id sent to the site matches the stored one.
            account.Clamp();
            _configStore.Update(cfg => cfg.Account.BoothId = account.BoothId);

            // The state value ties this browser sign-in to the polling calls below.
            var state = BoothAccountClient.NewGoogleState();
            var url = BoothAccountClient.GoogleStartUrl(account, state);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            GateStatus.Text = "Dokończ logowanie w przeglądarce. Fotobudka czeka.";

            var started = DateTime.UtcNow;
            // Polls every 2 seconds for up to 10 minutes, about 300 polls; Pending means the
            // browser step is not done yet.
            while (DateTime.UtcNow - started < TimeSpan.FromMinutes(10))
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(true);
                var poll = await BoothAccountClient.PollGoogleAsync(state, ct).ConfigureAwait(true);
                if (poll.Pending)
                {
                    continue;
                }

                // A finished poll without account data is treated as a failure and reported
                // through the general catch.
                if (poll.Account is null)
                {
                    throw new InvalidOperationException("Strona nie oddała połączenia z tą fotobudką.");
                }

                _configStore.Update(cfg => BoothAccountClient.Apply(cfg.Account, poll.Account));
                GatePasswordBox.Password = "";
                AccountGate.Visibility = Visibility.Collapsed;
                ShowWelcomeTokens(poll.Account.WelcomeTokens);
                ResumeFirstStepsAfterLogin();
                return;
            }

            GateStatus.Text = "Logowanie Google wygasło. Kliknij ponownie.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (BoothAccountClient.BoothBoundException bound)
        {
            ShowBoundBooth(bound);
        }
        catch (Exception ex)
        {
            GateStatus.Text = ex.Message;
        }
        finally
        {
            // Re-enabled whatever the outcome, including cancellation.
            GateGoogleButton.IsEnabled = true;
        }
    }

    private void StartProcessingShine()
    {
        // Horizontal gradient across the caption's own box; the middle stop is the moving
        // highlight.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
            MappingMode = BrushMappingMode.RelativeToBoundingBox
        };
        brush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0x8A, 0x6A, 0x12), 0.0));
        // The highlight starts outside 0–1 so the sweep enters from off the left edge.
        var highlight = new GradientStop(System.Windows.Media.Color.FromRgb(0xFF, 0xF4, 0xC2), -0.2);
        brush.GradientStops.Add(highlight);
        brush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(0xE8, 0xB9, 0x23), 1.0));
        ProcessingCaption.Foreground = brush;

        // The offset animates from −0.4 to 1.4 every 2 seconds, forever, so the highlight crosses
        // the caption fully and restarts off-screen instead of jumping into view.
        highlight.BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation(-0.4, 1.4, TimeSpan.FromSeconds(2.0))
        {
            RepeatBehavior = RepeatBehavior.Forever
        });
    }

    private async void UpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        var offer = BoothUpdateClient.Available;
        // A tap during a download or with no offer does nothing.
        if (offer is null || _updateDownloading)
        {
            return;
        }

        _updateDownloading = true;
        UpdateDownloadButton.IsEnabled = false;
        UpdateDownloadButton.Content = "Pobieranie…";
        try
        {
            var file = await BoothUpdateClient.DownloadAsync(offer).ConfigureAwait(true);
            // The path is kept so PaintUpdateNotice keeps showing the ready panel and
            // UpdateInstall can launch it.
            _updateDownloadedPath = file;
            ShowUpdateReady(file);
        }
        catch (Exception ex)
        {
            // On failure the error appears under the notice and the button is restored for another
            // try.
            UpdateNoticeHint.Text = ex.Message;
            UpdateDownloadButton.IsEnabled = true;
            UpdateDownloadButton.Content = "Pobierz";
        }
        finally
        {
            _updateDownloading = false;
        }
    }

    private void NoteActivity(bool fromDim)
    {
        // Every input resets the idle clock; if the screen is dimmed, the same input also wakes
        // it.
        _lastActivityUtc = DateTime.UtcNow;
        if (IdleDimOverlay.Visibility == Visibility.Visible)
        {
            WakeFromIdle();
        }
    }

    private void IdleDim_Wake(object sender, InputEventArgs e)
    {
        // Marked handled so the waking tap does not also reach controls under the overlay.
        e.Handled = true;
        NoteActivity(fromDim: true);
    }

    private async void WakeFromIdle()
    {
        // The overlay is hidden before the guard, so every tap hides it at once while only one
        // resume runs.
        IdleDimOverlay.Visibility = Visibility.Collapsed;
        if (_waking)
        {
            return;
        }

        _waking = true;
        try
        {
            await _vm.ResumeLiveViewAsync();
        }
        finally
        {
            _waking = false;
        }
    }

    private void OnIdleTick()
    {
        if (DateTime.UtcNow >= _nextNetworkPulseUtc)
        {
            // The next pulse time is set before the call, so a slow pulse is not started again on
            // the following ticks.
            _nextNetworkPulseUtc = DateTime.UtcNow.AddSeconds(15);
            _ = _vm.PulseNetworkAsync();
        }

        if (_configStore.Configuration.Operational.KeepScreenAwake)
        {
            // Called on every tick while the setting is on.
            ScreenAwakeService.Enable();
        }

        // Ticks let hints advance on time even when no state change triggers a repaint.
        if (_vm.Phase.Phase == BoothPhase.Preview)
        {
            AdvanceCoach();
        }

        var dimMinutes = _configStore.Configuration.Operational.DimAfterMinutes;
        // Zero or a negative setting turns dimming off; an already dimmed screen needs no further
        // checks.
        if (dimMinutes <= 0 || IdleDimOverlay.Visibility == Visibility.Visible)
        {
            return;
        }

        // With a 5-minute setting, dimming starts on the first tick at least 5 minutes after the
        // last input, if parking is allowed then.
        if (DateTime.UtcNow - _lastActivityUtc < TimeSpan.FromMinutes(dimMinutes))
        {
            return;
        }

        if (!CanParkNow())
        {
            return;
        }

        // The overlay shows and the live view is parked together; WakeFromIdle reverses both.
        IdleDimOverlay.Visibility = Visibility.Visible;
        _ = _vm.ParkLiveViewAsync();
    }

    private bool CanParkNow()
    {
        // Parking is refused while the view model is busy or while a settings window is visible.
        if (_vm.IsBusy)
        {
            return false;
        }

        foreach (Window window in Application.Current.Windows)
        {
            if (window is SettingsWindow && window.IsVisible)
            {
                return false;
            }
        }

        // Only the attract, mode choice, preview and error phases may be parked; countdown,
        // processing, review and AI phases keep the camera running.
        return _vm.Phase.Phase is BoothPhase.Idle or BoothPhase.ChoosingMode or BoothPhase.Preview or BoothPhase.Error;
    }

    private void AdvanceCoach()
    {
        if (_coachDismissed || _vm.Phase.Phase != BoothPhase.Preview)
        {
            return;
        }

        // A shown hint stays at least its own duration before the next step replaces it.
        if (_coach != CoachStep.None && DateTime.UtcNow < _coachUntilUtc)
        {
            return;
        }

        var printEnabled = _configStore.Configuration.Operational.Print.Enabled;
        // The print hint comes first, and only when printing is enabled; otherwise the sequence
        // starts at the download hint.
        if (_coach == CoachStep.None && printEnabled)
        {
            ShowCoach("WYDRUKUJ SWOJE ZDJĘCIE", PrintToolbarButton, seconds: 3.5, CoachStep.Print);
            return;
        }

        if (_coach is CoachStep.None or CoachStep.Print)
        {
            // The download hint waits until a QR code exists, and the tick keeps checking until
            // then.
            if (_vm.QrCodeImage is null)
            {
                return;
            }

            ShowCoach("POBIERZ SWOJE ZDJĘCIE", QrToolbarButton, seconds: 5, CoachStep.Download);
            return;
        }

        // After the Next hint the sequence stops; the last bubble stays until HideCoach or
        // DismissCoach runs.
        if (_coach == CoachStep.Download)
        {
            ShowCoach("ROZPOCZNIJ KOLEJNĄ SESJĘ", NextSessionButton, seconds: 4, CoachStep.Next);
        }
    }

    private void ShowCoach(string text, FrameworkElement target, double seconds, CoachStep step)
    {
        _coach = step;
        _coachTarget = target;
        // Sets how long this hint must stay: 3.5 seconds for print, 5 for download, 4 for next
        // session.
        _coachUntilUtc = DateTime.UtcNow.AddSeconds(seconds);
        CoachText.Text = text;
        CoachBubble.Visibility = Visibility.Visible;
        PositionCoach();
        // Both axes get separate instances of the same pulse so the bubble grows evenly.
        CoachScale.BeginAnimation(ScaleTransform.ScaleXProperty, CoachPulse());
        CoachScale.BeginAnimation(ScaleTransform.ScaleYProperty, CoachPulse());
    }

    private void PositionCoach()
    {
        if (_coachTarget is null || CoachBubble.Visibility != Visibility.Visible)
        {
            return;
        }

        // The bubble is measured with unlimited space to get its natural size before placement;
        // sizes under 8 pixels mean it is not ready and placement is skipped.
        CoachBubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = CoachBubble.DesiredSize;
        if (size.Width < 8 || size.Height < 8)
        {
            return;
        }

        var point = _coachTarget.TranslatePoint(new Point(0, 0), CoachLayer);
        // Centred above the target and overlapping it by 4 pixels. For a target at x 500 and width
        // 100 with a 200-wide bubble, x is 450; on a 1920-wide layer, x is clamped between 8 and
        // 1712.
        var x = point.X + (_coachTarget.ActualWidth - size.Width) / 2;
        var y = point.Y - size.Height + 4;

        var maxX = Math.Max(8, CoachLayer.ActualWidth - size.Width - 8);
        x = Math.Clamp(x, 8, maxX);
        y = Math.Max(8, y);

        System.Windows.Controls.Canvas.SetLeft(CoachBubble, x);
        System.Windows.Controls.Canvas.SetTop(CoachBubble, y);
    }

    /// <summary>
    /// Grows to 106% over 550 ms and back, three times, about 3.3 seconds in all, then stops.
    /// </summary>
    private static DoubleAnimation CoachPulse() => new()
    {
        From = 1.0,
        To = 1.06,
        Duration = TimeSpan.FromMilliseconds(550),
        AutoReverse = true,
        RepeatBehavior = new RepeatBehavior(3)
    };

    private void DismissCoach()
    {
        // Marks hints as dismissed for this preview; HideCoach clears the mark only outside
        // Preview.
        _coachDismissed = true;
        HideCoach();
    }

    private void HideCoach()
    {
        // Within Preview, the step and dismissal are kept so hidden hints do not start over;
        // outside it, the sequence resets for the next session.
        if (_vm.Phase.Phase != BoothPhase.Preview)
        {
            _coach = CoachStep.None;
            _coachDismissed = false;
        }

        CoachBubble.Visibility = Visibility.Collapsed;
        _coachTarget = null;
        // Passing null removes the pulse animations so the scale returns to its base value.
        CoachScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CoachScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer stops first so no tick runs against a disposed view model; handlers are
        // removed before Dispose so no late event repaints a closed window.
        _idleTimer.Stop();
        ScreenAwakeService.Disable();
        _vm.StateChanged -= RefreshUi;
        _vm.PreviewFrameReady -= OnPreviewFrameReady;
        BoothKioskLock.Uninstall();
        TouchButton.TapFeedback = null;
        _vm.Dispose();
        base.OnClosed(e);
    }
}
