/*
 * Shows a live, DF-e-only view of the newest service log file in the shared application-data log
 * folder. A WinForms timer calls Atualizar every 1.5 s. Atualizar picks the newest log, reopens it
 * at the saved byte offset and splits the new bytes into lines. ProcessarLinha then decides, entry
 * by entry, whether each line is shown. Read offset, pending partial line, current-entry flag and
 * discard flag persist between ticks, so a line or a multi-line entry can span several reads.
 * AcrescentarTexto appends the kept text, trims the box to a size cap, and either follows the end
 * or restores the user's selection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DalsaBex.App;

/// <summary>
/// Log exclusivo de DFe: consultas SEFAZ, sincronização, manifestação e downloads.
/// </summary>
public sealed class DFeLogForm : Form
{
    /// <summary>
    /// Timer period; the first read also runs from Shown, before the timer starts.
    /// </summary>
    private const int IntervaloAtualizacaoMs = 1500;
    /// <summary>
    /// On first load, file switch, truncation or forced refresh, only the last 4 MB of the file is
    /// read (a 10 MB file starts at byte 6 291 456).
    /// </summary>
    private const long BytesHistoricoInicial = 4L * 1024 * 1024;
    private const int MaximoCaracteresVisiveis = 900_000;
    /// <summary>
    /// Cap on one buffered line; longer lines are dropped up to their next newline instead of
    /// growing the buffer without bound.
    /// </summary>
    private const int MaximoLinhaBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Recognises the first line of a log entry: optional BOM, a dd/MM/yyyy or yyyy-MM-dd date, a
    /// space or T, hh:mm:ss with optional fraction, then '['. Lines that fail it are treated as
    /// continuations of the previous entry.
    /// </summary>
    private static readonly Regex InicioEntrada = new(
        @"^\uFEFF?(?:\d{2}/\d{2}/\d{4}|\d{4}-\d{2}-\d{2})[ T]\d{2}:\d{2}:\d{2}(?:[.,]\d+)?\s*\[",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly RichTextBox _texto;
    private readonly Label _lblArquivo;
    private readonly Label _lblStatus;
    private readonly CheckBox _seguirFim;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly string _pastaLogs = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa", "DalsaBex", "Logs");
    /// <summary>
    /// Raw bytes of the current unfinished line, kept across ticks until its '\n' arrives, so UTF-8
    /// decoding never splits a character.
    /// </summary>
    private readonly MemoryStream _linhaPendente = new();

    private string? _arquivoAtual;
    /// <summary>
    /// Byte offset in _arquivoAtual already consumed; reset whenever the file changes or shrinks.
    /// </summary>
    private long _posicaoLeitura;
    /// <summary>
    /// Whether the entry currently being read is DF-e related; continuation lines inherit it.
    /// </summary>
    private bool _entradaDFe;
    /// <summary>
    /// Set when reading starts mid-file or after an oversized line, so bytes up to the next '\n'
    /// are skipped as an incomplete line.
    /// </summary>
    private bool _descartarPrimeiraLinha;
    /// <summary>
    /// Reentrancy guard so a refresh is not started while another is still running.
    /// </summary>
    private bool _lendo;

    public DFeLogForm()
    {
        Text = "Log DF-e - Consultas e Manifestacoes SEFAZ - DalsaBex";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1030, 670);
        MinimumSize = new Size(740, 470);
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.Sizable;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(14, 12, 14, 10)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 97f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 51f));

        var header = new Panel { Dock = DockStyle.Fill };
        header.Controls.Add(new Label
        {
            Text = "Log DF-e | SEFAZ",
            AutoSize = true,
            Location = new Point(2, 0),
            Font = new Font("Segoe UI", 15f, FontStyle.Bold)
        });
        header.Controls.Add(new Label
        {
            Text = "Somente consultas, sincronizacao por NSU, download de XML, manifestacoes e erros DF-e.",
            AutoSize = true,
            Location = new Point(4, 36),
            ForeColor = Color.DimGray
        });
        _lblArquivo = new Label
        {
            Text = "Arquivo: aguardando log do servico...",
            AutoEllipsis = true,
            Location = new Point(4, 65),
            Size = new Size(795, 22),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
        };
        header.Controls.Add(_lblArquivo);
        _lblStatus = new Label
        {
            Text = "Iniciando...",
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.DimGray,
            Location = new Point(805, 65),
            Size = new Size(188, 22),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        header.Controls.Add(_lblStatus);

        _texto = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            WordWrap = false,
            DetectUrls = false,
            HideSelection = false,
            ShortcutsEnabled = true,
            ScrollBars = RichTextBoxScrollBars.Both,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(30, 30, 30),
            Font = new Font("Consolas", 9f)
        };

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(0, 4, 0, 0)
        };

        var atualizar = CriarBotao("Atualizar", 95);
        atualizar.Click += (_, _) => Atualizar(force: true);
        toolbar.Controls.Add(atualizar);

        var copiarSelecao = CriarBotao("Copiar selecao", 125);
        copiarSelecao.Click += (_, _) =>
        {
            if (_texto.SelectionLength > 0)
            {
                try { Clipboard.SetText(_texto.SelectedText); }
                catch (Exception ex) { MostrarErro("copiar o texto", ex); }
            }
        };
        toolbar.Controls.Add(copiarSelecao);

        var copiarTudo = CriarBotao("Copiar tudo", 100);
        copiarTudo.Click += (_, _) =>
        {
            if (_texto.TextLength > 0)
            {
                try { Clipboard.SetText(_texto.Text); }
                catch (Exception ex) { MostrarErro("copiar o log", ex); }
            }
        };
        toolbar.Controls.Add(copiarTudo);

        var pasta = CriarBotao("Abrir pasta de logs", 153);
        pasta.Click += (_, _) => AbrirPastaLogs();
        toolbar.Controls.Add(pasta);

        _seguirFim = new CheckBox
        {
            Text = "Acompanhar ao vivo",
            AutoSize = true,
            Checked = true,
            Margin = new Padding(16, 11, 6, 0)
        };
        toolbar.Controls.Add(_seguirFim);

        var fechar = CriarBotao("Fechar", 85);
        fechar.Click += (_, _) => Close();
        toolbar.Controls.Add(fechar);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(_texto, 0, 1);
        layout.Controls.Add(toolbar, 0, 2);
        Controls.Add(layout);

        _timer = new System.Windows.Forms.Timer { Interval = IntervaloAtualizacaoMs };
        _timer.Tick += (_, _) => Atualizar();
        Shown += (_, _) =>
        {
            Atualizar(force: true);
            _timer.Start();
        };
        // Stops and disposes the timer first so no tick runs against the disposed line buffer.
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _timer.Dispose();
            _linhaPendente.Dispose();
        };
    }

    private static Button CriarBotao(string texto, int largura) => new()
    {
        Text = texto,
        Width = largura,
        Height = 32,
        Margin = new Padding(0, 0, 8, 0)
    };

    /// <summary>
    /// Newest *.log in the folder by last write time, with name as tie-breaker; files whose name
    /// starts with "fusion-" are excluded. Returns null when the folder is missing or empty.
    /// </summary>
    private string? ObterLogDoServico()
    {
        if (!Directory.Exists(_pastaLogs))
            return null;

        return Directory.EnumerateFiles(_pastaLogs, "*.log", SearchOption.TopDirectoryOnly)
            .Where(p => !Path.GetFileName(p).StartsWith("fusion-", StringComparison.OrdinalIgnoreCase))
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ThenByDescending(f => f.Name)
            .Select(f => f.FullName)
            .FirstOrDefault();
    }

    /// <summary>
    /// Case-insensitive substring test on the whole line; any one marker is enough to classify the
    /// entry as DF-e.
    /// </summary>
    private static bool LinhaPertenceADFe(string linha)
    {
        return linha.Contains("DalsaBex.Service.DFe", StringComparison.OrdinalIgnoreCase)
            || linha.Contains("DFe.", StringComparison.OrdinalIgnoreCase)
            || linha.Contains("DF-e", StringComparison.OrdinalIgnoreCase)
            || linha.Contains("DFeSefaz", StringComparison.OrdinalIgnoreCase)
            || linha.Contains("DFeRepository", StringComparison.OrdinalIgnoreCase)
            || linha.Contains("DFeSchema", StringComparison.OrdinalIgnoreCase)
            || linha.Contains("NFeDistribuicaoDFe", StringComparison.OrdinalIgnoreCase)
            || linha.Contains("DFeCommand", StringComparison.OrdinalIgnoreCase);
    }

    private void Atualizar(bool force = false)
    {
        if (_lendo || IsDisposed)
            return;
        _lendo = true;

        try
        {
            var caminho = ObterLogDoServico();
            // Without a log file the status is updated, and placeholder text is written only if
            // nothing was ever shown, so existing output stays visible.
            if (caminho is null)
            {
                _lblStatus.Text = "Aguardando servico";
                _lblArquivo.Text = "Pasta de logs: " + _pastaLogs;
                if (_arquivoAtual is null && _texto.TextLength == 0)
                    _texto.Text = "Ainda nao foi encontrado um arquivo de log do DalsaBex.Service." + Environment.NewLine +
                                  "Pasta esperada: " + _pastaLogs;
                return;
            }

            var info = new FileInfo(caminho);
            var trocouArquivo = !string.Equals(_arquivoAtual, caminho, StringComparison.OrdinalIgnoreCase);
            // A file shorter than the saved offset was truncated or rewritten, so reading restarts
            // rather than seeking past the end.
            var arquivoReduzido = !trocouArquivo && info.Length < _posicaoLeitura;
            if (force || trocouArquivo || arquivoReduzido)
            {
                _arquivoAtual = caminho;
                _posicaoLeitura = Math.Max(0, info.Length - BytesHistoricoInicial);
                _linhaPendente.SetLength(0);
                _entradaDFe = false;
                // When starting past byte 0 the offset almost surely lands inside a line, so that
                // fragment is discarded.
                _descartarPrimeiraLinha = _posicaoLeitura > 0;
                _texto.Clear();
            }

            _lblArquivo.Text = "Arquivo: " + caminho;
            _lblStatus.Text = "Ao vivo";

            // Nothing new since the last tick; no reopen is needed.
            if (info.Length <= _posicaoLeitura)
                return;

            // Em vez de ler o arquivo inteiro a cada 1.5s, seguimos a partir do ultimo byte conhecido;
            // a ultima linha parcial fica em memoria ate chegar o restante.
            using var stream = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // FileShare.ReadWrite | Delete lets the service keep writing to, rotating or deleting
            // the file while it is open here.
            stream.Seek(_posicaoLeitura, SeekOrigin.Begin);

            var buffer = new byte[1024 * 64];
            var novoTexto = new StringBuilder();
            int lido;

            while ((lido = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < lido; i++)
                {
                    var b = buffer[i];
                    if (b == (byte)'\n')
                    {
                        // A complete line is decoded only when it was not marked for discard;
                        // either way the discard flag and buffer reset at the newline.
                        if (!_descartarPrimeiraLinha)
                        {
                            var linha = Encoding.UTF8.GetString(_linhaPendente.ToArray()).TrimEnd('\r');
                            ProcessarLinha(linha, novoTexto);
                        }
                        _descartarPrimeiraLinha = false;
                        _linhaPendente.SetLength(0);
                        continue;
                    }

                    if (_descartarPrimeiraLinha)
                        continue;

                    // Once 2 MB are buffered without a newline, the partial line is dropped, the
                    // entry state cleared, and the rest skipped up to the next '\n'.
                    if (_linhaPendente.Length >= MaximoLinhaBytes)
                    {
                        _linhaPendente.SetLength(0);
                        _entradaDFe = false;
                        _descartarPrimeiraLinha = true;
                        continue;
                    }
                    _linhaPendente.WriteByte(b);
                }
            }

            // Bytes after the last newline are already in _linhaPendente, so the offset moves to
            // the end of what was read, not to the last line break.
            _posicaoLeitura = stream.Position;

            // Status "Sem eventos DF-e" appears only when the box is still empty; otherwise the
            // previous status stays.
            if (novoTexto.Length > 0)
                AcrescentarTexto(novoTexto.ToString());
            else if (_texto.TextLength == 0)
                _lblStatus.Text = "Sem eventos DF-e";
        }
        catch (IOException)
        {
            // IOException is treated as transient; the same offset is retried on the next tick.
            _lblStatus.Text = "Log ocupado: tentando novamente";
        }
        catch (UnauthorizedAccessException ex)
        {
            _lblStatus.Text = "Acesso negado";
            _texto.Text = "Sem permissao para ler o log: " + ex.Message;
        }
        catch (Exception)
        {
            _lblStatus.Text = "Erro de leitura";
        }
        finally
        {
            // Always cleared so a failed read never blocks later ticks.
            _lendo = false;
        }
    }

    private void ProcessarLinha(string linha, StringBuilder saida)
    {
        // A header line sets the flag for its whole entry, including later lines without a
        // timestamp, such as stack traces.
        if (InicioEntrada.IsMatch(linha))
        {
            _entradaDFe = LinhaPertenceADFe(linha);
        }
        else if (!_entradaDFe && LinhaPertenceADFe(linha))
        {
            // Caso raro: cabecalho fora do buffer atual. Evita perder uma excecao/conclusao isolada sem exibir o resto do log geral.
            _entradaDFe = true;
        }

        // Non-header lines follow the current entry's flag.
        if (_entradaDFe)
            saida.AppendLine(linha);
    }

    private void AcrescentarTexto(string texto)
    {
        var seguirFim = _seguirFim.Checked;
        // Selection is captured before appending so it can be restored when not following live.
        var inicio = _texto.SelectionStart;
        var comprimento = _texto.SelectionLength;

        _texto.AppendText(texto);

        // Mantem no maximo 900 mil caracteres na tela ao vivo. Evita travamento do RichTextBox em logs muito grandes.
        if (_texto.TextLength > MaximoCaracteresVisiveis)
        {
            // Trims from the start, widened to the next line break so no partial line stays at the
            // top. With 900 100 characters, removal starts at 100 and ends just past the next
            // '\n'.
            var removerAte = _texto.TextLength - MaximoCaracteresVisiveis;
            var quebra = _texto.Text.IndexOf('\n', removerAte);
            var fim = quebra >= 0 ? quebra + 1 : removerAte;
            _texto.Select(0, fim);
            _texto.SelectedText = "";
            // The saved selection start shifts left by the removed amount, clamped at 0.
            inicio = Math.Max(0, inicio - fim);
        }

        if (seguirFim)
        {
            _texto.Select(_texto.TextLength, 0);
            _texto.ScrollToCaret();
        }
        else
        {
            // Both start and length are clamped to the new text length so Select never goes out of
            // range.
            _texto.Select(Math.Min(inicio, _texto.TextLength), Math.Min(comprimento, Math.Max(0, _texto.TextLength - inicio)));
        }
    }

    private void AbrirPastaLogs()
    {
        try
        {
            // The folder is created first so the shell always has a folder to open.
            Directory.CreateDirectory(_pastaLogs);
            // UseShellExecute opens the folder path with its default handler, normally the file
            // explorer.
            Process.Start(new ProcessStartInfo
            {
                FileName = _pastaLogs,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MostrarErro("abrir a pasta de logs", ex);
        }
    }

    private void MostrarErro(string acao, Exception ex)
    {
        // Owned by this form so the message box stays on top of it.
        MessageBox.Show(this,
            "Nao foi possivel " + acao + "." + Environment.NewLine + Environment.NewLine + ex.Message,
            "Log DF-e - DalsaBex",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }
}
