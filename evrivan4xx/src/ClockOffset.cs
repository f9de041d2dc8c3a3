using System;
using System.Globalization;

/// <summary>
/// Holds one process-wide hour and minute offset. Until LoadOffset succeeds, ApplyOffset returns
/// its input unchanged.
/// </summary>
internal static class ClockOffset
{
    private static readonly string utcFormat;
    private static bool offsetLoaded;
    private static DateTime scheduledTime;
    private static int hourOffset;
    private static int minuteOffset;

    /// <summary>
    /// Set scheduled time and its offset from local time
    /// </summary>
    /// <param name="time"></param>
    public static void LoadOffset(string time)
    {
        try
        {
            DateTime scheduled = DateTime.Parse(time);
            scheduledTime = scheduled;
            DateTime now = DateTime.Now;
            // The hour and minute offsets are taken separately, so each can be negative. For
            // example, a scheduled 02:10 read at 14:50 gives -12 hours and -40 minutes.
            hourOffset = scheduled.Hour - now.Hour;
            // This flag is set before the minute offset is assigned. Parse is the only step that
            // can throw, so on a parse failure the flag and both offsets keep their earlier
            // values.
            offsetLoaded = true;
            minuteOffset = scheduled.Minute - now.Minute;
        }
        catch (Exception exception)
        {
            // A bad time string is only logged, never rethrown, so callers cannot tell whether the
            // offset was loaded.
            AppLogger.LogWarning(StringTable.bi(15956) + exception.ToString());
        }
    }

    /// <summary>
    /// get scheduled time with the loaded offset applied
    /// </summary>
    /// <param name="time"></param>
    public static DateTime ApplyOffset(DateTime time)
    {
        int hour;
        int minute;
        if (!offsetLoaded)
        {
            return time;
        }

        // The result always uses the date of the stored scheduled time, not the date of the
        // argument. Seconds are dropped to 0.
        var scheduled = scheduledTime;
        hour = time.Hour + hourOffset;
        minute = time.Minute + minuteOffset;
        // If adding the offset leaves the hour range, the hour is not wrapped. The input hour is
        // used, and the stored offset is cleared for good, so every later call keeps the input
        // hour too.
        if (hour < 0 || hour > 23)
        {
            hour = time.Hour;
            hourOffset = 0;
        }

        // The minute is handled the same way and independently of the hour. With a -40 offset, an
        // input of 10 minutes gives -30, so the input minute is kept and the minute offset becomes
        // 0.
        if (minute < 0 || minute > 59)
        {
            minute = time.Minute;
            minuteOffset = 0;
        }

        return new DateTime(scheduled.Year, scheduled.Month, scheduled.Day, hour, minute, 0);
    }

    /// <summary>
    /// convert local time to UTC time string 
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public static string FormatUtc(DateTime time)
    {
        // The offset is applied before converting to UTC. The built DateTime has Kind Unspecified,
        // so ToUniversalTime treats it as local time.
        return ApplyOffset(time).ToUniversalTime().ToString(utcFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// convert datetime to utc time string
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public static string FormatUtcPrecise(DateTime time)
    {
        // Rebuilding the value with Kind Local makes ToUniversalTime always convert from local
        // time, even when the input is already UTC. Milliseconds are kept.
        var local = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond, DateTimeKind.Local);
        return local.ToUniversalTime().ToString(StringTable.bi(15754), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// convert local time to UTC time string 
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public static string FormatUtcAlt(DateTime time)
    {
        // Here the input's own Kind decides the conversion: a UTC value is left as is, and
        // Unspecified is treated as local.
        return time.ToUniversalTime().ToString(StringTable.bi(15170), CultureInfo.InvariantCulture);
    }

    static ClockOffset()
    {
        offsetLoaded = false;
        minuteOffset = 0;
        utcFormat = StringTable.bi(15003);
        hourOffset = 0;
    }
}
