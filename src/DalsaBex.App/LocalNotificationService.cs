using System.Text.Json;

namespace DalsaBex.App;

public sealed class LocalNotificationService
{
    private const double PercentualAtencao = 80;
    private const double PercentualCritico = 95;

    private readonly string _pastaBase = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa",
        "DalsaBex");

    private string? _backupPendente;
    private DateTime _pendenteDesde;

    private string ArquivoEstado => Path.Combine(_pastaBase, "notificacoes_locais.json");

    public async Task<CloudNotification?> AvaliarEspacoAsync(CloudStorageInfo armazenamento, string gatilho, string? referencia)
    {
        var estado = await CarregarEstadoAsync();
        var percentual = armazenamento.PercentualUso;

        if (percentual < PercentualAtencao)
        {
            if (estado.EspacoAvisado.Count > 0)
            {
                estado.EspacoAvisado.Clear();
                await SalvarEstadoAsync(estado);
            }

            return null;
        }

        var nivel = percentual >= PercentualCritico ? "CRITICO" : "ATENCAO";
        var chave = $"{nivel}|{gatilho}|{referencia}";

        if (estado.EspacoAvisado.Contains(chave))
        {
            return null;
        }

        estado.EspacoAvisado.Add(chave);
        await SalvarEstadoAsync(estado);

        var espaco = $"{armazenamento.UsadoMb:N2} MB de {armazenamento.LimiteMb:N2} MB ({percentual:N2}%)";

        return nivel == "CRITICO"
            ? new CloudNotification
            {
                Titulo = "DalsaBex - ESPAÇO NA NUVEM ESGOTANDO",
                Mensagem = $"O espaço do seu plano está quase esgotado: {espaco}. Novos backups poderão ser recusados. Libere espaço ou contrate um plano maior.",
                Nivel = nivel
            }
            : new CloudNotification
            {
                Titulo = "DalsaBex - Espaço na nuvem",
                Mensagem = $"O espaço do seu plano está acabando: {espaco}. Considere contratar um plano maior.",
                Nivel = nivel
            };
    }

    public async Task<CloudNotification?> AvaliarBackupPendenteAsync(int pendentes, string nomeUltimoBackup, TimeSpan tolerancia)
    {
        if (pendentes <= 0)
        {
            _backupPendente = null;
            return null;
        }

        if (!string.Equals(_backupPendente, nomeUltimoBackup, StringComparison.OrdinalIgnoreCase))
        {
            _backupPendente = nomeUltimoBackup;
            _pendenteDesde = DateTime.UtcNow;
        }

        if (DateTime.UtcNow - _pendenteDesde < tolerancia)
        {
            return null;
        }

        var estado = await CarregarEstadoAsync();

        if (string.Equals(estado.BackupPendenteAvisado, nomeUltimoBackup, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        estado.BackupPendenteAvisado = nomeUltimoBackup;
        await SalvarEstadoAsync(estado);

        return new CloudNotification
        {
            Titulo = "DalsaBex - Backup não enviado",
            Mensagem = pendentes == 1
                ? $"1 backup aguarda envio para a nuvem há mais de {tolerancia.TotalMinutes:N0} minuto(s): {nomeUltimoBackup}. Verifique a conexão com a internet."
                : $"{pendentes} backups aguardam envio para a nuvem há mais de {tolerancia.TotalMinutes:N0} minuto(s). Último: {nomeUltimoBackup}. Verifique a conexão com a internet.",
            Nivel = "ATENCAO"
        };
    }

    private async Task<EstadoNotificacoesLocais> CarregarEstadoAsync()
    {
        try
        {
            if (File.Exists(ArquivoEstado))
            {
                return JsonSerializer.Deserialize<EstadoNotificacoesLocais>(await File.ReadAllTextAsync(ArquivoEstado))
                    ?? new EstadoNotificacoesLocais();
            }
        }
        catch (JsonException)
        {
        }

        return new EstadoNotificacoesLocais();
    }

    private async Task SalvarEstadoAsync(EstadoNotificacoesLocais estado)
    {
        Directory.CreateDirectory(_pastaBase);

        var tmp = ArquivoEstado + ".tmp";

        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(estado));

        File.Move(tmp, ArquivoEstado, true);
    }

    private sealed class EstadoNotificacoesLocais
    {
        public List<string> EspacoAvisado { get; set; } = new();

        public string? BackupPendenteAvisado { get; set; }
    }
}
