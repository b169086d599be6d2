/*
 * A fixed-size settings dialog for the backup folder, the database backup and the XML invoice
 * backup. The constructor lays out the controls and starts with the XML section locked. When the
 * form is shown, it loads the saved configuration and then checks the company's plan, which is
 * what unlocks or clears the XML options. Each section's "this computer" checkbox cascades into
 * enabling its other controls through AtualizarControlesBanco and AtualizarControlesXml. Save
 * re-reads the stored configuration and overwrites only the fields this form owns.
 */
using System.Data.OleDb;
using System.Diagnostics;
using Npgsql;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;

namespace DalsaBex.App;

public class ConfiguracoesForm : Form
{
    /// <summary>
    /// Kept so the enable routines can toggle the select buttons; null until the constructor
    /// creates them, hence the null checks there.
    /// </summary>
    private Button? _btnSelecionarBanco;
    private Button? _btnSelecionarXml;
    /// <summary>
    /// Master gate for the XML section: false until AtualizarPermissaoXmlAsync confirms a paid
    /// plan, and reset to false at the start of every check.
    /// </summary>
    private bool _planoPermiteXml;
    private readonly ConfigService _configService = new();
    /// <summary>
    /// Source of the last local backup, whose CNPJ is used to query the plan.
    /// </summary>
    private readonly BackupRepository _repository = new();
    private readonly CloudApiService _cloudApiService = new();
    private readonly TextBox _txtPastaBackup = new();
    private readonly TextBox _txtBanco = new();
    private readonly TextBox _txtXml = new();
    private readonly CheckBox _chkGerarBancoNestePc = new();
    private readonly CheckBox _chkBackupBancoAutomatico = new();
    private readonly NumericUpDown _numIntervaloBanco = new();
    private readonly CheckBox _chkGerarXmlNestePc = new();
    private readonly CheckBox _chkBackupXmlAutomatico = new();
    private readonly CheckBox _chkNFe = new();
    private readonly CheckBox _chkNFCe = new();
    private readonly NumericUpDown _numIntervaloXml = new();

