/*
 * Stand-in for Windows user identity and the host SDK's impersonation helper. From an
 * ImpersonateHelper's construction to its Dispose, on that thread, WindowsIdentity.GetCurrent() is
 * the logged-on user: the account that runs the process, as S-1-22-1-<its uid>. Anywhere else it
 * is the service's own account, LocalSystem, S-1-5-18.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Evritra.VantageService.Utilities.Impersonate
{
    public class ImpersonateHelper : IDisposable
    {
        [ThreadStatic]
        private static int _depth;

        private bool _disposed;

        public ImpersonateHelper()
        {
            _depth++;
        }

        internal static bool Impersonating => _depth > 0;

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _depth--;
            }
        }
    }
}

namespace System.Security.Principal
{
    public class SecurityIdentifier
    {
        public SecurityIdentifier(string sid)
        {
            Value = sid;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }

    public class WindowsIdentity
    {
        private const string LocalSystemSid = "S-1-5-18";

        private WindowsIdentity(SecurityIdentifier user)
        {
            User = user;
        }

        public SecurityIdentifier User { get; }

        public static WindowsIdentity GetCurrent()
        {
            var sid = Evritra.VantageService.Utilities.Impersonate.ImpersonateHelper.Impersonating
                ? "S-1-22-1-" + getuid()
                : LocalSystemSid;
            return new WindowsIdentity(new SecurityIdentifier(sid));
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
