using System;

/// <summary>
/// Raised by the upload queue when the upload of one file has finished or failed; Context is the
/// queued file, its Transfer tells how the upload ended.
/// </summary>
internal sealed class StoreChangedArgs : EventArgs
{
    public readonly OpenFileContext Context;

    public StoreChangedArgs(OpenFileContext context)
    {
        Context = context;
    }
}
