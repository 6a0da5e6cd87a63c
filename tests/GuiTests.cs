/*
 * Exercises the GUI-side logic against a temporary debug install: product-key error messages and
 * key checks, manual install and uninstall return codes, the skipped prerequisite check and the
 * administrator warning text. Tests that reach the installer open a DebugInstallFolder first, so
 * its mock install root and refusing licence server are in place before the logic runs, and the
 * using declaration resets that global state at the end.
 */
using SetupInstallCommon;
using SetupInstallGUI.LogCollection;
using SetupInstallGUI.Logic;
using Xunit;

namespace SetupInstall.Tests;

public class CheckProductKeyLogicTests
{
    [Fact]
    public void EachCodeOfTheRegistrationManagerHasItsOwnMessage()
    {
        ProductKeyErrorCode[] failures =
        [
            ProductKeyErrorCode.InvalidProductKey, ProductKeyErrorCode.ProductKeyHasExpired, ProductKeyErrorCode.ProductKeyIsNotRegistered,
            ProductKeyErrorCode.NetworkError, ProductKeyErrorCode.Canceled,
        ];

        // Messages for the five failure codes; each is compared below with the others and with the
        // unknown-error text.
        var messages = failures.Select(CheckProductKeyLogic.GetErrorMessage).ToList();

        Assert.Equal(ZalriTro.Localization.ProductKeyError_InvalidFormat, CheckProductKeyLogic.GetErrorMessage(ProductKeyErrorCode.InvalidFormat));
        Assert.Equal(ZalriTro.Localization.ProductKeyError_NotRegistered, CheckProductKeyLogic.GetErrorMessage(ProductKeyErrorCode.NotRegistered));
        // A distinct count equal to the array length (five) means no two of these codes share a
        // message.
        Assert.Equal(failures.Length, messages.Distinct().Count());
        Assert.DoesNotContain(ZalriTro.Localization.ProductKeyError_UnknownError, messages);
        // A code without a text of its own, here HttpTimeout, falls back to the unknown-error
        // message.
        Assert.Equal(ZalriTro.Localization.ProductKeyError_UnknownError, CheckProductKeyLogic.GetErrorMessage(ProductKeyErrorCode.HttpTimeout));
    }

    [Fact]
    public async Task WellFormedKeyIsNotRegistered()
    {
        using var folder = new DebugInstallFolder();

        var result = await CheckProductKeyLogic.Execute(Guid.NewGuid().ToString(), "user@example.com", CancellationToken.None);

        Assert.Equal(ProductKeyErrorCode.NotRegistered, result);
    }
}

public class ManualInstallerLogicTests
{
    [Fact]
    public async Task UninstallReturnsZeroAndRemovesThePrograms()
    {
        using var folder = new DebugInstallFolder("/startup");
        var programs = Path.Combine(folder.InstallRoot, "Programs");
        Directory.CreateDirectory(Path.Combine(programs, "agent"));

        // Only a Programs folder exists under the mock install root, and the assertions check that
        // it is gone after a zero return code.
        var rc = await ManualInstallerLogic.Uninstall(folder.Options, CancellationToken.None);

        Assert.Equal(0, rc);
        Assert.False(Directory.Exists(programs));
    }

    [Fact]
    public async Task InstallWithAMalformedKeyFailsBeforeInstalling()
    {
        // The skip flag takes the old-uninstallation check out of the run, so the failure can only
        // come from the malformed key.
        using var folder = new DebugInstallFolder("/startup", "/productkey", "not-a-key", "/skip-errorCheckOldUninstallation");

        var rc = await ManualInstallerLogic.Install(folder.Options, CancellationToken.None);

        Assert.NotEqual(0, rc);
        // No Programs folder under the install root shows that the install stopped before anything
        // was written.
        Assert.False(Directory.Exists(Path.Combine(folder.InstallRoot, "Programs")));
    }
}

public class PreRequirementsLogicTests
{
    [Fact]
    public void SkippedCheckReturnsZero()
    {
        // Passing true, the skip case named by this test, yields zero.
        Assert.Equal(0, PreRequirementsLogic.Execute(true));
    }
}

public class AdminWarningMessageBuilderTests
{
    [Fact]
    public void FillsTheUserNameAndTheButtonLabel()
    {
        var message = AdminWarningMessageBuilder.BuildWarningMessageForDialog(@"DOMAIN\alice", "Continue");

        Assert.DoesNotContain("__CURRENT_USER__", message);
        Assert.DoesNotContain("__CONTINUE_BUTTON_LABLE__", message);
        Assert.Contains(@"DOMAIN\alice", message);
        Assert.EndsWith("\"Continue\".", message);
        // The dialog text must be the plain warning for the same user followed by a CRLF and a
        // closing line that ends with the quoted button label.
        Assert.StartsWith(AdminWarningMessageBuilder.BuildWarningMessage(@"DOMAIN\alice") + "\r\n", message);
    }
}
