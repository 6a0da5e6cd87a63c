/*
 * Splash screen choices with explicit values: Install 0, Uninstall 1, Later 2.
 */
namespace SetupInstallGUI.UI
{
    public enum SplashScreenButton
    {
        Install =0,
        Uninstall=1,
        Later=2
    }
}
