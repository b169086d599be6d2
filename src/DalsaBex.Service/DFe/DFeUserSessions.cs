using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace DalsaBex.Service.DFe;

/// <summary>
///     Sessões Windows ativas e seus tokens de usuário, para o serviço (LocalSystem)
///     procurar o certificado no repositório de cada usuário conectado.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DFeUserSessions
{
    private const int WTSActive = 0;

    public static IEnumerable<int> Enumerate(List<string> diagnostics)
    {
        var sessoes = new List<int>();
        // A zero server handle means the local machine, reserved must be 0 and version must be 1.
        // If listing fails, an empty list is returned and the Win32 error goes to diagnostics.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var total))
        {
            diagnostics.Add($"Não foi possível listar as sessões Windows (erro {Marshal.GetLastWin32Error()}).");
            return sessoes;
        }

        try
        {
            var tamanho = Marshal.SizeOf<WtsSessionInfo>();
            for (var i = 0; i < total; i++)
            {
                // The entries are laid out back to back, so entry i starts at buffer + i × struct
                // size. Only active sessions are kept.
                var info = Marshal.PtrToStructure<WtsSessionInfo>(buffer + i * tamanho);
                if (info.State == WTSActive) sessoes.Add(info.SessionId);
            }
        }
        finally
        {
            // The buffer is allocated by WTS, so it must go back through WTSFreeMemory even when
            // reading an entry throws.
            WTSFreeMemory(buffer);
        }

        diagnostics.Add($"Sessões Windows ativas: {(sessoes.Count == 0 ? "nenhuma" : string.Join(", ", sessoes))}.");
        return sessoes;
    }

    public static SafeAccessTokenHandle? OpenToken(int sessionId, List<string> diagnostics)
    {
        if (WTSQueryUserToken((uint)sessionId, out var token))
            return new SafeAccessTokenHandle(token);

        diagnostics.Add($"[sessão {sessionId}] token do usuário indisponível (erro {Marshal.GetLastWin32Error()}).");
        return null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr sessionInfo, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
}
