using System;

/// <summary>
/// Runs one request and says whether it succeeded.
/// </summary>
internal static class StateValue
{
    /// <summary>
    /// False when the request threw; its S3 error code, if the server gave one, is in ErrorCode.
    /// </summary>
    public static bool TryExecute(ClientBase request)
    {
        try
        {
            request.Execute();
            return true;
        }
        catch (Exception e)
        {
            AppLogger.LogWarning(request.GetType().Name + " " + request.Bucket + "/" + request.Key + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// A task for the vendor's server: that server cannot be reached from here, so the task
    /// fails without sending anything.
    /// </summary>
    public static bool TryExecute(ServerTask task)
    {
        AppLogger.LogWarning(task.GetType().Name + ": no vendor server here");
        return false;
    }
}
