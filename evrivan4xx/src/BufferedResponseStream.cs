using System;
using System.IO;
using System.Threading;

/// <summary>
/// Reads from a response stream at no more than BytesSecond bytes a second; zero reads
/// unthrottled. Closing it closes the inner stream.
/// </summary>
internal sealed class BufferedResponseStream : Stream
{
    private readonly Stream inner;

    public int BytesSecond;

    private DateTime windowStart = DateTime.UtcNow;

    private long windowBytes;

    public BufferedResponseStream(Stream inner, int bytesPerSecond)
    {
        this.inner = inner;
        BytesSecond = bytesPerSecond;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int limit = BytesSecond;
        if (limit > 0)
        {
            // Once this second's allowance is spent, the read waits for the next second.
            if (windowBytes >= limit)
            {
                TimeSpan elapsed = DateTime.UtcNow - windowStart;
                if (elapsed.TotalMilliseconds < 1000)
                {
                    Thread.Sleep(1000 - (int)elapsed.TotalMilliseconds);
                }
                windowStart = DateTime.UtcNow;
                windowBytes = 0;
            }
            count = (int)Math.Min(count, limit - windowBytes);
        }
        int read = inner.Read(buffer, offset, count);
        windowBytes += read;
        return read;
    }

    public override bool CanRead
    {
        get
        {
            return true;
        }
    }

    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return false;
        }
    }

    public override long Length
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public override long Position
    {
        get
        {
            throw new NotSupportedException();
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
