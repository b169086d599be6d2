/*
 * Builds a scrollable Windows Forms dialog where the user registers a company, picks a storage
 * plan, and describes the database and fiscal XML folders to be backed up. The constructor lays
 * out every control, and on first show the saved configuration is loaded into them.
 * AtualizarTipoBanco and AtualizarXml enable or disable dependent fields whenever the database
 * type or the XML checkbox changes. LerTela turns the screen into an OpenConfig, which both the
 * connection test and the save path use. Saving validates the input, stores the configuration
 * locally through three services, and only then tries the cloud registration, saving again with
 * the returned status if it succeeds.
 */
using System.Diagnostics;

namespace DalsaBex.App;

public sealed class CadastroOpenForm : Form
{
    /// <summary>
    /// Services are created once per form. _openConfigService holds this dialog's own settings and
    /// protected password, _configService holds the general backup settings that SalvarAsync copies
    /// values into, and _localRepository records a status string next to each saved configuration.
    /// </summary>
    private readonly OpenConfigService _openConfigService = new();
    private readonly OpenCadastroService _cadastroService = new();
    private readonly ConfigService _configService = new();
    private readonly OpenLocalRepository _localRepository = new();
    /// <summary>
    /// Controls are fields so that LerTela, CarregarAsync and the Atualizar methods can read and
    /// toggle them after the constructor has placed them.
    /// </summary>
    private readonly TextBox _txtRazao = new(), _txtCnpj = new();
    private readonly ComboBox _cmbPlano = new(), _cmbBanco = new();
    private readonly TextBox _txtServidor = new(), _txtBanco = new(), _txtUsuario = new(), _txtSenha = new(), _txtArquivoBanco = new(), _txtExecutavel = new();
    private readonly Button _btnArquivoBanco = new(), _btnExecutavel = new();
    private readonly NumericUpDown _numPorta = new(), _numBanco = new(), _numXml = new();
    private readonly CheckBox _chkBackupBanco = new(), _chkXml = new(), _chkSubpastas = new(), _chkNfe = new(), _chkNfce = new(), _chkBackupXml = new();
    private readonly TextBox _txtPastaBackup = new(), _txtPastaXml = new();
    private readonly Button _btnPastaXml = new();
    private readonly Label _lblCompatibilidade = new();

    /// <summary>
    /// Layout is absolute: a running y offset moves down one row at a time, and each row's label
    /// and input are placed at fixed x columns.
    /// </summary>
    public CadastroOpenForm()
    {
        Text = "DalsaBex Open";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(800, 650);
        AutoScroll = true;
        // The content runs past the 650-pixel client height, so this minimum scroll height lets
        // the lower sections and the save buttons be reached by scrolling.
        AutoScrollMinSize = new Size(0, 850);
        MaximizeBox = true;
        MinimizeBox = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        Font = new Font("Segoe UI", 9F);
        // Shrinks the window to fit the current screen with a 40-pixel margin. For example, a
        // 600-pixel-high working area limits Height to 560 and leaves the width unchanged if it
        // already fits.
        Shown += (_, _) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            Size = new Size(Math.Min(Width, area.Width - 40), Math.Min(Height, area.Height - 40));
            CenterToScreen();
        };