    public ConfiguracoesForm()
    {
        Text = "Configurações - DalsaBex";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(720, 635);
        MaximizeBox = false;
        MinimizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("Segoe UI", 9F);

        Controls.Add(Titulo("Pasta monitorada / destino dos backups", 25, 20));
        Controls.Add(Descricao("Todos os ZIPs gerados pelo DalsaBex serão gravados nesta pasta e enviados automaticamente.", 25, 47));
        // The text boxes are read-only, so paths can only change through the folder dialog in
        // SelecionarPasta.
        ConfigurarTextBox(_txtPastaBackup, 25, 77, 550);
        var btnPasta = BotaoSelecionar(585, 75);
        btnPasta.Click += (_, _) => SelecionarPasta(_txtPastaBackup, "Selecione a pasta onde os arquivos ZIP serão gravados.");
        Controls.Add(_txtPastaBackup);
        Controls.Add(btnPasta);

        // Banco de dados
        Controls.Add(Titulo("Backup automático do banco de dados", 25, 130));
        _chkGerarBancoNestePc.Text = "Este é o computador servidor do banco de dados";
        _chkGerarBancoNestePc.SetBounds(25, 162, 360, 24);
        _chkBackupBancoAutomatico.Text = "Ativar backup automático do banco";
        _chkBackupBancoAutomatico.SetBounds(25, 190, 300, 24);
        Controls.Add(_chkGerarBancoNestePc);
        Controls.Add(_chkBackupBancoAutomatico);
        // Unchecking the server checkbox disables the rest of the database section and clears its
        // automatic flag.
        _chkGerarBancoNestePc.CheckedChanged += (_, _) => AtualizarControlesBanco();
        Controls.Add(Descricao("Caminho padrão da base do VallaZa:", 25, 224));
        ConfigurarTextBox(_txtBanco, 25, 247, 550);
        var btnBanco = BotaoSelecionar(585, 245);
        _btnSelecionarBanco = btnBanco;
        btnBanco.Click += (_, _) => SelecionarPasta(_txtBanco, "Selecione a pasta do banco de dados do VallaZa.");
        Controls.Add(_txtBanco);
        Controls.Add(btnBanco);
        Controls.Add(Descricao("Executar a cada:", 25, 286));
        _numIntervaloBanco.SetBounds(125, 282, 70, 25);
        // The range is 1 to 168 hours, one week. Shown clamps stored values into it because
        // setting NumericUpDown.Value outside Minimum/Maximum throws.
        _numIntervaloBanco.Minimum = 1;
        _numIntervaloBanco.Maximum = 168;
        _numIntervaloBanco.Value = 6;
        Controls.Add(_numIntervaloBanco);
        Controls.Add(Descricao("horas", 205, 286));
        Controls.Add(Descricao("O backup será executado pelo serviço do DalsaBex, sem precisar fechar o VallaZa.", 25, 315));

        // XML
        Controls.Add(Titulo("Backup dos arquivos XML NFe / NFCe", 25, 360));
        var lblXmlPlano = Descricao("Recurso destinado aos planos pagos. Será habilitado após a validação do plano da empresa.", 25, 389);
        lblXmlPlano.ForeColor = Color.DimGray;
        Controls.Add(lblXmlPlano);
        var btnPlanos = new Button { Text = "Ver planos", Left = 585, Top = 382, Width = 110, Height = 30 };
        btnPlanos.Click += BtnPlanos_Click;
        Controls.Add(btnPlanos);
        _chkGerarXmlNestePc.Text = "Este computador armazena os XML das notas fiscais";
        _chkGerarXmlNestePc.SetBounds(25, 417, 320, 24);
        _chkBackupXmlAutomatico.Text = "Ativar backup automático dos XML";
        _chkBackupXmlAutomatico.SetBounds(25, 445, 300, 24);
        ConfigurarTextBox(_txtXml, 25, 477, 550);
        var btnXml = BotaoSelecionar(585, 475);
        _btnSelecionarXml = btnXml;
        btnXml.Click += (_, _) => SelecionarPasta(_txtXml, "Selecione a pasta raiz dos arquivos XML.");
        _chkNFe.Text = "Incluir NFe";
        _chkNFe.SetBounds(25, 513, 100, 24);
        _chkNFCe.Text = "Incluir NFCe";
        _chkNFCe.SetBounds(130, 513, 110, 24);
        Controls.Add(_chkGerarXmlNestePc);
        Controls.Add(_chkBackupXmlAutomatico);
        Controls.Add(_txtXml);
        Controls.Add(btnXml);
        Controls.Add(_chkNFe);
        Controls.Add(_chkNFCe);
        // Passes true so that unchecking "this computer stores XML" also clears the automatic XML
        // checkbox.
        _chkGerarXmlNestePc.CheckedChanged += (_, _) => AtualizarControlesXml(true);
        Controls.Add(Descricao("Executar XML a cada:", 270, 516));
        _numIntervaloXml.SetBounds(390, 512, 70, 25);
        _numIntervaloXml.Minimum = 1;
        _numIntervaloXml.Maximum = 168;
        _numIntervaloXml.Value = 6;
        Controls.Add(_numIntervaloXml);
        Controls.Add(Descricao("horas", 470, 516));

        // The XML section starts locked; these calls run after both select buttons exist so they
        // are toggled too.
        _planoPermiteXml = false;
        AtualizarControlesBanco();
        AtualizarControlesXml();

        var btnSalvar = new Button { Text = "Salvar", Left = 485, Top = 590, Width = 100, Height = 34 };
        btnSalvar.Click += BtnSalvar_Click;

        var btnCancelar = new Button { Text = "Cancelar", Left = 595, Top = 590, Width = 100, Height = 34 };
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.Add(btnSalvar);
        Controls.Add(btnCancelar);
        // Loading waits for Shown, so the window is already visible during the configuration read
        // and the plan check.
        Shown += ConfiguracoesForm_Shown;
    }

    private async void ConfiguracoesForm_Shown(object? sender, EventArgs e)
    {
        // Setting Checked below fires the CheckedChanged handlers, so the order of assignments
        // matters.
        var cfg = await _configService.CarregarAsync();
        _txtPastaBackup.Text = cfg.PastaBackup;
        _chkGerarBancoNestePc.Checked = cfg.GerarBackupBancoNesteComputador;
        // Assigned after the server checkbox because that checkbox's handler may clear this flag.
        // If the server box ends up unchecked, the call at the end clears it again.
        _chkBackupBancoAutomatico.Checked = cfg.BackupBancoAutomatico;
        _txtBanco.Text = cfg.CaminhoBancoDados;
        // A stored 0 becomes 1 and a stored 500 becomes 168, keeping the control from throwing.
        _numIntervaloBanco.Value = Math.Clamp(cfg.IntervaloHorasBanco, 1, 168);
        _chkGerarXmlNestePc.Checked = cfg.GerarBackupXmlNesteComputador;
        // Restores the automatic XML flag after the handler fired at the previous line cleared it
        // while the plan is still locked.
        _chkBackupXmlAutomatico.Checked = cfg.BackupXmlAutomatico;
        _txtXml.Text = cfg.CaminhoXmlNfe;
        _chkNFe.Checked = cfg.IncluirNFe;
        _chkNFCe.Checked = cfg.IncluirNFCe;
        _numIntervaloXml.Value = Math.Clamp(cfg.IntervaloHorasXml, 1, 168);
        // Re-applies the database cascade so an automatic flag loaded for a non-server computer is
        // unchecked and disabled.
        AtualizarControlesBanco();
        // Runs last so the plan result overrides the XML values just loaded.
        await AtualizarPermissaoXmlAsync();
    }

