using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;

/// <summary>
/// Holds one WebResponse, a BufferedResponseStream built from its response stream with a
/// bytes-per-second value, and the end offset of the last requested read.
/// </summary>
internal sealed class ResponseSession : IDisposable
{
    WebResponse m_response;
    public int Id
    {
        get
        {
            return workerID;
        }
        private set
        {
            workerID = value;
        }
    }
    private int workerID;
    /// <summary>
    /// Shared by all instances; Interlocked.Increment in the constructor gives each session a
    /// distinct id, starting at 1.
    /// </summary>
    private static int workerCounter;
    long requestedPosition;
    BufferedResponseStream m_responseBuffered;
    public object syncRoot = new object();
    private ResponseSession()
    {
        this.Id = Interlocked.Increment(ref workerCounter);

        AppLogger.LogDebug("Created worker " + (this.Id));
    }

    public static ResponseSession Create(WebResponse response, int bytesPerSecond)
    {
        // The session then owns both the response and the buffered stream, and Release closes
        // both.
        return new ResponseSession() { m_response = response, m_responseBuffered = new BufferedResponseStream(response.GetResponseStream(), bytesPerSecond) };
    }


    public BufferedResponseStream ResponseStream { get { return m_responseBuffered; } }

    public void SetEndPosition(long position, int length)
    {
        // Stores the end offset: position 1000 with length 500 gives 1500, so IsAtPosition(1500)
        // matches the next sequential read.
        requestedPosition = position + length;
    }

    public bool IsAtPosition(long position)
    {
        return requestedPosition == position;
    }

    public void Release()
    {
        lock (syncRoot)
        {
            // After release only a request at offset 0 matches.
            requestedPosition = 0;
            // Each close has its own try, so a failure on the buffered stream still lets the
            // response close; finally clears the field so a repeat Release skips it.
            try { if (m_responseBuffered != null) { m_responseBuffered.Close(); } }
            catch (Exception w) { AppLogger.LogWarning("Failed to close ExtendedBufferedStream buffer for worker " + (this.Id) + ": " + w); }
            finally
            {
                m_responseBuffered = null;
            }
            try { if (m_response != null) { m_response.Close(); } }
            catch (Exception w) { AppLogger.LogWarning("Failed to close Stream for worker " + (this.Id) + ": " + w); }
            finally
            {
                m_response = null;
            }
            AppLogger.LogDebug("Disposed of worker " + (this.Id));
        }
    }

    protected void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);

    }
}
