/*
 * Declares a single hook that a page implements to reload its translated text.
 */
namespace SetupInstallGUI
{
    public interface IRefreshablePage
    {
        void RefreshTranslatedText();
    }
}
