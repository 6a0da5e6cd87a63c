/*
 * Opens a window listing every event in the LogCollector, each rendered with the CustomTarget's
 * layout. The background is tinted green for success or red for failure.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using static SetupInstallCommon.Logging;

using SetupInstallGUI.LogCollection;

namespace SetupInstallGUI.UI;

public partial class LogConsoleDialog : Window
{
    private readonly LogCollector _logCollector = new LogCollector();
    private readonly CustomTarget _customTarget;

    public LogConsoleDialog(bool isSuccess, CustomTarget customTarget, LogCollector logCollector)
    {
        this._customTarget = customTarget;
        this._logCollector = logCollector;

        this.InitializeComponent();

        // Rendering through the target's Layout gives the text the same format that target writes.
        // Lines are joined with "\n".
        var logMessages = this._logCollector.Logs.Select(log => this._customTarget.Layout.Render(log));
        this.LogConsoleTextBox.Text = string.Join("\n", logMessages);
        if (isSuccess)
        {
            // Alpha 32 of 255, about 12.5%, gives a faint tint that keeps the text readable. The
            // failure branch uses the same alpha.
            this.LogConsoleTextBox.Background = new SolidColorBrush(Color.FromArgb(32, 0, 153, 0));
        }
        else
        {
            this.LogConsoleTextBox.Background = new SolidColorBrush(Color.FromArgb(32, 255, 0, 0));
        }
    }

    private void Button_Click_Close(object sender, RoutedEventArgs e)
    {
        // GetWindow on a Window returns that window, so this closes the dialog itself.
        Window parentWindow = Window.GetWindow(this);
        parentWindow.Close();
    }
}
