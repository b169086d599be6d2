using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DalsaBex.App;

// Assinatura Authenticode do instalador baixado na atualização automática: o Windows confere o arquivo e a
// cadeia do certificado (WinVerifyTrust), e o editor tem de ser o mesmo que assinou este programa (quando assinado).
// Fora do Windows não há wintrust.dll: a verificação falha e a atualização não é executada.
internal static class AssinaturaDigital
{
    private static Guid _acaoVerificarAuthenticode = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2

    /// <summary>
    /// Returns false on any failure, including a missing file or no wintrust.dll. When the running
    /// program is unsigned, any installer with a valid signature is accepted.
    /// </summary>
    public static bool ValidaDoMesmoEditor(string arquivo, string programaAtual)
    {
        try
        {
            if (!AssinaturaValida(arquivo))
            {
                return false;
            }

            // Subjects are compared as exact ordinal strings, so any difference in the
            // distinguished name rejects the installer.
            var editor = X509Certificate.CreateFromSignedFile(arquivo).Subject;

            string? editorAtual = null;
            try
            {
                editorAtual = X509Certificate.CreateFromSignedFile(programaAtual).Subject;
            }
            catch (CryptographicException)
            {
                // Programa sem assinatura: vale a assinatura válida do instalador.
            }

            return editorAtual == null || string.Equals(editor, editorAtual, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static bool AssinaturaValida(string arquivo)
    {
        // The path is marshalled as a Unicode pointer inside the unmanaged block. DestroyStructure
        // in finally frees that string before FreeHGlobal frees the block itself.
        var info = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = arquivo };
        var ponteiroInfo = Marshal.AllocHGlobal(info.cbStruct);

        try
        {
            Marshal.StructureToPtr(info, ponteiroInfo, false);

            var dados = new WinTrustData
            {
                cbStruct = Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = ponteiroInfo
            };

            // Only a zero result counts as valid; any other HRESULT means the file or its chain
            // did not verify.
            return WinVerifyTrust(IntPtr.Zero, ref _acaoVerificarAuthenticode, ref dados) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(ponteiroInfo);
            Marshal.FreeHGlobal(ponteiroInfo);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order and sizes must match the native WINTRUST_DATA layout; cbStruct tells the API
    /// which size of structure it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
