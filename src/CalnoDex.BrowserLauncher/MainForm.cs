/*
 * Drives the launcher's advanced-settings window: on first showing it verifies the browser
 * distribution, then lets the user pick or add a local profile, open normal, private, link or
 * signing windows, update the engine by hand or in the background, manage a per-user installation,
 * and run local diagnostics, extension-policy and Windows-registration tools. A Phase value and a
 * shared _operation token source gate foreground work: each action that sets _operation first
 * returns if one is already set, and UpdateActions recomputes enabled controls after each phase
 * change and each finished operation. Background checks use their own _backgroundOperation, start
 * only after a verification reaches Ready, and skip while foreground work runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Verifying, Launching and Updating are the active phases, in which SetPhase shows the
    /// progress bar and the Cancel button; Cancelled and Failed show Retry instead. Ready is the
    /// only phase in which UpdateActions can enable the profile, launch, update and tool controls,
    /// and the background checker, AddProfile and the professional tools also refuse to run outside
    /// it.
    /// </summary>
    private enum Phase { Verifying, Ready, Launching, Updating, Cancelled, Failed }
    /// <summary>
    /// Starts checked but disabled, so nothing can be toggled before InitializeBackgroundUpdates
    /// reads the stored preference. That method either enables it with the stored value or leaves
    /// it unchecked and disabled when updates are unavailable or setup throws; after that its
    /// CheckedChanged handler persists each user change.
    /// </summary>
    private readonly CheckBox _autoUpdates = new() { Text = "Actualizar Chromium en segundo plano", AutoSize = true, Checked = true, Enabled = false, Dock = DockStyle.Top };
    private readonly Label _backgroundStatus = Theme.Label("Comprobación automática pendiente · cada seis horas", 9.0F);
    /// <summary>
    /// Visible only while CheckBackgroundAsync is running a check; one click both pauses automatic
    /// updates and cancels the download in progress.
    /// </summary>
    private readonly Button _pauseDownload = Theme.Button("Pausar descarga en curso");
    private readonly Button _hideToTray = Theme.Button("Mantener en la bandeja");
    /// <summary>
    /// Ticks every 60 s once InitializeBackgroundUpdates starts it. A tick only asks for a check:
    /// CheckBackgroundAsync drops it while anything else runs, and a NotDue result from the
    /// controller just reports the next scheduled time, so this interval is not the interval
    /// between real downloads.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 60 * 1000 };
    /// <summary>
    /// Hidden until HideToTray; while the form is invisible it is the route back through
    /// double-click or its context menu.
    /// </summary>
    private readonly NotifyIcon _tray = new() { Text = "CalnoDex Browser · actualizaciones", Icon = SystemIcons.Application };
    /// <summary>
    /// Set only by InitializeBackgroundUpdates; once non-null, that method returns early, so later
    /// successful verifications neither create a second controller nor start the timer again. Until
    /// it is set, the checkbox handler and the checker return without doing anything.
    /// </summary>
    private BackgroundUpdateController? _background;
    /// <summary>
    /// Holds the persisted on/off switch; read once during setup and written by AutoUpdatesChanged
    /// on every user toggle.
    /// </summary>
    private BackgroundUpdatePreferencesStore? _backgroundPreferences;
    /// <summary>
    /// Non-null exactly while CheckBackgroundAsync is running a check. Manual update,
    /// own-installation actions and professional tools refuse to start while it is set, and the
    /// pause button, unchecking the box and closing the form all cancel through it.
    /// </summary>
    private CancellationTokenSource? _backgroundOperation;
    /// <summary>
    /// Cancelled once in BackgroundFormClosing and disposed in FormClosed. Every background check
    /// links its own token source to this one and the 30 s first-check delay waits on it, so
    /// closing the form stops both without tracking them separately.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// True while the code itself changes _autoUpdates.Checked; AutoUpdatesChanged returns early
    /// during that window, so initialising or restoring the checkbox never writes preferences or
    /// cancels a download.
    /// </summary>
    private bool _settingBackground;
    /// <summary>
    /// Last value known to be stored. When SetEnabled throws, AutoUpdatesChanged puts the checkbox
    /// back to this value, so the box keeps showing what is actually persisted.
    /// </summary>
    private bool _lastBackgroundEnabled = true;

    /// <summary>
    /// Builds the background-update card and wires every event the background feature relies on:
    /// pause, tray menu, timer tick, minimize-to-tray and the closing and closed cleanup. It runs
    /// inside BuildInterface, so these handlers exist before the first verification; only
    /// InitializeBackgroundUpdates starts the timer and enables the checkbox.
    /// </summary>
    private void BuildBackgroundControls(TableLayoutPanel root)
    {
        var card = Theme.Card("Actualizaciones en segundo plano", "Activadas mientras este lanzador está abierto o en la bandeja. No se instala ningún servicio ni inicio automático de Windows.");
        _autoUpdates.AccessibleName = "Activar actualizaciones automáticas de Chromium";
        card.Controls.Add(_autoUpdates);
        _backgroundStatus.Dock = DockStyle.Top;
        _backgroundStatus.AccessibleName = "Estado de actualización en segundo plano";
        card.Controls.Add(_backgroundStatus);
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        _pauseDownload.Visible = false;
        // Unchecking the box here raises AutoUpdatesChanged synchronously, which persists the
        // pause and cancels the running check. The explicit Cancel that follows still stops the
        // download in the case where that handler could not save and put the box back.
        _pauseDownload.Click += (_, _) =>
        {
            _autoUpdates.Checked = false;
            _backgroundOperation?.Cancel();
            // Reading Checked again tells whether the pause was saved. Example: SetEnabled throws,
            // AutoUpdatesChanged restores Checked to true, so this shows the "could not save the
            // pause" text while the download is still being cancelled; when the save succeeds
            // Checked stays false and the "paused" text appears.
            _backgroundStatus.Text = _autoUpdates.Checked ? "Cancelando descarga; no se pudo guardar la pausa." : "Actualizaciones pausadas · cancelando descarga…";
        };
        _hideToTray.Click += (_, _) => HideToTray();
        row.Controls.Add(_pauseDownload);
        row.Controls.Add(_hideToTray);
        card.Controls.Add(row);
        var notice = Theme.Label("Una revisión verificada queda preparada para la próxima apertura después de cerrar TODAS las ventanas de Chromium. Nunca se reinicia el navegador durante un trámite. Snapshots experimentales, no un canal estable firmado. En el canal de prueba interna del fork no hay actualizaciones.", 9.0F);
        notice.Dock = DockStyle.Top;
        card.Controls.Add(notice);
        root.Controls.Add(card);
        var menu = new ContextMenuStrip();
        // Once HideToTray has also removed the taskbar button, this item and the double-click
        // handler are the ways back to the window. The exit item calls Close, which runs the
        // normal FormClosing and FormClosed path, so the timer stops and pending work is
        // cancelled.
        menu.Items.Add("Mostrar CalnoDex Browser", null, (_, _) => RestoreFromTray());
        menu.Items.Add("Salir y detener comprobaciones", null, (_, _) => Close());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => RestoreFromTray();
        _autoUpdates.CheckedChanged += AutoUpdatesChanged;
        // A Windows Forms timer raises Tick on the UI thread; overlapping ticks do no harm because
        // CheckBackgroundAsync returns at once while _backgroundOperation is set.
        _updateTimer.Tick += async (_, _) => await CheckBackgroundAsync();
        // Minimizing hides to the tray only while automatic updates are checked; with them off the
        // window remains an ordinary minimized window with its taskbar button.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized && _autoUpdates.Checked) HideToTray();
        };
        // Subscribed during BuildInterface, before the constructor adds its own FormClosing
        // handler, so this one runs first: the timer stops and the lifetime and background tokens
        // are cancelled before _closing is set.
        FormClosing += BackgroundFormClosing;
        // Runs after FormClosing has stopped the timer and cancelled _lifetime. The tray icon is
        // hidden before it is disposed so it leaves the notification area, and _lifetime is
        // disposed last, after all cancellations through it have happened.
        FormClosed += (_, _) =>
        {
            _updateTimer.Stop();
            _updateTimer.Dispose();
            _tray.Visible = false;
            _tray.ContextMenuStrip?.Dispose();
            _tray.Dispose();
            _lifetime.Dispose();
        };
    }

    /// <summary>
    /// Sets up background updates after a verification reaches Ready. Three outcomes: updates
    /// unavailable for this runtime (checkbox off and disabled, reason shown), setup succeeded
    /// (checkbox shows the stored preference, timer started, one check scheduled in 30 s), or setup
    /// threw (checkbox off and disabled, manual update still possible).
    /// </summary>
    private void InitializeBackgroundUpdates()
    {
        if (_background is not null || _closing) return;
        // With updates unavailable _background stays null, so this branch runs again after every
        // later successful verification and simply reapplies the disabled state and the reason
        // text.
        if (Runtime.UpdateUnavailableReason is { } unavailable)
        {
            _settingBackground = true;
            _autoUpdates.Checked = false;
            _autoUpdates.Enabled = false;
            _settingBackground = false;
            _backgroundStatus.Text = unavailable;
            return;
        }
        _autoUpdates.Text = Runtime.IsFork ? "Actualizar producto CalnoDex en segundo plano" : "Actualizar Chromium en segundo plano";
        try
        {
            // Progress<T> created here captures the UI thread's context, so reports made on the
            // pool thread arrive on the UI thread. Reports are ignored once closing or disposed,
            // when no background check is running, or when updates were paused, so a late message
            // cannot overwrite the paused or result text.
            var progress = new Progress<string>(text =>
            {
                if (!_closing && !IsDisposed && _backgroundOperation is { } && _autoUpdates.Checked) _backgroundStatus.Text = text;
            });
            _backgroundPreferences = new BackgroundUpdatePreferencesStore(Runtime.PreferencesDirectory);
            // The controller only receives a function that downloads and returns the installed
            // revision. It calls the same Runtime.UpdateAsync as the manual update, but on a pool
            // thread, with the controller's token and reporting through the progress above.
            _background = new BackgroundUpdateController(_backgroundPreferences, async ct =>
                (await Task.Run(() => Runtime.UpdateAsync(progress, ct), ct)).Revision);
            // The guard flag wraps the programmatic Checked assignment so AutoUpdatesChanged does
            // not write the value just read back to the store or cancel anything.
            _settingBackground = true;
            _lastBackgroundEnabled = _backgroundPreferences.Read().Enabled;
            _autoUpdates.Checked = _lastBackgroundEnabled;
            _autoUpdates.Enabled = true;
            _settingBackground = false;
            _backgroundStatus.Text = _lastBackgroundEnabled ? "Activadas · primera comprobación en 30 segundos" : "Pausadas · no se hacen descargas automáticas";
            // The 60 s timer and the one-off 30 s check start together; the one-off check makes
            // the first attempt happen before the timer's first tick.
            _updateTimer.Start();
            _ = FirstBackgroundCheckAsync();
        }
        catch (Exception)
        {
            // Any setup failure, including failing to read the stored preference, turns the
            // feature off; the guarded assignment keeps AutoUpdatesChanged from running for it.
            _settingBackground = true;
            _autoUpdates.Checked = false;
            _autoUpdates.Enabled = false;
            _settingBackground = false;
            _backgroundStatus.Text = "No se pudo leer la configuración. Las actualizaciones automáticas quedan desactivadas; puedes usar la comprobación manual.";
        }
    }

    /// <summary>
    /// Fire-and-forget start of the first check. Task.Delay throws OperationCanceledException when
    /// closing cancels _lifetime, and that is swallowed here; errors during the check itself are
    /// caught inside CheckBackgroundAsync.
    /// </summary>
    private async Task FirstBackgroundCheckAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token);
            await CheckBackgroundAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Runs one background check through the controller and shows its outcome. While it runs,
    /// _backgroundOperation is set, the pause button is visible and the manual update button is
    /// disabled; afterwards UpdateActions restores the buttons from the current phase.
    /// </summary>
    private async Task CheckBackgroundAsync()
    {
        // A check runs only when setup completed, automatic updates are checked, no other
        // background check is running, and the foreground is idle in Ready. A skipped tick is not
        // queued; the next tick simply tries again.
        if (_closing || _background is null || !_autoUpdates.Checked || _backgroundOperation is not null || _phase != Phase.Ready || _operation is not null) return;
        // Linking to _lifetime lets closing cancel the check; the pause button and unchecking the
        // box cancel this source directly through _backgroundOperation.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _backgroundOperation = operation;
        _pauseDownload.Visible = true;
        // UpdateActions would also keep _update disabled while _backgroundOperation is set, but it
        // is only called in finally; UpdateChromiumAsync additionally refuses to start while a
        // background check runs.
        _update.Enabled = false;
        try
        {
            var result = await _background.RunOnceAsync(operation.Token);
            // After the await the form may be closing; the result is then dropped instead of being
            // written to its controls.
            if (_closing) return;
            ShowBackgroundResult(result);
        }
        catch (OperationCanceledException)
        {
            if (!_closing) _backgroundStatus.Text = "Descarga cancelada. Una revisión ya preparada se conserva para la próxima apertura.";
        }
        catch (Exception)
        {
            if (!_closing) _backgroundStatus.Text = "No se pudo comprobar ahora. Se mantiene el motor anterior y se reintentará más tarde.";
        }
        finally
        {
            // Cleared in finally, which runs before the using declaration disposes the source at
            // the end of the method, so later Cancel calls from the pause button, the checkbox or
            // closing do not reach a disposed source through this field.
            _backgroundOperation = null;
            if (!_closing)
            {
                _pauseDownload.Visible = false;
                UpdateActions();
            }
        }
    }

    /// <summary>
    /// Maps the controller's result to the status label. NotDue shows the next check time converted
    /// to local time as day/month hour:minute; Failed shows the controller's own error text when it
    /// has one; an unlisted status leaves the current text unchanged.
    /// </summary>
    private void ShowBackgroundResult(BackgroundUpdateResult result)
    {
        _backgroundStatus.Text = result.Status switch
        {
            BackgroundUpdateStatus.Succeeded => $"Revisión {result.Revision} comprobada. Preparada para la próxima apertura tras cerrar todas las ventanas.",
            BackgroundUpdateStatus.Failed => result.Error ?? "Sin conexión o revisión no válida. Se conserva el motor anterior; reintento en una hora.",
            BackgroundUpdateStatus.Disabled => "Pausadas · no se hacen descargas automáticas",
            BackgroundUpdateStatus.NotDue => $"Motor comprobado · próxima comprobación {_background?.NextCheckUtc?.ToLocalTime():dd/MM HH:mm}",
            _ => _backgroundStatus.Text,
        };
    }

    /// <summary>
    /// Persists a user toggle of the automatic-update box. Ignored during programmatic changes,
    /// before setup and while closing. On a save failure the box is reverted under
    /// _settingBackground, so the revert does not re-enter this handler and the stored value stays
    /// as it was.
    /// </summary>
    private void AutoUpdatesChanged(object? sender, EventArgs args)
    {
        if (_settingBackground || _background is null || _closing) return;
        try
        {
            _backgroundPreferences!.SetEnabled(_autoUpdates.Checked);
            _lastBackgroundEnabled = _autoUpdates.Checked;
            // Unchecking cancels a running background download at once; checking does not start a
            // check, the next timer tick does.
            if (!_autoUpdates.Checked) _backgroundOperation?.Cancel();
            _backgroundStatus.Text = _autoUpdates.Checked ? "Activadas · comprobación en el próximo ciclo" : "Pausadas · se conserva el motor instalado";
        }
        catch (Exception)
        {
            _settingBackground = true;
            _autoUpdates.Checked = _lastBackgroundEnabled;
            _settingBackground = false;
            _backgroundStatus.Text = "No se pudo guardar el cambio; se mantiene la configuración anterior.";
        }
    }

    /// <summary>
    /// The icon is made visible before the form is hidden, and ShowInTaskbar is cleared so the
    /// hidden window leaves no taskbar button.
    /// </summary>
    private void HideToTray()
    {
        _tray.Visible = true;
        Hide();
        ShowInTaskbar = false;
    }

    /// <summary>
    /// Reverses HideToTray: the taskbar button and the window come back first, the state is reset
    /// from Minimized to Normal and the window activated, and only then is the tray icon removed.
    /// </summary>
    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        _tray.Visible = false;
    }

    /// <summary>
    /// Runs at the start of closing: stops further ticks, cancels _lifetime, which ends the 30 s
    /// first-check delay and any linked background check, and also cancels the current background
    /// check directly.
    /// </summary>
    private void BackgroundFormClosing(object? sender, FormClosingEventArgs args)
    {
        _updateTimer.Stop();
        _lifetime.Cancel();
        _backgroundOperation?.Cancel();
    }

    /// <summary>
    /// Builds the certificate card. The dialog opens only on a click and only on Windows; the OS
    /// check is repeated in the click handler although the button is already disabled on other
    /// systems.
    /// </summary>
    private void BuildCertificateControls(TableLayoutPanel root)
    {
        var card = Theme.Card("Certificados locales · consulta y firma manual", "Consulta informativa y voluntaria de metadatos del almacén Personal de Windows. No se obtienen claves privadas ni se modifica el almacén.");
        var open = Theme.Button("Consultar &certificados", false);
        open.AccessibleDescription = "Abre un diálogo sin leer certificados. Cada consulta requiere confirmación; el almacén del equipo es opcional.";
        open.Enabled = OperatingSystem.IsWindows();
        open.Click += (_, _) =>
        {
            if (_closing || !OperatingSystem.IsWindows()) return;
            using var dialog = new CertificateDialog();
            dialog.ShowDialog(this);
        };
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0) };
        row.Controls.Add(open);
        card.Controls.Add(row);
        var detail = Theme.Label(OperatingSystem.IsWindows() ? "No se consultan certificados al iniciar ni al abrir el diálogo. Los metadatos se descartan al cerrarlo y no se envían al ERP, a extensiones o a la web." : "La consulta de almacenes y la detección de AutoFirma solo están disponibles en Windows; aquí permanecen desactivadas.", 9.0F);
        detail.Dock = DockStyle.Top;
        card.Controls.Add(detail);
        var autofirma = Theme.Label("AutoFirma: comprobación pasiva y opcional del protocolo en el diálogo. La firma se realiza manualmente desde la página de firma; seleccionas el PDF y autorizas AutoFirma localmente. Este panel no inicia AutoFirma ni firma documentos.", 9.0F);
        autofirma.Dock = DockStyle.Top;
        card.Controls.Add(autofirma);
        var metadataNotice = Theme.Label("Las fechas, el uso declarado y el indicador de clave asociada son orientativos; no prueban validez criptográfica, confianza, revocación ni aptitud para firmar un PDF.", 9.0F);
        metadataNotice.Dock = DockStyle.Top;
        card.Controls.Add(metadataNotice);
        root.Controls.Add(card);
    }

    /// <summary>
    /// Replaces the update and footer notices for the internal test channel and leaves them
    /// unchanged otherwise. It is called from every UpdateActions, so it reads _runtime instead of
    /// Runtime and does not create the runtime just to read this flag.
    /// </summary>
    private void ApplyChannelNotices()
    {
        if (_runtime?.IsTestChannel != true) return;
        _updateNotice.Text = "Prueba interna: esta compilación no tiene actualizaciones. Para cambiar de versión hay que instalar otro instalador de prueba.";
        _footerNotice.Text = "Fork de Chromium compilado por CalnoDex para prueba interna. No distribuible, sin firma de editor ni aceptación completa en Windows. No utiliza Chrome o Edge instalados en el equipo.";
    }
    /// <summary>
    /// Created lazily from the application directory and this assembly's version, then reused by
    /// every operation. Code that may run before any verification, such as ApplyChannelNotices and
    /// the button labels, reads _runtime instead so the runtime is not created early.
    /// </summary>
    private BrowserRuntime Runtime => _runtime ??= new BrowserRuntime(AppContext.BaseDirectory, typeof(MainForm).Assembly.GetName().Version?.ToString());
    /// <summary>
    /// Created once by the first successful verification; LoadProfiles and AddProfile return early
    /// while it is null.
    /// </summary>
    private ProfileStore? _store;
    /// <summary>
    /// The installation from the latest successful verification, launch, update or signing launch.
    /// UpdateActions treats null as not ready, so clearing it after a cancelled or failed operation
    /// keeps the open buttons disabled until Retry verifies again.
    /// </summary>
    private IRuntimeInstallation? _installation;
    private readonly ComboBox _profiles = new();
    private readonly Button _addProfile = Theme.Button("&Añadir perfil");
    private readonly Button _openNormal = Theme.Button("&Abrir navegador", true);
    private readonly Button _openPrivate = Theme.Button("Abrir ventana &privada");
    private readonly Button _cancel = Theme.Button("&Cancelar");
    private readonly Button _retry = Theme.Button("&Reintentar comprobación");
    private readonly Button _update = Theme.Button("&Actualizar Chromium");
    private readonly Label _status = Theme.Label("Comprobando integridad de la distribución…", 11F, true);
    private readonly Label _detail = Theme.Label("Validación de los hashes del manifiesto y los archivos de Chromium.");
    private readonly Label _version = Theme.Label("Chromium · versión pendiente de verificar", 10F, true);
    private readonly Label _revision = Theme.Label("Experimental / snapshot · revisión pendiente de verificar");
    private readonly ActivityIndicator _progress = new();
    private BrowserRuntime? _runtime;
    private readonly Label _updateNotice = Theme.Label("Actualización opcional: snapshot experimental oficial, no estable. Se guarda en los datos locales de tu usuario. No cambia las ventanas abiertas ni inicia el navegador automáticamente.", 9F);
    private readonly Label _footerNotice = Theme.Label("Chromium oficial de terceros, sin rebrand del binario. Experimental / snapshot: no es un canal estable ni garantiza paridad con Google Chrome. No utiliza Chrome o Edge instalados en el equipo.", 9F);
    /// <summary>
    /// The foreground operation in progress, if any. Verification, launch, update, signing launch,
    /// own-installation actions and most professional tools set it at start and clear it in
    /// finally; each first returns if it is already set, and both Cancel buttons cancel through it.
    /// </summary>
    private CancellationTokenSource? _operation;
    private Phase _phase = Phase.Verifying;
    /// <summary>
    /// Set by the constructor's FormClosing handler. Operations check it after awaits and in their
    /// catch blocks so a form that is closing is not updated or shown error dialogs.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Link passed to the constructor, if any. Only a normal launch uses it, after the user
    /// confirms its host; it is cleared once that launch succeeds, and while it is set the main
    /// open button carries a different label.
    /// </summary>
    private string? _requestedUrl;

    /// <summary>
    /// Builds the interface and wires the main actions without creating the runtime; verification
    /// starts only from the Shown event, so the window is visible before the first check begins.
    /// </summary>
    internal MainForm(string? requestedUrl = null)
    {
        _requestedUrl = requestedUrl;
        Text = "CalnoDex · Ajustes avanzados";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(900, 830);
        MinimumSize = new Size(780, 650);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = Theme.Lavender;
        ForeColor = Theme.Ink;
        BuildInterface();
        // Puts the form in Verifying before it appears, so the launch controls start disabled and
        // the progress bar runs from the start.
        SetPhase(Phase.Verifying, "Comprobando integridad de la distribución…", "Validación de los hashes del manifiesto y los archivos de Chromium. No se abrirá ninguna ventana automáticamente.");
        _addProfile.Click += AddProfile;
        _openNormal.Click += async (_, _) => await LaunchAsync(false);
        // A private window opens only after ProfileManagerForm.ConfirmPrivate returns true;
        // otherwise the click does nothing.
        _openPrivate.Click += async (_, _) => { if (ProfileManagerForm.ConfirmPrivate(this)) await LaunchAsync(true); };
        // Disabling the button stops repeated clicks; the running operation notices the cancelled
        // token and its catch path sets the Cancelled phase, which hides this button again.
        _cancel.Click += (_, _) =>
        {
            _cancel.Enabled = false;
            _status.Text = "Cancelando la operación…";
            _operation?.Cancel();
        };
        _retry.Click += async (_, _) => await VerifyAsync();
        _update.Click += async (_, _) => await UpdateChromiumAsync();
        _profiles.SelectedIndexChanged += (_, _) => UpdateActions();
        // Shown fires once, so verification starts automatically only on first showing; every
        // later verification comes from Retry.
        Shown += async (_, _) => await VerifyAsync();
        // Sets _closing so continuations that resume after closing has begun leave the controls
        // alone, and cancels the foreground operation. Closing is not cancelled here even while
        // work is running.
        FormClosing += (_, _) =>
        {
            _closing = true;
            _operation?.Cancel();
        };
    }

    /// <summary>
    /// Creates every card and control on a scrolling host. The helper builders for background
    /// updates, certificates, signing, own installation and professional tools also subscribe their
    /// own events, so they are meant to run once, from here.
    /// </summary>
    private void BuildInterface()
    {
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(28, 22, 28, 20) };
        Controls.Add(host);
        var root = Theme.Stack();
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        host.Controls.Add(root);
        var header = Theme.Stack();
        header.Margin = new Padding(0, 0, 0, 15);
        header.Controls.Add(Theme.Label("CALNODEX / NAVEGADOR", 10F, true));
        header.Controls.Add(Theme.Label("Ajustes avanzados del navegador", 23F, true));
        var subtitle = Theme.Label("El acceso directo abre el navegador. Este panel separado reúne perfiles, mantenimiento e integración local; no es la ventana de navegación.");
        subtitle.Dock = DockStyle.Top;
        header.Controls.Add(subtitle);
        root.Controls.Add(header);

        BuildProductIdentity(header);
        var profileCard = Theme.Card("01  ·  Elige tu perfil local", "Un perfil guarda datos de navegación en este equipo. No representa una empresa ni concede permisos de CalnoDex.");
        var profileRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 4, 0, 0) };
        profileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        profileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _profiles.DropDownStyle = ComboBoxStyle.DropDownList;
        _profiles.Dock = DockStyle.Fill;
        _profiles.Font = new Font("Segoe UI", 11F);
        _profiles.Margin = new Padding(0, 8, 16, 8);
        _profiles.AccessibleName = "Perfil local de navegación";
        _profiles.AccessibleDescription = "Elige un perfil local persistente, no una empresa autorizada.";
        // The combo box binds LocalProfile objects and shows their names; launch, signing and the
        // profile check read SelectedItem back as a LocalProfile.
        _profiles.DisplayMember = nameof(LocalProfile.Name);
        _profiles.ValueMember = nameof(LocalProfile.Id);
        profileRow.Controls.Add(_profiles, 0, 0);
        profileRow.Controls.Add(_addProfile, 1, 0);
        profileCard.Controls.Add(profileRow);
        root.Controls.Add(profileCard);

        var launchCard = Theme.Card("02  ·  Abre el navegador completo", "Abre una ventana Chromium completa con tu nueva pestaña de trabajo. Conecta CalnoDex desde el navegador cuando necesites gestionar expedientes.");
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0), WrapContents = true };
        _openNormal.AccessibleDescription = "Abre Chromium con el perfil local seleccionado y su nueva pestaña, sin abrir el ERP automáticamente.";
        _openPrivate.AccessibleDescription = "Abre Chromium portable en modo privado. Las descargas no se eliminan al cerrar la ventana.";
        actions.Controls.Add(_openNormal);
        actions.Controls.Add(_openPrivate);
        launchCard.Controls.Add(actions);
        var capability = Theme.Label("Expedientes web y compatibilidad manual: disponibles en el navegador según tus propios permisos.", 9F);
        capability.Dock = DockStyle.Top;
        capability.Margin = new Padding(0, 10, 0, 0);
        launchCard.Controls.Add(capability);
        root.Controls.Add(launchCard);

        var dataCard = Theme.Card("Tus datos y tu control", "Normal: cookies, sesiones e historial permanecen en el perfil local. Las descargas permanecen en disco.");
        var privateNotice = Theme.Label("Privado: no guarda el historial ni las cookies de esa sesión al cerrar todas las ventanas privadas; las descargas permanecen. No implica anonimato.", 9F);
        privateNotice.Dock = DockStyle.Top;
        dataCard.Controls.Add(privateNotice);
        var extensionNotice = Theme.Label("Tú decides qué extensiones instalas, sus permisos y qué desactivas en chrome://extensions. No se importan perfiles de Chrome o Edge.", 9F);
        extensionNotice.Dock = DockStyle.Top;
        dataCard.Controls.Add(extensionNotice);
        var identityNotice = Theme.Label("Sin login nativo ni automatización del ERP. La lectura local de metadatos exige consentimiento; AutoFirma firma solo tras revisión y acción explícita.", 9F);
        identityNotice.Dock = DockStyle.Top;
        dataCard.Controls.Add(identityNotice);
        root.Controls.Add(dataCard);

        var verificationCard = Theme.Card("Integridad de la distribución", "");
        verificationCard.Controls.Add(_version);
        verificationCard.Controls.Add(_revision);
        _status.Dock = DockStyle.Top;
        _detail.Dock = DockStyle.Top;
        _status.AccessibleName = "Estado de la comprobación";
        _status.AccessibleRole = AccessibleRole.StaticText;
        verificationCard.Controls.Add(_status);
        verificationCard.Controls.Add(_detail);
        _progress.Dock = DockStyle.Top;
        _progress.Height = 5;
        _progress.Margin = new Padding(0, 6, 0, 8);
        _progress.Running = true;
        _progress.AccessibleName = "Comprobación en curso";
        verificationCard.Controls.Add(_progress);
        var verificationActions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0), WrapContents = true };
        verificationActions.Controls.Add(_cancel);
        verificationActions.Controls.Add(_retry);
        verificationActions.Controls.Add(_update);
        verificationCard.Controls.Add(verificationActions);
        _updateNotice.Dock = DockStyle.Top;
        verificationCard.Controls.Add(_updateNotice);
        root.Controls.Add(verificationCard);

        BuildBackgroundControls(root);
        BuildCertificateControls(root);
        BuildSigningIntegrationControls(root);
        InitializeInstallationUi(root);
        BuildProfessionalToolsControls(root);
        _footerNotice.Dock = DockStyle.Top;
        root.Controls.Add(_footerNotice);
    }

    /// <summary>
    /// Verifies the distribution off the UI thread and, on success, loads profiles, shows version
    /// and revision and enters Ready. Cancellation or failure leaves the phase Cancelled or Failed
    /// with _installation null. A Ready result also triggers background setup from finally, after
    /// _operation has been cleared.
    /// </summary>
    private async Task VerifyAsync()
    {
        if (_operation is not null || _closing) return;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        // Cleared first so UpdateActions keeps launching disabled for the whole verification, even
        // when an earlier run had succeeded.
        _installation = null;
        SetPhase(Phase.Verifying, "Comprobando integridad de la distribución…", "Verificando el manifiesto y los hashes de Chromium. Puedes cancelar: el navegador nunca se abre por sí solo.");
        try
        {
            var installation = await Task.Run(() => Runtime.CurrentAsync(operation.Token), operation.Token);
            // The work may still finish normally after a late cancel request; this turns such a
            // request into the Cancelled phase instead of Ready.
            operation.Token.ThrowIfCancellationRequested();
            if (_closing) return;
            // The store is created once, from the runtime's profile directory; profiles are
            // reloaded on every successful verification.
            _store ??= new ProfileStore(Runtime.ProfileDirectory);
            LoadProfiles();
            _installation = installation;
            _version.Text = Runtime.IsFork ? "CalnoDex Browser " + installation.Version : "Chromium " + installation.Version;
            _revision.Text = Runtime.FlavorLabel + " · revisión Chromium " + installation.Revision;
            SetPhase(Phase.Ready, "Distribución verificada. Lista para abrir.", "Selecciona un perfil y pulsa una de las opciones de apertura. No se ha iniciado el navegador.");
        }
        catch (OperationCanceledException)
        {
            if (!_closing) SetPhase(Phase.Cancelled, "Comprobación cancelada. Navegador no iniciado.", "La apertura sigue bloqueada. Pulsa Reintentar comprobación para validar la distribución.");
        }
        catch (Exception error)
        {
            if (!_closing)
            {
                SetPhase(Phase.Failed, "No se puede utilizar esta distribución.", error.Message + " La apertura permanece bloqueada; no se usa otro flavor.");
                ShowError("Comprobación fallida", error);
            }
        }
        finally
        {
            _operation = null;
            if (!_closing)
            {
                UpdateActions();
                // Background updates are only initialised from a successful verification, and
                // InitializeBackgroundUpdates itself returns when already set up.
                if (_phase == Phase.Ready) InitializeBackgroundUpdates();
            }
        }
    }

    /// <summary>
    /// Rebinds the profile list from the catalogue on disk while keeping the selection. Priority:
    /// the given id, else the id of the currently selected profile, else the first entry. Example:
    /// after creating profile B with selectedId set to B, B is selected although A was selected
    /// before; if the previous id no longer exists, index 0 is chosen when the list is not empty.
    /// </summary>
    private void LoadProfiles(string? selectedId = null)
    {
        if (_store is null || _runtime is null) return;
        selectedId ??= (_profiles.SelectedItem as LocalProfile)?.Id;
        var profiles = ProfilePresentation.ReadCatalog(_runtime.ProfileDirectory);
        _profiles.DataSource = profiles.ToList();
        if (selectedId is not null)
        {
            var selected = profiles.FirstOrDefault(profile => profile.Id == selectedId);
            if (selected is not null) _profiles.SelectedItem = selected;
        }
        if (_profiles.SelectedIndex < 0 && profiles.Count > 0) _profiles.SelectedIndex = 0;
    }

    /// <summary>
    /// Creates a profile through a dialog that receives the names already in the catalogue, then
    /// reloads the list selecting the new profile. Allowed only in Ready; any failure is shown in a
    /// message box.
    /// </summary>
    private void AddProfile(object? sender, EventArgs args)
    {
        if (_phase != Phase.Ready || _store is null || _runtime is null) return;
        try
        {
            using var dialog = new AddProfileDialog(ProfilePresentation.ReadCatalog(_runtime.ProfileDirectory).Select(profile => profile.Name));
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var profile = ProfilePresentation.Create(_runtime.ProfileDirectory, dialog.ProfileName, true);
            LoadProfiles(profile.Id);
            _status.Text = "Perfil local «" + profile.Name + "» creado.";
            _detail.Text = "Este perfil no selecciona una empresa ni modifica permisos. El acceso se resuelve en la aplicación web.";
        }
        catch (Exception error)
        {
            ShowError("No se ha podido crear el perfil", error);
        }
    }

    /// <summary>
    /// Opens the browser with the selected profile. It verifies the distribution again first, so
    /// the launch uses a freshly checked installation rather than the one from the earlier
    /// verification. A pending link turns a normal launch into a confirmed link launch; a private
    /// launch ignores the link and leaves it pending.
    /// </summary>
    private async Task LaunchAsync(bool incognito)
    {
        if (_operation is not null || _phase != Phase.Ready || _installation is null || _profiles.SelectedItem is not LocalProfile profile || _closing) return;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        SetPhase(Phase.Launching, "Verificando antes de abrir Chromium…", "Se vuelve a validar la distribución. No se utilizan navegadores instalados ni se transmiten credenciales.");
        try
        {
            var installation = await Task.Run(() => Runtime.CurrentAsync(operation.Token), operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            if (_closing) return;
            _status.Text = incognito ? "Abriendo una ventana privada…" : "Abriendo tu perfil local…";
            if (!incognito && _requestedUrl is not null)
            {
                // new Uri throws for a value that is not an absolute URI; that exception reaches
                // the general catch, which clears _installation and moves to Failed.
                var host = new Uri(_requestedUrl).Host;
                var answer = MessageBox.Show(this, "Windows ha solicitado abrir un enlace de " + host + ".\n\nSe abrirá únicamente con el perfil local seleccionado. La dirección no se guarda en el diagnóstico. ¿Continuar?", "CalnoDex · Revisar enlace", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
                // Declining returns to Ready without launching and keeps the link pending; finally
                // still clears _operation and refreshes the buttons.
                if (answer != DialogResult.OK) { SetPhase(Phase.Ready, "Listo para navegar", "Enlace pendiente de revisión. No se ha abierto Chromium."); return; }
                await installation.LaunchUrlAsync(profile, _requestedUrl, operation.Token);
                // Cleared only after a successful link launch, so the next open is an ordinary one
                // and UpdateProfessionalToolsActions restores the button label.
                _requestedUrl = null;
            }
            else await installation.LaunchAsync(profile, incognito, false, operation.Token);
            if (_closing) return;
            _installation = installation;
            _version.Text = (Runtime.IsFork ? "CalnoDex Browser " : "Chromium ") + installation.Version;
            _revision.Text = Runtime.FlavorLabel + " · revisión Chromium " + installation.Revision;
            SetPhase(Phase.Ready, incognito ? "Ventana privada solicitada." : "Navegador abierto con el perfil local.", "Este panel permanece disponible y puede quedarse en la bandeja para actualizar. Cierra todas las ventanas antes de usar una revisión nueva.");
        }
        catch (OperationCanceledException)
        {
            // After a cancelled or failed launch the installation no longer counts as verified;
            // Retry must succeed before anything can be opened again.
            _installation = null;
            if (!_closing) SetPhase(Phase.Cancelled, "Operación cancelada.", "No se realizarán nuevos intentos. Si Chromium ya había arrancado, ciérralo desde su ventana. Vuelve a comprobar antes de abrir.");
        }
        catch (Exception error)
        {
            _installation = null;
            if (!_closing)
            {
                SetPhase(Phase.Failed, "No se ha podido abrir Chromium.", "La apertura está bloqueada hasta una nueva comprobación. No se ha usado ningún navegador alternativo.");
                ShowError("Apertura fallida", error);
            }
        }
        finally
        {
            _operation = null;
            if (!_closing) UpdateActions();
        }
    }

    /// <summary>
    /// Manual engine update. It runs only in Ready with no foreground or background operation,
    /// explains the download and asks for confirmation, then updates on a pool thread with progress
    /// in the status label. Success re-enters Ready with the new version; cancellation or failure
    /// clears _installation, which keeps launching blocked until verification runs again.
    /// </summary>
    private async Task UpdateChromiumAsync()
    {
        if (_operation is not null || _backgroundOperation is not null || _phase != Phase.Ready || _closing) return;
        if (Runtime.UpdateUnavailableReason is { } unavailable)
        {
            _detail.Text = unavailable;
            return;
        }
        // MessageBoxDefaultButton.Button2 is Cancel, so pressing Enter declines the download;
        // _closing is checked again after the dialog because the form may have started closing
        // while it was open.
        var answer = MessageBox.Show(
            this,
            (Runtime.IsFork
                ? "Se descargará un paquete firmado CalnoDex del canal " + Runtime.Configuration.Channel + ". Nunca se sustituye por un snapshot upstream.\n\n"
                : "Se descargará un snapshot experimental oficial de Chromium por HTTPS. No es un canal estable.\n\n") + "La descarga puede ocupar varios cientos de MB y se guardará en los datos locales de tu usuario. Solo se usará cuando abras una nueva instancia; no cambia las ventanas abiertas ni inicia el navegador.\n\nNo cambia el navegador predeterminado ni requiere elevación. ¿Quieres continuar?",
            Runtime.IsFork ? "CalnoDex · Actualizar producto" : "CalnoDex · Actualizar Chromium experimental",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.OK || _closing) return;

        using var operation = new CancellationTokenSource();
        _operation = operation;
        SetPhase(Phase.Updating, Runtime.IsFork ? "Preparando actualización firmada del producto…" : "Preparando la actualización experimental…", "Origen HTTPS del flavor seleccionado. Puedes cancelar. No se abre ningún navegador automáticamente.");
        // Progress messages are shown only while the phase is still Updating, so a message that
        // arrives after success, cancellation or failure cannot overwrite the final status.
        var progress = new Progress<string>(message => { if (!_closing && _phase == Phase.Updating) _status.Text = message; });
        try
        {
            var installation = await Task.Run(() => Runtime.UpdateAsync(progress, operation.Token), operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            if (_closing) return;
            _installation = installation;
            _version.Text = Runtime.IsFork ? "CalnoDex Browser " + installation.Version : "Chromium " + installation.Version;
            _revision.Text = Runtime.FlavorLabel + " · revisión Chromium " + installation.Revision;
            SetPhase(Phase.Ready, Runtime.IsFork ? "Producto actualizado y verificado. Navegador no iniciado." : "Snapshot actualizado y verificado. Navegador no iniciado.", "La revisión seleccionada se usará al abrir una nueva instancia. Las ventanas abiertas no se modifican.");
        }
        catch (OperationCanceledException)
        {
            _installation = null;
            if (!_closing) SetPhase(Phase.Cancelled, "Actualización cancelada. Navegador no iniciado.", "Vuelve a comprobar la distribución antes de abrir. Las ventanas existentes no se han cerrado.");
        }
        catch (Exception error)
        {
            _installation = null;
            if (!_closing)
            {
                SetPhase(Phase.Failed, "No se ha podido actualizar Chromium.", "No se abrirá ningún motor automáticamente. Reintenta la comprobación para volver a validar la revisión local.");
                ShowError("Actualización fallida", error);
            }
        }
        finally
        {
            _operation = null;
            if (!_closing) UpdateActions();
        }
    }

    /// <summary>
    /// Central phase switch: sets status text and colour (error colour only for Failed), shows the
    /// progress bar and Cancel for active phases, shows Retry for Cancelled and Failed, and then
    /// recomputes all other buttons through UpdateActions.
    /// </summary>
    private void SetPhase(Phase phase, string status, string detail)
    {
        _phase = phase;
        _status.Text = status;
        _status.ForeColor = phase == Phase.Failed ? Theme.Error : Theme.Ink;
        _detail.Text = detail;
        var active = phase is Phase.Verifying or Phase.Launching or Phase.Updating;
        _progress.Visible = active;
        _progress.Running = active;
        _cancel.Visible = active;
        _cancel.Enabled = active;
        _retry.Visible = phase is Phase.Cancelled or Phase.Failed;
        // While an operation runs, Esc triggers the Cancel button; in other phases Esc is bound to
        // no button on this form.
        CancelButton = active ? _cancel : null;
        UpdateActions();
    }

    /// <summary>
    /// Derives enabled states from three facts: phase is Ready, no foreground operation, and a
    /// verified installation exists. Example: after Retry succeeds these all hold, so profiles and
    /// launch buttons are enabled; while a background check runs they still hold, but _update stays
    /// disabled because _backgroundOperation is set.
    /// </summary>
    private void UpdateActions()
    {
        var ready = _phase == Phase.Ready && _operation is null && _installation is not null;
        _profiles.Enabled = ready;
        _addProfile.Enabled = ready;
        _openNormal.Enabled = ready && _profiles.SelectedItem is LocalProfile;
        _openPrivate.Enabled = ready && _profiles.SelectedItem is LocalProfile;
        _retry.Enabled = _operation is null;
        // The && short-circuits, so Runtime is only read when ready, which implies the runtime
        // already exists; the label below checks _runtime before reading Runtime.
        _update.Enabled = ready && _backgroundOperation is null && Runtime.UpdateUnavailableReason is null;
        if (_runtime is not null) _update.Text = Runtime.IsTestChannel ? "Sin actualizaciones (prueba interna)" : Runtime.IsFork ? "&Actualizar producto" : "&Actualizar Chromium";
        ApplyChannelNotices();
        UpdateSigningIntegrationActions(ready);
        UpdateProfessionalToolsActions(ready);
    }

    private void ShowError(string title, Exception error)
    {
        MessageBox.Show(this, title + ".\n\n" + error.Message + "\n\nUtiliza una distribución completa y verificada. No desactives las comprobaciones de seguridad.", "CalnoDex · " + title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Per-user installation helper shared by the install, inspect, open and withdraw buttons and
    /// by the Windows registration tools.
    /// </summary>
    private readonly OwnInstallation _ownInstaller = new();
    private readonly Button _installOwn = Theme.Button("&Instalar para este usuario");
    private readonly Button _inspectOwn = Theme.Button("Comprobar instalación local");
    private readonly Button _openOwn = Theme.Button("Abrir lanzador instalado");
    private readonly Button _withdrawOwn = Theme.Button("Retirar selección local");
    private readonly Button _cancelOwnInstall = Theme.Button("Cancelar operación local");
    private readonly Label _ownInstallStatus = Theme.Label("Instalación local no comprobada. El paquete actual puede seguir usándose como portable.", 9F);
    /// <summary>
    /// Guards InitializeInstallationUi so the card and its click handlers are created only once.
    /// </summary>
    private bool _ownInstallUiInitialized;
    /// <summary>
    /// True only while RunOwnInstallationOperationAsync runs, so this card's Cancel button cannot
    /// cancel another operation that happens to hold _operation.
    /// </summary>
    private bool _ownInstallBusy;

    /// <summary>
    /// Builds the own-installation card and maps each button to an action string for
    /// RunOwnInstallationOperationAsync. UpdateActions does not switch these buttons; the runner
    /// disables and re-enables them itself.
    /// </summary>
    private void InitializeInstallationUi(TableLayoutPanel root)
    {
        if (_ownInstallUiInitialized) return;
        _ownInstallUiInitialized = true;
        var card = Theme.Card("Instalación propia · solo este usuario", "Instala el paquete Chromium completo, lanzador y herramientas inventariadas sin administrador. No importa Chrome/Edge ni cambia tu navegador predeterminado." );
        var path = Theme.Label("Ruta fija: " + OwnInstallation.DefaultDirectory, 9F);
        path.Dock = DockStyle.Top;
        var note = Theme.Label("Los perfiles permanecen siempre en su raíz independiente. Retirar desactiva la selección local y conserva los binarios en disco, descargas y coordinación AutoFirma; no cierra ventanas ni borra datos.", 9F);
        note.Dock = DockStyle.Top;
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        _installOwn.AccessibleDescription = "Instalar exclusivamente el paquete actual tras confirmación local. No descargar ni abrir Chromium automáticamente.";
        _withdrawOwn.AccessibleDescription = "Retirar solo la selección de instalación propia tras confirmación; conservar perfiles, binarios y registros.";
        _openOwn.AccessibleDescription = "Abrir el ejecutable inventariado del lanzador instalado. No abrir un navegador del sistema ni ejecutar trámites.";
        _cancelOwnInstall.Visible = false;
        row.Controls.AddRange(new Control[] { _installOwn, _inspectOwn, _openOwn, _withdrawOwn, _cancelOwnInstall });
        _ownInstallStatus.Dock = DockStyle.Top;
        _ownInstallStatus.AccessibleName = "Estado de instalación local propia";
        card.Controls.Add(path);
        card.Controls.Add(note);
        card.Controls.Add(row);
        card.Controls.Add(_ownInstallStatus);
        root.Controls.Add(card);
        _installOwn.Click += async (_, _) => await RunOwnInstallationOperationAsync("install");
        _inspectOwn.Click += async (_, _) => await RunOwnInstallationOperationAsync("inspect");
        _openOwn.Click += async (_, _) => await RunOwnInstallationOperationAsync("open");
        _withdrawOwn.Click += async (_, _) => await RunOwnInstallationOperationAsync("withdraw");
        _cancelOwnInstall.Click += (_, _) =>
        {
            if (!_ownInstallBusy) return;
            _cancelOwnInstall.Enabled = false;
            _operation?.Cancel();
        };
    }

    /// <summary>
    /// Runs one own-installation action: install, inspect, open or withdraw; any other string falls
    /// through to the inspect branch. Install and withdraw first need a Yes, with No as the default
    /// button. The action holds _operation for its duration, so other operations and the buttons
    /// driven by UpdateActions are blocked, and only this card's Cancel button is shown.
    /// </summary>
    private async Task RunOwnInstallationOperationAsync(string action)
    {
        // Unlike the launch actions it does not require Ready, so these buttons still work after a
        // failed or cancelled verification; only another running operation or a background check
        // blocks them.
        if (_closing || _operation is not null || _backgroundOperation is not null) return;
        if (action is "install" or "withdraw")
        {
            var message = action == "install"
                ? "¿Instalar para tu usuario el paquete completo desde esta distribución?\n\nSe verificará su inventario y se copiará a una nueva carpeta de versión. La selección se cambiará solo después de verificar la copia. No se reemplazan versiones ni se importan perfiles. No se cambian el navegador predeterminado ni registros de AutoFirma. No se inicia Chromium."
                : "¿Retirar la selección de instalación local propia?\n\nLos perfiles, descargas, binarios en disco y coordinación AutoFirma se conservarán. No se cierran ventanas ni se eliminan servicios, registros o datos. Para liberar espacio se necesita mantenimiento local posterior, con todas las aplicaciones cerradas.";
            var answer = MessageBox.Show(this, message, "CalnoDex · Instalación local", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
        }
        using var operation = new CancellationTokenSource();
        _operation = operation;
        _ownInstallBusy = true;
        // The chained assignments set Enabled and Visible together; UpdateActions then sees
        // _operation set and disables the rest of the form.
        _cancelOwnInstall.Enabled = _cancelOwnInstall.Visible = true;
        _installOwn.Enabled = _inspectOwn.Enabled = _openOwn.Enabled = _withdrawOwn.Enabled = false;
        UpdateActions();
        _ownInstallStatus.Text = action == "inspect" ? "Comprobando instalación local sin abrir el navegador…" : "Verificando operación local…";
        try
        {
            if (action == "install")
            {
                var progress = new Progress<string>(message => { if (!_closing) _ownInstallStatus.Text = message; });
                // Installs from the application's own directory, labelled with this assembly's
                // version, on a pool thread that reports through the progress above.
                var installed = await Task.Run(() => _ownInstaller.InstallAsync(AppContext.BaseDirectory, typeof(MainForm).Assembly.GetName().Version?.ToString(), true, progress, operation.Token), operation.Token);
                if (!_closing) _ownInstallStatus.Text = "Instalación verificada: " + installed.Version + " · " + installed.Directory + ". No se ha abierto Chromium.";
            }
            else if (action == "withdraw")
            {
                var withdrawal = await Task.Run(() => _ownInstaller.WithdrawAsync(true, operation.Token), operation.Token);
                if (!_closing) _ownInstallStatus.Text = withdrawal.Message;
            }
            else if (action == "open")
            {
                await Task.Run(() => _ownInstaller.LaunchInstalledLauncherAsync(true, operation.Token), operation.Token);
                if (!_closing) _ownInstallStatus.Text = "Apertura directa del navegador instalado solicitada. Sus ajustes se abren por separado desde Inicio o la bandeja.";
            }
            else
            {
                var installed = await Task.Run(() => _ownInstaller.CurrentAsync(operation.Token), operation.Token);
                if (!_closing) _ownInstallStatus.Text = installed is null
                    ? "No existe selección local activa. Los perfiles y posibles versiones conservadas no se han modificado."
                    : "Instalación local verificada: " + installed.Version + " · " + installed.Directory + ".";
            }
        }
        catch (OperationCanceledException)
        {
            if (!_closing) _ownInstallStatus.Text = "Operación cancelada. No se limpian perfiles ni binarios; el staging propio puede conservarse para revisión.";
        }
        catch (Exception error)
        {
            if (!_closing)
            {
                _ownInstallStatus.Text = "Operación bloqueada: " + error.Message;
                ShowError("Instalación local no completada", error);
            }
        }
        finally
        {
            // Busy state and the Cancel button are reset even while closing, but the card's
            // buttons and the rest of the form are refreshed only while the form stays open.
            _operation = null;
            _ownInstallBusy = false;
            _cancelOwnInstall.Enabled = _cancelOwnInstall.Visible = false;
            if (!_closing)
            {
                _installOwn.Enabled = _inspectOwn.Enabled = _openOwn.Enabled = _withdrawOwn.Enabled = true;
                UpdateActions();
            }
        }
    }

    /// <summary>
    /// Uses the executable's associated icon for the window and keeps the default icon if
    /// extraction throws; also adds the About button to the header.
    /// </summary>
    private void BuildProductIdentity(Control header)
    {
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
        var about = Theme.Button("Acerca de CalnoDex Browser");
        about.Click += (_, _) => ShowProductIdentity();
        header.Controls.Add(about);
    }

    /// <summary>
    /// Shows a modal About dialog built on the spot and disposed when it closes. The product
    /// version is the informational version without build metadata: "2.1.0+abc" becomes "2.1.0".
    /// The engine line comes from the last verified installation, or says it is pending while
    /// _installation is null.
    /// </summary>
    private void ShowProductIdentity()
    {
        var version = typeof(MainForm).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion?.Split('+', 2)[0] ?? "Versión no disponible";
        using var dialog = new Form
        {
            Text = "Acerca de CalnoDex Browser",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(580, 410),
            MinimumSize = new Size(580, 410),
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Theme.Lavender,
            ForeColor = Theme.Ink,
            Font = new Font("Segoe UI", 10F),
            AutoScaleMode = AutoScaleMode.Dpi,
            Icon = Icon,
        };
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, AutoScroll = true };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        host.Controls.Add(Theme.Label("CalnoDex Browser", 22F, true));
        host.Controls.Add(Theme.Label("Producto " + version, 11F, true));
        host.Controls.Add(Theme.Label(_installation is null ? "Motor pendiente de verificar" : "Chromium " + _installation.Version + " · revisión " + _installation.Revision, 10F));
        host.Controls.Add(Theme.Label("Navegación completa, perfiles propios y herramientas contextuales de expedientes incorporadas. No inicia el ERP ni traslada cookies de otros navegadores."));
        host.Controls.Add(Theme.Label(_runtime?.IsTestChannel ?? false
            ? "Fork de Chromium compilado por CalnoDex · prueba interna, no distribuible. Sin firma de editor, sin aceptación completa en Windows y sin actualizaciones."
            : "Esta distribución usa Chromium oficial con componentes CalnoDex incorporados. Los cambios internos del fork se compilan y verifican por separado; no se presenta este motor genérico como un fork propio.", 9F));
        host.Controls.Add(Theme.Label("AutoFirma y las acciones sobre expedientes requieren revisión y permisos del operador. Las pruebas de compilación no sustituyen la aceptación real en Windows y las sedes.", 9F));
        var close = Theme.Button("Cerrar", false);
        close.Click += (_, _) => dialog.Close();
        host.Controls.Add(close);
        dialog.Controls.Add(host);
        // Close serves as both accept and cancel button, so Enter and Esc both dismiss the dialog.
        dialog.AcceptButton = close;
        dialog.CancelButton = close;
        dialog.ShowDialog(this);
    }

    private readonly ExtensionGovernance _extensionGovernance = new();
    private readonly List<Button> _professionalButtons = new();
    /// <summary>
    /// MaxLength allows 34 characters for each of ExtensionGovernance.MaxIdsPerList IDs: a
    /// 32-character ID plus the CR LF line break of a multiline box.
    /// </summary>
    private readonly TextBox _allowExtensions = new() { Multiline = true, Height = 72, Dock = DockStyle.Top, MaxLength = 34 * ExtensionGovernance.MaxIdsPerList, AccessibleName = "IDs de extensiones permitidas" };
    private readonly TextBox _blockExtensions = new() { Multiline = true, Height = 72, Dock = DockStyle.Top, MaxLength = 34 * ExtensionGovernance.MaxIdsPerList, AccessibleName = "IDs de extensiones bloqueadas" };
    private readonly CheckBox _blockUnlisted = new() { Text = "Bloquear las extensiones no incluidas en la lista permitida", AutoSize = true, Dock = DockStyle.Top };
    private readonly Label _professionalStatus = Theme.Label("Controles locales preparados. No se ha comprobado ni modificado Windows.", 9F);
    /// <summary>
    /// JSON text of the latest local report; export saves exactly this and refuses while it is
    /// null. The profile, signing, fleet and policy checks each replace it.
    /// </summary>
    private string? _professionalExport;
    /// <summary>
    /// Plan and receipt of the last Windows registration change of this session that produced a
    /// receipt; rollback needs both.
    /// </summary>
    private WindowsIntegrationPlan? _lastWindowsPlan;
    private WindowsIntegrationReceipt? _lastWindowsReceipt;

    /// <summary>
    /// Builds the diagnostics, extension-policy and Windows-integration cards. Every action button
    /// goes through AddProfessionalButton, so UpdateProfessionalToolsActions can enable or disable
    /// them all together.
    /// </summary>
    private void BuildProfessionalToolsControls(TableLayoutPanel root)
    {
        var diagnostics = Theme.Card("Control profesional · local y supervisado", "Comprueba tu perfil y configuración antes de trabajar. Ninguna comprobación firma, presenta, descarga ni envía datos al ERP.");
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        foreach (var (label, action) in new[]
        {
            ("Comprobar seguridad del perfil", "profile"),
            ("Comprobar configuración AutoFirma", "signing"),
            ("Diagnóstico de versión y piloto", "fleet"),
            ("Exportar último informe local", "export"),
        }) AddProfessionalButton(row, label, action);
        diagnostics.Controls.Add(row);
        _professionalStatus.Dock = DockStyle.Top;
        _professionalStatus.AccessibleName = "Estado de controles profesionales";
        diagnostics.Controls.Add(_professionalStatus);
        root.Controls.Add(diagnostics);

        var extensions = Theme.Card("Extensiones · política del usuario Windows", "IDs nativos de 32 caracteres a–p, uno por línea. La integrada CalnoDex queda permitida. Esta política afecta a TODO Chromium del usuario, no a una empresa ni a un perfil. Las políticas ajenas no se sobrescriben.");
        extensions.Controls.Add(Theme.Label("Extensiones permitidas", 9F, true));
        extensions.Controls.Add(_allowExtensions);
        extensions.Controls.Add(Theme.Label("Extensiones bloqueadas", 9F, true));
        extensions.Controls.Add(_blockExtensions);
        extensions.Controls.Add(_blockUnlisted);
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        AddProfessionalButton(actions, "Revisar política sin aplicar", "policy-audit");
        AddProfessionalButton(actions, "Revisar y aplicar con consentimiento", "policy-apply");
        extensions.Controls.Add(actions);
        extensions.Controls.Add(Theme.Label("Aplicar declara ExtensionSettings en HKCU. Revisa chrome://policy después; no acredita consumo de la política ni impide desactivar manualmente la integrada unpacked.", 9F));
        root.Controls.Add(extensions);

        var windows = Theme.Card("Integración Windows · elección voluntaria", "Solo sobre la instalación propia verificada. Registrar capacidades permite elegir CalnoDex en Windows; no cambia automáticamente el navegador predeterminado ni manipula UserChoice.");
        var windowsRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        foreach (var (label, action) in new[] {
            ("Revisar y registrar capacidades", "windows-register"),
            ("Retirar solo el registro propio", "windows-remove"),
            ("Deshacer último cambio propio", "windows-rollback"),
            ("Abrir Apps predeterminadas", "windows-defaults")})
            AddProfessionalButton(windowsRow, label, action);
        windows.Controls.Add(windowsRow);
        windows.Controls.Add(Theme.Label("Los enlaces HTTP/HTTPS recibidos se revisan y se abren únicamente tras elegir perfil y confirmar. Si el perfil está ocupado o su seguridad es desconocida, se bloquean sin borrar locks ni matar procesos. Rollback solo de la operación de esta sesión, durante diez minutos.", 9F));
        root.Controls.Add(windows);
    }

    /// <summary>
    /// Records the button in _professionalButtons and maps its click to the action string handled
    /// by RunProfessionalActionAsync.
    /// </summary>
    private void AddProfessionalButton(FlowLayoutPanel row, string label, string action)
    {
        var button = Theme.Button(label, false);
        _professionalButtons.Add(button);
        row.Controls.Add(button);
        button.Click += async (_, _) => await RunProfessionalActionAsync(action);
    }

    /// <summary>
    /// Tool buttons need Ready, no foreground operation and no background check; the extension
    /// fields only need ready. Also relabels the main open button while a requested link is
    /// pending.
    /// </summary>
    private void UpdateProfessionalToolsActions(bool ready)
    {
        foreach (var button in _professionalButtons) button.Enabled = ready && _backgroundOperation is null;
        _allowExtensions.Enabled = _blockExtensions.Enabled = _blockUnlisted.Enabled = ready;
        _openNormal.Text = _requestedUrl is null ? "&Abrir navegador" : "Revisar y abrir enlace solicitado";
    }

    /// <summary>
    /// Splits on line breaks, commas, spaces and tabs, trimming entries and dropping empty ones.
    /// Example: a line "aaa, bbb" followed by a tab-indented line "ccc" gives aaa, bbb and ccc.
    /// Duplicates and malformed entries are kept as they are.
    /// </summary>
    private static string[] ParseExtensionIds(string text) =>
        text.Split(new[] { '\r', '\n', ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Product version for the fleet report: the informational version without "+" build metadata,
    /// or the fixed fallback when the attribute is missing.
    /// </summary>
    private static string BrowserProductVersion => typeof(MainForm).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion.Split('+', 2)[0] ?? "2.1.0-preview.8";

    /// <summary>
    /// Verifies the bundle first and only then reads and strictly parses its browser-manifest.json
    /// into the inventory; a null deserialization result throws InvalidDataException, which the
    /// caller reports as a blocked operation.
    /// </summary>
    private async Task<PackageManifest> ReadVerifiedInventoryAsync(string bundle, CancellationToken ct)
    {
        await BrowserInstallation.VerifyAsync(bundle, ct);
        using var document = LocalPaths.ParseStrict(await File.ReadAllBytesAsync(LocalPaths.Within(bundle, "browser-manifest.json"), ct));
        return document.RootElement.Deserialize<PackageManifest>(LocalPaths.JsonOptions) ?? throw new InvalidDataException("Inventario no válido.");
    }

    /// <summary>
    /// Dispatches one professional tool by action string. Export and opening Windows default apps
    /// run without taking _operation; every other action holds _operation with a 60 s timeout and
    /// ends with its own status text, the "stopped" text on cancellation or timeout, or a generic
    /// "blocked" text for any other exception. Results and errors are reported only through
    /// _professionalStatus.
    /// </summary>
    private async Task RunProfessionalActionAsync(string action)
    {
        if (_closing || _operation is not null || _backgroundOperation is not null || _phase != Phase.Ready) return;
        // Export writes the last report as UTF-8 without a byte-order mark after the save dialog;
        // cancelling the dialog writes nothing, and any failure only changes the status.
        if (action == "export")
        {
            if (_professionalExport is null)
            {
                _professionalStatus.Text = "Primero solicita una comprobación local; no existe informe para exportar.";
                return;
            }
            try
            {
                using var dialog = new SaveFileDialog { Filter = "Informe JSON|*.json", FileName = "calnodex-control-local.json", OverwritePrompt = true };
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    await File.WriteAllTextAsync(dialog.FileName, _professionalExport, new UTF8Encoding(false));
            }
            catch
            {
                if (!_closing) _professionalStatus.Text = "No se pudo guardar el informe en el archivo elegido; no se ha enviado ningún dato.";
            }
            return;
        }
        // Only opens the Windows settings page; no token is involved, and a failure just sets the
        // status text.
        if (action == "windows-defaults")
        {
            try
            {
                WindowsIntegrationPlan.OpenDefaultApps(true);
                _professionalStatus.Text = "Apertura de Apps predeterminadas solicitada. La elección la realiza el usuario en Windows; no se ha cambiado UserChoice.";
            }
            catch { _professionalStatus.Text = "No se han podido abrir los ajustes de Windows; no se cambió UserChoice."; }
            return;
        }

        using var operation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        _operation = operation;
        // The 60 s limit is for the local work: it waits while the user reads a confirmation and starts again after it.
        DialogResult Confirm(Func<DialogResult> ask) { operation.CancelAfter(Timeout.InfiniteTimeSpan); try { return ask(); } finally { operation.CancelAfter(TimeSpan.FromSeconds(60)); } }
        // UpdateActions now sees _operation set and disables every tool button and the launch
        // controls for the duration.
        UpdateActions();
        _professionalStatus.Text = "Comprobando solo la operación local solicitada…";
        try
        {
            if (action == "profile")
            {
                if (_profiles.SelectedItem is not LocalProfile selected) throw new InvalidOperationException("Selecciona un perfil local.");
                // Checks the selected profile in normal mode; the serialized report becomes the
                // exportable report and its message becomes the status.
                var report = await new ProfileSafety().CheckAsync(new ProfileSafetyRequest(Runtime.ProfileDirectory, selected, ProfileLaunchMode.Normal), operation.Token);
                _professionalExport = JsonSerializer.Serialize(report, LocalPaths.JsonOptions);
                _professionalStatus.Text = report.Message;
            }
            else if (action == "signing")
            {
                // Declining returns without probing; finally still clears _operation and refreshes
                // the buttons.
                if (Confirm(() => MessageBox.Show(this, "¿Consultar la configuración pasiva de AutoFirma y del host incorporado?\n\nNo se conectará WSS ni se leerán certificados o claves. No se realizará firma alguna.", "CalnoDex · Comprobación local", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2)) != DialogResult.OK) return;
                var installation = await Task.Run(() => Runtime.CurrentAsync(operation.Token), operation.Token);
                // The bundle is the parent of the extension directory; its verified inventory
                // supplies the expected SHA-256 of the signing host, which the probe receives
                // along with the bundle path. Single throws when that file is listed zero or
                // several times, ending in the generic blocked status.
                var bundle = Path.GetDirectoryName(installation.ExtensionDirectory)!;
                var inventory = await ReadVerifiedInventoryAsync(bundle, operation.Token);
                var hostHash = inventory.Files.Single(f => f.Name == "signing-host/CalnoDex.SigningHost.exe").Sha256;
                var report = await SigningReadiness.ProbeAsync(new SigningReadinessOptions(bundle, true, hostHash), operation.Token);
                _professionalExport = SigningReadiness.ExportReport(report);
                _professionalStatus.Text = string.Join(" · ", report.Checks.Select(c => $"{c.Id}: {c.State}")) + ". Configuración no equivale a firma autorizada ni a aceptación Windows. TLS/CSP efectivos no comprobados.";
            }
            else if (action == "fleet")
            {
                if (Runtime.IsFork) throw new InvalidOperationException("El diagnóstico del fork exige la identidad del paquete firmado y un proveedor de evidencia aprobado; no se inventa desde un snapshot.");
                var current = await Task.Run(() => Runtime.CurrentAsync(operation.Token), operation.Token);
                var bundle = Path.GetDirectoryName(current.ExtensionDirectory)!;
                var inventory = await ReadVerifiedInventoryAsync(bundle, operation.Token);
                var files = inventory.Files;
                // When the runtime lives outside the bundle, the fingerprint mixes both
                // inventories: entries outside chromium/ come from the bundle and chromium/
                // entries from the runtime directory. Example: bundle lists launcher.exe and
                // chromium/chrome.exe, runtime lists chromium/chrome.exe with another hash; the
                // fingerprint uses the bundle's launcher.exe and the runtime's
                // chromium/chrome.exe. Directories are compared ignoring case.
                if (!string.Equals(bundle, current.Directory, StringComparison.OrdinalIgnoreCase))
                {
                    var runtimeInventory = await ReadVerifiedInventoryAsync(current.Directory, operation.Token);
                    files = inventory.Files.Where(f => !f.Name.StartsWith("chromium/", StringComparison.Ordinal)).Concat(runtimeInventory.Files.Where(f => f.Name.StartsWith("chromium/", StringComparison.Ordinal))).ToList();
                }
                var report = await FleetReadiness.CollectAsync(new FleetReadinessRequest(new FleetProductIdentity(BrowserProductVersion, current.Version, current.Revision, null, Runtime.Configuration.BuildFlavor, Runtime.Configuration.Channel, FleetReadiness.ComputeInventoryFingerprint(files, operation.Token), 0), new FleetPolicyExpectation(false, false, null)), null, null, operation.Token);
                _professionalExport = System.Text.Encoding.UTF8.GetString(FleetReadiness.Export(report, true, true, operation.Token));
                _professionalStatus.Text = $"{report.ProductVersion} · {report.BuildFlavor} · {report.Eligibility}. Inventario verificado para construir la identidad; Authenticode, piloto, política efectiva y aceptación Windows no acreditados. No existe enrolamiento remoto.";
            }
            else if (action.StartsWith("policy-", StringComparison.Ordinal))
            {
                // Both lists and the checkbox are read before the first await, so the plan is
                // built from the values present at the click.
                var allow = ParseExtensionIds(_allowExtensions.Text);
                var block = ParseExtensionIds(_blockExtensions.Text);
                var blockUnlisted = _blockUnlisted.Checked;
                var current = await Task.Run(() => Runtime.CurrentAsync(operation.Token), operation.Token);
                var bytes = await File.ReadAllBytesAsync(LocalPaths.Within(current.ExtensionDirectory, "manifest.json"), operation.Token);
                // The target comes from the built-in extension's manifest bytes together with
                // build flavor and channel; audit and apply share the same Prepare step and differ
                // only in the mode.
                var target = ExtensionGovernance.VerifyTarget(Runtime.Configuration.BuildFlavor, Runtime.Configuration.Channel, bytes);
                var plan = await Task.Run(() => _extensionGovernance.Prepare(new ExtensionGovernanceRequest(allow, block, blockUnlisted), target, action == "policy-apply" ? ExtensionGovernanceMode.ApplyCurrentUser : ExtensionGovernanceMode.Audit, operation.Token), operation.Token);
                _professionalExport = _extensionGovernance.Export(plan, true, operation.Token);
                // The "not applied" status is set in both modes and stays when apply is impossible
                // or declined; only a confirmed apply replaces it.
                _professionalStatus.Text = $"Revisión: {plan.Code}. {plan.AllowCount} permitidas, {plan.BlockCount} bloqueadas. No aplicada.";
                if (action == "policy-apply" && plan.CanApply)
                {
                    var answer = Confirm(() => MessageBox.Show(this, $"Política exacta a declarar:\n{plan.PolicyJson}\n\nAfecta a TODO Chromium del usuario Windows, no a una empresa. Bloquear no incluidas: {plan.BlockUnlisted}. La integrada queda allowed. ¿Aplicar esta política?", "CalnoDex · Confirmar política global del usuario", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2));
                    if (answer == DialogResult.OK)
                    {
                        // Called back during Apply: it re-reads the current installation and
                        // returns false if the directory, extension directory, version or revision
                        // changed, or if the extension manifest's hash differs from
                        // expected.ManifestSha256. It is synchronous and blocks on CurrentAsync;
                        // Apply itself runs under Task.Run, off the UI thread.
                        Func<ExtensionGovernanceTarget, CancellationToken, bool> verify = (expected, ct) =>
                        {
                            var confirmed = Runtime.CurrentAsync(ct).GetAwaiter().GetResult();
                            if (confirmed.Directory != current.Directory || confirmed.ExtensionDirectory != current.ExtensionDirectory || confirmed.Version != current.Version || confirmed.Revision != current.Revision) return false;
                            var now = ExtensionGovernance.VerifyTarget(Runtime.Configuration.BuildFlavor, Runtime.Configuration.Channel, File.ReadAllBytes(LocalPaths.Within(confirmed.ExtensionDirectory, "manifest.json")));
                            ct.ThrowIfCancellationRequested();
                            return now.ManifestSha256 == expected.ManifestSha256;
                        };
                        // Consent is built only after the user accepted the exact policy JSON; the
                        // blockUnlisted value passed here is the one captured before any await.
                        var consent = _extensionGovernance.Confirm(plan, true, true, blockUnlisted, operation.Token);
                        var result = await Task.Run(() => _extensionGovernance.Apply(plan, consent, verify, operation.Token), operation.Token);
                        _professionalStatus.Text = $"{result.Code} · declarada: {result.RegistryDeclared} · resultado incierto: {result.Uncertain}. Revisa chrome://policy; no se afirma política efectiva ni hay reintento automático.";
                    }
                }
            }
            else if (action == "windows-rollback")
            {
                if (_lastWindowsPlan is null || _lastWindowsReceipt is null) throw new InvalidOperationException("No hay cambio propio de esta sesión para deshacer.");
                if (Confirm(() => MessageBox.Show(this, "¿Deshacer únicamente el último cambio de capacidades propio, si el registro sigue exactamente en ese estado?", "CalnoDex · Rollback local", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)) != DialogResult.OK) return;
                var result = await _lastWindowsPlan.RollbackAsync(_lastWindowsReceipt, true, operation.Token);
                // Cleared once RollbackAsync returns, so the same receipt is not rolled back
                // twice; if it throws, the receipt stays for another attempt.
                _lastWindowsReceipt = null;
                _professionalStatus.Text = $"{result.Code}. No se modificó UserChoice.";
            }
            else if (action is "windows-register" or "windows-remove")
            {
                // Registration is offered only for the verified per-user installation; a portable
                // copy is refused with an error.
                var installed = await Task.Run(() => _ownInstaller.CurrentAsync(operation.Token), operation.Token)
                    ?? throw new InvalidOperationException("Primero instala y comprueba la distribución para este usuario; no se registra una carpeta portable arbitraria.");
                // PrepareAsync receives a callback that re-reads the per-user installation and
                // throws if its directory or launcher path differs from the one this plan was
                // prepared for.
                var plan = await WindowsIntegrationPlan.PrepareAsync(installed.Directory, installed.LauncherExecutable, async ct =>
                {
                    var now = await _ownInstaller.CurrentAsync(ct);
                    if (now?.Directory != installed.Directory || now.LauncherExecutable != installed.LauncherExecutable) throw new InvalidDataException("La instalación seleccionada cambió.");
                }, persist: true, operation.Token);
                var title = action == "windows-register" ? "Registrar las capacidades HTTP/HTTPS de CalnoDex en HKCU" : "Retirar únicamente el registro exacto generado por esta instalación";
                    if (Confirm(() => MessageBox.Show(this, title + "\n\n" + plan.Scope + ".\nLa elección de predeterminado sigue en Windows. No se tocan UserChoice, certificados ni políticas ajenas.\n\n¿Continuar?", "CalnoDex · Confirmar integración", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2)) != DialogResult.OK) return;
                var result = action == "windows-register" ? await plan.RegisterAsync(true, operation.Token) : await plan.RemoveAsync(true, operation.Token);
                // Only a result carrying a receipt replaces the stored plan and receipt, so a
                // change without one does not discard an earlier rollback target.
                if (result.Receipt is not null) { _lastWindowsPlan = plan; _lastWindowsReceipt = result.Receipt; }
                _professionalStatus.Text = result.Code + $" · rollback bloqueado: {result.RollbackBlocked}. Registrar no acredita predeterminado ni aceptación Windows.";
            }
            // If the token was cancelled, for example by the 60 s timeout during the last step,
            // this replaces the branch's own status with the "stopped" text.
            operation.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            if (!_closing) _professionalStatus.Text = "Operación local detenida. Un cambio ya enviado requiere revisión; no se reintenta automáticamente.";
        }
        catch (Exception)
        {
            if (!_closing) _professionalStatus.Text = "Operación bloqueada o no comprobable. Revisa la selección y las dependencias locales; no se fuerza una política o registro ajeno.";
        }
        finally
        {
            _operation = null;
            if (!_closing) UpdateActions();
        }
    }

    private readonly Button _enableSigning = Theme.Button("Habilitar integración local");
    private readonly Button _openSigning = Theme.Button("Firmar PDF con AutoFirma", true);

    /// <summary>
    /// Builds the AutoFirma card. Enabling the local host is refused on the fork build with an
    /// explanation; otherwise SigningHostRegistration handles its own confirmation, and any failure
    /// is shown as a warning.
    /// </summary>
    private void BuildSigningIntegrationControls(TableLayoutPanel root)
    {
        var card = Theme.Card("AutoFirma · firma local revisada", "AutoFirma selecciona el certificado y firma. CalnoDex no recibe ni exporta su clave privada.");
        var note = Theme.Label("Primero habilita la comunicación local para este navegador. Después abre Firmar PDF, elige un PDF local y revisa la copia antes de iniciar AutoFirma. No se presentan trámites ni se firman documentos automáticamente.", 9F);
        note.Dock = DockStyle.Top;
        card.Controls.Add(note);
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        row.Controls.Add(_enableSigning);
        row.Controls.Add(_openSigning);
        card.Controls.Add(row);
        var detail = Theme.Label("Requiere AutoFirma instalada y confianza TLS local configurada por su instalador. Las solicitudes se coordinan entre ventanas y perfiles. No cierres la pantalla mientras esperas el PDF firmado.", 9F);
        detail.Dock = DockStyle.Top;
        card.Controls.Add(detail);
        root.Controls.Add(card);
        // Requires Ready and an idle foreground but does not take _operation, so it neither blocks
        // other actions nor shows progress.
        _enableSigning.Click += (_, _) =>
        {
            if (_phase != Phase.Ready || _operation is not null || _closing) return;
            if (Runtime.IsFork)
            {
                _detail.Text = "Registro del host del fork pendiente del adaptador de instalación verificada. No se registró el host del bootstrap.";
                return;
            }
            try { SigningHostRegistration.RegisterWithConfirmation(this); }
            catch
            {
                MessageBox.Show(this, "No se pudo habilitar el host local. Comprueba que el paquete esté completo y no exista un registro de otra instalación. No se han modificado certificados ni la confianza TLS.", "Integración local", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        _openSigning.Click += async (_, _) => await OpenSigningAsync();
    }

    /// <summary>
    /// Runtime is read only when ready is true; the label reads _runtime so it does not create the
    /// runtime.
    /// </summary>
    private void UpdateSigningIntegrationActions(bool ready)
    {
        _enableSigning.Enabled = ready && !Runtime.IsFork;
        _enableSigning.Text = _runtime?.IsFork == true ? "Registro del host fork pendiente" : "Habilitar integración local";
        _openSigning.Enabled = ready && _profiles.SelectedItem is LocalProfile;
    }

    /// <summary>
    /// Opens the signing page with the selected profile after verifying the distribution again, in
    /// the same Launching phase as a browser launch. Cancellation moves to Cancelled and failure to
    /// Failed, with no message box.
    /// </summary>
    private async Task OpenSigningAsync()
    {
        if (_phase != Phase.Ready || _operation is not null || _profiles.SelectedItem is not LocalProfile profile || _closing) return;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        SetPhase(Phase.Launching, "Verificando antes de abrir Firmar PDF…", "Solo se abre la pantalla HTTPS propia. Ningún PDF, certificado o clave se pasa como argumento.");
        try
        {
            var installation = await Task.Run(() => Runtime.CurrentAsync(operation.Token), operation.Token);
            operation.Token.ThrowIfCancellationRequested();
            if (_closing) return;
            // Only the profile and token are passed; _installation is replaced with the
            // re-verified installation only after this call returns.
            await installation.LaunchSigningAsync(profile, operation.Token);
            _installation = installation;
            if (!_closing) SetPhase(Phase.Ready, "Pantalla de firma solicitada.", "Revisa el documento y el certificado en AutoFirma; la apertura no inicia una firma.");
        }
        catch (OperationCanceledException)
        {
            if (!_closing) SetPhase(Phase.Cancelled, "Apertura cancelada.", "No se reintentará automáticamente.");
        }
        catch
        {
            if (!_closing) SetPhase(Phase.Failed, "No se pudo abrir Firmar PDF.", "Revalida el paquete y la integración local; no desactives las comprobaciones de seguridad.");
        }
        finally
        {
            _operation = null;
            if (!_closing) UpdateActions();
        }
    }
}
