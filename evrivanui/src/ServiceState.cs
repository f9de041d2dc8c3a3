/// <summary>
/// The states StatusNames gives a label to; Undefined is its fallback.
/// </summary>
public enum ServiceState
{
    Undefined,
    Creating,
    Downloading,
    Formatting,
    Mounting,
    Running,
    Stopped,
    Stopping
}
