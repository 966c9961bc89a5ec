/*
 * Runs a system-tray WinForms application context that opens a Chromium-based browser, shows
 * profile and settings windows, and drives periodic background updates. Startup runs once on the
 * first idle and either shows settings or opens the browser according to the startup mode. The
 * fields _opening, _settingsForm, _profileForm and _backgroundOperation act as busy flags: each
 * entry point checks them and returns early, and SetActions mirrors them into the menu. The first
 * successful open creates the background update controller, and its timer is stopped while a
 * profile or settings window is open. ExitThreadCore sets _closing and cancels the shared lifetime
 * token, and later callbacks check _closing before touching the UI.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalnoDex.BrowserLauncher;

internal sealed class BrowserApplicationContext : ApplicationContext
{
    private readonly StartupArguments _arguments;
    /// <summary>
    /// Cancelled in ExitThreadCore and linked into every open and background operation, so exiting
    /// aborts all in-flight work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly NotifyIcon _tray;
    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// Disabled item that serves as a read-only status line; its text is replaced after each
    /// operation.
    /// </summary>
    private readonly ToolStripMenuItem _status = new("Comprobando el navegador…") { Enabled = false };
    private readonly ToolStripMenuItem _open = new("Abrir navegador");
    private readonly ToolStripMenuItem _profiles = new("Cuenta y perfiles locales…");
    private readonly ToolStripMenuItem _private = new("Abrir ventana privada");
    private readonly ToolStripMenuItem _settings = new("Configuración avanzada…");
    /// <summary>
    /// Stays disabled until a background controller exists; SetActions also requires preferences
    /// and no open window.
    /// </summary>
    private readonly ToolStripMenuItem _updates = new("Actualizaciones en segundo plano") { Enabled = false };
    /// <summary>
    /// The first tick comes after 30 s. The Tick handler then sets 60000, so later checks run every
    /// minute. Closing a window resets it to 30000.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30000 };
    private BrowserCore.BrowserRuntime? _runtime;
    private BrowserCore.BackgroundUpdatePreferencesStore? _preferences;
    private BrowserCore.BackgroundUpdateController? _background;
    /// <summary>
    /// Non-null only while a RunOnceAsync call is in flight. It serves as a busy flag and as the
    /// handle for cancelling that check, and it is cleared in the finally block.
    /// </summary>
    private CancellationTokenSource? _backgroundOperation;
    private MainForm? _settingsForm;
    private ProfileManagerForm? _profileForm;
    /// <summary>
    /// Passed to the profile form as the preselected profile; updated after each successful open,
    /// and set to null when no profile was chosen.
    /// </summary>
    private string? _lastProfileId;
    private bool _opening;
    private bool _closing;
    /// <summary>
    /// Until the first successful open, the Open item in WindowsUrl mode repeats the startup URL
    /// request instead of showing profiles.
    /// </summary>
    private bool _initialConsumed;
    /// <summary>
    /// Set to 0 after a successful open and 4 after a failed open or a settings failure;
    /// cancellation leaves it unchanged.
    /// </summary>
    internal int ExitCode { get; private set; }

    internal BrowserApplicationContext(StartupArguments arguments)
    {
        _arguments = arguments;
        _menu.Items.Add(_status);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.AddRange(new ToolStripItem[] { _open, _profiles, _private, _settings, _updates });
        _menu.BackColor = Color.White; _menu.ForeColor = Theme.Ink; _menu.Font = new("Segoe UI", 10f);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Salir y detener comprobaciones", null, (_, _) => ExitThread());
        // Hidden in Settings mode because the settings window is the only UI there, and closing it
        // exits.
        _tray = new NotifyIcon { Text = "CalnoDex Browser", Icon = SystemIcons.Application, ContextMenuStrip = _menu, Visible = arguments.Mode != StartupMode.Settings };
        _open.Click += async (_, _) =>
        {
            // For example, when launched in WindowsUrl mode with the first open failed or
            // cancelled, clicking Open retries that URL; after a success, it shows profiles.
            if (!_initialConsumed && _arguments.Mode == StartupMode.WindowsUrl)
                await OpenBrowserAsync(_arguments);
            else ShowProfiles();
        };
        _profiles.Click += (_, _) => ShowProfiles();
        _private.Click += (_, _) => ShowProfiles(true);
        _settings.Click += (_, _) => ShowSettings();
        _tray.DoubleClick += (_, _) => ShowProfiles();
        _updates.Click += (_, _) => ToggleUpdates();
        // Exceptions are caught inside CheckBackgroundAsync, so this async void handler does not
        // throw to the message loop.
        _timer.Tick += async (_, _) => { _timer.Interval = 60000; await CheckBackgroundAsync(); };
        // Defers startup until the message loop is running and idle.
        Application.Idle += BeginStartup;
    }

    private async void BeginStartup(object? sender, EventArgs args)
    {
        // Idle fires repeatedly, so unsubscribing first makes startup run only once.
        Application.Idle -= BeginStartup;
        if (_closing) return;
        if (_arguments.Mode == StartupMode.Settings) { ShowSettings(); return; }
        // If the private-window confirmation is declined, nothing opens, and the tray stays usable
        // with its actions enabled.
        if (_arguments.Mode == StartupMode.Private && (!ProfileManagerForm.ConfirmPrivate(null)))
        {
            _status.Text = "Apertura privada cancelada · elige un perfil para continuar"; SetActions();
            return;
        }
        await OpenBrowserAsync(_arguments);
    }

    private async Task<bool> OpenBrowserAsync(StartupArguments arguments, BrowserCore.LocalProfile? selected = null, CancellationToken ct = default)
    {
        // Refuses rather than queues: an open is blocked while settings are shown or a background
        // check runs, and the method returns false.
        if (_closing || _opening || _settingsForm is not null || _backgroundOperation is not null) return false;
        _opening = true; SetActions();
        _status.Text = "Verificando antes de abrir Chromium…";
        // Cancelled by exit, by the caller's token (from the profile form), or by the five-minute
        // timeout below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, ct);
        try
        {
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            BrowserCore.LocalProfile? requestedProfile = null;
            // Runs on the thread pool to keep the UI responsive. requestedProfile is written
            // inside and read only after the await.
            await Task.Run(async () =>
            {
                _runtime ??= new BrowserCore.BrowserRuntime(AppContext.BaseDirectory, StartupArguments.LauncherVersion(typeof(Program).Assembly));
                if (selected is null)
                {
                    // Without a preselected profile, StartupExecution drives the open. The
                    // callback lets it pick a profile from the catalog, and the choice is recorded
                    // in requestedProfile.
                    await StartupExecution.OpenBrowserAsync(
                        arguments,
                        _runtime.CurrentAsync,
                        () => requestedProfile = StartupProfileSelection.Select(BrowserCore.ProfilePresentation.ReadCatalog(_runtime.ProfileDirectory)),
                        timeout.Token);
                    return;
                }
                // An explicit profile open accepts only Normal or Private mode with no URL.
                // Anything else throws and is reported as a failure with ExitCode 4.
                if (arguments.Mode is not (StartupMode.Normal or StartupMode.Private) || arguments.Url is not null)
                    throw new InvalidDataException("invalid-profile-open-mode");
                await BrowserCore.ProfilePresentation.OpenAsync(_runtime.ProfileDirectory, selected, arguments.Mode == StartupMode.Private, explicitLocalConsent: true, _runtime.CurrentAsync, timeout.Token);
                requestedProfile = selected;
            }, timeout.Token);
            // If exit began during the await, no status or state is updated.
            if (_closing) return false;
            _initialConsumed = true; _lastProfileId = requestedProfile?.Id; ExitCode = 0;
            _status.Text = arguments.Mode == StartupMode.Private ? "Ventana privada solicitada · consentimiento local" : "Apertura solicitada · perfil local";
            // Background updates start after the first successful open; later calls return at once
            // because _background is already set.
            InitializeBackgroundUpdates();
            return true;
        }
        catch (OperationCanceledException)
        {
            if (!_closing) _status.Text = "Preparación cancelada · no se realizan nuevos intentos";
            return false;
        }
        catch (Exception exception)
        {
            if (_closing) return false;
            ExitCode = 4; _status.Text = "Apertura bloqueada · reintenta o revisa configuración";
            Program.ShowError(Program.SafeFailure(exception), "No se pudo abrir el navegador");
            return false;
        }
        finally
        {
            // Always clears the busy flag, even after a failure or cancellation, so the menu
            // becomes usable again.
            _opening = false;
            if (!_closing) SetActions();
        }
    }

    private void ShowProfiles(bool offerPrivate = false)
    {
        // The profile and settings windows are mutually exclusive; the settings check is the
        // counterpart of the one in ShowSettings.
        if (_closing || _opening || _settingsForm is not null) return;
        if (_profileForm is not null && !_profileForm.IsDisposed)
        {
            _profileForm.Show(); _profileForm.WindowState = FormWindowState.Normal; _profileForm.Activate();
            return;
        }
        // Pauses the timer and cancels any running check so no update runs while profiles are
        // being managed.
        _timer.Stop(); _backgroundOperation?.Cancel();
        try
        {
            _runtime ??= new BrowserCore.BrowserRuntime(AppContext.BaseDirectory, StartupArguments.LauncherVersion(typeof(Program).Assembly));
            _profileForm = new ProfileManagerForm(
                _runtime.ProfileDirectory,
                _lastProfileId,
                (profile, incognito, token) => OpenBrowserAsync(new StartupArguments(incognito ? StartupMode.Private : StartupMode.Normal, null), profile, token),
                offerPrivate);
            _profileForm.FormClosed += (_, _) =>
            {
                _profileForm = null;
                if (_closing) return;
                // Restarts checks with a 30 s delay, only when a background controller exists.
                if (_background is not null) { _timer.Interval = 30000; _timer.Start(); }
                SetActions();
            };
            SetActions(); _profileForm.Show();
        }
        catch (Exception exception)
        {
            // Disposes a partly built form so the next attempt starts fresh.
            _profileForm?.Dispose(); _profileForm = null;
            Program.ShowError(Program.SafeFailure(exception), "Perfiles locales no disponibles");
            if (_background is not null) _timer.Start();
            SetActions();
        }
    }

    private void ShowSettings()
    {
        if (_closing || _opening || _profileForm is not null) return;
        if (_settingsForm is not null && !_settingsForm.IsDisposed)
        {
            _settingsForm.Show(); _settingsForm.WindowState = FormWindowState.Normal; _settingsForm.Activate();
            return;
        }
        _timer.Stop(); _backgroundOperation?.Cancel();
        try
        {
            _settingsForm = new MainForm(null);
            // The tray is hidden while settings are open and restored when the window closes,
            // unless in Settings mode.
            _tray.Visible = false;
            _settingsForm.FormClosed += (_, _) =>
            {
                _settingsForm = null;
                if (_closing) return;
                // In Settings mode, closing the window ends the whole application.
                if (_arguments.Mode == StartupMode.Settings) { ExitThread(); return; }
                _tray.Visible = true;
                if (_background is not null) { _timer.Interval = 30000; _timer.Start(); }
                SetActions();
            };
            _settingsForm.Show();
        }
        catch (Exception exception)
        {
            _settingsForm?.Dispose(); _settingsForm = null;
            if (_arguments.Mode != StartupMode.Settings) _tray.Visible = true;
            Program.ShowError(Program.SafeFailure(exception), "Configuración no disponible");
            // A settings failure in Settings mode leaves no UI, so the application exits with code
            // 4.
            if (_arguments.Mode == StartupMode.Settings) { ExitCode = 4; ExitThread(); }
            else if (_background is not null) _timer.Start();
        }
    }

    private void InitializeBackgroundUpdates()
    {
        // Idempotent: returns if already initialized, if there is no runtime yet, or if closing.
        if (_background is not null || _runtime is null || _closing) return;
        // When the runtime reports a reason updates are unavailable, the toggle stays disabled.
        // The status text depends on whether this is a test channel.
        if (_runtime.UpdateUnavailableReason is not null)
        {
            _updates.Enabled = false;
            _status.Text = _runtime.IsTestChannel
                ? "Navegador abierto · prueba interna sin actualizaciones"
                : "Navegador abierto · actualización no configurada";
            return;
        }
        try
        {
            _preferences = new BrowserCore.BackgroundUpdatePreferencesStore(_runtime.PreferencesDirectory);
            _updates.Checked = _preferences.Read().Enabled;
            // Created on the UI thread, so reports from the worker thread reach this callback
            // there. It writes status only while a check runs and no window is open.
            var progress = new Progress<string>(_ =>
            {
                if (!_closing && _settingsForm is null && _profileForm is null && _backgroundOperation is not null)
                    _status.Text = "Preparando actualización · sin reiniciar Chromium";
            });
            _background = new BrowserCore.BackgroundUpdateController(
                _preferences,
                async ct => (await Task.Run(() => _runtime.UpdateAsync(progress, ct), ct)).Revision,
                null);
            _updates.Enabled = true;
            // While the profile window is open, the timer is not started; that window's FormClosed
            // handler starts it.
            if (_profileForm is null) _timer.Start();
        }
        catch (Exception)
        {
            // A preferences read failure disables updates and warns via a balloon tip instead of a
            // dialog.
            _updates.Enabled = false;
            _status.Text = "Navegador abierto · revisa preferencias de actualización";
            _tray.ShowBalloonTip(5000, "CalnoDex · Actualizaciones pausadas", "No se pudo leer la configuración local. No se descarga nada automáticamente; revisa Configuración avanzada.", ToolTipIcon.Warning);
        }
    }

    private async Task CheckBackgroundAsync()
    {
        // Skips the tick when anything else is busy or no controller exists; ticks are not queued.
        if (_closing || _opening || _settingsForm is not null || _profileForm is not null || _background is null || _backgroundOperation is not null)
            return;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Caps a single check at 30 minutes, in addition to cancellation on exit.
        operation.CancelAfter(TimeSpan.FromMinutes(30));
        _backgroundOperation = operation; SetActions();
        try
        {
            var result = await _background.RunOnceAsync(operation.Token);
            // A window opened during the check owns the UI, so the result is not shown.
            if (_closing || _settingsForm is not null || _profileForm is not null) return;
            // Refreshes the checkmark from stored preferences after the run.
            _updates.Checked = _preferences!.Read().Enabled;
            _status.Text = result.Status switch
            {
                BrowserCore.BackgroundUpdateStatus.Succeeded => "Actualización verificada · próxima apertura",
                BrowserCore.BackgroundUpdateStatus.Failed => "No se pudo actualizar · se conserva el motor",
                BrowserCore.BackgroundUpdateStatus.Disabled => "Actualizaciones pausadas",
                BrowserCore.BackgroundUpdateStatus.NotDue => "Motor disponible · actualizaciones programadas",
                _ => "Otra comprobación está en curso"
            };
        }
        catch (OperationCanceledException)
        {
            if (!_closing && _settingsForm is null && _profileForm is null)
                _status.Text = "Comprobación cancelada · motor conservado";
        }
        catch (Exception)
        {
            if (!_closing && _settingsForm is null && _profileForm is null)
                _status.Text = "Actualización bloqueada · revisa configuración";
        }
        finally
        {
            _backgroundOperation = null;
            if (!_closing) SetActions();
        }
    }

    private void ToggleUpdates()
    {
        if (_closing || _preferences is null || _settingsForm is not null || _profileForm is not null) return;
        try
        {
            // Flips the stored value, then re-reads it, so the checkmark shows what was actually
            // saved.
            _preferences.SetEnabled(!_preferences.Read().Enabled);
            _updates.Checked = _preferences.Read().Enabled;
            // Pausing also cancels a check already in flight.
            if (!_updates.Checked) _backgroundOperation?.Cancel();
            _status.Text = _updates.Checked ? "Actualizaciones activadas · próximo ciclo" : "Actualizaciones pausadas";
        }
        catch (Exception)
        {
            Program.ShowError("No se pudo guardar la preferencia. Se conserva la configuración anterior.", "Actualizaciones");
        }
    }

    private void SetActions()
    {
        // For example, while a background check runs, opening still stays enabled, but
        // OpenBrowserAsync then returns false.
        _open.Enabled = _profiles.Enabled = _private.Enabled = !_closing && !_opening && _settingsForm is null;
        _settings.Enabled = !_closing && !_opening && _profileForm is null;
        _updates.Enabled = !_closing && _preferences is not null && _background is not null && _profileForm is null && _settingsForm is null;
        // Passes the busy state to an open profile form.
        _profileForm?.SetCoordinatorBusy(_closing || _opening || _backgroundOperation is not null);
    }

    protected override void ExitThreadCore()
    {
        // Guards against re-entry, since exit can come from the menu, from closing settings, or
        // from Dispose.
        if (_closing) return;
        _closing = true;
        Application.Idle -= BeginStartup;
        _timer.Stop();
        _lifetime.Cancel();
        _backgroundOperation?.Cancel();
        _tray.Visible = false;
        // _closing is already set, so the FormClosed handlers of these forms return early without
        // restarting the timer or showing the tray.
        _settingsForm?.Close();
        _profileForm?.Close();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Runs the exit cleanup if the context is disposed without ExitThread having been
            // called.
            if (!_closing) ExitThreadCore();
            _timer.Dispose(); _tray.Dispose(); _menu.Dispose(); _lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
