/*
 * Stops and disables, deletes, or reads the executable path of a named Windows Task Scheduler task
 * kept in the installer's task folder. Public methods hand a lambda to OperateTask, which wraps it
 * as a folder action for OperateFolder. OperateFolder opens the task service and the folder, and
 * OperateTask finds the task by exact name and runs the lambda on it. A missing folder or task
 * makes the call do nothing, and these update calls pass false, so they never create the folder.
 */
using SetupInstallCommon;

using Microsoft.Win32.TaskScheduler;

namespace SetupInstallVSTO
{
  public static class TaskSchedulerUtil
  {
    #region Update Task

    public static void DisableAndStopTaskScheduler(string taskName)
    {
      OperateTask(taskName,
        (TaskService _, TaskFolder _, Microsoft.Win32.TaskScheduler.Task task) =>
        {
          task.Enabled = false;
          task.Stop();
        },
        false);
    }


    public static void DeleteTaskScheduler(string taskName)
    {
      OperateTask(taskName,
        (TaskService _, TaskFolder folder, Microsoft.Win32.TaskScheduler.Task _) =>
        {
          folder.DeleteTask(taskName, true);
        },
        false);
    }


    public static string GetRegisteredAgentPath(Util.InstallerLocation instLoc)
    {
      string path = null;
      OperateTask(Util.GetUpdaterTaskName(instLoc),
        (TaskService service, TaskFolder folder, Microsoft.Win32.TaskScheduler.Task task) =>
        {
          // Leaves path null when the task has no definition or no actions; otherwise the first
          // ExecAction's Path wins, and other action kinds are skipped.
          ActionCollection actions = task?.Definition?.Actions;
          if (actions is null || actions.Count == 0)
          {
            return;
          }

          ExecAction execAction = null;
          foreach (Microsoft.Win32.TaskScheduler.Action action in actions)
          {
            if (action is ExecAction ea)
            {
              execAction = ea;
              break;
            }
          }

          if (execAction is null)
          {
            return;
          }

          path = execAction.Path;
        },
        false);

      return path;
    }

    #endregion


    #region Folder operations

    public static void OperateFolder(Action<TaskService, TaskFolder> action, bool isCreateFolder)
    {
      using TaskService ts = new();
      using TaskFolder rootFolder = ts.RootFolder;
      TaskFolder folder;
      try
      {
        // A failed lookup of the subfolder is caught and treated as absent.
        folder = rootFolder.SubFolders[Util.TaskFolderName];
      }
      catch
      {
        folder = null;
      }

      try
      {
        if (folder is null)
        {
          if (!isCreateFolder)
          {
            return;
          }

          folder = rootFolder.CreateFolder(Util.TaskFolderName);
        }

        action.Invoke(ts, folder);
      }
      finally
      {
        // Disposes the folder even if the action throws; the service and the root folder are
        // released by their using scopes.
        folder?.Dispose();
      }
    }

    #endregion


    #region Task operations

    private static void OperateTask(string taskName, Action<TaskService, TaskFolder, Microsoft.Win32.TaskScheduler.Task> action, bool isCreateFolder)
    {
      Action<TaskService, TaskFolder> internalAction = (TaskService service, TaskFolder folder) =>
      {
        using TaskCollection tc = folder.Tasks;
        Microsoft.Win32.TaskScheduler.Task task = null;
        try
        {
          foreach (Microsoft.Win32.TaskScheduler.Task t in tc)
          {
            string name = t.Name;
            // Ordinal, case-sensitive name match; non-matching tasks are disposed as the scan
            // moves on, and the match is disposed in finally.
            if (taskName.Equals(name))
            {
              task = t;
              break;
            }

            t.Dispose();
          }

          if (task is null)
          {
            return;
          }

          action.Invoke(service, folder, task);
        }
        finally
        {
          task?.Dispose();
        }
      };

      OperateFolder(internalAction, isCreateFolder);
    }

    #endregion
  }
}
