using System;

/// <summary>
/// The upload of one queued file: the key it goes to and how it ended. State is 4 once the upload
/// has failed; Renamed is the step the queue runs when the file was renamed during its upload.
/// </summary>
internal sealed class UploadTransfer
{
    public string Key;

    public bool Succeeded;

    public int State;

    public Func<int> Renamed;
}
