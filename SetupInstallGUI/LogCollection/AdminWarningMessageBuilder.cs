/*
 * Builds the administrator warning text from localized templates by replacing placeholder tokens
 * with the user name and, for dialogs, the continue button's label.
 */
namespace SetupInstallGUI.LogCollection
{
    public class AdminWarningMessageBuilder
    {
        public static string BuildWarningMessage(string userName)
        {
            return ZalriTro.Localization.AdminWarning_Message.Replace("__CURRENT_USER__", userName);
        }

        public static string BuildWarningMessageForDialog(string userName, string continueButtonLabel)
        {
            // The continue sentence goes on its own CRLF line, and its token must match the
            // resource text exactly as spelled here.
            return BuildWarningMessage(userName) + "\r\n" +
                   ZalriTro.Localization.AdminWarning_ClickContinueButtonMessage.Replace(
                       "__CONTINUE_BUTTON_LABLE__", continueButtonLabel);
        }
    }
}
