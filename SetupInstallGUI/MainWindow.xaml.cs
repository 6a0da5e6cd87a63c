/*
 * Main installer window: it opens either straight on the uninstall start page, when the command
 * line contains /uninstall, or on a 560x560 splash screen that later switches to a 700x540
 * installer panel whose frame hosts the setup pages. Splash button clicks drive that switch, and
 * the Later button records a cancelled exit status and closes. Each frame navigation decides
 * whether the Cancel button is shown and sets _canCancel. The progress page's callback can clear
 * that flag, and it gates both the Cancel button and the close confirmation. Choosing a language
 * switches the thread cultures and re-reads localized text, including the current page's text when
 * the page can refresh itself.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Localization = ZalriTro.Localization;
using static SetupInstallCommon.Logging;
using SetupInstallGUI.UI;
using SetupInstallGUI.UI.Component;

namespace SetupInstallGUI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Entry of the language list box: LanguageName is the text shown to the user and CultureName
    /// is passed to CultureInfo.GetCultureInfo when the item is selected.
    /// </summary>
    public class LanguageItem
    {
        public string LanguageName { get; init; } = default!;
        public string CultureName { get; init; } = default!;
    }

    /// <summary>
    /// Stays null in uninstall mode because ShowSplashScreen is never called, which is why
    /// Window_ContentRendered uses the null-conditional call.
    /// </summary>
    private NewSplashScreen _splashScreen = default!;
    private const int SplashScreenWidth = 560;
    private const int SplashScreenHeight = 560;
    /// <summary>
    /// Captured on first render and compared in ShowInstallerPanel to tell whether the user has
    /// moved the splash window since it appeared.
    /// </summary>
    private (double, double) _initialWindowPosition;
    bool _isFirstContentRendered = true;
    /// <summary>
    /// Becomes true after the first navigation, so the command line options and language panels
    /// stay visible on the first page and are hidden on the next navigation.
    /// </summary>
    bool firstPageShown = false;
    bool _canCancel;

    public MainWindow()
    {
        InitializeComponent();
        if (CommandLineArguments.Contains("/uninstall"))
        {
            // When uninstall command was specified, ignore splash screen and go to uninstall page directly.
            frame.Source = new Uri("UI/UninstallStartpage.xaml", UriKind.Relative);
        }
        else
        {
            ShowSplashScreen();
        }

        // Display version in footer line and title bar
        var version = Utils.GetVersion() ?? "";
        commitHash.Text = "Version: " + version;
        VersionRun.Text = "(Version: " + version + ")";

        SetupLanguageSelector();
    }

    private void ShowSplashScreen()
    {
        _splashScreen = new NewSplashScreen(this);

        DockPanel.Visibility = Visibility.Hidden;
        SplashScreenGrid.Visibility = Visibility.Visible;
        SplashScreenGrid.Children.Add(_splashScreen);

        // Setting the minimum sizes as well keeps the splash window from being shrunk;
        // ShowInstallerPanel resets them to zero.
        Width = MinWidth = SplashScreenWidth;
        Height = MinHeight = SplashScreenHeight;

        _splashScreen.OnButtonClicked += SplashScreen_OnButtonClicked;
    }

    private void ShowInstallerPanel()
    {
        // Recentres only when the window is still at its first-rendered position and splash size,
        // so a window the user moved stays put; for example Left 100 becomes 100 + (560 - 700) / 2
        // = 30 and Top 100 becomes 100 + (560 - 540) / 2 = 110, keeping the centre in place.
        if (!double.IsNaN(Left) && !double.IsNaN(Top)
            && Left == _initialWindowPosition.Item1
            && Top == _initialWindowPosition.Item2
            && Width == SplashScreenWidth
            && Height == SplashScreenHeight)
        {
            // 自動でウィンドウ位置を合わせる
            Left += (Width - 700) / 2;
            Top += (Height - 540) / 2;
        }
        Width = 700;
        Height = 540;
        MinWidth = 0;
        MinHeight = 0;

        SplashScreenGrid.Visibility = Visibility.Hidden;
        DockPanel.Visibility = Visibility.Visible;
    }

    private void Window_ContentRendered(object sender, EventArgs e)
    {
        // ContentRendered can fire again later, but only the first call may capture the starting
        // position and start the splash animation.
        if (!_isFirstContentRendered) return;
        _isFirstContentRendered = false;

        _initialWindowPosition = (Left, Top);

        _splashScreen?.StartAnimation();
    }

    private async void SplashScreen_OnButtonClicked(SplashScreenButton buttonType)
    {
        await Task.Delay(200);
        if (buttonType == SplashScreenButton.Later)
        {
            // Set exit status when user chooses "Later" on splash screen
            ExitStatusLogger.SetExitStatus(
                ExitStatusLogger.ExitStatus.Cancelled,
                operationType: null,
                commandLineOptions: "",
                errorMessage: "",
                technicalDetails: "User clicked 'Later' button on splash screen"
            );
            Close();
            return;
        }

        // Hide window when switching to installer panel, so that the resizing is not visible to the user and do not confuse them.
        // After the resizing is done, show the window again and go to the next page.
        Visibility = Visibility.Collapsed;
        await Task.Delay(100);
        // Show installer panel when user chooses something other than "Later" on splash screen
        ShowInstallerPanel();
        Visibility = Visibility.Visible;


        // Every button other than Later and Uninstall leads to the normal start page.
        if (buttonType == SplashScreenButton.Uninstall)
            frame.Source = new Uri("UI/UninstallStartpage.xaml", UriKind.Relative);
        else
            frame.Source = new Uri("StartPage.xaml", UriKind.Relative);
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            WindowState = WindowState.Normal;
        else
            WindowState = WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Set exit status before closing - user cancelled the installation via close button
        ExitStatusLogger.SetExitStatus(
            ExitStatusLogger.ExitStatus.Cancelled,
            operationType: null,
            commandLineOptions: "",
            errorMessage: "",
            technicalDetails: "User closed window via close button"
        );
        Close();
    }

    private void MinimizeButton_Clicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // 最大化ボタンの表示
        if (WindowState == WindowState.Maximized)
        {
            MaximizeButton.Visibility = Visibility.Collapsed;
            RevertMaximizeButton.Visibility = Visibility.Visible;
            RootGrid.Margin = new Thickness(9);
        }
        else
        {
            MaximizeButton.Visibility = Visibility.Visible;
            RevertMaximizeButton.Visibility = Visibility.Collapsed;
            RootGrid.Margin = new Thickness(0);
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While a ProgressPage is shown, closing is always vetoed; a confirmed cancellation is
        // only forwarded to the page through NotifyCanceled, and the window stays open.
        if (frame.Content is ProgressPage progressPage)
        {
            // Setup in progress.

            if (ShowCancellationWarningDialog() == true)
            {
                progressPage.NotifyCanceled();
            }
            e.Cancel = true;
            return;
        }

        // Set exit status when user closes window (X button) without completing the operation
        // This is only set if not already set by other paths (e.g., CloseButton_Click sets it before calling Close())
        if (!ExitStatusLogger.HasExitStatus())
        {
            ExitStatusLogger.SetExitStatus(
                ExitStatusLogger.ExitStatus.Cancelled,
                operationType: null,
                commandLineOptions: "",
                errorMessage: "",
                technicalDetails: "User closed window"
            );
        }
    }

    /// <summary>
    /// Returns true only when cancelling is allowed both before the warning is shown and after the
    /// user confirms it with OK; every other path returns false.
    /// </summary>
    private bool ShowCancellationWarningDialog()
    {
        if (!_canCancel)
        {
            // ProgressPage のキャンセル要求が無効 → 親ウインドウもキャンセル不可。
            return false;
        }

        if (WarningMessageDialog.ShowDialog(
                Localization.Warnings_Warning,
                Localization.Warnings_Warning,
                Localization.ProcessPage_CancelingWarningMessage,
                Dispatcher,
                Localization.ProcessPage_CancelInstallation,
                Localization.Back,
                this) == WarningDialogResult.OK)
        {
            // Checked again because the progress page's RequestToDisableCancelButton callback can
            // clear _canCancel while the modal warning dialog is open.
            if (!_canCancel)
            {
                // Show dialog that shows items cancellation is not available.
                var infoDialog = new InformationDialog(
                    Localization.ProcessPage_CancelingIsNotAvailableBecauseInFinalStage,
                    null,
                    MaterialDesignThemes.Wpf.PackIconKind.Information,
                    Localization.OK,
                    this);
                infoDialog.ShowDialog();
                return false;
            }
            return true;
        }
        return false;
    }

    private void Frame_Navigated(object sender, NavigationEventArgs e)
    {
        // Never true on the first navigation, since firstPageShown is still false then; from the
        // second navigation on, both panels are collapsed.
        if (firstPageShown && CommandLineOptionsPanel.Visibility == Visibility.Visible)
        {
            // 最初のページが表示された時にコマンドラインオプションパネルを非表示。
            CommandLineOptionsPanel.Visibility = Visibility.Collapsed;
            SelectLanguagePanel.Visibility = Visibility.Collapsed;
        }
        firstPageShown = true;

        // Adjust controls depending on the page type.
        if (frame.Content is ProgressPage { IsCancellationEnabled: true } progressPage)
        {
            _canCancel = true;

            // The flag is cleared at once, while the button change goes through
            // Dispatcher.InvokeAsync, so the page can raise this callback from a thread other than
            // the UI thread.
            progressPage.RequestToDisableCancelButton = () =>
            {
                _canCancel = false;
                Dispatcher.InvokeAsync(() =>
                {
                    CancelButton.IsEnabled = false;
                });
            };

            CancelButton.Visibility = Visibility.Visible;
            commitHash.Visibility = Visibility.Collapsed; // git commit hash との共存は面倒なので。
        }
        else
        {
            _canCancel = false;
            commitHash.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Collapsed;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (frame.Content is not ProgressPage progressPage) return; // paranoia
        if (ShowCancellationWarningDialog() == true)
        {
            // Shows the canceling label and disables the button so that a second cancellation
            // request cannot be sent from this button.
            CancelButton.Content = Localization.ProcessPage_Canceling;
            CancelButton.IsEnabled = false;
            progressPage.NotifyCanceled();
        }
    }

    public void CommandOptionsHyperlink_Click(object sender, RoutedEventArgs e)
    {
        Utils.OpenCommandOptionsDetailsLink();
    }

    private void SetupLanguageSelector()
    {
        var englishItem = new LanguageItem { LanguageName = "English", CultureName = "en-US" };
        var japaneseItem = new LanguageItem { LanguageName = "日本語", CultureName = "ja-JP" };
        var koreanItem = new LanguageItem { LanguageName = "한국어", CultureName = "ko-KR" };

        var items = new ObservableCollection<LanguageItem> { englishItem, japaneseItem, koreanItem };
        LanguageListBox.ItemsSource = items;

        // The resource tag tells which language the current UI resources resolved to; an unmatched
        // tag leaves the list with no selection and the footer showing "Unknown".
        var defaultItem = Localization.SelectLanguage_TagForCurrentUILanguage switch
        {
            "__ENGLISH__" => englishItem,
            "__JAPANESE__" => japaneseItem,
            "__KOREAN__" => koreanItem,
            _ => null,
        };
        if (defaultItem != null)
        {
            LanguageListBox.SelectedItem = defaultItem;
        }

        LanguageRun.Text = GetDisplayLanguageName(defaultItem);
        // Subscribed only after the default selection is set, so the initial selection does not
        // run the culture switch.
        LanguageListBox.SelectionChanged += LanguageListBox_SelectionChanged;
    }

    private void LanguageHyperlink_Click(object sender, RoutedEventArgs e)
    {
        SelectLanguagePopup.IsOpen = true;
    }

    private static string GetDisplayLanguageName(LanguageItem? currentItem)
    {
        return currentItem?.LanguageName ?? "Unknown";
    }

    private void LanguageListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectLanguagePopup.IsOpen = false;

        // Does nothing when nothing is selected or the item has no culture name; an unknown
        // culture name is caught below and also leaves the culture unchanged.
        if (LanguageListBox.SelectedItem is not LanguageItem item || string.IsNullOrEmpty(item.CultureName))
            return;

        CultureInfo newCulture;
        try
        {
            newCulture = CultureInfo.GetCultureInfo(item.CultureName);
        }
        catch (CultureNotFoundException)
        {
            return;
        }

        // Both the current thread and the defaults for new threads are set, so Localization
        // lookups here and in work started later use the chosen language.
        Thread.CurrentThread.CurrentCulture = newCulture;
        Thread.CurrentThread.CurrentUICulture = newCulture;
        CultureInfo.DefaultThreadCurrentCulture = newCulture;
        CultureInfo.DefaultThreadCurrentUICulture = newCulture;

        // Only these window elements are re-read explicitly; other text on the current page
        // changes only if the page implements IRefreshablePage.
        Title = Localization.MainWindow_WindowTitle;
        MainWindowTitle.Text = Localization.MainWindow_Title;
        LanguageRun.Text = GetDisplayLanguageName(item);
        CommandLineOptionsAdminLabel.Content = Localization.MainWindow_CommandLineOptionsAdminLabel;
        CommandOptionsHyperlinkTextBlock.Text = Localization.MainWindow_CommandLineOptionsLinkText;
        // Restores the normal Cancel label in the new language, replacing the Canceling text if a
        // cancellation was already requested.
        CancelButton.Content = Localization.ProcessPage_Cancel;
        if (frame.Content is IRefreshablePage page)
            page.RefreshTranslatedText();
    }
}