    /// <summary>
    /// Validates the inputs, then merges the form values into a freshly loaded configuration and
    /// saves it, closing with OK only on success.
    /// </summary>
    private async void BtnSalvar_Click(object? sender, EventArgs e)
    {
        var pastaBackup = _txtPastaBackup.Text.Trim();
        var pastaBanco = _txtBanco.Text.Trim();
        // Paths are trimmed first, so a path of only spaces counts as empty.
        if (string.IsNullOrWhiteSpace(pastaBackup))
        {
            Avisar("Selecione a pasta onde os backups serão gravados.");
            return;
        }

        // The database path is required only when automatic backup is on, and that checkbox is
        // only enabled on the server computer.
        if (_chkBackupBancoAutomatico.Checked && string.IsNullOrWhiteSpace(pastaBanco))
        {
            Avisar("Informe o caminho do banco de dados.");
            return;
        }

        try
        {
            // Creates the destination if it is missing; an invalid path throws here and is
            // reported by the catch below.
            Directory.CreateDirectory(pastaBackup);
            // Reloaded rather than built anew so settings not shown on this form keep their stored
            // values.
            var cfg = await _configService.CarregarAsync();
            cfg.PastaBackup = pastaBackup;
            cfg.GerarBackupBancoNesteComputador = _chkGerarBancoNestePc.Checked;
            cfg.BackupBancoAutomatico = _chkBackupBancoAutomatico.Checked;
            cfg.CaminhoBancoDados = pastaBanco;
            cfg.IntervaloHorasBanco = (int)_numIntervaloBanco.Value;
            // The XML checkbox is enabled only under a paid plan. Otherwise the stored XML
            // settings are left as they are, apart from what the plan check already cleared.
            if (_chkGerarXmlNestePc.Enabled)
            {
            cfg.GerarBackupXmlNesteComputador = _chkGerarXmlNestePc.Checked;
            cfg.BackupXmlAutomatico = _chkBackupXmlAutomatico.Checked;
            cfg.CaminhoXmlNfe = _txtXml.Text.Trim();
            cfg.IncluirNFe = _chkNFe.Checked;
            cfg.IncluirNFCe = _chkNFCe.Checked;
            cfg.IntervaloHorasXml = (int)_numIntervaloXml.Value;
            }
            await _configService.SalvarAsync(cfg);
            MessageBox.Show("Configurações salvas com sucesso.", "DalsaBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // OK tells the caller the configuration was saved.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível salvar a configuração.\r\n\r\n{ex.Message}", "DalsaBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }


    /// <summary>
    /// Locks the XML section first, so it stays locked during the network call. It returns early,
    /// still locked, when there is no local database, no last backup, or a blank CNPJ. Any
    /// exception is swallowed, leaving the section in whatever state was reached.
    /// </summary>
    private async Task AtualizarPermissaoXmlAsync()
    {
        _planoPermiteXml = false;
        AtualizarControlesXml();
        try
        {
            if (!_repository.BancoExiste()) return;
            var ultimo = await _repository.ObterUltimoBackupAsync();
            if (ultimo == null || string.IsNullOrWhiteSpace(ultimo.Cnpj)) return;
            // The plan name comes from the cloud listing for that CNPJ.
            var armazenamento = await _cloudApiService.ListarBackupsAsync(ultimo.Cnpj, false);
            var plano = (armazenamento.Plano ?? "").Trim().ToUpperInvariant();
            // " gratuito " normalizes to "GRATUITO" and an empty or null plan becomes "", so both
            // are free. Any other non-empty name, such as "PRO", counts as paid.
            var planoPago = plano.Length > 0 && plano != "GRATUITO";
            _planoPermiteXml = planoPago;
            AtualizarControlesXml();

            if (!planoPago)
            {
                // Unchecking fires the handler, which already clears the automatic flag; both are
                // set here explicitly anyway.
                _chkGerarXmlNestePc.Checked = false;
                _chkBackupXmlAutomatico.Checked = false;

                // Garante que uma configuração antiga/manual não continue sendo usada
                // se o plano estiver vencido ou não permitir XML.
                AtualizarControlesXml(true);

                // Clears the XML flags in the persisted configuration too. It writes only if one
                // was set, avoiding a needless save.
                var cfg = await _configService.CarregarAsync();
                var precisouDesativar = cfg.GerarBackupXmlNesteComputador || cfg.BackupXmlAutomatico;
                cfg.GerarBackupXmlNesteComputador = false;
                cfg.BackupXmlAutomatico = false;
                if (precisouDesativar)
                {
                    await _configService.SalvarAsync(cfg);
                }
            }

            // The plan notice label has no field, so it is found by its initial text prefix; the
            // search stops at the first match.
            foreach (Control c in Controls)
            {
                if (c is Label l && l.Text.StartsWith("Recurso destinado aos planos pagos", StringComparison.OrdinalIgnoreCase))
                {
                    if (planoPago)
                    {
                        l.Text = $"Plano atual: {armazenamento.Plano} - Backup XML liberado.";
                        l.ForeColor = Color.DarkGreen;
                    }
                    else
                    {
                        l.Text = "Plano atual: GRATUITO - Backup XML disponível nos planos pagos.";
                        l.ForeColor = Color.DimGray;
                    }
                    break;
                }
            }
        }
        catch
        {
        }
    }


    /// <summary>
    /// The database options depend on the server checkbox. Disabling them also unchecks automatic
    /// backup, so a non-server computer cannot save it switched on.
    /// </summary>
    private void AtualizarControlesBanco()
    {
        var habilitado = _chkGerarBancoNestePc.Checked;
        _chkBackupBancoAutomatico.Enabled = habilitado;
        _txtBanco.Enabled = habilitado;
        if (_btnSelecionarBanco != null) _btnSelecionarBanco.Enabled = habilitado;
        _numIntervaloBanco.Enabled = habilitado;
        if (!habilitado) _chkBackupBancoAutomatico.Checked = false;
    }

    /// <summary>
    /// This overload refreshes enable states without touching the automatic XML checkbox, so values
    /// loaded from the configuration survive.
    /// </summary>
    private void AtualizarControlesXml()
    {
        AtualizarControlesXml(false);
    }

    /// <summary>
    /// There are two gates: the plan enables the "this computer" checkbox, and the plan plus that
    /// checkbox enable the remaining XML controls. The automatic flag is cleared only when the
    /// caller asks for it.
    /// </summary>
    private void AtualizarControlesXml(bool limparAutomaticoSeDesabilitar)
    {
        _chkGerarXmlNestePc.Enabled = _planoPermiteXml;
        var habilitado = _planoPermiteXml && _chkGerarXmlNestePc.Checked;
        _chkBackupXmlAutomatico.Enabled = habilitado;
        _txtXml.Enabled = habilitado;
        if (_btnSelecionarXml != null) _btnSelecionarXml.Enabled = habilitado;
        _chkNFe.Enabled = habilitado;
        _chkNFCe.Enabled = habilitado;
        _numIntervaloXml.Enabled = habilitado;
        if (limparAutomaticoSeDesabilitar && !habilitado) _chkBackupXmlAutomatico.Checked = false;
    }

    /// <summary>
    /// Pre-selects the current path only if it still exists. Cancelling the dialog leaves the text
    /// box unchanged.
    /// </summary>
    private void SelecionarPasta(TextBox destino, string descricao)
    {
        using var dialog = new FolderBrowserDialog { Description = descricao, UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (Directory.Exists(destino.Text)) dialog.SelectedPath = destino.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK) destino.Text = dialog.SelectedPath;
    }

    private static Label Titulo(string texto, int left, int top)
        => new() { Text = texto, AutoSize = true, Left = left, Top = top, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };

    private static Label Descricao(string texto, int left, int top)
        => new() { Text = texto, AutoSize = true, Left = left, Top = top };

    /// <summary>
    /// The height is fixed at 25; read-only forces edits through the folder dialog.
    /// </summary>
    private static void ConfigurarTextBox(TextBox txt, int left, int top, int width)
    {
        txt.SetBounds(left, top, width, 25);
        txt.ReadOnly = true;
    }

    private static Button BotaoSelecionar(int left, int top)
        => new() { Text = "Selecionar...", Left = left, Top = top, Width = 110, Height = 28 };

    private void Avisar(string texto) => MessageBox.Show(texto, "DalsaBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Opens the plans page through the shell so the default browser handles it; a failure is shown
    /// as a warning instead of escaping the handler.
    /// </summary>
    private void BtnPlanos_Click(object? sender, EventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://planos.example/planos-cloud.html") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível abrir a página de planos.\r\n\r\n{ex.Message}", "DalsaBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
