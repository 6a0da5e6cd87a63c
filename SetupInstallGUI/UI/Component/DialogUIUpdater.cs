using MaterialDesignThemes.Wpf;


namespace SetupInstallGUI.UI.Component
{
}
