// Stand-in for System.Security.Principal.WindowsIdentity (Windows accounts), compiled into
// DalsaBex.Service only when it is not built on Windows, where the framework's type throws
// PlatformNotSupportedException. It is the account that runs the process, never LocalSystem, so
// DFeCertificateService searches that account's own certificate store. Only the members it calls.
using Microsoft.Win32.SafeHandles;

namespace System.Security.Principal;

internal sealed class WindowsIdentity : IDisposable
{
    public static WindowsIdentity GetCurrent() => new();

    public string Name => Environment.UserDomainName + "\\" + Environment.UserName;

    public bool IsSystem => false;

    public static T RunImpersonated<T>(SafeAccessTokenHandle safeAccessTokenHandle, Func<T> func)
        => throw new PlatformNotSupportedException("Impersonation needs Windows.");

    public static Task<T> RunImpersonatedAsync<T>(SafeAccessTokenHandle safeAccessTokenHandle, Func<Task<T>> func)
        => throw new PlatformNotSupportedException("Impersonation needs Windows.");

    public void Dispose()
    {
    }
}
