/*
 * Holds static helpers for a version string made from the embedded commit hash and installer type,
 * and for opening the command-option help page in the shell.
 */
using ZalriTro;

using System;
using System.Diagnostics;

using SetupInstallVSTO;
using SetupInstallCommon;

namespace SetupInstallGUI;

internal static class Utils
{
    public static readonly string UrlInstallationManual = "https://help.vendor.example/home/en/manual-en/installation";
    private const string CommandOptionDetailsPageLink = "http://link.vendor.example/helpsite-installation-en";

    internal static string GetCommitHash()
    {
        // Trim strips whitespace or a trailing newline stored in the embedded resource.
        return Properties.Resources.CommitHash.Trim();
    }

    public static string GetVersion()
    {
        // Produces the commit hash, one space, then the installer type.
        return $"{GetCommitHash()} {Utility.GetInstallerType()}";
    }

    internal static void OpenCommandOptionsDetailsLink()
    {
        try
        {
            // UseShellExecute passes the address to the shell so the default browser opens it. Any
            // failure is swallowed without notice.
            Process.Start(new ProcessStartInfo(CommandOptionDetailsPageLink) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}
