/*
 * Warning dialog outcomes; FirstButton is an alias with the same value as OK, which is 0.
 */
namespace SetupInstallGUI.UI.Component
{
    public enum WarningDialogResult
    {
        OK,
        Cancel,
        ThirdButton,
        FirstButton = OK
    }
}
