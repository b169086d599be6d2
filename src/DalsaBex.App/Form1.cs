/*
 * Runs a tray-resident status window for a backup service: at startup it detects the installation
 * mode, builds a fixed-layout form and tray menu, and then a 5-second timer drives a pipeline of
 * heartbeat, self-update check, screen refresh from the local backup repository, upload and
 * automatic-backup failure checks, service health monitoring and cloud notification polling. Each
 * step throttles itself with its own timestamp field, and some steps also guard against
 * overlapping runs with a boolean flag, because the timer's async handler can start again before
 * the previous run finishes. Several steps write the same status labels in sequence, so within one
 * tick the last writer wins. Closing the window only hides it to the tray; the form really closes
 * only after EncerrarAplicativo or a successfully launched update sets _encerrarAplicativo.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalsaBex.App;

public class Form1 : Form
{
    /// <summary>
    /// Shown in the window title and compared with the server's version in
    /// VerificarAtualizacaoAutomaticaAsync. It must stay parseable by TentarConverterVersao,
    /// otherwise every update check returns false before any comparison.
    /// </summary>
    private const string VersaoApp = "1.4.4";
    /// <summary>
    /// Expected to return a JSON object with a string "versao" and an optional string "url"; any
    /// other shape ends the check with false.
    /// </summary>
    private const string UrlVersao = "https://portal.example/api/versao.php";
    /// <summary>
    /// Fallback download address, used when the version response has no non-blank "url" property.
    /// </summary>
    private const string UrlInstaladorPadrao = "https://site.example/download/DalsaBex_Setup.exe";
    /// <summary>
    /// Minimum gap between non-forced update checks; timer ticks inside this window return false
    /// without touching the network.
    /// </summary>
    private static readonly TimeSpan IntervaloVerificacaoVersao = TimeSpan.FromHours(6);

    /// <summary>
    /// True from the moment a newer version is found until the installer is launched or the attempt
    /// fails. While it is true, every update check returns true, so the tick handler skips all of
    /// its other work.
    /// </summary>
    private bool _atualizacaoEmAndamento = false;
    /// <summary>
    /// Overwritten by every successful version response, even when that version turns out not to be
    /// newer.
    /// </summary>
    private string VersaoAPI = "";
    /// <summary>
    /// MinValue guarantees that the first non-forced check goes ahead.
    /// </summary>
    private DateTime _ultimaVerificacaoVersao = DateTime.MinValue;

    /// <summary>
    /// These services are created once in the constructor and shared by every timer tick and click
    /// handler for the life of the form.
    /// </summary>
    private readonly BackupRepository _repository;
    private readonly CloudApiService _cloudApiService;
    private readonly LocalNotificationService _localNotificationService;
    private readonly HealthMonitorService _healthMonitorService;
    private readonly ModoInstalacaoService _modoInstalacaoService;
    private readonly OpenConfigService _openConfigService;
    /// <summary>
    /// Fixed at construction. In Open mode, titles and menu text change, and backups cannot be
    /// browsed until a company registration exists.
    /// </summary>
    private readonly ModoDalsaBex _modoAtual;

    private readonly Label _lblStatus;

    private readonly Label _lblCnpj;

    private readonly Label _lblPlano;

    private readonly Label _lblEspacoUtilizado;

    private readonly Label _lblEspacoDisponivel;

    private readonly Label _lblPercentualUso;

    private readonly Panel _pnlBarraArmazenamento;

    private readonly Panel _pnlUsado;

    private readonly Panel _pnlLivre;

    private readonly Label _lblPasta;

    private readonly Label _lblUltimoBackup;

    private readonly Label _lblTamanho;

    private readonly Label _lblDataBackup;

    private readonly Label _lblStatusBackup;

    private readonly Button _btnBackups;

    private readonly Button _btnConfiguracoes;

    private readonly Button _btnAbrirPasta;

    private readonly Button _btnAjuda;

    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so the pipeline can write to labels and the
    /// tray icon directly without marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timerAtualizacao;

    private readonly NotifyIcon _notifyIcon;

    private readonly ContextMenuStrip _menuTray;

    /// <summary>
    /// Kept so the tray menu reuses an open log window instead of opening another; reset to null
    /// from the window's FormClosed handler.
    /// </summary>
    private LogForm? _logForm;

    private FusionLogForm? _fusionLogForm;

    private DFeLogForm? _dfeLogForm;

    /// <summary>
    /// While false, FormClosing cancels the close and hides the window to the tray instead.
    /// </summary>
    private bool _encerrarAplicativo;

    /// <summary>
    /// Reentrancy guard for AtualizarTelaAsync, which a slow tick, a button click or the restart
    /// handler may otherwise start twice at once.
    /// </summary>
    private bool _atualizandoTela;

    /// <summary>
    /// Newest backup row seen in this session. AtualizarTelaAsync compares it with the next read to
    /// detect a finished upload, and ConsultarNotificacoesAsync takes the CNPJ from it.
    /// </summary>
    private BackupView? _ultimoBackup;

    /// <summary>
    /// Last cloud storage answer. It stays cached between the 30-minute queries so the bar and
    /// labels can be redrawn on every tick, and it stays null until a query succeeds.
    /// </summary>
    private CloudStorageInfo? _ultimoArmazenamentoCloud;

    /// <summary>
    /// Prevents a second notification query while one is still awaiting the cloud API.
    /// </summary>
    private bool _consultandoNotificacoes;

    /// <summary>
    /// Signature of the automatic-backup failure that was last announced, so the same failure
    /// raises only one balloon.
    /// </summary>
    private string? _ultimaFalhaBackupAvisada;

    /// <summary>
    /// Set while the last read found an automatic-backup failure; it bypasses the 30-second
    /// throttle and makes the next clean read show a recovery balloon.
    /// </summary>
    private bool _haviaFalhaBackup;

    private System.ComponentModel.IContainer? components = null;

    /// <summary>
    /// Compared against DateTime.UtcNow, unlike the two local-time timestamps below it.
    /// </summary>
    private DateTime _ultimaConsultaCloud = DateTime.MinValue;

    /// <summary>
    /// Local-time stamp of the last notification query, used for a 30-minute throttle.
    /// </summary>
    private DateTime _ultimaConsultaNotificacoes = DateTime.MinValue;

    /// <summary>
    /// Local-time stamp of the last read of the automatic-backup state, used for a 30-second
    /// throttle.
    /// </summary>
    private DateTime _ultimaConsultaFalhaBackup = DateTime.MinValue;

    public Form1()
    {
        // InitializeComponent sets a placeholder size and title, so it must run before the
        // ClientSize and Text assignments below that replace them.
        InitializeComponent();

        _repository = new BackupRepository();
        _cloudApiService = new CloudApiService();
        _localNotificationService = new LocalNotificationService();

        _healthMonitorService = new HealthMonitorService();
        _modoInstalacaoService = new ModoInstalacaoService();
        _openConfigService = new OpenConfigService();
        // The detected mode decides the captions and every Open-specific branch for as long as the
        // form exists.
        _modoAtual = _modoInstalacaoService.Detectar();

        Text = _modoAtual == ModoDalsaBex.Open ? $"DalsaBex Open - Versão {VersaoApp}" : $"DalsaBex - Versão {VersaoApp}";

        StartPosition = FormStartPosition.CenterScreen;

        ClientSize = new Size(560, 500);

        MaximizeBox = false;

        FormBorderStyle = FormBorderStyle.FixedSingle;

        Font = new Font("Segoe UI", 9F);

        var titulo = new Label
        {
            Text = _modoAtual == ModoDalsaBex.Open ? "DalsaBex Open" : "DalsaBex",

            AutoSize = true,

            Left = 32,

            Top = 20,

            Font = new Font("Segoe UI", 20, FontStyle.Bold)
        };

        var subtitulo = new Label
        {
            Text = "Backup automático e seguro em nuvem",

            AutoSize = true,

            Left = 34,

            Top = 58
        };

        var lblTituloStatus = new Label
        {
            Text = "Status",

            AutoSize = true,

            Left = 34,

            Top = 100,

            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };

        // MaximumSize makes long status texts wrap within 280 pixels instead of running into the
        // company column at x = 365.
        _lblStatus = new Label
        {
            Text = "Carregando...",

            AutoSize = true,

            Left = 34,

            Top = 123,

            MaximumSize = new Size(280, 40),

            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };

        var lblTituloEmpresa = new Label
        {
            Text = "Empresa",

            AutoSize = true,

            Left = 365,

            Top = 100,

            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };

        _lblCnpj = new Label
        {
            Text = "CNPJ: aguardando identificação",

            AutoSize = true,

            Left = 365,

            Top = 123,

            MaximumSize = new Size(180, 40)
        };
        _lblPlano = new Label
        {
            Text = "Plano: carregando...",

            AutoSize = true,

            Left = 34,

            Top = 165,

            Font = new Font("Segoe UI", 10, FontStyle.Regular)
        };

        _lblEspacoUtilizado = new Label
        {
            Text = "Espaço utilizado: carregando...",

            AutoSize = true,

            Left = 34,

            Top = 195,

            Font = new Font("Segoe UI", 10, FontStyle.Regular)
        };

        // Storage bar: a bordered outer panel that holds a red "used" panel over a green "free"
        // panel. AtualizarBarraArmazenamento recomputes both widths from the outer panel's client
        // width.
        _pnlBarraArmazenamento = new Panel
        {
            Left = 34,

            Top = 222,

            Width = 250,

            Height = 22,

            BorderStyle = BorderStyle.FixedSingle
        };

        // Starts at zero width so the bar reads as empty until cloud data arrives.
        _pnlUsado = new Panel
        {
            Left = 0,

            Top = 0,

            Width = 0,

            Height = 20,

            BackColor = Color.FromArgb(244, 67, 54)
        };

        // Starts across the whole inner area, matching the 0% label.
        _pnlLivre = new Panel
        {
            Left = 0,

            Top = 0,

            Width = 248,

            Height = 20,

            BackColor = Color.FromArgb(40, 167, 69)
        };

        // The free panel is added first and the used panel is then brought to the front, so the
        // red part draws on top wherever the two overlap.
        _pnlBarraArmazenamento.Controls.Add(_pnlLivre);

        _pnlBarraArmazenamento.Controls.Add(_pnlUsado);

        _pnlUsado.BringToFront();

        _lblPercentualUso = new Label
        {
            Text = "0%",

            AutoSize = true,

            Left = 292,

            Top = 223,

            Font = new Font("Segoe UI", 10, FontStyle.Regular)
        };

        _lblEspacoDisponivel = new Label
        {
            Text = "Disponível: carregando...",

            AutoSize = true,

            Left = 365,

            Top = 223
        };

        var lblTituloUltimoBackup = new Label
        {
            Text = "Último backup",

            AutoSize = true,

            Left = 34,

            Top = 285,

            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };

        _lblUltimoBackup = new Label
        {
            Text = "Nenhum backup registrado",

            AutoSize = true,

            Left = 34,

            Top = 308,

            MaximumSize = new Size(315, 35)
        };
        _lblDataBackup = new Label
        {
            Text = "",

            AutoSize = true,

            Left = 34,

            Top = 333
        };

        _lblTamanho = new Label
        {
            Text = "",

            AutoSize = true,

            Left = 34,

            Top = 356
        };

        _lblStatusBackup = new Label
        {
            Text = "",

            AutoSize = true,

            Left = 34,

            Top = 379,

            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };

        var lblTituloPasta = new Label
        {
            Text = "Pasta monitorada",

            AutoSize = true,

            Left = 360,

            Top = 285,

            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };

        // Placeholder folder until AtualizarTelaAsync loads the configuration. AbrirPastaBackup
        // opens whatever path this label holds at that moment.
        _lblPasta = new Label
        {
            Text = @"C:\VallaZa\backup",

            AutoSize = true,

            Left = 360,

            Top = 308,

            MaximumSize = new Size(180, 70)
        };

        _btnBackups = new Button
        {
            Text = "Ver backups",

            Width = 120,

            Height = 38,

            Left = 20,

            Top = 430
        };
        _btnBackups.Click += BtnBackups_Click;

        _btnConfiguracoes = new Button
        {
            Text = "Configurações",

            Width = 120,

            Height = 38,

            Left = 150,

            Top = 430
        };
        _btnConfiguracoes.Click += BtnConfiguracoes_Click;

        _btnAbrirPasta = new Button
        {
            Text = "Abrir pasta",

            Width = 120,

            Height = 38,

            Left = 280,

            Top = 430
        };
        _btnAbrirPasta.Click += BtnAbrirPasta_Click;

        _btnAjuda = new Button
        {
            Text = "Ajuda",

            Width = 120,

            Height = 38,

            Left = 410,

            Top = 430
        };

        _btnAjuda.Click += BtnAjuda_Click;

        Controls.Add(titulo);

        Controls.Add(subtitulo);

        Controls.Add(lblTituloStatus);

        Controls.Add(_lblStatus);

        Controls.Add(lblTituloEmpresa);

        Controls.Add(_lblCnpj);

        Controls.Add(_lblPlano);
        Controls.Add(_lblEspacoUtilizado);
        Controls.Add(_pnlBarraArmazenamento);
        Controls.Add(_lblPercentualUso);
        Controls.Add(_lblEspacoDisponivel);

        Controls.Add(lblTituloUltimoBackup);

        Controls.Add(_lblUltimoBackup);

        Controls.Add(_lblDataBackup);

        Controls.Add(_lblTamanho);

        Controls.Add(_lblStatusBackup);

        Controls.Add(lblTituloPasta);

        Controls.Add(_lblPasta);

        Controls.Add(_btnBackups);

        Controls.Add(_btnConfiguracoes);

        Controls.Add(_btnAbrirPasta);

        Controls.Add(_btnAjuda);

        _menuTray = new ContextMenuStrip();

        // The same window-restore action is reached by this item and by double-clicking the tray
        // icon.
        var menuAbrir = new ToolStripMenuItem(_modoAtual == ModoDalsaBex.Open ? "Abrir DalsaBex Open" : "Abrir DalsaBex");

        menuAbrir.Click += (_, _) => MostrarJanela();

        var menuAbrirPasta = new ToolStripMenuItem("Abrir pasta de backups");

        menuAbrirPasta.Click += (_, _) => AbrirPastaBackup();

        var menuLogTempoReal = new ToolStripMenuItem("Log em tempo real");

        menuLogTempoReal.Click += (_, _) => AbrirLogTempoReal();

        var menuReiniciarServico = new ToolStripMenuItem("Reiniciar Serviço");

        // The async lambda runs as an async void handler; ReiniciarServicoAsync catches its own
        // errors, so none escape to the message loop.
        menuReiniciarServico.Click += (async (_, _) => await ReiniciarServicoAsync(menuReiniciarServico));

        var menuManual = new ToolStripMenuItem("Manual / Ajuda");

        menuManual.Click += (_, _) => AbrirPaginaWeb("https://portal.example/manual-dalsabex.html");

        var separadorTray = new ToolStripSeparator();

        var menuSair = new ToolStripMenuItem("Sair");

        menuSair.Click += (_, _) => EncerrarAplicativo();

        // The order of the Add calls, not the order of the declarations, sets the menu order:
        // open, folder, live log, Fusion log, DF-e log, restart, manual, separator, exit.
        _menuTray.Items.Add(menuAbrir);

        _menuTray.Items.Add(menuAbrirPasta);

        var menuLogFusion = new ToolStripMenuItem("Log Fusion - iFood / 99Food");
        menuLogFusion.Click += (_, _) => AbrirLogFusion();

        _menuTray.Items.Add(menuLogTempoReal);

        _menuTray.Items.Add(menuLogFusion);

        var menuLogDFe = new ToolStripMenuItem("Log DF-e - SEFAZ");

        menuLogDFe.Click += (_, _) => AbrirLogDFe();

        _menuTray.Items.Add(menuLogDFe);
        _menuTray.Items.Add(menuReiniciarServico);

        _menuTray.Items.Add(menuManual);

        _menuTray.Items.Add(separadorTray);

        _menuTray.Items.Add(menuSair);

        _notifyIcon = new NotifyIcon();

        _notifyIcon.Text = "DalsaBex";

        // ExtractAssociatedIcon can return null, in which case the generic application icon is
        // used.
        var appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        _notifyIcon.Icon = appIcon ?? SystemIcons.Application;

        // The icon becomes visible at construction, so it already shows in the tray before
        // InicializarAsync decides whether the window is shown.
        _notifyIcon.Visible = true;

        _notifyIcon.ContextMenuStrip = _menuTray;

        _notifyIcon.DoubleClick += (_, _) => MostrarJanela();

        _timerAtualizacao = new System.Windows.Forms.Timer();

        _timerAtualizacao.Interval = 5000;

        // Tick pipeline. Because the handler is async, the timer does not wait for it, and a run
        // longer than 5 seconds overlaps the next tick; the guards and throttles in each step keep
        // that safe.
        _timerAtualizacao.Tick += (async (_, _) =>

        {
            // The heartbeat goes first, so the app is reported alive even on ticks that stop at
            // the update check.
            await _healthMonitorService.RegistrarHeartbeatAppAsync();
            // True means an installer is being downloaded or has been launched, so the rest of the
            // tick is skipped.
            if (await VerificarAtualizacaoAutomaticaAsync())
            {
                return;
            }

            // The order matters: the screen refresh sets _ultimoBackup, which the notification
            // query needs for its CNPJ, and the failure checks run afterwards so their warning
            // texts overwrite the generic status.
            await AtualizarTelaAsync();
            await AvaliarFalhaUploadLocalAsync();
            await AvaliarFalhaBackupAutomaticoAsync();

            // Depois da atualização da tela, que não deve esconder a falha do serviço.
            await MonitorarSaudeServiceAsync();

            await ConsultarNotificacoesAsync();
        });

        FormClosing += Form1_FormClosing;

        Resize += Form1_Resize;
    }

    /// <summary>
    /// First full pass, called after construction. It decides whether the window starts visible,
    /// runs every pipeline step once with its throttle forced, and starts the timer only at the
    /// end, so no tick can overlap this pass. If an update is launched here, it returns and the
    /// timer is never started.
    /// </summary>
    internal async Task InicializarAsync()
    {
        // Open mode with no saved registration: the window opens with registration prompts. In
        // every other case the app starts hidden in the tray.
        if (_modoAtual == ModoDalsaBex.Open && !_openConfigService.Existe)
        {
            MostrarJanela();
            _lblStatus.Text = "Cadastro necessário";
            _lblCnpj.Text = "CNPJ: não cadastrado";
            _lblPlano.Text = "Plano: selecione no cadastro";
            _btnConfiguracoes.Text = "Cadastrar empresa";
        }
        else
        {
            OcultarNaBandeja();
        }

        await _healthMonitorService.RegistrarHeartbeatAppAsync();

        // Forced, so the 6-hour throttle is ignored at startup.
        if (await VerificarAtualizacaoAutomaticaAsync(true))
        {
            return;
        }

        await AtualizarTelaAsync(true);

        // "ABERTURA" is the startup trigger; it has no effect unless the forced refresh above
        // filled the cloud storage cache.
        await AvaliarNotificacaoEspacoLocalAsync("ABERTURA", null);
        await AvaliarFalhaUploadLocalAsync();
        // Forced so the automatic-backup state is read at startup regardless of the 30-second
        // throttle.
        await AvaliarFalhaBackupAutomaticoAsync(true);

        await MonitorarSaudeServiceAsync();

        await ConsultarNotificacoesAsync(true);
        _timerAtualizacao.Start();
    }

    /// <summary>
    /// Returns true only while an update is in progress or after the installer has been launched;
    /// every other outcome, including any exception, returns false so callers carry on with their
    /// normal work.
    /// </summary>
    private async Task<bool> VerificarAtualizacaoAutomaticaAsync(bool forcar = false)
    {
        if (_atualizacaoEmAndamento)
        {
            return true;
        }

        // Example: after a check at 08:00, a tick at 13:59 is 5 h 59 min later, which is under 6
        // h, so the method returns false without any request.
        if (!forcar && DateTime.Now - _ultimaVerificacaoVersao < IntervaloVerificacaoVersao)
        {
            return false;
        }
        // The timestamp is set before the request, so an unreachable server is tried again only
        // after another 6 hours.
        _ultimaVerificacaoVersao = DateTime.Now;


        try
        {
            // One client with a 20-second timeout serves both the version request and the
            // installer download.
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20)
            };


            var resposta = await http.GetStringAsync(UrlVersao);
            using var doc = JsonDocument.Parse(resposta);
            var root = doc.RootElement;


            if (!root.TryGetProperty("versao", out var versaoElement))
            {
                return false;
            }


            // A "versao" value that is not a JSON string makes GetString throw, which the final
            // catch turns into false.
            VersaoAPI = versaoElement.GetString()?.Trim() ?? "";


            if (string.IsNullOrWhiteSpace(VersaoAPI))
            {
                return false;
            }


            // A non-blank "url" from the server replaces the fallback download address, after
            // trimming.
            var urlInstalador = UrlInstaladorPadrao;
            if (root.TryGetProperty("url", out var urlElement))
            {
                var url = urlElement.GetString();
                if (!string.IsNullOrWhiteSpace(url))
                {
                    urlInstalador = url.Trim();
                }
            }


            // Both versions must parse. A value such as "1.5.0-beta" fails and ends the check
            // quietly.
            if (!TentarConverterVersao(VersaoApp, out var versaoAtual) ||
                !TentarConverterVersao(VersaoAPI, out var versaoNova))
            {
                return false;
            }


            // Version compares each numeric part, so a server "1.4.10" is newer than "1.4.4" even
            // though it would sort lower as text.
            if (versaoNova <= versaoAtual)
            {
                return false;
            }

            // The flag is set and the timer stopped before the long download, so later ticks can
            // neither start a second update nor run the other steps meanwhile.
            _atualizacaoEmAndamento = true;

            _timerAtualizacao.Stop();

            _notifyIcon.BalloonTipTitle = "DalsaBex";
            _notifyIcon.BalloonTipText = $"Nova versão {VersaoAPI} encontrada. Atualizando automaticamente...";
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(5000);


            // Fixed path under the user's temp folder; any earlier copy is removed before the new
            // download is written.
            var pastaAtualizacao = Path.Combine(Path.GetTempPath(), "DalsaBex", "Atualizacao");
            Directory.CreateDirectory(pastaAtualizacao);
            var arquivoInstalador = Path.Combine(pastaAtualizacao, "DalsaBex_Setup.exe");
            if (File.Exists(arquivoInstalador))
            {
                File.Delete(arquivoInstalador);
            }


            // ResponseHeadersRead streams the body straight to disk instead of buffering it in
            // memory. A non-success status throws into the final catch, which restarts the timer.
            using var respostaInstalador = await http.GetAsync(urlInstalador, HttpCompletionOption.ResponseHeadersRead);
            respostaInstalador.EnsureSuccessStatusCode();
            using (var destino = new FileStream(arquivoInstalador, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await respostaInstalador.Content.CopyToAsync(destino);
            }


            // A rejected file is deleted on a best-effort basis, and normal ticking resumes.
            if (!ValidarExecutavelBaixado(arquivoInstalador))
            {
                try
                {
                    File.Delete(arquivoInstalador);
                }
                catch
                {
                }
                _atualizacaoEmAndamento = false;
                _timerAtualizacao.Start();
                return false;
            }


            // Launched elevated through the shell with silent-install switches. Declining the
            // elevation prompt throws a Win32Exception, which the first catch handles.
            var processo = Process.Start(new ProcessStartInfo
            {
                FileName = arquivoInstalador,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = pastaAtualizacao
            });


            // No process object means nothing was started, so the attempt is abandoned like a
            // failure.
            if (processo == null)
            {
                _atualizacaoEmAndamento = false;
                _timerAtualizacao.Start();
                return false;
            }


            // Setting this flag lets FormClosing allow the close; the tray icon is hidden at once.
            _encerrarAplicativo = true;
            _notifyIcon.Visible = false;


            // BeginInvoke queues the exit so this method can first return true and the current
            // tick can stop; Environment.Exit is the fallback if Application.Exit throws.
            BeginInvoke(() =>
            {
                try
                {
                    Application.Exit();
                }
                catch
                {
                    Environment.Exit(0);
                }
            });


            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223, the same code that ReiniciarServicoAsync reports as a cancelled
            // restart, arrives here when the elevated launch is declined. Normal ticking then
            // resumes, and the next check waits out the full 6 hours.
            _atualizacaoEmAndamento = false;
            _timerAtualizacao.Start();
            return false;
        }
        catch
        {
            // O timer só foi parado se a versão nova foi encontrada.
            if (_atualizacaoEmAndamento)
            {
                _timerAtualizacao.Start();
            }

            _atualizacaoEmAndamento = false;
            return false;
        }
    }

    /// <summary>
    /// Trims the text and strips one leading "v" or "V", so " v1.4.4 " parses as 1.4.4 and null
    /// becomes an empty string that fails. Version.TryParse needs two to four numeric parts, so "2"
    /// alone fails.
    /// </summary>
    private static bool TentarConverterVersao(string texto, out Version versao)
    {
        texto = (texto ?? "").Trim();


        if (texto.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            texto = texto.Substring(1);
        }


        return Version.TryParse(texto, out versao);
    }

    /// <summary>
    /// Accepts the download only if three checks pass in order: the file exists, it has at least
    /// 100000 bytes, and it starts with the 'M','Z' header bytes. It must also pass
    /// AssinaturaDigital.ValidaDoMesmoEditor against the running executable. Any exception counts
    /// as rejection.
    /// </summary>
    private static bool ValidarExecutavelBaixado(string caminho)
    {
        try
        {
            if (!File.Exists(caminho))
            {
                return false;
            }

            var info = new FileInfo(caminho);
            // Small downloads, such as a text error response saved under the installer's name, are
            // rejected before the file is opened.
            if (info.Length < 100000)
            {
                return false;
            }

            using var stream = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Because && short-circuits, the signature comparison runs only after both header
            // bytes match.
            return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z' &&
                   AssinaturaDigital.ValidaDoMesmoEditor(caminho, Application.ExecutablePath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns the health monitor's result into UI. Recovery gets a single info balloon. An unhealthy
    /// result updates the labels on every call and adds a balloon plus a desktop file only when
    /// DeveAvisar is set. Exceptions are swallowed so the tick continues.
    /// </summary>
    private async Task MonitorarSaudeServiceAsync()
    {
        try
        {
            var resultado = await _healthMonitorService.VerificarServiceAsync();

            // On recovery, the labels are left as the earlier steps of this tick set them.
            if (resultado.Restabelecido)
            {
                _notifyIcon.BalloonTipTitle = "DalsaBex";
                _notifyIcon.BalloonTipText = "O serviço de backup voltou a responder normalmente.";
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                _notifyIcon.ShowBalloonTip(6000);
                return;
            }

            // Enquanto o serviço não responde, a cada verificação (e não só no aviso).
            if (!resultado.Saudavel)
            {
                _lblStatus.Text = "BACKUP INTERROMPIDO";
                _lblStatusBackup.Text = "Serviço DalsaBex não está respondendo.";
                AtualizarTooltip("DalsaBex - BACKUP INTERROMPIDO");
            }

            // Past this point the service is unhealthy and the monitor asked for a warning.
            if (resultado.Saudavel || !resultado.DeveAvisar)
            {
                return;
            }

            // The suffix is chosen by priority: a restart request first, then a failed restart
            // attempt, otherwise the generic "will keep trying" text.
            var complementoRecuperacao = resultado.ReinicioSolicitado
                ? " O DalsaBex solicitou a reinicialização automática do serviço."
                : resultado.TentouReiniciar
                    ? " Não foi possível reiniciar o serviço automaticamente. Reinicie o computador ou entre em contato com o suporte VallaZa."
                    : " O DalsaBex continuará verificando e tentará a recuperação automaticamente.";

            _notifyIcon.BalloonTipTitle = "DalsaBex - BACKUP INTERROMPIDO";
            _notifyIcon.BalloonTipText = "O serviço responsável pelo backup automático não está funcionando. Enquanto esta falha continuar, novos backups NÃO serão enviados para a nuvem." + complementoRecuperacao;
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Error;
            _notifyIcon.ShowBalloonTip(12000);

            // The same text that went into the balloon is written to the desktop file.
            CriarOuAtualizarAvisoCriticoDesktop("BACKUP INTERROMPIDO", _notifyIcon.BalloonTipText);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes a fixed-name text file to the user's desktop, falling back to the common desktop and
    /// then to a hard-coded public desktop path. Since the name never changes, each new critical
    /// alert overwrites the previous one, leaving a single file with the latest message and time.
    /// </summary>
    private static void CriarOuAtualizarAvisoCriticoDesktop(string titulo, string mensagem)
    {
        try
        {
            var pastaDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            if (string.IsNullOrWhiteSpace(pastaDesktop))
            {
                pastaDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            }

            if (string.IsNullOrWhiteSpace(pastaDesktop))
            {
                pastaDesktop = @"C:\Users\Public\Desktop";
            }

            // CreateDirectory is a no-op when the folder exists, and it lets the hard-coded
            // fallback work even when that folder is missing.
            Directory.CreateDirectory(pastaDesktop);

            var arquivo = Path.Combine(
                pastaDesktop,
                "ATENCAO - DalsaBex - CHAME O SUPORTE.txt");

            var conteudo =
                "============================================================" + Environment.NewLine +
                "              ATENÇÃO - DALSABEX" + Environment.NewLine +
                "============================================================" + Environment.NewLine + Environment.NewLine +
                titulo + Environment.NewLine + Environment.NewLine +
                mensagem + Environment.NewLine + Environment.NewLine +
                "Foi identificado um problema importante no DalsaBex." + Environment.NewLine +
                "Entre em contato com o suporte VallaZa para verificação." + Environment.NewLine + Environment.NewLine +
                "Data/hora do aviso: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");

            File.WriteAllText(arquivo, conteudo, System.Text.Encoding.UTF8);
        }
        catch
        {
            // Não impedir o funcionamento do tray em caso de falha no desktop.
        }
    }

    /// <summary>
    /// Refreshes the main labels from the configuration, the Open registration and the local
    /// repository, and asks the cloud for storage data at most every 30 minutes unless forced or a
    /// new upload is detected. Each early return leaves the window in a defined state, and the
    /// finally block always releases the guard.
    /// </summary>
    private async Task AtualizarTelaAsync(bool forcarCloud = false)
    {
        if (_atualizandoTela)
        {
            return;
        }

        _atualizandoTela = true;

        try
        {
            // The configuration is reloaded on every refresh, so folder changes made elsewhere
            // show up within one tick.
            var configService = new ConfigService();
            var config = await configService.CarregarAsync();
            _lblPasta.Text = config.PastaBackup;

            OpenConfig? openConfig = null;
            if (_modoAtual == ModoDalsaBex.Open)
            {
                openConfig = await _openConfigService.CarregarAsync();

                // Without a registration, the backups button is disabled and the method returns
                // before reading the repository.
                if (openConfig == null)
                {
                    _lblStatus.Text = "Cadastro necessário";
                    _lblCnpj.Text = "CNPJ: não cadastrado";
                    _lblPlano.Text = "Plano: não selecionado";
                    _lblPasta.Text = @"C:\VallaZa\backup";
                    _btnConfiguracoes.Text = "Cadastrar empresa";
                    _btnBackups.Enabled = false;
                    AtualizarTooltip("DalsaBex Open - cadastro necessário");
                    return;
                }

                _btnBackups.Enabled = true;
                _btnConfiguracoes.Text = "Configuração Open";
                _lblCnpj.Text = "CNPJ: " + FormatarCnpj(openConfig.Cnpj);
                // Exactly 1024 shows 1 GB; every other value, including zero, is shown as the 500
                // MB plan.
                _lblPlano.Text = openConfig.PlanoMb == 1024
                    ? "Plano solicitado: 1 GB"
                    : "Plano solicitado: 500 MB";
            }

            // Before the service has created its database there is nothing to read, so the backup
            // labels are cleared.
            if (!_repository.BancoExiste())
            {
                _lblStatus.Text = "Serviço ainda não inicializado";
                // The CNPJ is replaced only when it did not already come from an Open
                // registration.
                if (_modoAtual != ModoDalsaBex.Open || openConfig == null)
                {
                    _lblCnpj.Text = "CNPJ: não identificado";
                }

                _lblUltimoBackup.Text = "Nenhum backup registrado";
                _lblDataBackup.Text = "";
                _lblTamanho.Text = "";
                _lblStatusBackup.Text = "";

                AtualizarTooltip("DalsaBex - aguardando serviço");
                return;
            }

            // Both reads run on every refresh; empresaAtual is a nullable value, and its CNPJ is
            // used only when present and non-blank.
            var backup = await _repository.ObterUltimoBackupAsync();
            var empresaAtual = await _repository.ObterEmpresaAtualAsync();

            if (_modoAtual != ModoDalsaBex.Open && empresaAtual.HasValue && !string.IsNullOrWhiteSpace(empresaAtual.Value.Cnpj))
            {
                _lblCnpj.Text = "CNPJ: " + FormatarCnpj(empresaAtual.Value.Cnpj);
            }

            // The pending count is read before the no-backup return, although only the later
            // status text uses it.
            var pendentes = await _repository.ObterQuantidadePendenteAsync();

            // No backup row yet: the status shows that it is waiting, and the cloud section is
            // left as it was.
            if (backup == null)
            {
                _lblStatus.Text = "Aguardando primeiro backup";
                if (_modoAtual != ModoDalsaBex.Open || openConfig == null)
                {
                    if (!empresaAtual.HasValue || string.IsNullOrWhiteSpace(empresaAtual.Value.Cnpj))
                    {
                        _lblCnpj.Text = "CNPJ: não identificado";
                    }
                }

                _lblUltimoBackup.Text = "Nenhum backup registrado";

                AtualizarTooltip("DalsaBex - aguardando backup");
                return;
            }

            // True only when a backup was already seen in this session, the newest row differs in
            // name or status, and it is now "ENVIADO". Example: "a.zip" moving from "PENDENTE" to
            // "ENVIADO" gives true; the first refresh after startup gives false because
            // _ultimoBackup is still null.
            var novoUploadConcluido = _ultimoBackup != null &&
                        (!string.Equals(_ultimoBackup.NomeArquivo, backup.NomeArquivo, StringComparison.OrdinalIgnoreCase) ||
                         !string.Equals(_ultimoBackup.Status, backup.Status, StringComparison.OrdinalIgnoreCase)) &&
                        string.Equals(backup.Status, "ENVIADO", StringComparison.OrdinalIgnoreCase);

            // Stored only after the comparison above, so the next refresh compares against this
            // row.
            _ultimoBackup = backup;

            // The backup row's CNPJ wins over the repository value and the Open registration shown
            // earlier.
            _lblCnpj.Text = "CNPJ: " + FormatarCnpj(backup.Cnpj);

            _lblUltimoBackup.Text = backup.NomeArquivo;
            _lblDataBackup.Text = $"Criado em: {backup.CriadoEm:dd/MM/yyyy HH:mm:ss}";
            _lblTamanho.Text = $"Tamanho: {backup.TamanhoMb:N2} MB";
            _lblStatusBackup.Text = $"Status: {backup.Status}";

            if (pendentes == 0)
            {
                _lblStatus.Text = "Sincronizado com DalsaBex";
                AtualizarTooltip("DalsaBex - Sincronizado");
            }
            else
            {
                // Exactly one pending backup uses the singular text; 3 gives "3 backups aguardando
                // sincronização".
                _lblStatus.Text = pendentes == 1
                    ? "1 backup aguardando sincronização"
                    : $"{pendentes} backups aguardando sincronização";

                AtualizarTooltip($"DalsaBex - {pendentes} pendente(s)");
            }

            // The cloud is queried when forced, right after a detected upload, or once 30 minutes
            // have passed.
            var consultaDue = forcarCloud || novoUploadConcluido || (DateTime.UtcNow - _ultimaConsultaCloud) >= TimeSpan.FromMinutes(30);

            if (consultaDue)
            {
                // Stamped before the call, so a failing query is not retried on every 5-second
                // tick.
                _ultimaConsultaCloud = DateTime.UtcNow;

                try
                {
                    // If the call throws, the assignment never happens and the previous cached
                    // value stays. Plan permissions and the space warning run only after a
                    // successful answer.
                    _ultimoArmazenamentoCloud = await _cloudApiService.ListarBackupsAsync(backup.Cnpj, true);
                    await AplicarPermissoesPlanoAsync(_ultimoArmazenamentoCloud);
                    if (novoUploadConcluido)
                    {
                        // The reference combines the file name with its round-trip creation
                        // timestamp, separated by '|'.
                        await AvaliarNotificacaoEspacoLocalAsync(
                            "UPLOAD",
                            backup.NomeArquivo + "|" + backup.CriadoEm.ToString("O"));
                    }
                }
                catch
                {
                }
            }

            // Runs on every refresh, even without a query, so the bar is redrawn from the cache; a
            // null cache shows "indisponível".
            AtualizarArmazenamento(_ultimoArmazenamentoCloud);
        }
        catch (Exception ex)
        {
            // Any failure outside the cloud block, including a configuration or repository error,
            // ends up here with its message shown.
            _lblStatus.Text = "Erro ao consultar serviço";
            _lblStatusBackup.Text = ex.Message;

            AtualizarTooltip("DalsaBex - erro");
        }
        finally
        {
            _atualizandoTela = false;
        }
    }

    /// <summary>
    /// For a "GRATUITO" plan (trimmed, any case), both XML backup options are switched off in the
    /// saved configuration. Other plans are left alone, and the configuration is saved only when at
    /// least one option was on, so repeated queries don't rewrite it.
    /// </summary>
    private async Task AplicarPermissoesPlanoAsync(CloudStorageInfo? armazenamento)
    {
        if (armazenamento == null)
        {
            return;
        }

        var plano = (armazenamento.Plano ?? string.Empty).Trim();
        if (!string.Equals(plano, "GRATUITO", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var configService = new ConfigService();
        var config = await configService.CarregarAsync();

        var precisaAlterar = config.GerarBackupXmlNesteComputador || config.BackupXmlAutomatico;
        if (!precisaAlterar)
        {
            return;
        }

        config.GerarBackupXmlNesteComputador = false;
        config.BackupXmlAutomatico = false;
        await configService.SalvarAsync(config);
    }

    private async Task AvaliarNotificacaoEspacoLocalAsync(string gatilho, string? referencia)
    {
        // Without cached cloud data there is nothing to measure, so the startup call does nothing
        // if the forced cloud query failed.
        if (_ultimoArmazenamentoCloud == null)
        {
            return;
        }

        try
        {
            var notificacao = await _localNotificationService.AvaliarEspacoAsync(_ultimoArmazenamentoCloud, gatilho, referencia);
            if (notificacao == null)
            {
                return;
            }

            _notifyIcon.BalloonTipTitle = notificacao.Titulo;
            _notifyIcon.BalloonTipText = notificacao.Mensagem;
            // Only the exact text "CRITICO" gets the error icon and 12 seconds; every other level
            // gets a warning for 9 seconds.
            _notifyIcon.BalloonTipIcon = notificacao.Nivel == "CRITICO"
                ? ToolTipIcon.Error
                : ToolTipIcon.Warning;
            _notifyIcon.ShowBalloonTip(notificacao.Nivel == "CRITICO" ? 12000 : 9000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on every tick. It passes the pending count, the newest file name (empty when there is
    /// none) and a 3-minute threshold to the notification service, which decides whether a warning
    /// is due; errors are ignored.
    /// </summary>
    private async Task AvaliarFalhaUploadLocalAsync()
    {
        try
        {
            if (!_repository.BancoExiste())
            {
                return;
            }

            var pendentes = await _repository.ObterQuantidadePendenteAsync();
            var ultimoBackup = await _repository.ObterUltimoBackupAsync();

            var notificacao = await _localNotificationService.AvaliarBackupPendenteAsync(
                pendentes,
                ultimoBackup?.NomeArquivo ?? "",
                TimeSpan.FromMinutes(3));

            if (notificacao == null)
            {
                return;
            }

            _notifyIcon.BalloonTipTitle = notificacao.Titulo;
            _notifyIcon.BalloonTipText = notificacao.Mensagem;
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
            _notifyIcon.ShowBalloonTip(10000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the service's automatic-backup state for the 'BANCO' row straight from its SQLite file
    /// under the common application data folder. It raises a balloon once for each distinct
    /// failure, and once more when the failure clears.
    /// </summary>
    private async Task AvaliarFalhaBackupAutomaticoAsync(bool forcar = false)
    {
        // Com falha conhecida, confere a cada atualização: a tela volta o status a cada 5 s.
        if (!forcar && !_haviaFalhaBackup && DateTime.Now - _ultimaConsultaFalhaBackup < TimeSpan.FromSeconds(30))
        {
            return;
        }

        // The stamp is set before the read, so a missing file or a failed read still waits 30
        // seconds unless a failure is known.
        _ultimaConsultaFalhaBackup = DateTime.Now;

        try
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var caminhoBanco = Path.Combine(
                commonAppData,
                "VallaZa",
                "DalsaBex",
                "dalsabex.db");

            if (!File.Exists(caminhoBanco))
            {
                return;
            }

            // Mode=ReadOnly opens the shared database without any ability to change it.
            using var connection = new SqliteConnection($"Data Source={caminhoBanco};Mode=ReadOnly");
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT
    UltimaTentativaEm,
    UltimoSucessoEm,
    UltimoErro
FROM AutoBackupEstado
WHERE Tipo = 'BANCO'
LIMIT 1;";

            using var reader = await command.ExecuteReaderAsync();

            // No 'BANCO' row yet counts as no information; the known-failure state is left
            // unchanged.
            if (!await reader.ReadAsync())
            {
                return;
            }

            DateTime? ultimaTentativa = null;
            DateTime? ultimoSucesso = null;
            var erro = "";

            // The dates are stored as text and parsed with the current culture; a value that
            // doesn't parse is treated as absent.
            if (!reader.IsDBNull(0) &&
                DateTime.TryParse(reader.GetString(0), out var tentativa))
            {
                ultimaTentativa = tentativa;
            }

            if (!reader.IsDBNull(1) &&
                DateTime.TryParse(reader.GetString(1), out var sucesso))
            {
                ultimoSucesso = sucesso;
            }

            if (!reader.IsDBNull(2))
            {
                erro = reader.GetString(2).Trim();
            }

            // A failure needs error text, a known attempt time, and either no success or an
            // attempt later than the last success. Example: attempt 10:05, success 10:00, error
            // "timeout" means failure; a success at 10:06 clears it even if the error text
            // remains.
            var falhaAtual =
                !string.IsNullOrWhiteSpace(erro) &&
                ultimaTentativa.HasValue &&
                (!ultimoSucesso.HasValue || ultimaTentativa.Value > ultimoSucesso.Value);

            if (!falhaAtual)
            {
                // Only the change from failing to healthy raises the recovery balloon; ordinary
                // healthy reads stay silent.
                if (_haviaFalhaBackup)
                {
                    _haviaFalhaBackup = false;
                    _ultimaFalhaBackupAvisada = null;

                    _notifyIcon.BalloonTipTitle = "DalsaBex";
                    _notifyIcon.BalloonTipText = "O backup automático voltou a funcionar normalmente.";
                    _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                    _notifyIcon.ShowBalloonTip(7000);
                }

                return;
            }

            // The labels are rewritten on every failing read because the screen refresh puts its
            // own status back each tick.
            _haviaFalhaBackup = true;

            _lblStatus.Text = "ATENÇÃO NECESSÁRIA";
            _lblStatusBackup.Text = "Falha no backup automático. Consulte o log.";
            AtualizarTooltip("DalsaBex - falha no backup automático");

            // The signature joins the attempt time and the error, so a new failed attempt alerts
            // again even with the same message, while re-reading the same row does not.
            var assinaturaFalha =
                $"{ultimaTentativa!.Value:O}|{erro}";

            if (string.Equals(
                _ultimaFalhaBackupAvisada,
                assinaturaFalha,
                StringComparison.Ordinal))
            {
                return;
            }

            _ultimaFalhaBackupAvisada = assinaturaFalha;

            // Errors longer than 220 characters are cut and followed by "...", so a 300-character
            // error becomes 223 characters.
            var erroCurto = erro.Length > 220
                ? string.Concat(erro.AsSpan(0, 220), "...")
                : erro;

            _notifyIcon.BalloonTipTitle = "DalsaBex - FALHA NO BACKUP";
            _notifyIcon.BalloonTipText =
                "Não foi possível concluir o backup automático do banco." +
                Environment.NewLine +
                "Nova tentativa será realizada automaticamente." +
                Environment.NewLine +
                erroCurto;
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Error;
            _notifyIcon.ShowBalloonTip(12000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fetches cloud notifications at most every 30 minutes unless forced. It needs the CNPJ of the
    /// last backup seen, so it does nothing until the screen refresh has found one.
    /// </summary>
    private async Task ConsultarNotificacoesAsync(bool forcar = false)
    {
        if (_consultandoNotificacoes)
        {
            return;
        }

        if (!forcar && DateTime.Now - _ultimaConsultaNotificacoes < TimeSpan.FromMinutes(30))
        {
            return;
        }

        if (_ultimoBackup == null || string.IsNullOrWhiteSpace(_ultimoBackup.Cnpj))
        {
            return;
        }

        _consultandoNotificacoes = true;

        try
        {
            // The stamp is set before the request, so a failed query also waits the full 30
            // minutes.
            _ultimaConsultaNotificacoes = DateTime.Now;
            var notificacoes = await _cloudApiService.ListarNotificacoesAsync(_ultimoBackup.Cnpj);

            // Notifications are shown one after another. An exception from one stops the loop, and
            // the rest stay unmarked for the next query.
            foreach (var notificacao in notificacoes)
            {
                await ExibirNotificacaoAsync(notificacao);
            }
        }
        catch
        {
        }
        finally
        {
            _consultandoNotificacoes = false;
        }
    }

    /// <summary>
    /// Shows one notification with an icon and duration chosen by level, writes the desktop file
    /// for critical ones, and then marks it read.
    /// </summary>
    private async Task ExibirNotificacaoAsync(CloudNotification notificacao)
    {
        // A null level becomes "INFO", and the text is trimmed and upper-cased, so " critico "
        // matches CRITICO; unknown levels fall to the 6-second info case.
        var nivel = (notificacao.Nivel ?? "INFO").Trim().ToUpperInvariant();
        var titulo = string.IsNullOrWhiteSpace(notificacao.Titulo) ? "DalsaBex" : notificacao.Titulo.Trim();
        var mensagem = notificacao.Mensagem?.Trim() ?? "";

        switch (nivel)
        {
            case "CRITICO":
                _notifyIcon.BalloonTipTitle = titulo;
                _notifyIcon.BalloonTipText = mensagem;
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Error;
                _notifyIcon.ShowBalloonTip(12000);
                CriarOuAtualizarAvisoCriticoDesktop(titulo, mensagem);
                break;
            case "IMPORTANTE":
                _notifyIcon.BalloonTipTitle = titulo;
                _notifyIcon.BalloonTipText = mensagem;
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
                _notifyIcon.ShowBalloonTip(10000);
                break;
            case "ATENCAO":
                _notifyIcon.BalloonTipTitle = titulo;
                _notifyIcon.BalloonTipText = mensagem;
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
                _notifyIcon.ShowBalloonTip(8000);
                break;
            default:
                _notifyIcon.BalloonTipTitle = titulo;
                _notifyIcon.BalloonTipText = mensagem;
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                _notifyIcon.ShowBalloonTip(6000);
                break;
        }

        // Marked read only after it has been shown; _ultimoBackup was checked non-null by
        // ConsultarNotificacoesAsync before the loop.
        await _cloudApiService.MarcarNotificacaoLidaAsync(_ultimoBackup!.Cnpj, notificacao.Id);
    }

    /// <summary>
    /// Null cloud data shows "indisponível" texts and an empty bar.
    /// </summary>
    private void AtualizarArmazenamento(CloudStorageInfo? armazenamento)
    {
        if (armazenamento == null)
        {
            _lblPlano.Text = "Plano: informação indisponível";
            _lblEspacoUtilizado.Text = "Espaço utilizado: indisponível";
            _lblEspacoDisponivel.Text = "";
            _lblPercentualUso.Text = "--";
            AtualizarBarraArmazenamento(0);
            return;
        }

        var plano = string.IsNullOrWhiteSpace(armazenamento.Plano)
            ? "NÃO INFORMADO"
            : armazenamento.Plano;

        // Example: plan "PREMIUM" with a limit of 1073741824 bytes reads "Plano: Premium 1.00 GB",
        // formatted in the current culture.
        _lblPlano.Text = "Plano: " + FormatarPlano(plano) + " " + FormatarEspaco(armazenamento.LimiteBytes);
        _lblEspacoUtilizado.Text = "Espaço utilizado: " + FormatarEspaco(armazenamento.UsadoBytes);
        _lblEspacoDisponivel.Text = "Disponível: " + FormatarEspaco(armazenamento.DisponivelBytes);
        _lblPercentualUso.Text = $"{armazenamento.PercentualUso:N2}%";

        AtualizarBarraArmazenamento(armazenamento.PercentualUso);
    }

    /// <summary>
    /// Splits the bar's inner width between the two panels. If the outer client width is 248, the
    /// total is 246, and 40% gives 98.4, rounded to 98 used and 148 free.
    /// </summary>
    private void AtualizarBarraArmazenamento(double percentual)
    {
        // Out-of-range inputs are pinned, so -5 shows an empty bar and 130 a full one.
        var porcentagem = Math.Clamp(percentual, 0, 100);
        var larguraTotal = Math.Max(0, _pnlBarraArmazenamento.ClientSize.Width - 2);
        var larguraUsada = (int)Math.Round(larguraTotal * porcentagem / 100);
        // The second clamp keeps rounding from ever making the used part wider than the total.
        larguraUsada = Math.Clamp(larguraUsada, 0, larguraTotal);

        var larguraLivre = larguraTotal - larguraUsada;

        _pnlUsado.Left = 0;
        _pnlUsado.Top = 0;
        _pnlUsado.Width = larguraUsada;
        _pnlUsado.Height = _pnlBarraArmazenamento.ClientSize.Height;

        _pnlLivre.Left = larguraUsada;
        _pnlLivre.Top = 0;
        _pnlLivre.Width = larguraLivre;
        _pnlLivre.Height = _pnlBarraArmazenamento.ClientSize.Height;

        // Bringing the used panel to the front again keeps it on top after the sizes change.
        _pnlUsado.BringToFront();
    }

    /// <summary>
    /// Capitalises only the first letter, so "gRATUITO" becomes "Gratuito"; a single character is
    /// upper-cased and a blank string gives an empty result.
    /// </summary>
    private static string FormatarPlano(string plano)
    {
        plano = plano.Trim();

        if (plano.Length == 0)
        {
            return "";
        }

        if (plano.Length == 1)
        {
            return plano.ToUpper();
        }

        return char.ToUpper(plano[0]) + plano[1..].ToLower();
    }

    /// <summary>
    /// Uses 1024-based units. Example: 524288000 bytes is exactly 500 MB and prints "500 MB";
    /// 1610612736 prints "1.50 GB"; 512 prints "512 bytes".
    /// </summary>
    private static string FormatarEspaco(long bytes)
    {
        const double giga = 1024d * 1024 * 1024;
        const double mega = 1024d * 1024;
        const double kilo = 1024d;

        if (bytes >= giga)
        {
            return $"{bytes / giga:N2} GB";
        }

        if (bytes >= mega)
        {
            var valorMega = bytes / mega;
            // A megabyte value within 0.001 of a whole number drops its decimals, so plan limits
            // read as round sizes.
            if (Math.Abs(valorMega - Math.Round(valorMega)) < 0.001)
            {
                return $"{valorMega:N0} MB";
            }
            return $"{valorMega:N2} MB";
        }

        if (bytes >= kilo)
        {
            return $"{bytes / kilo:N2} KB";
        }

        return $"{bytes} bytes";
    }

    /// <summary>
    /// Every tray tooltip goes through here and is cut to its first 63 characters.
    /// </summary>
    private void AtualizarTooltip(string texto)
    {
        if (texto.Length > 63)
        {
            texto = texto[..63];
        }

        _notifyIcon.Text = texto;
    }

    private void MostrarJanela()
    {
        // The window is shown first, then restored from minimized, put back on the taskbar and
        // brought forward.
        Show();

        WindowState = FormWindowState.Normal;

        ShowInTaskbar = true;

        Activate();

        BringToFront();
    }

    private void OcultarNaBandeja()
    {
        ShowInTaskbar = false; // no Mono, mudar ShowInTaskbar depois do Hide recria a janela visível
        Hide();
    }

    /// <summary>
    /// Closing is allowed only once _encerrarAplicativo is set; otherwise the close is cancelled
    /// and the window goes to the tray.
    /// </summary>
    private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_encerrarAplicativo)
        {
            return;
        }

        e.Cancel = true;

        OcultarNaBandeja();
    }

    /// <summary>
    /// Minimizing also hides to the tray instead of leaving a taskbar button.
    /// </summary>
    private void Form1_Resize(object? sender, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized)
        {
            OcultarNaBandeja();
        }
    }

    /// <summary>
    /// Sets the exit flag first so the Close at the end is not cancelled. It stops the timer so no
    /// tick runs during shutdown, removes the tray icon, and closes the live and DF-e log windows
    /// before closing the form.
    /// </summary>
    private void EncerrarAplicativo()
    {
        _encerrarAplicativo = true;

        _timerAtualizacao.Stop();

        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menuTray.Dispose();

        if (_logForm != null && !_logForm.IsDisposed)
        {
            _logForm.Close();
            _logForm.Dispose();
            _logForm = null;
        }

        if (_dfeLogForm != null && !_dfeLogForm.IsDisposed)
        {
            _dfeLogForm.Close();
            _dfeLogForm.Dispose();
            _dfeLogForm = null;
        }

        Close();
    }

    /// <summary>
    /// In Open mode, history is only available after registration. The history dialog is modal, and
    /// afterwards a forced refresh starts without being awaited; the refresh guard drops it if one
    /// is already running.
    /// </summary>
    private async void BtnBackups_Click(object? sender, EventArgs e)
    {
        if (_modoAtual == ModoDalsaBex.Open)
        {
            var cadastro = await _openConfigService.CarregarAsync();
            if (cadastro == null)
            {
                MessageBox.Show(
                    "Cadastre a empresa antes de consultar os backups na nuvem.",
                    "DalsaBex Open",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
        }

        using var form = new HistoricoForm();

        form.ShowDialog(this);

        _ = AtualizarTelaAsync(forcarCloud: true);

    }

    /// <summary>
    /// Open mode opens the registration form and refreshes the cloud data only when it returns OK.
    /// Standard mode opens the settings dialog and, on OK, only reloads the monitored folder label.
    /// </summary>
    private async void BtnConfiguracoes_Click(object? sender, EventArgs e)
    {
        if (_modoAtual == ModoDalsaBex.Open)
        {
            using var cadastroOpen = new CadastroOpenForm();
            var resultadoOpen = cadastroOpen.ShowDialog(this);

            if (resultadoOpen == DialogResult.OK)
            {
                _btnConfiguracoes.Text = "Configuração Open";
                await AtualizarTelaAsync(forcarCloud: true);
            }

            return;
        }

        using var form = new ConfiguracoesForm();

        var result = form.ShowDialog(this);

        if (result == DialogResult.OK)
        {
            var configService = new ConfigService();

            var config =
                await configService.CarregarAsync();

            _lblPasta.Text = config.PastaBackup;

        }
    }

    /// <summary>
    /// Disables the menu item while running so it cannot be clicked twice. It restarts the service
    /// through elevated PowerShell, treats a non-zero exit code as failure, and on success re-runs
    /// the heartbeat, health check and a forced refresh. The finally block restores the item in
    /// every case.
    /// </summary>
    private async Task ReiniciarServicoAsync(ToolStripMenuItem menuItem)
    {
        try
        {
            menuItem.Enabled = false;
            menuItem.Text = "Reiniciando Serviço...";

            // Usa comando nativo do Windows com elevação.
            // A janela do UAC pedirá autorização para reiniciar o serviço.
            const string comandoPowerShell =
                "Restart-Service -Name 'DalsaBex.Service' -Force -ErrorAction Stop";

            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",

                Arguments =
                    "-NoProfile -ExecutionPolicy Bypass -Command "
                    + "\"" + comandoPowerShell + "\"",

                UseShellExecute = true,

                Verb = "runas",

                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Process.Start returning null is turned into an exception so it reaches the general
            // error message.
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException(
                    "Não foi possível iniciar o comando de reinicialização.");

            await process.WaitForExitAsync();

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"O comando de reinicialização retornou o código {process.ExitCode}.");
            }

            // The 2.5-second pause comes before the health check, so the restarted service has
            // time to come up before it is checked.
            await Task.Delay(2500);
            await _healthMonitorService.RegistrarHeartbeatAppAsync();
            await MonitorarSaudeServiceAsync();
            await AtualizarTelaAsync(forcarCloud: true);

            _notifyIcon.BalloonTipTitle = "DalsaBex";
            _notifyIcon.BalloonTipText = "Serviço DalsaBex reiniciado com sucesso.";
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(5000);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            MessageBox.Show(
                "A reinicialização do serviço foi cancelada.",
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível reiniciar o serviço DalsaBex." +
                Environment.NewLine + Environment.NewLine +
                ex.Message,
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            menuItem.Text = "Reiniciar Serviço";
            menuItem.Enabled = true;
        }
    }

    /// <summary>
    /// Reuses the existing log window when there is one: it shows and restores it and brings it
    /// forward. Otherwise it creates a new one whose FormClosed handler clears the field.
    /// </summary>
    private void AbrirLogFusion()
    {
        try
        {
            if (_fusionLogForm != null && !_fusionLogForm.IsDisposed)
            {
                if (!_fusionLogForm.Visible)
                {
                    _fusionLogForm.Show();
                }

                if (_fusionLogForm.WindowState == FormWindowState.Minimized)
                {
                    _fusionLogForm.WindowState = FormWindowState.Normal;
                }

                _fusionLogForm.Activate();
                _fusionLogForm.BringToFront();
                return;
            }

            _fusionLogForm = new FusionLogForm();

            // Clearing the field on close makes the next menu click create a fresh window instead
            // of touching a disposed one.
            _fusionLogForm.FormClosed += (_, _) =>
            {
                _fusionLogForm = null;
            };

            _fusionLogForm.Show();
            _fusionLogForm.Activate();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível abrir o log do VallaZa Fusion." +
                Environment.NewLine + Environment.NewLine +
                ex.Message,
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Same single-window pattern as the Fusion log, applied to the DF-e log window.
    /// </summary>
    private void AbrirLogDFe()
    {
        try
        {
            if (_dfeLogForm != null && !_dfeLogForm.IsDisposed)
            {
                if (!_dfeLogForm.Visible)
                {
                    _dfeLogForm.Show();
                }

                if (_dfeLogForm.WindowState == FormWindowState.Minimized)
                {
                    _dfeLogForm.WindowState = FormWindowState.Normal;
                }

                _dfeLogForm.Activate();
                _dfeLogForm.BringToFront();
                return;
            }

            _dfeLogForm = new DFeLogForm();

            _dfeLogForm.FormClosed += (_, _) =>
            {
                _dfeLogForm = null;
            };

            _dfeLogForm.Show();
            _dfeLogForm.Activate();
            _dfeLogForm.BringToFront();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Nao foi possivel abrir o log DF-e." +
                Environment.NewLine + Environment.NewLine +
                ex.Message,
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Same single-window pattern, applied to the real-time log window.
    /// </summary>
    private void AbrirLogTempoReal()
    {
        try
        {
            if (_logForm != null && !_logForm.IsDisposed)
            {
                if (!_logForm.Visible)
                {
                    _logForm.Show();
                }

                if (_logForm.WindowState == FormWindowState.Minimized)
                {
                    _logForm.WindowState = FormWindowState.Normal;
                }

                _logForm.Activate();
                _logForm.BringToFront();
                return;
            }

            _logForm = new LogForm();

            _logForm.FormClosed += (_, _) =>
            {
                _logForm = null;
            };

            _logForm.Show();
            _logForm.Activate();
            _logForm.BringToFront();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível abrir o log do DalsaBex." +
                Environment.NewLine + Environment.NewLine +
                ex.Message,
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void BtnAbrirPasta_Click(object? sender, EventArgs e)
    {
        AbrirPastaBackup();
    }

    /// <summary>
    /// Uses the folder text currently shown, so before the first refresh it is the placeholder
    /// path. A missing folder shows a warning instead of starting the shell.
    /// </summary>
    private void AbrirPastaBackup()
    {
        var caminho = _lblPasta.Text;

        if (!Directory.Exists(caminho))
        {
            MessageBox.Show(
                "A pasta configurada não foi encontrada.",
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = caminho,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível abrir a pasta." +
                Environment.NewLine + Environment.NewLine +
                ex.Message,
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void BtnAjuda_Click(object? sender, EventArgs e)
    {
        AbrirPaginaWeb(
            "https://portal.example/manual-dalsabex.html");
    }

    /// <summary>
    /// The shell opens the URL with the default handler; failures are reported in a message box
    /// rather than thrown.
    /// </summary>
    private void AbrirPaginaWeb(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível abrir a página." +
                Environment.NewLine + Environment.NewLine +
                ex.Message,
                "DalsaBex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Keeps only the digits. Exactly 14 digits are masked, so "12345678000195" becomes
    /// "12.345.678/0001-95"; any other count returns the input unchanged.
    /// </summary>
    private static string FormatarCnpj(string cnpj)
    {
        var numero = new string(
            cnpj.Where(char.IsDigit).ToArray());

        if (numero.Length != 14)
        {
            return cnpj;
        }

        return
            $"{numero[..2]}." +
            $"{numero.Substring(2, 3)}." +
            $"{numero.Substring(5, 3)}/" +
            $"{numero.Substring(8, 4)}-" +
            $"{numero[12..]}";
    }

    /// <summary>
    /// Disposes only the components container; the tray icon and menu are disposed by
    /// EncerrarAplicativo.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The size and title set here are placeholders that the constructor replaces right after this
    /// call.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Text = "Form1";
    }
}
