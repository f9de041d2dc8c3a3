/*
 * Accepts a timestamp when the age limit is zero or negative, or when it is at most that many
 * seconds old; future timestamps also pass.
 */
using System;

internal sealed class ClockSkewValidator
{

	private readonly int maxAgeSeconds;

	public ClockSkewValidator(int maxAgeSeconds)
	{
		this.maxAgeSeconds = maxAgeSeconds;
	}

	public bool IsWithinWindow(DateTime timestamp)
	{
		return this.maxAgeSeconds <= 0 || (DateTime.Now - timestamp).TotalSeconds <= (double)this.maxAgeSeconds;
	}
}
