/*
 * Imports the Kernel32 functions that attach this process to a console and detach it again.
 */
using System.Runtime.InteropServices;

namespace SetupInstallGUI
{
    public class ConsoleHelper
    {
        [DllImport("Kernel32.dll")]
        public static extern bool AttachConsole(int processId);

        [DllImport("Kernel32.dll")]
        public static extern bool FreeConsole();
    }
}
