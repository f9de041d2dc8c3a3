using System;
using System.Threading;

/// <summary>
/// A timer that calls Tick every Interval milliseconds while it is enabled.
/// </summary>
internal sealed class IntervalTimer
{
    public int Interval = 100;

    public EventHandler Tick;

    private Timer timer;

    public bool Enabled
    {
        get
        {
            return timer != null;
        }
        set
        {
            lock (this)
            {
                if (value && timer == null)
                {
                    timer = new Timer(OnElapsed, null, Interval, Interval);
                }
                else if (!value && timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }
    }

    public void Start()
    {
        Enabled = true;
    }

    public void Stop()
    {
        Enabled = false;
    }

    private void OnElapsed(object state)
    {
        EventHandler handler = Tick;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }
}
