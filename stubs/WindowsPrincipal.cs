// Stands in for the Windows accounts API (System.Security.Principal.WindowsIdentity, WindowsPrincipal,
// WindowsBuiltInRole), which cannot tell an administrator on Linux. Here the administrator is root: the
// process's effective user id is 0. Compiled into both ClientCli editions as source; it shadows the
// framework's types (CS0436).
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal enum WindowsBuiltInRole
    {
        Administrator = 544
    }

    internal class WindowsIdentity
    {
        [DllImport("libc")]
        private static extern uint geteuid();

        public uint UserId { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity { UserId = geteuid() };
        }
    }

    internal class WindowsPrincipal
    {
        private readonly WindowsIdentity _identity;

        public WindowsPrincipal(WindowsIdentity ntIdentity)
        {
            _identity = ntIdentity;
        }

        public bool IsInRole(WindowsBuiltInRole role)
        {
            return role == WindowsBuiltInRole.Administrator && _identity.UserId == 0;
        }
    }
}
