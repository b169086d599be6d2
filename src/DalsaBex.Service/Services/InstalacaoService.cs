using System.Security.Cryptography;
using System.Text.Json;

namespace DalsaBex.Service;

/// <summary>
/// Identidade desta instalação perante a nuvem, em instalacao.dat:
/// JSON UTF-8 {InstalacaoId, TokenInstalacao, CriadoEm} protegido com DPAPI (LocalMachine).
/// O App lê o mesmo arquivo (CloudApiService, OpenCadastroService).
/// </summary>
public class InstalacaoService
{
    private readonly string _arquivo;
    private readonly SemaphoreSlim _trava = new(1, 1);

    public InstalacaoService()
    {
        var pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VallaZa",
            "DalsaBex");

        Directory.CreateDirectory(pasta);

        _arquivo = Path.Combine(pasta, "instalacao.dat");
    }

    public async Task<InstalacaoInfo> ObterOuCriarAsync()
    {
        await _trava.WaitAsync();

        try
        {
            if (File.Exists(_arquivo))
            {
                var protegido = await File.ReadAllBytesAsync(_arquivo);

                var json = ProtectedData.Unprotect(
                    protegido,
                    null,
                    DataProtectionScope.LocalMachine);

                var info = JsonSerializer.Deserialize<InstalacaoInfo>(json);

                if (info == null ||
                    string.IsNullOrWhiteSpace(info.InstalacaoId) ||
                    string.IsNullOrWhiteSpace(info.TokenInstalacao))
                {
                    throw new InvalidDataException("instalacao.dat inválido.");
                }

                return info;
            }

            var nova = new InstalacaoInfo
            {
                InstalacaoId = Guid.NewGuid().ToString("N"),
                TokenInstalacao = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                CriadoEm = DateTime.Now
            };

            var dados = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(nova),
                null,
                DataProtectionScope.LocalMachine);

            var tmp = _arquivo + ".tmp";

            await File.WriteAllBytesAsync(tmp, dados);

            File.Move(tmp, _arquivo, true);

            return nova;
        }
        finally
        {
            _trava.Release();
        }
    }
}
