/*
 * Work that a dialog runs in the background, given a UI updater, with a settable cancel flag.
 */
using System.Threading.Tasks;

namespace SetupInstallGUI.UI.Component
{
    public interface IBackgroundTaskOfInformationDialog
    {
        bool DialogIsCancelled { get; set; }
        Task PerformBackgroundTask(DialogUIUpdater uiUpdater);
    }
}
