using System.Diagnostics;
using System.Text;

namespace DalsaBex.App;

/// <summary>
/// Log do DalsaBex.Service em tempo real: acompanha o arquivo de log mais recente da pasta Logs.
/// </summary>
public class LogForm : Form
{
    private const int IntervaloAtualizacaoMs = 1500;
    private const long BytesHistoricoInicial = 1L * 1024 * 1024;
    private const int MaximoCaracteresVisiveis = 900_000;

    private readonly TextBox _texto;
    private readonly Label _lblArquivo;
    private readonly CheckBox _seguirFim;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly string _pastaLogs = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa", "DalsaBex", "Logs");

    private string? _arquivoAtual;
    private long _posicaoLeitura;

    public LogForm()
        : this("Log em tempo real - DalsaBex")
    {
    }

    protected LogForm(string titulo)
    {
        Text = titulo;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1000, 620);
        MinimumSize = new Size(700, 420);
        Font = new Font("Segoe UI", 9f);

        _lblArquivo = new Label
        {
            Text = "Arquivo: aguardando log do servico...",
            Dock = DockStyle.Top,
            Height = 28,
            AutoEllipsis = true,
            Padding = new Padding(8, 6, 8, 0)
        };

        _texto = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            BackColor = Color.White,
            Font = new Font("Consolas", 9f)
        };

        var rodape = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            Padding = new Padding(8, 6, 8, 0)
        };

        _seguirFim = new CheckBox { Text = "Acompanhar ao vivo", AutoSize = true, Checked = true, Margin = new Padding(0, 8, 16, 0) };
        var pasta = new Button { Text = "Abrir pasta de logs", Width = 150, Height = 30 };
        pasta.Click += (_, _) => AbrirPastaLogs();
        var fechar = new Button { Text = "Fechar", Width = 85, Height = 30 };
        fechar.Click += (_, _) => Close();
        rodape.Controls.AddRange([_seguirFim, pasta, fechar]);

        Controls.Add(_texto);
        Controls.Add(_lblArquivo);
        Controls.Add(rodape);

        _timer = new System.Windows.Forms.Timer { Interval = IntervaloAtualizacaoMs };
        _timer.Tick += (_, _) => Atualizar();
        Shown += (_, _) =>
        {
            Atualizar();
            _timer.Start();
        };
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _timer.Dispose();
        };
    }

    /// <summary>Quais arquivos da pasta Logs esta janela acompanha.</summary>
    protected virtual bool ArquivoDoLog(string nomeArquivo)
    {
        return !nomeArquivo.StartsWith("fusion-", StringComparison.OrdinalIgnoreCase);
    }

    private string? ObterArquivoLog()
    {
        if (!Directory.Exists(_pastaLogs))
            return null;

        return Directory.EnumerateFiles(_pastaLogs, "*.log", SearchOption.TopDirectoryOnly)
            .Where(p => ArquivoDoLog(Path.GetFileName(p)))
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ThenByDescending(f => f.Name)
            .Select(f => f.FullName)
            .FirstOrDefault();
    }

    private void Atualizar()
    {
        if (IsDisposed)
            return;

        try
        {
            var caminho = ObterArquivoLog();
            if (caminho is null)
            {
                _lblArquivo.Text = "Aguardando log do servico. Pasta esperada: " + _pastaLogs;
                return;
            }

            var tamanho = new FileInfo(caminho).Length;
            var descartarPrimeiraLinha = false;
            if (!string.Equals(_arquivoAtual, caminho, StringComparison.OrdinalIgnoreCase) || tamanho < _posicaoLeitura)
            {
                _arquivoAtual = caminho;
                _posicaoLeitura = Math.Max(0, tamanho - BytesHistoricoInicial);
                descartarPrimeiraLinha = _posicaoLeitura > 0;
                _texto.Clear();
            }

            _lblArquivo.Text = "Arquivo: " + caminho;

            if (tamanho <= _posicaoLeitura)
                return;

            byte[] novos;
            using (var stream = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(_posicaoLeitura, SeekOrigin.Begin);
                novos = new byte[tamanho - _posicaoLeitura];
                var lidos = 0;
                int n;
                while (lidos < novos.Length && (n = stream.Read(novos, lidos, novos.Length - lidos)) > 0)
                    lidos += n;
                Array.Resize(ref novos, lidos);
            }

            // Só linhas completas: a última linha parcial é lida quando chegar o restante.
            var fim = Array.LastIndexOf(novos, (byte)'\n') + 1;
            if (fim == 0)
                return;

            var inicio = descartarPrimeiraLinha ? Array.IndexOf(novos, (byte)'\n') + 1 : 0;
            _posicaoLeitura += fim;

            var texto = Encoding.UTF8.GetString(novos, inicio, fim - inicio).TrimStart('\uFEFF').Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            if (texto.Length > 0)
                AcrescentarTexto(texto);
        }
        catch (IOException)
        {
            // Log ocupado: tenta de novo no próximo ciclo.
        }
        catch (UnauthorizedAccessException ex)
        {
            _lblArquivo.Text = "Sem permissao para ler o log: " + ex.Message;
        }
    }

    private void AcrescentarTexto(string texto)
    {
        _texto.AppendText(texto);

        if (_texto.TextLength > MaximoCaracteresVisiveis)
        {
            var quebra = _texto.Text.IndexOf('\n', _texto.TextLength - MaximoCaracteresVisiveis);
            _texto.Text = _texto.Text.Substring(quebra + 1);
        }

        if (_seguirFim.Checked)
        {
            _texto.SelectionStart = _texto.TextLength;
            _texto.ScrollToCaret();
        }
    }

    private void AbrirPastaLogs()
    {
        try
        {
            Directory.CreateDirectory(_pastaLogs);
            Process.Start(new ProcessStartInfo { FileName = _pastaLogs, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Nao foi possivel abrir a pasta de logs." + Environment.NewLine + Environment.NewLine + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
