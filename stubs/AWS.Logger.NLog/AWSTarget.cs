// Stand-in for the cloud log target of the AWS.Logger.NLog package, which is not served here.
// It ships nothing: each rendered event is appended to <temp>/cloud-log-standin/<LogGroup>.log.
namespace NLog.AWS.Logger;

using NLog.Targets;

public class AWSTarget : TargetWithLayout
{
    public string LogGroup { get; set; } = "default";

    protected override void Write(LogEventInfo logEvent)
    {
        var folder = Path.Combine(Path.GetTempPath(), "cloud-log-standin");
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, LogGroup + ".log"), RenderLogEvent(Layout, logEvent) + Environment.NewLine);
    }
}
