using System.Drawing;
using System.Windows.Forms;
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

internal sealed class ProfileManagerForm : Form
{
    private readonly string _profileDirectory;
    private readonly Func<LocalProfile, bool, CancellationToken, Task<bool>> _open;
    private readonly ListBox _profiles = new() { Dock = DockStyle.Top, Height = 170, IntegralHeight = false, DisplayMember = nameof(LocalProfile.Name), Font = new Font("Segoe UI", 11F), AccessibleName = "Perfiles locales" };
    private readonly Button _openNormal = Theme.Button("&Abrir navegador", true);
    private readonly Button _openPrivate = Theme.Button("Abrir ventana &privada");
    private readonly Button _add = Theme.Button("&Añadir perfil");
    private readonly Label _status = Theme.Label("Elige un perfil local y ábrelo. No se abre nada automáticamente.", 9.5F);
    private CancellationTokenSource? _operation;
    private bool _coordinatorBusy;

    internal ProfileManagerForm(string profileDirectory, string? lastProfileId, Func<LocalProfile, bool, CancellationToken, Task<bool>> open, bool offerPrivate)
    {
        _profileDirectory = profileDirectory;
        _open = open;
        Text = "CalnoDex · Cuenta y perfiles locales";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 600);
        MinimumSize = new Size(520, 480);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = Theme.Lavender;
        ForeColor = Theme.Ink;
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 20, 24, 20) };
        var root = Theme.Stack();
        host.Controls.Add(root);
        Controls.Add(host);
        root.Controls.Add(Theme.Label("Perfiles locales del navegador", 18F, true));
        var card = Theme.Card("Elige tu perfil local", ProfilePresentation.AccountNotice);
        card.Controls.Add(_profiles);
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
        row.Controls.AddRange(new Control[] { _openNormal, _openPrivate, _add });
        card.Controls.Add(row);
        _status.Dock = DockStyle.Top;
        _status.AccessibleName = "Estado de la apertura";
        card.Controls.Add(_status);
        root.Controls.Add(card);
        var notices = Theme.Card("Tus datos y tu control", ProfilePresentation.SessionNotice);
        notices.Controls.Add(Theme.Label("Privado: " + ProfilePresentation.PrivateNotice, 9F));
        root.Controls.Add(notices);
        _openPrivate.AccessibleDescription = "Pide confirmación y abre una sesión privada independiente, sin herramientas CalnoDex.";
        AcceptButton = _openNormal;
        LoadProfiles(lastProfileId);
        _profiles.SelectedIndexChanged += (_, _) => UpdateActions();
        _openNormal.Click += async (_, _) => await OpenAsync(false);
        _openPrivate.Click += async (_, _) => await OpenAsync(true);
        _add.Click += (_, _) => AddProfile();
        if (offerPrivate)
        {
            _status.Text = "Ventana privada: pulsa «Abrir ventana privada» y confirma el aviso.";
            Shown += (_, _) => _openPrivate.Focus();
        }
        // Cancels an open still in progress. Once the open finishes, _operation is null and there
        // is nothing to cancel.
        FormClosing += (_, _) => _operation?.Cancel();
        UpdateActions();
    }

    /// <summary>
    /// No is the default button, so pressing Enter declines the private window.
    /// </summary>
    internal static bool ConfirmPrivate(IWin32Window? owner) =>
        MessageBox.Show(owner, ProfilePresentation.PrivateNotice + "\n\n¿Abrir una ventana privada?", "CalnoDex · Ventana privada", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>
    /// Lets an outside coordinator lock every action while it works. Only the flag is stored;
    /// nothing in progress is cancelled.
    /// </summary>
    internal void SetCoordinatorBusy(bool busy)
    {
        _coordinatorBusy = busy;
        UpdateActions();
    }

    private void LoadProfiles(string? selectedId)
    {
        var catalog = ProfilePresentation.ReadCatalog(_profileDirectory);
        _profiles.BeginUpdate();
        _profiles.Items.Clear();
        foreach (var profile in catalog) _profiles.Items.Add(profile);
        _profiles.EndUpdate();
        // Falls back to the first profile when the remembered id is missing or null. With an empty
        // catalog nothing is selected, so both open buttons stay disabled.
        _profiles.SelectedItem = catalog.FirstOrDefault(profile => profile.Id == selectedId) ?? catalog.FirstOrDefault();
    }

    private void UpdateActions()
    {
        // Idle needs both conditions: the coordinator is not busy and this form has no open in
        // flight.
        var idle = !_coordinatorBusy && _operation is null;
        _openNormal.Enabled = _openPrivate.Enabled = idle && _profiles.SelectedItem is LocalProfile;
        _add.Enabled = idle;
    }

    private async Task OpenAsync(bool incognito)
    {
        // Guards against re-entry, since a second click can arrive while an earlier open is still
        // awaiting.
        if (_coordinatorBusy || _operation is not null || _profiles.SelectedItem is not LocalProfile profile) return;
        // The private window needs a fresh confirmation every time. Declining leaves nothing
        // started.
        if (incognito && !ConfirmPrivate(this)) { _status.Text = "Apertura privada cancelada. No se ha iniciado Chromium."; return; }
        using var operation = new CancellationTokenSource();
        // The finally block clears _operation before the using block disposes the source. Closing
        // the form later then never cancels a disposed source.
        _operation = operation;
        UpdateActions();
        _status.Text = "Verificando antes de abrir Chromium…";
        var opened = false;
        // Failures surface as an error dialog, not an exception, and only while the form still
        // exists.
        try { opened = await _open(profile, incognito, operation.Token); }
        catch (Exception exception) { if (!IsDisposed) Program.ShowError(Program.SafeFailure(exception), "No se pudo abrir el navegador"); }
        finally { _operation = null; }
        // The form may have been closed during the await, so no disposed control is touched after
        // it.
        if (IsDisposed) return;
        if (opened) { Close(); return; }
        _status.Text = "No se ha abierto el navegador. Revisa el aviso y vuelve a intentarlo.";
        UpdateActions();
    }

    private void AddProfile()
    {
        if (_coordinatorBusy || _operation is not null) return;
        try
        {
            var catalog = ProfilePresentation.ReadCatalog(_profileDirectory);
            // Checked before the dialog opens, so no name is typed that could not be saved.
            if (catalog.Count >= ProfilePresentation.MaximumProfiles) { _status.Text = "Máximo de 20 perfiles locales."; return; }
            using var dialog = new AddProfileDialog(catalog.Select(profile => profile.Name));
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var created = ProfilePresentation.Create(_profileDirectory, dialog.ProfileName, true);
            // Reloads from disk and selects the new profile.
            LoadProfiles(created.Id);
            _status.Text = "Perfil local «" + created.Name + "» creado. No selecciona una empresa ni modifica permisos.";
        }
        catch (Exception exception)
        {
            Program.ShowError(Program.SafeFailure(exception), "No se ha podido crear el perfil");
        }
        UpdateActions();
    }
}