        var y = 20;
        Controls.Add(Titulo("DalsaBex Open", 24, y));
        y += 38;
        Controls.Add(Descricao("Cadastre a empresa, escolha o plano e informe onde estão os dados que serão protegidos.", 24, y));
        y += 38;
        Controls.Add(TituloSecao("Dados da empresa", 24, y));
        y += 34;
        AddLabel("Razão Social", 24, y); Configurar(_txtRazao, 150, y - 3, 600); Controls.Add(_txtRazao);
        y += 34;
        AddLabel("CNPJ", 24, y); Configurar(_txtCnpj, 150, y - 3, 220); Controls.Add(_txtCnpj);
        AddLabel("Plano", 410, y); _cmbPlano.SetBounds(465, y - 4, 150, 27); _cmbPlano.DropDownStyle = ComboBoxStyle.DropDownList;
        // The plan is stored as megabytes in LerTela: "1 GB" maps to 1024, and any other selection
        // maps to 500.
        _cmbPlano.Items.AddRange(["500 MB", "1 GB"]); _cmbPlano.SelectedIndex = 0; Controls.Add(_cmbPlano);
        var btnPlanos = new Button { Text = "Ver planos", Left = 625, Top = y - 5, Width = 125, Height = 29 };
        btnPlanos.Click += (_, _) => AbrirUrl("https://cloud.example/planos-cloud.html");
        Controls.Add(btnPlanos);

        y += 45;
        Controls.Add(TituloSecao("Banco de dados", 24, y));
        y += 34;
        AddLabel("Tipo", 24, y); _cmbBanco.SetBounds(150, y - 4, 220, 27); _cmbBanco.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbBanco.Items.AddRange(["MySQL", "MariaDB", "PostgreSQL", "SQL Server", "Firebird", "SQLite", "Access", "Outros"]);
        // SelectedIndex is set before the handler is attached, so no event fires here. The call to
        // AtualizarTipoBanco at the end of the constructor sets the initial field state instead.
        _cmbBanco.SelectedIndex = 0; _cmbBanco.SelectedIndexChanged += (_, _) => AtualizarTipoBanco(); Controls.Add(_cmbBanco);
        y += 34;
        AddLabel("Servidor", 24, y); Configurar(_txtServidor, 150, y - 3, 260); _txtServidor.Text = "localhost"; Controls.Add(_txtServidor);
        // The default of 3306 matches the initial MySQL selection, and AtualizarTipoBanco replaces
        // it whenever the type changes.
        AddLabel("Porta", 440, y); _numPorta.SetBounds(500, y - 4, 100, 27); _numPorta.Minimum = 0; _numPorta.Maximum = 65535; _numPorta.Value = 3306; Controls.Add(_numPorta);
        y += 34;
        AddLabel("Banco / Alias", 24, y); Configurar(_txtBanco, 150, y - 3, 460); Controls.Add(_txtBanco);
        y += 34;
        AddLabel("Usuário", 24, y); Configurar(_txtUsuario, 150, y - 3, 220); Controls.Add(_txtUsuario);
        AddLabel("Senha", 400, y); Configurar(_txtSenha, 465, y - 3, 205); _txtSenha.UseSystemPasswordChar = true; Controls.Add(_txtSenha);
        y += 34;
        AddLabel("Arquivo do banco", 24, y); Configurar(_txtArquivoBanco, 150, y - 3, 500); _txtArquivoBanco.ReadOnly = true; Controls.Add(_txtArquivoBanco);
        _btnArquivoBanco.Text = "Selecionar..."; _btnArquivoBanco.SetBounds(660, y - 5, 90, 29); _btnArquivoBanco.Click += (_, _) => SelecionarArquivoBanco(); Controls.Add(_btnArquivoBanco);
        y += 34;
        AddLabel("Ferramenta", 24, y); Configurar(_txtExecutavel, 150, y - 3, 500); _txtExecutavel.ReadOnly = true; Controls.Add(_txtExecutavel);
        _btnExecutavel.Text = "Selecionar..."; _btnExecutavel.SetBounds(660, y - 5, 90, 29); _btnExecutavel.Click += (_, _) => SelecionarExecutavel(); Controls.Add(_btnExecutavel);
        y += 35;
        var btnTeste = new Button { Text = "Testar conexão", Left = 150, Top = y, Width = 145, Height = 32 };
        btnTeste.Click += async (_, _) => await TestarConexaoAsync(); Controls.Add(btnTeste);
        _lblCompatibilidade.SetBounds(310, y + 5, 440, 40); _lblCompatibilidade.AutoSize = false; Controls.Add(_lblCompatibilidade);
        y += 43;
        _chkBackupBanco.Text = "Realizar backup automático do banco"; _chkBackupBanco.SetBounds(24, y, 300, 25); _chkBackupBanco.Checked = true;
        // The interval box is usable only while the checkbox is both enabled and checked, so it
        // stays greyed out for database types without automatic backup.
        _chkBackupBanco.CheckedChanged += (_, _) => _numBanco.Enabled = _chkBackupBanco.Enabled && _chkBackupBanco.Checked; Controls.Add(_chkBackupBanco);
        // Intervals run from 1 to 168 hours, at most one week. CarregarAsync clamps stored values
        // into the same range before assigning them.
        AddLabel("A cada", 410, y + 3); _numBanco.SetBounds(460, y - 2, 70, 27); _numBanco.Minimum = 1; _numBanco.Maximum = 168; _numBanco.Value = 6; Controls.Add(_numBanco);
        AddLabel("horas", 540, y + 3);
        y += 38;
        AddLabel("Pasta monitorada / destino", 24, y + 3);
        // The folder boxes are read-only, so paths can only change through SelecionarPasta or
        // through values loaded from the saved configuration.
        Configurar(_txtPastaBackup, 210, y, 440); _txtPastaBackup.Text = @"C:\VallaZa\Backup"; _txtPastaBackup.ReadOnly = true; Controls.Add(_txtPastaBackup);
        var btnPasta = new Button { Text = "Selecionar...", Left = 660, Top = y - 2, Width = 90, Height = 29 };
        btnPasta.Click += (_, _) => SelecionarPasta(_txtPastaBackup); Controls.Add(btnPasta);
        y += 34;
        var lblArquivos = Descricao("Arquivos monitorados: ZIP, 7Z, RAR, TAR, TGZ, TAR.GZ, GZ, BZ2, XZ e ZST.", 210, y);
        lblArquivos.ForeColor = Color.DimGray;
        Controls.Add(lblArquivos);

