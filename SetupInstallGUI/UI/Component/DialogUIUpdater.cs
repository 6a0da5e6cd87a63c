/*
 * Carries optional callbacks that a background task uses to change a dialog's message text and
 * icon.
 */
using System;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace SetupInstallGUI.UI.Component
{
    public class DialogUIUpdater
    {
        public Action<string>? UpdateMessage { get; init; }
        public Action<PackIconKind, Color?>? UpdateIcon { get; init; }
    }
}
