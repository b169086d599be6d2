// Stand-in do System.Security.Principal.WindowsIdentity (contas do Windows), compilado no
// DalsaBex.Service só quando não é compilado no Windows, onde o tipo do framework lança
// PlatformNotSupportedException. É a conta que executa o processo, nunca LocalSystem, então o
// DFeCertificateService procura no repositório de certificados dessa própria conta. Só os membros que ele chama.
using Microsoft.Win32.SafeHandles;

namespace System.Security.Principal;

internal sealed class WindowsIdentity : IDisposable
{
    public static WindowsIdentity GetCurrent() => new();

    public string Name => Environment.UserDomainName + "\\" + Environment.UserName;

    public bool IsSystem => false;

    public static T RunImpersonated<T>(SafeAccessTokenHandle safeAccessTokenHandle, Func<T> func)
        => throw new PlatformNotSupportedException("A personificação exige o Windows.");

    public static Task<T> RunImpersonatedAsync<T>(SafeAccessTokenHandle safeAccessTokenHandle, Func<Task<T>> func)
        => throw new PlatformNotSupportedException("A personificação exige o Windows.");

    public void Dispose()
    {
    }
}