        y += 34;
        Controls.Add(TituloSecao("Arquivos fiscais", 24, y));
        y += 32;
        _chkXml.Text = "Este computador armazena XML de notas fiscais"; _chkXml.SetBounds(24, y, 330, 25);
        _chkXml.CheckedChanged += (_, _) => AtualizarXml(); Controls.Add(_chkXml); y += 32;
        AddLabel("Pasta", 24, y + 3); Configurar(_txtPastaXml, 150, y, 500); _txtPastaXml.ReadOnly = true; Controls.Add(_txtPastaXml);
        _btnPastaXml.Text = "Selecionar..."; _btnPastaXml.SetBounds(660, y - 2, 90, 29); _btnPastaXml.Click += (_, _) => SelecionarPasta(_txtPastaXml); Controls.Add(_btnPastaXml);
        y += 34;
        _chkSubpastas.Text = "Procurar XML também nas subpastas"; _chkSubpastas.SetBounds(150, y, 260, 25); _chkSubpastas.Checked = true; Controls.Add(_chkSubpastas);
        y += 30;
        _chkNfe.Text = "NF-e"; _chkNfe.SetBounds(150, y, 70, 25); _chkNfe.Checked = true; Controls.Add(_chkNfe);
        _chkNfce.Text = "NFC-e"; _chkNfce.SetBounds(230, y, 80, 25); _chkNfce.Checked = true; Controls.Add(_chkNfce);
        _chkBackupXml.Text = "Backup automático dos XML"; _chkBackupXml.SetBounds(350, y, 210, 25); Controls.Add(_chkBackupXml);
        AddLabel("A cada", 565, y + 3); _numXml.SetBounds(615, y - 2, 60, 27); _numXml.Minimum = 1; _numXml.Maximum = 168; _numXml.Value = 12; Controls.Add(_numXml);
        AddLabel("h", 680, y + 3);

