/*
 * Presents the choice to reinstall or uninstall when the product is already installed. Reinstall
 * navigates to StartPage, uninstall to UninstallStartpage, and Cancel closes the window. Enter
 * chooses reinstall and Escape cancels. Through IRefreshablePage, the button and label texts can
 * be reloaded from the localization resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Localization = ZalriTro.Localization;

using NLog;

namespace SetupInstallGUI.UI;

public partial class ModifyStartPage : Page, IRefreshablePage
{
    public ModifyStartPage()
    {
        this.InitializeComponent();

        // Add KeyUp event handler for keyboard access
        this.KeyUp += this.OnKeyUp;
        this.Focusable = true;
        this.FocusVisualStyle = null;

        this.Loaded += (s, e) => this.Focus();
    }

    private void OnKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter triggers Reinstall, not Uninstall, so the keyboard never starts a removal.
            this.GoToReinstallPage_Click(sender, e);
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            this.CancelButton_Click(sender, e);
        }
    }

    private void GoToReinstallPage_Click(object sender, RoutedEventArgs e)
    {
        var logger = LogManager.GetLogger("InstallerDefaultLogger");
        logger.Info("Reinstall button is clicked on Modify page");

        StartPage nextPage = new StartPage();
        this.NavigationService.Navigate(nextPage);
    }

    private void GoToUninstallPage_Click(object sender, RoutedEventArgs e)
    {
        var logger = LogManager.GetLogger("InstallerDefaultLogger");
        logger.Info("Uninstall button is clicked on Modify page");

        UninstallStartpage nextPage = new UninstallStartpage();
        this.NavigationService.Navigate(nextPage);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Window parentWindow = Window.GetWindow(this);
        parentWindow.Close();
    }

    /// <summary>
    /// Explicit interface implementation, so it can be called only through an IRefreshablePage
    /// reference.
    /// </summary>
    void IRefreshablePage.RefreshTranslatedText()
    {
        this.StartButton.Content = Localization.StartPage_Cancel;
        this.InstalledTextBlock.Text = Localization.ModifyPage_DrasaTorIsInstalled;
        this.ReinstallButton.Content = Localization.ModifyPage_Reinstall;
        this.UninstallButton.Content = Localization.ModifyPage_Uninstall;
    }
}
