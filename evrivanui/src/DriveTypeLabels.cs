/*
 * Provides one shared, lazily created lookup from drive types to localized labels, with entries
 * only for removable and network drives.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal class DriveTypeLabels : TypedLookup<DriveType>
{
	public static DriveTypeLabels Instance
	{
		get
		{
			return DriveTypeLabels.lazyInstance.Value;
		}
	}

	private DriveTypeLabels() : base(new Dictionary<DriveType, string>
	{
		{
			DriveType.Removable,
			LocalizedText.bh(65387)
		},
		{
			DriveType.Network,
			LocalizedText.bh(1448)
		}
	}, DriveType.Unknown, null)
	{
	}

	/// <summary>
	/// Lazy defers construction until Instance is first read.
	/// </summary>
	private static readonly Lazy<DriveTypeLabels> lazyInstance = new Lazy<DriveTypeLabels>(() => new DriveTypeLabels());
}