        y += 48;
        var btnOk = new Button { Text = "Salvar configuração", Left = 480, Top = y, Width = 165, Height = 38 };
        btnOk.Click += async (_, _) => await SalvarAsync(); Controls.Add(btnOk);
        var btnCancel = new Button { Text = "Cancelar", Left = 655, Top = y, Width = 95, Height = 38 };
        btnCancel.Click += (_, _) => Close(); Controls.Add(btnCancel);

        // This second Shown handler is added after the resize handler, so loading starts once the
        // form is visible and the user sees the empty layout until the saved values arrive.
        Shown += async (_, _) => await CarregarAsync();
        // Applies the enable rules for the default MySQL type and the unchecked XML option,
        // because the initial selections were made before their events were attached.
        AtualizarTipoBanco(); AtualizarXml();
    }

    /// <summary>
    /// With no saved configuration, the constructor defaults stay in place. Otherwise the stored
    /// upper-case type is mapped back to its combo text, and any unknown value falls back to
    /// "MySQL".
    /// </summary>
    private async Task CarregarAsync()
    {
        var c = await _openConfigService.CarregarAsync(); if (c is null) return;
        _txtRazao.Text = c.RazaoSocial; _txtCnpj.Text = c.Cnpj;
        _cmbPlano.SelectedItem = c.PlanoMb == 1024 ? "1 GB" : "500 MB";
        var banco = c.TipoBanco.ToUpperInvariant() switch { "MARIADB" => "MariaDB", "POSTGRESQL" => "PostgreSQL", "SQLSERVER" => "SQL Server", "FIREBIRD" => "Firebird", "SQLITE" => "SQLite", "ACCESS" => "Access", "OUTROS" => "Outros", _ => "MySQL" };
        // Setting SelectedItem or the XML checkbox can fire the change handlers partway through
        // loading. The explicit calls after the assignments make sure the enable rules hold even
        // when a value did not change.
        _cmbBanco.SelectedItem = banco; _txtServidor.Text = c.Servidor; _txtBanco.Text = c.Banco; _txtUsuario.Text = c.Usuario;
        _txtArquivoBanco.Text = c.ArquivoBanco; _txtExecutavel.Text = c.ExecutavelBackup;
        // The stored automatic-backup flag is applied before AtualizarTipoBanco runs, so a type
        // without automatic backup still clears it again.
        _chkBackupBanco.Checked = c.BackupBancoAutomatico; _numBanco.Value = Math.Clamp(c.IntervaloHorasBanco, 1, 168); _txtPastaBackup.Text = c.PastaBackup;
        _chkXml.Checked = c.ArmazenaXml; _txtPastaXml.Text = c.PastaXml; _chkSubpastas.Checked = c.ProcurarXmlSubpastas;
        _chkNfe.Checked = c.IncluirNFe; _chkNfce.Checked = c.IncluirNFCe; _chkBackupXml.Checked = c.BackupXmlAutomatico; _numXml.Value = Math.Clamp(c.IntervaloHorasXml, 1, 168);
        AtualizarTipoBanco(); AtualizarXml();
        _numPorta.Value = Math.Clamp(c.Porta, 0, 65535); // depois de AtualizarTipoBanco, que põe a porta padrão do tipo
    }

    /// <summary>
    /// Builds a new OpenConfig from the current controls. Text fields are trimmed and the CNPJ is
    /// reduced to digits. NormalizarTipo turns the combo text into a key, so "SQL Server" becomes
    /// "SQLSERVER". The typed password is left out and passed separately by the callers.
    /// </summary>
    private OpenConfig LerTela()
    {
        string tipo = NormalizarTipo(_cmbBanco.Text);
        return new OpenConfig
        {
            RazaoSocial = _txtRazao.Text.Trim(),
            Cnpj = OpenConfigService.SomenteDigitos(_txtCnpj.Text),
            PlanoMb = _cmbPlano.Text == "1 GB" ? 1024 : 500,
            TipoBanco = tipo,
            Servidor = _txtServidor.Text.Trim(),
            Porta = (int)_numPorta.Value,
            Banco = _txtBanco.Text.Trim(),
            Usuario = _txtUsuario.Text.Trim(),
            ArquivoBanco = _txtArquivoBanco.Text.Trim(),
            ExecutavelBackup = _txtExecutavel.Text.Trim(),
            BackupBancoAutomatico = _chkBackupBanco.Checked,
            IntervaloHorasBanco = (int)_numBanco.Value,
            PastaBackup = _txtPastaBackup.Text.Trim(),
            ArmazenaXml = _chkXml.Checked,
            PastaXml = _txtPastaXml.Text.Trim(),
            ProcurarXmlSubpastas = _chkSubpastas.Checked,
            IncluirNFe = _chkNfe.Checked,
            IncluirNFCe = _chkNfce.Checked,
            BackupXmlAutomatico = _chkBackupXml.Checked,
            IntervaloHorasXml = (int)_numXml.Value
        };
    }

    /// <summary>
    /// Tests the connection with the on-screen values and only the typed password, without the
    /// stored one. Any exception is shown as a warning, and the wait cursor is always reset in the
    /// finally block.
    /// </summary>
    private async Task TestarConexaoAsync()
    {
        try
        {
            UseWaitCursor = true;
            await DatabaseConnectionTester.TestarAsync(LerTela(), _txtSenha.Text);
            MessageBox.Show("Conexão realizada com sucesso.", "DalsaBex Open", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception erro)
        {
            MessageBox.Show("Não foi possível validar a origem do banco.\r\n\r\n" + erro.Message, "DalsaBex Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// The checks run in this order and stop at the first failure: company name present, CNPJ
    /// exactly 14 digits, backup folder present. The folder is then created if it does not exist
    /// yet.
    /// </summary>
    private async Task SalvarAsync()
    {
        var c = LerTela();
        if (string.IsNullOrWhiteSpace(c.RazaoSocial)) { Avisar("Informe a razão social."); return; }
        if (c.Cnpj.Length != 14) { Avisar("Informe um CNPJ com 14 dígitos."); return; }
        if (string.IsNullOrWhiteSpace(c.PastaBackup)) { Avisar("Informe a pasta monitorada dos backups."); return; }
        Directory.CreateDirectory(c.PastaBackup);
        bool suporta = DatabaseConnectionTester.SuportaBackupAutomatico(c.TipoBanco);
        var anterior = await _openConfigService.CarregarAsync();
        string senha = _txtSenha.Text;
        // When the password box is empty, the previously stored password is decrypted so the
        // connection test can still run. If decryption fails, an empty password is used.
        if (string.IsNullOrEmpty(senha) && anterior is not null)
        {
            try { senha = _openConfigService.DesprotegerSenha(anterior); }
            catch { senha = ""; }
        }

        // The connection is tested only when automatic database backup is requested and supported.
        // A failed test stops the save before anything is written.
        if (c.BackupBancoAutomatico && suporta)
        {
            try { await DatabaseConnectionTester.TestarAsync(c, senha); }
            catch (Exception erro)
            {
                Avisar("A conexão com o banco não foi validada.\r\n\r\n" + erro.Message);
                return;
            }
        }
        if (!suporta) c.BackupBancoAutomatico = false;
        // An empty password box keeps the previously protected password instead of replacing it.
        if (anterior is not null && string.IsNullOrEmpty(_txtSenha.Text)) c.SenhaProtegida = anterior.SenhaProtegida;

        await _openConfigService.SalvarAsync(c, _txtSenha.Text);
        // The local repository is first marked "CONFIGURADO_LOCAL", so the local save stands even
        // if the cloud registration below fails.
        await _localRepository.SalvarAsync(c, "CONFIGURADO_LOCAL");

        // Copies the relevant values into the general configuration. The same
        // BackupBancoAutomatico value drives both the "generate on this computer" flag and the
        // automatic flag, and the XML storage flag drives XML generation.
        var config = await _configService.CarregarAsync();
        config.PastaBackup = c.PastaBackup;
        config.GerarBackupBancoNesteComputador = c.BackupBancoAutomatico;
        config.BackupBancoAutomatico = c.BackupBancoAutomatico;
        config.IntervaloHorasBanco = c.IntervaloHorasBanco;
        config.GerarBackupXmlNesteComputador = c.ArmazenaXml;
        config.BackupXmlAutomatico = c.BackupXmlAutomatico;
        config.CaminhoXmlNfe = c.PastaXml;
        config.IncluirNFe = c.IncluirNFe;
        config.IncluirNFCe = c.IncluirNFCe;
        config.IntervaloHorasXml = c.IntervaloHorasXml;
        await _configService.SalvarAsync(config);

        var resultado = await _cadastroService.CadastrarAsync(c);
        // On failure the form stays open with the local settings already saved, and the user can
        // retry.
        if (!resultado.Ok)
        {
            Avisar("A configuração foi salva neste computador, mas o cadastro na nuvem não foi concluído.\r\n\r\n" + resultado.Erro);
            return;
        }

        c.CadastroEnviadoCloud = true; c.CadastroEnviadoEm = DateTime.Now;
        // Only an "APROVADA" status with a positive limit changes the plan. A limit of at least
        // 1073741824 bytes becomes 1024 MB, so 524288000 bytes becomes 500 MB.
        if (string.Equals(resultado.Status, "APROVADA", StringComparison.OrdinalIgnoreCase) && resultado.LimiteBytes > 0)
            c.PlanoMb = resultado.LimiteBytes >= (1024L * 1024L * 1024L) ? 1024 : 500;
        await _openConfigService.SalvarAsync(c, "");
        // A blank cloud status is recorded and shown as "PENDENTE".
        await _localRepository.SalvarAsync(c, string.IsNullOrWhiteSpace(resultado.Status) ? "PENDENTE" : resultado.Status);
        MessageBox.Show("Cadastro enviado com sucesso.\r\n\r\nStatus da instalação: "
            + (string.IsNullOrWhiteSpace(resultado.Status) ? "PENDENTE" : resultado.Status)
            + "\r\n\r\nAguarde a liberação do acesso pelo suporte VallaZa.", "DalsaBex Open", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // DialogResult OK tells the caller that both the local save and the cloud registration
        // succeeded.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Server-style fields are enabled only for types that are neither file-based nor "OUTROS". The
    /// file picker is enabled only for file-based types, and the tool picker only for supported
    /// types other than SQLite. Unsupported types lose the automatic-backup check and get an orange
    /// explanation instead of the green one.
    /// </summary>
    private void AtualizarTipoBanco()
    {
        string tipo = NormalizarTipo(_cmbBanco.Text);
        bool usaArquivo = DatabaseConnectionTester.UsaArquivoBanco(tipo);
        bool suporta = DatabaseConnectionTester.SuportaBackupAutomatico(tipo);
        _txtServidor.Enabled = !usaArquivo && tipo != "OUTROS"; _numPorta.Enabled = !usaArquivo && tipo != "OUTROS";
        _txtBanco.Enabled = !usaArquivo && tipo != "OUTROS"; _txtUsuario.Enabled = !usaArquivo && tipo != "OUTROS"; _txtSenha.Enabled = !usaArquivo && tipo != "OUTROS";
        _txtArquivoBanco.Enabled = usaArquivo; _btnArquivoBanco.Enabled = usaArquivo; _txtExecutavel.Enabled = suporta && tipo != "SQLITE"; _btnExecutavel.Enabled = suporta && tipo != "SQLITE";
        _chkBackupBanco.Enabled = suporta; _numBanco.Enabled = suporta && _chkBackupBanco.Checked;
        // File-based types force the port to 0. For the other types the port is replaced only when
        // PortaPadrao returns a positive value; otherwise the current port is kept.
        if (usaArquivo) _numPorta.Value = 0; else { int p = DatabaseConnectionTester.PortaPadrao(tipo); if (p > 0) _numPorta.Value = p; }
        if (!suporta) _chkBackupBanco.Checked = false;
        _lblCompatibilidade.Text = suporta ? "Backup automático suportado para este banco." : "Backup automático não disponível: o ERP deverá gerar um arquivo compactado na pasta monitorada.";
        _lblCompatibilidade.ForeColor = suporta ? Color.DarkGreen : Color.DarkOrange;
    }
    /// <summary>
    /// Every XML control follows the main XML checkbox. Turning it off also clears automatic XML
    /// backup, so a saved configuration never asks for XML backup without XML storage.
    /// </summary>
    private void AtualizarXml()
    {
        bool ativo = _chkXml.Checked;
        _txtPastaXml.Enabled = ativo; _btnPastaXml.Enabled = ativo; _chkSubpastas.Enabled = ativo; _chkNfe.Enabled = ativo; _chkNfce.Enabled = ativo; _chkBackupXml.Enabled = ativo; _numXml.Enabled = ativo;
        if (!ativo) _chkBackupXml.Checked = false;
    }
    /// <summary>
    /// The current path is preselected only if the folder still exists, and the text box changes
    /// only when the user confirms.
    /// </summary>
    private void SelecionarPasta(TextBox destino)
    {
        using var dialog = new FolderBrowserDialog { ShowNewFolderButton = true };
        if (Directory.Exists(destino.Text)) dialog.SelectedPath = destino.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK) destino.Text = dialog.SelectedPath;
    }
    private void SelecionarArquivoBanco()
    {
        using var dialog = new OpenFileDialog { Filter = "Bancos de dados|*.db;*.sqlite;*.sqlite3;*.mdb;*.accdb|Todos os arquivos|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK) _txtArquivoBanco.Text = dialog.FileName;
    }
    private void SelecionarExecutavel()
    {
        using var dialog = new OpenFileDialog { Filter = "Executáveis (*.exe)|*.exe" };
        if (dialog.ShowDialog(this) == DialogResult.OK) _txtExecutavel.Text = dialog.FileName;
    }
    /// <summary>
    /// Spaces are removed and the text is upper-cased before matching, and any unrecognised text
    /// becomes "MYSQL". The result is the key used by DatabaseConnectionTester and stored as
    /// TipoBanco.
    /// </summary>
    private static string NormalizarTipo(string texto) => texto.Trim().ToUpperInvariant().Replace(" ", "") switch
    {
        "SQLSERVER" => "SQLSERVER", "POSTGRESQL" => "POSTGRESQL", "MARIADB" => "MARIADB", "FIREBIRD" => "FIREBIRD", "SQLITE" => "SQLITE", "ACCESS" => "ACCESS", "OUTROS" => "OUTROS", _ => "MYSQL"
    };
    private static void Configurar(TextBox t, int l, int top, int w) => t.SetBounds(l, top, w, 25);
    private void AddLabel(string s, int l, int t) => Controls.Add(Descricao(s, l, t));
    private static Label Titulo(string s, int l, int t) => new() { Text = s, Left = l, Top = t, AutoSize = true, Font = new Font("Segoe UI", 18F, FontStyle.Bold) };
    private static Label TituloSecao(string s, int l, int t) => new() { Text = s, Left = l, Top = t, AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
    private static Label Descricao(string s, int l, int t) => new() { Text = s, Left = l, Top = t, AutoSize = true };
    private void Avisar(string s) => MessageBox.Show(s, "DalsaBex Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    /// <summary>
    /// UseShellExecute lets the system's default handler open the address. Any exception while
    /// starting it is ignored, so the dialog is left as it was.
    /// </summary>
    private static void AbrirUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
