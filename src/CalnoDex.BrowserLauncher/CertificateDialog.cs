using System.Drawing;
using System.Windows.Forms;
using CalnoDex.BrowserCore;

namespace CalnoDex.BrowserLauncher;

internal sealed class CertificateDialog : Form
{
    private readonly CheckBox _machine = new() { Text = "Incluir también el almacén Personal del equipo (LocalMachine)", AutoSize = true, Dock = DockStyle.Top };
    private readonly Button _query = Theme.Button("&Consultar", true);
    private readonly Button _autoFirma = Theme.Button("Comprobar &AutoFirma");
    private readonly TextBox _search = new() { Width = 300, MaxLength = CertificatePresentation.MaxQueryChars, PlaceholderText = "Buscar por titular, emisor, serie o huella", AccessibleName = "Buscar certificados", Margin = new Padding(0, 8, 10, 6) };
    private readonly ListView _list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, AccessibleName = "Metadatos de certificados" };
    private readonly Label _status = Theme.Label("Sin consultar. No se ha leído ningún almacén.", 9.5F, true);
    private readonly Label _autoFirmaStatus = Theme.Label("AutoFirma: sin comprobar.", 9F);
    private readonly CancellationTokenSource _lifetime = new();
    private LocalCertificateReadResult? _result;
    private bool _closed;

    internal CertificateDialog()
    {
        Text = "CalnoDex · Certificados locales";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(960, 620);
        MinimumSize = new Size(720, 480);
        MinimizeBox = ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = Theme.Lavender;
        ForeColor = Theme.Ink;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(20, 16, 20, 14) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var intro = Theme.Label("Nada se consulta al abrir este diálogo. Cada consulta pide tu confirmación y solo lee metadatos del almacén Personal; no se obtienen claves privadas ni se modifica el almacén. Los datos se descartan al cerrar.", 9.5F);
        intro.Dock = DockStyle.Top;
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0) };
        row.Controls.AddRange(new Control[] { _query, _search, _autoFirma });
        foreach (var (title, width) in new[] { ("Titular", 220), ("Emisor", 180), ("Almacén", 110), ("Válido desde", 150), ("Válido hasta", 150), ("Aviso de fechas", 190), ("Uso de firma", 130), ("Clave asociada", 120) })
            _list.Columns.Add(title, width);
        _status.Dock = _autoFirmaStatus.Dock = DockStyle.Top;
        _status.AccessibleName = "Estado de la consulta";
        var notice = Theme.Label("Las fechas, el uso declarado y el indicador de clave asociada son orientativos; no prueban validez criptográfica, confianza, revocación ni aptitud para firmar un PDF.", 9F);
        notice.Dock = DockStyle.Top;
        Control[] rows = [intro, _machine, row, _status, _list, _autoFirmaStatus, notice];
        foreach (var control in rows)
        {
            root.RowStyles.Add(control == _list ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            root.Controls.Add(control);
        }
        Controls.Add(root);
        _query.Click += async (_, _) => await QueryAsync();
        _search.TextChanged += (_, _) => Fill();
        _autoFirma.Click += (_, _) => _autoFirmaStatus.Text = AutoFirmaDetection.Probe() switch
        {
            AutoFirmaProtocolStatus.Registered => "AutoFirma: protocolo afirma registrado. Comprobación pasiva; no acredita versión, confianza TLS ni firma.",
            AutoFirmaProtocolStatus.NotRegistered => "AutoFirma: protocolo afirma no registrado para este usuario ni en el equipo.",
            AutoFirmaProtocolStatus.UnsupportedPlatform => "AutoFirma: la comprobación solo está disponible en Windows.",
            _ => "AutoFirma: registro no legible; estado desconocido.",
        };
        FormClosed += (_, _) =>
        {
            _closed = true;
            _lifetime.Cancel();
            _result?.Dispose();
            _result = null;
            _list.Items.Clear();
        };
    }

    private async Task QueryAsync()
    {
        var machine = _machine.Checked;
        var question = "¿Consultar ahora los metadatos de certificados del almacén Personal de tu usuario" + (machine ? " y del equipo" : "") + "?\n\nSe leen titular, emisor, fechas, uso declarado e indicador de clave asociada. No se obtienen claves privadas, no se modifica el almacén y no se envía nada.";
        if (MessageBox.Show(this, question, "CalnoDex · Consultar certificados", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK || _closed) return;
        _result?.Dispose();
        _result = null;
        Fill();
        _query.Enabled = false;
        _status.Text = "Consultando metadatos locales…";
        LocalCertificateReadResult? result = null;
        try { result = await Task.Run(() => LocalCertificates.Read(true, machine, _lifetime.Token)); }
        catch (Exception) { }
        if (_closed) { result?.Dispose(); return; }
        _query.Enabled = true;
        _result = result;
        _status.Text = result is null ? "No se pudo consultar el almacén. No se ha modificado nada." : result.Status switch
        {
            CertificateReadStatus.Success => result.Certificates.Count + " certificados leídos" + (result.Truncated ? " · lista limitada a " + LocalCertificates.MaxCertificates : "") + ".",
            CertificateReadStatus.Partial => "Lectura parcial: " + result.Certificates.Count + " certificados" + (result.UnreadableCertificates > 0 ? " · " + result.UnreadableCertificates + " ilegibles" : "") + (result.UnavailableStores.Count > 0 ? " · almacenes no disponibles: " + string.Join(", ", result.UnavailableStores) : "") + ".",
            CertificateReadStatus.ConsentRequired => "Consulta no realizada: falta tu confirmación.",
            CertificateReadStatus.UnsupportedPlatform => "La consulta de almacenes solo está disponible en Windows.",
            _ => "Almacén no disponible o sin certificados legibles. No se ha modificado nada.",
        };
        Fill();
    }

    private void Fill()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        var now = DateTimeOffset.UtcNow;
        foreach (var c in _result?.Certificates ?? [])
        {
            if (!CertificatePresentation.Matches(c, _search.Text)) continue;
            _list.Items.Add(new ListViewItem([
                c.Subject, c.Issuer, c.Store,
                CertificatePresentation.ReadableUtc(c.NotBeforeUtc), CertificatePresentation.ReadableUtc(c.NotAfterUtc),
                CertificatePresentation.DateNotice(c, now),
                c.SigningUsage switch
                {
                    CertificateSigningUsage.Available => "Declarado",
                    CertificateSigningUsage.Absent => "No declarado",
                    CertificateSigningUsage.NotSpecified => "Sin restricción declarada",
                    _ => "Desconocido",
                },
                !c.PrivateKeyAssociationReadable ? "No comprobable" : c.HasPrivateKey ? "Asociada" : "Sin clave",
            ]));
        }
        _list.EndUpdate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _lifetime.Dispose();
        base.Dispose(disposing);
    }
}
