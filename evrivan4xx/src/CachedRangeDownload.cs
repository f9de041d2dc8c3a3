using System;
using System.Collections.Generic;

/// <summary>
/// Copies one inclusive byte range of a source object into one chunk of a multi-part transfer
/// shared by all chunk jobs of that transfer.
/// </summary>
internal sealed class CachedRangeDownload : FileJob
{
	private readonly string sourceBucket;
	private readonly string sourceKey;
	private readonly long sourceStart;
	private readonly long sourceEnd;
	private readonly SortedDictionary<string, string> metadata;

	protected override string Describe()
	{
		return string.Format(StringTable.Get(20819), new object[]
		{
			this.ChunkIndex,
			this.ChunkCount,
			this.sourceBucket,
			this.sourceKey,
			Bucket,
			Key
		});
	}

	public CachedRangeDownload(ClientCredentials credentials, StorageOptions options, string sourceBucket, string sourceKey, long sourceStart, long sourceEnd, long chunkIndex, long chunkCount, string bucket, string key, SortedDictionary<string, string> metadata) : base(credentials, options, bucket, key)
	{
		this.sourceBucket = sourceBucket;
		this.sourceKey = sourceKey;
		this.sourceStart = sourceStart;
		this.sourceEnd = sourceEnd;
		// The range is inclusive at both ends, so start 0 and end 99 give a length of 100.
		ContentLength = sourceEnd - sourceStart + 1L;
		this.ChunkIndex = chunkIndex;
		this.ChunkCount = chunkCount;
		this.metadata = metadata;
		Completed += new EventHandler(this.OnChunkFinished);
	}

	public override void Execute()
	{
		// Only the first chunk job to take the lock opens or reloads the session; setting IsPaused
		// marks that as done for the rest.
		lock (this.Transfer)
		{
			if (IsAborted)
			{
				return;
			}
			if (!this.Transfer.IsPaused)
			{
				if (string.IsNullOrEmpty(this.Transfer.Label))
				{
					this.StartSession();
				}
				else
				{
					// A transfer that already has a label is being resumed, so chunks recorded on
					// the server are loaded rather than copied again.
					foreach (FileRecord record in this.LoadRecords())
					{
						this.Transfer.AddChunk(record);
					}
				}
				this.Transfer.IsPaused = true;
			}
		}
		// A chunk already recorded with the same index and length is skipped.
		if (this.Transfer.HasChunk(this.ChunkIndex, ContentLength))
		{
			return;
		}
		if (((ClientBase)this).IsCancelled)
		{
			return;
		}
		Prepare();
		AddQueryValue(StringTable.Get(20237), this.ChunkIndex.ToString());
		AddQueryString(StringTable.Get(20546), this.Transfer.Label, 4 == Credentials.SignatureVersion);
		AddHeader(StringTable.Get(20634), PathNormalizer.Escape(string.Concat(StringTable.Get(20672), this.sourceBucket, StringTable.Get(20672), this.sourceKey)));
		AddHeader(StringTable.Get(20253), string.Format(StringTable.Get(20261), this.sourceStart, this.sourceEnd));
		// The root element of the response text is read for the label that OnChunkFinished later
		// stores with this chunk.
		Label = XmlSettingsDocument.Create(ExecuteForText()).RootElement[StringTable.Get(20248)].InnerText;
		LogDebug(string.Concat(new string[]
		{
			string.Format(StringTable.Get(20297), this.ChunkIndex, this.ChunkCount),
			this.sourceBucket,
			StringTable.Get(20672),
			this.sourceKey,
			StringTable.Get(20105),
			Bucket,
			StringTable.Get(20672),
			Key
		}));
	}

	private void StartSession()
	{
		MetadataRequest request = new MetadataRequest(Credentials, Options, Bucket, Key, null, ContentLength, null)
		{
			Tag = Tag
		};
		if (this.metadata != null)
		{
			foreach (string name in this.metadata.Keys)
			{
				request.AddHeader(name, this.metadata[name]);
			}
		}
		request.Execute();
		this.Transfer.Label = request.ResultLabel;
	}

	private FileRecord[] LoadRecords()
	{
		LogDebug(StringTable.Get(19603) + Bucket + StringTable.Get(19665) + Key + StringTable.Get(18717) + this.Transfer.Label + StringTable.Get(18798));
		FetchRequest request = new FetchRequest(Credentials, Options, Bucket, Key, this.Transfer.Label);
		if (!StateValue.TryExecute(request))
		{
			ErrorCode = request.ErrorCode;
			ErrorMessage = request.ErrorMessage;
			return new FileRecord[0];
		}
		return request.Records;
	}

	private void OnChunkFinished(object sender, EventArgs e)
	{
		ChangeEventArgs operation = sender as ChangeEventArgs;
		// Throws if the sender is not a ChangeEventArgs.
		if (!operation.Succeeded)
		{
			return;
		}
		lock (this.Transfer)
		{
			// Once a slot has claimed the finish, jobs from other slots add nothing more, so only
			// one worker commits.
			if (this.Transfer.Slot > 0 && WorkerSlot != this.Transfer.Slot)
			{
				return;
			}
			this.Transfer.AddChunk(new FileRecord(this.ChunkIndex, ContentLength, operation.Label));
			if (!this.Transfer.IsComplete)
			{
				return;
			}
			this.Transfer.Slot = WorkerSlot;
			Status = 0;
			// Up to three commit attempts; the short-circuit stops at the first success.
			bool committed = this.RefreshSession() || this.RefreshSession() || this.RefreshSession();
			if (committed)
			{
				Status = 6;
				IsDone = true;
				NotifyDone();
				return;
			}
			// All three attempts failed; the transfer stays incomplete with status 5.
			Status = 5;
		}
	}

	protected bool RefreshSession()
	{
		LogDebug(string.Concat(new string[]
		{
			StringTable.Get(18573),
			Bucket,
			StringTable.Get(18603),
			Key,
			StringTable.Get(18605),
			this.Transfer.Label,
			StringTable.Get(18432)
		}));
		// Query and headers from the chunk copy are cleared so the commit request carries only the
		// session label.
		ResetQuery();
		ResetHeaders();
		AddQueryString(StringTable.Get(18503), this.Transfer.Label, 4 == Credentials.SignatureVersion);
		try
		{
			ExecuteWithBody(this.Transfer.Summarize());
		}
		catch (Exception ex)
		{
			ErrorCode = StringTable.Get(18512);
			ErrorMessage = string.Format(StringTable.Get(18543), Bucket, Key, ex);
			ReportError(ErrorMessage);
			return false;
		}
		LogDebug(string.Concat(StringTable.Get(18350), Bucket, StringTable.Get(18603), Key));
		EventHandler handler = this.Committed;
		if (handler != null)
		{
			handler(this, EventArgs.Empty);
		}
		return true;
	}
}
