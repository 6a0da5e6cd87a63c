/*
 * Tracks whether an executable has run by whether a marker file exists. Create and Delete never
 * throw: on failure they log a warning that names only the file, not its full path, and return
 * false.
 */
namespace SetupInstallCommon;

static class ExecutableRunMarker
{
    static readonly NLog.Logger s_logger = NLog.LogManager.GetLogger("InstallerDefaultLogger");

    public static bool Exists(string markerFilePath)
    {
        return System.IO.File.Exists(markerFilePath);
    }

    public static bool Create(string markerFilePath)
    {
        var markerFileName = "";
        try
        {
            markerFileName = System.IO.Path.GetFileName(markerFilePath);
            // The content is the local time in round-trip format; Exists checks only that the file
            // is there, not what it holds.
            System.IO.File.WriteAllText(markerFilePath, System.DateTime.Now.ToString("O"));
            return true;
        }
        catch (Exception ex)
        {
            s_logger.Warn(ex, "Failed to create executable run marker. MarkerFileName:" + markerFileName);
            return false;
        }
    }

    public static bool Delete(string markerFilePath)
    {
        var markerFileName = "";
        try
        {
            markerFileName = System.IO.Path.GetFileName(markerFilePath);
            // A marker that is already absent still counts as success.
            if (System.IO.File.Exists(markerFilePath))
            {
                System.IO.File.Delete(markerFilePath);
            }
            return true;
        }
        catch (Exception ex)
        {
            s_logger.Warn(ex, "Failed to delete executable run marker. MarkerFileName:" + markerFileName);
            return false;
        }
    }
}
