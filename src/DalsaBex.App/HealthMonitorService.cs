using System.Globalization;
using System.ServiceProcess;

namespace DalsaBex.App;

public sealed class SaudeServiceResultado
{
    public bool Saudavel { get; set; }
    public bool DeveAvisar { get; set; }
    public bool Restabelecido { get; set; }
    public bool ReinicioSolicitado { get; set; }
    public bool TentouReiniciar { get; set; }
}

public sealed class HealthMonitorService
{
    private const string NomeServico = "DalsaBex.Service";
    private static readonly TimeSpan LimiteHeartbeat = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan IntervaloEntreAvisos = TimeSpan.FromMinutes(30);

    private readonly string _pastaBase = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VallaZa",
        "DalsaBex");

    private bool _emFalha;
    private DateTime _ultimoAvisoEm = DateTime.MinValue;

    private string ArquivoHeartbeatApp => Path.Combine(_pastaBase, "app.heartbeat");

    private string ArquivoHeartbeatServico => Path.Combine(_pastaBase, "servico.heartbeat");

    public async Task RegistrarHeartbeatAppAsync()
    {
        try
        {
            Directory.CreateDirectory(_pastaBase);
            await File.WriteAllTextAsync(ArquivoHeartbeatApp, DateTime.UtcNow.ToString("O"));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public async Task<SaudeServiceResultado> VerificarServiceAsync()
    {
        var resultado = new SaudeServiceResultado
        {
            Saudavel = await HeartbeatRecenteAsync()
        };

        if (resultado.Saudavel)
        {
            resultado.Restabelecido = _emFalha;
            _emFalha = false;
            _ultimoAvisoEm = DateTime.MinValue;
            return resultado;
        }

        // Primeiro aviso sem tentativa ("continuará verificando") e sem contar no intervalo: a partida
        // do serviço vem na verificação seguinte, com o resultado no aviso; depois, uma a cada intervalo.
        var primeiroAviso = !_emFalha;
        _emFalha = true;

        if (DateTime.UtcNow - _ultimoAvisoEm < IntervaloEntreAvisos)
        {
            return resultado;
        }

        resultado.DeveAvisar = true;

        if (primeiroAviso)
        {
            return resultado;
        }

        _ultimoAvisoEm = DateTime.UtcNow;

        try
        {
            using var controlador = new ServiceController(NomeServico);
            controlador.Start();
            resultado.ReinicioSolicitado = true;
        }
        catch
        {
            resultado.TentouReiniciar = true;
        }

        return resultado;
    }

    private async Task<bool> HeartbeatRecenteAsync()
    {
        if (!File.Exists(ArquivoHeartbeatServico))
        {
            return false;
        }

        var conteudo = (await File.ReadAllTextAsync(ArquivoHeartbeatServico)).Trim();

        if (!DateTime.TryParse(conteudo, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ultimo))
        {
            return false;
        }

        return DateTime.UtcNow - ultimo.ToUniversalTime() <= LimiteHeartbeat;
    }
}
