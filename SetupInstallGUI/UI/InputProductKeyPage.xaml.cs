/*
 * Collects a product key and, optionally, an email address, then checks them on a background task
 * before moving to ProgressPage. The constructor flags hide either input. Hidden fields still
 * carry the default values, and those values are what get sent. OK and Cancel share _cts, which
 * exists only while a check is running. Cancel stops the check, records a user-cancel exit status
 * and closes the window.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using NLog;

using SetupInstallCommon;
using static SetupInstallCommon.Logging;

using SetupInstallGUI.LogCollection;
using SetupInstallGUI.Logic;
using SetupInstallGUI.UI.Component;

namespace SetupInstallGUI.UI;

public partial class InputProductKeyPage : Page
{
    /// <summary>
    /// Lists the characters allowed in email parts, escaped so they can sit inside a regex
    /// character class.
    /// </summary>
    public static readonly string EmailUsableWord = "A-Za-z0-9!#$%&'*+=?_{|}~`\\-\\^/(),:;<>\\[\\]\\\\\"";
    public static readonly string EmailRegexStringFully = $"^[{EmailUsableWord}.]+@([{EmailUsableWord}]+\\.)+[{EmailUsableWord}]+$";
    private static Regex? s_emailRegexCache = null;
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// ExplicitCapture makes the group non-capturing, since only IsMatch is used. DefaultTimeout
    /// bounds each match at 2 seconds.
    /// </summary>
    public static Regex EmailRegexFully => s_emailRegexCache = new Regex(EmailRegexStringFully, RegexOptions.Compiled | RegexOptions.ExplicitCapture, DefaultTimeout);

    private readonly Logger _logger = LogManager.GetLogger("InstallerDefaultLogger");
    private readonly LogCollector _logCollector;
    private readonly bool _isShowEmailAddressForm;
    private readonly bool _isProductKeyRequired;

    // Cancelles the product key verification when the user clicks the cancel button.
    private CancellationTokenSource? _cts;

    public InputProductKeyPage(
        bool isShowEmailAddressForm,
        bool isProductKeyRequired,
        LogCollector logCollector,
        string defaultProductKey,
        string defaultEmail)
    {
        this._isShowEmailAddressForm = isShowEmailAddressForm;
        this._isProductKeyRequired = isProductKeyRequired;
        this._logCollector = logCollector;
        this.InitializeComponent();

        if (!isShowEmailAddressForm)
        {
            this.LabelEmailAddress.Visibility = Visibility.Collapsed;
            this.TextBoxEmailAddress.Visibility = Visibility.Collapsed;
        }

        if (!isProductKeyRequired)
        {
            this.LabelProductKey.Visibility = Visibility.Collapsed;
            this.TextBoxProductKey.Visibility = Visibility.Collapsed;
        }

        // Prefilled even when the box is hidden, so a hidden key field submits defaultProductKey.
        this.TextBoxProductKey.Text = defaultProductKey;
        this.TextBoxEmailAddress.Text = defaultEmail;

        // Add KeyUp event handler for keyboard access
        this.KeyUp += this.OnKeyUp;
        this.Focusable = true;
        this.FocusVisualStyle = null;

        this.Loaded += (s, e) => this.Focus();
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Enter acts as OK only while OK is enabled, so it cannot start a second check.
        if (e.Key == Key.Enter && this.OKButton.IsEnabled)
        {
            e.Handled = true;
            this.InstallButton_Click(sender, e);
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            this.CancelButton_Click(sender, e);
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation
        string productKey = this.TextBoxProductKey.Text.Trim();
        if (string.IsNullOrEmpty(productKey))
        {
            ErrorMessageDialog.ShowDialog("Product key is empty.", this.Dispatcher);
            return;
        }

        string emailAddress = this.TextBoxEmailAddress.Text.Trim();
        // The email is validated only when its box is visible. Otherwise the trimmed default email
        // is passed on unchecked, even if empty.
        if (this.TextBoxEmailAddress.Visibility == Visibility.Visible)
        {
            if (string.IsNullOrEmpty(emailAddress))
            {
                ErrorMessageDialog.ShowDialog("Email address is empty.", this.Dispatcher);
                return;
            }
            else if (!EmailRegexFully.IsMatch(emailAddress))
            {
                ErrorMessageDialog.ShowDialog("Email address is invalid.", this.Dispatcher);
                return;
            }
        }

        // OK is disabled before the await so neither a click nor Enter can start a second check.
        // Each attempt gets its own token source.
        this.OKButton.IsEnabled = false;
        this._cts = new CancellationTokenSource();
        try
        {
            // Task.Run keeps the UI responsive during the network check. The await returns to the
            // UI thread, so the navigation and dialogs below run there.
            var result = await Task.Run(() => CheckProductKeyLogic.Execute(productKey, emailAddress, this._cts.Token));

            if (result == ProductKeyErrorCode.NoError)
            {
                ProgressPage page = new ProgressPage(productKey, emailAddress, this._logCollector, true, true);
                this.NavigationService.Navigate(page);
            }
            else if (result != ProductKeyErrorCode.MessageAlreadyShown)
            {
                ErrorMessageDialog.ShowDialog(CheckProductKeyLogic.GetErrorMessage(result), this.Dispatcher);
            }
        }
        catch (OperationCanceledException ex)
        {
            // A cancellation the user requested through Cancel is silent. Any other
            // OperationCanceledException is treated as an HTTP timeout.
            if (this._cts?.IsCancellationRequested ?? false)
            {
                // The task was intentionally cancelled by the user; no action needed.
            }
            else
            {
                this._logger.Warn(ex, "HTTP timeout while checking product key.");
                ErrorMessageDialog.ShowDialog(CheckProductKeyLogic.GetErrorMessage(ProductKeyErrorCode.HttpTimeout), this.Dispatcher);
            }
        }
        catch (Exception exception)
        {
            this._logger.Error(exception, "Unexpected error while checking the product key.");
            ErrorMessageDialog.ShowDialog(CheckProductKeyLogic.GetErrorMessage(ProductKeyErrorCode.HttpTimeout), this.Dispatcher);
        }
        finally
        {
            // The source is disposed and set to null so a later Cancel click finds null instead of
            // a disposed source. OK is re-enabled after every outcome.
            this._cts?.Dispose();
            this._cts = null;
            this.OKButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Null when no check is running, in which case Cancel just closes the window.
        this._cts?.Cancel(); // cancel verifying product key communication.
        ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.InstallerCanceledByUser, null, "", "", "User clicked Cancel button on InputProductKeyPage");
        Window parentWindow = Window.GetWindow(this);
        parentWindow.Close();
    }
}
