using System.Security.Principal;
using SetupInstallCommon;

namespace SetupInstallVSTO
{
    /// <summary>
    /// Decides whether the installer runs with the privilege its installation needs. A per-machine
    /// installation needs an administrator. A per-user installation must not run as one, since it
    /// would install for the administrator account instead of the user; the channels whose users
    /// install with administrator accounts are let through.
    /// </summary>
    public static class PrivilegeChecker
    {
        private static readonly string[] s_channelsInstallingAsAdministrator = [Util.ChannelTorrovikUserIdentity, Util.ChannelSYLETO];

        /// <summary>
        /// False when the Windows identity cannot be read, as on other systems.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string IsProcessElevatedLogText => $"IsProcessElevated: {IsAdministrator()}";

        public static bool DoesCurrentUserSatisfyPrivilege(Util.InstallerLocation installerLocation, Util.InstallerType installerType, string channel)
        {
            if (installerLocation == Util.InstallerLocation.PerMachine)
            {
                return IsAdministrator();
            }

            if (s_channelsInstallingAsAdministrator.Contains(channel))
            {
                return true;
            }

            return !IsAdministrator();
        }
    }
}
