namespace Launcher.App.Event
{
    /// <summary>
    /// The steps of the update pass, in the order App reports them, and the states it ends in.
    /// </summary>
    public enum LauncherState
    {
        Initializing,
        CheckApp,
        ApiRequest,
        ApiRequestFailed,
        Downloading,
        DownloadingFailed,
        DecompressFiles,
        DecompressFilesFailed,
        FailedToReplaceFile,
        MinimizeApp,
        FailedToLoadScheme,
        ProcessCompleted,
        CaughtException
    }
}
