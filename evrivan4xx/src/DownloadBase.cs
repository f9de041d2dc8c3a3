/// <summary>
/// Downloads a stored object to a local file, either whole or as one byte range. The shared Execute
/// prepares the transfer, creates the target folder if it is missing, and streams the response body
/// into a partial file sized to Length, starting at WriteOffset. The whole-file variant checks for
/// free space first. After a copy that was not cancelled, it verifies the hash and moves the
/// partial file to FilePath. The range variant keeps one partial file per offset and length and
/// only logs.
/// </summary>
internal abstract class DownloadBase : FileTransfer
	{
		protected DownloadBase(
			  ClientCredentials credentials
			, StorageOptions options
			, string bucket
			, string key
			, long size
			, string filePath
		)
			: base(
				  credentials
				, options
				, bucket
				, key
				, size
			)
		{
			// The path is normalized once here, so the partial path and the parent directory
			// derived later start from the same form.
			this.FilePath = PathUtils.NormalizePath(filePath);
		}
		public override void Execute()
		{
			if (IsCancelled) return;

			this.PrepareTransfer();

			string strDirectory = PathUtils.GetParentDirectory(this.FilePath);
			if (!PathUtils.DirectoryExists(strDirectory)) {
				PathUtils.CreateDirectoryTree(strDirectory);
			}

			System.Net.HttpWebRequest http = this.CreateRequest(StringTable.Get(24918), null);
			// Waiting for the response is left unbounded instead of using the request's default
			// timeout.
			http.Timeout = System.Threading.Timeout.Infinite;
			using (System.Net.HttpWebResponse response = this.GetResponse(http))
			using (BufferedResponseStream bufferedStream = new BufferedResponseStream(response.GetResponseStream(), ByteLimit))
			using (System.IO.FileStream fsWritable = PathUtils.CreateWriteStream(this.PartialPath))
			{
			// The file is sized to Length before the seek, so the copy at WriteOffset writes into
			// space that already exists.
			fsWritable.SetLength(Length);

				fsWritable.Seek(this.WriteOffset, System.IO.SeekOrigin.Begin);
				this.CopyStream(bufferedStream, fsWritable, false);
				return;
		}
		}
	}
internal sealed class FullDownload : DownloadBase
	{
		protected override string Describe()
		{
			return string.Format(
				  StringTable.Get(24714)
				, this.RequestMethod
				, this.RequestUri
				, this.Length
				, this.FilePath
			);
		}

		public FullDownload(
			  ClientCredentials credentials
			, StorageOptions options
			, string bucket
			, string key
			, long size
			, string filePath
		)
			: base(
				  credentials
				, options
				, bucket
				, key
				, size
				, filePath
			)
		{
		}
		public override void Execute()
		{
			this.PrepareTarget();

			// The download stops before any data is fetched when the target cannot hold Length
			// bytes.
			if (!FileTransfer.CanStore(this.FilePath, this.Length))
				throw new System.Exception(StringTable.Get(24742));

			base.Execute();
			if (this.IsCancelled) return;

			// The hash is checked on the partial file before the move, so FilePath only ever
			// receives a verified copy.
			this.VerifyHash(this.ExpectedHash, this.PartialPath, this.Length, true);
			PathUtils.MoveFile(this.PartialPath, this.FilePath);
			this.LogInfo(string.Format(
				  StringTable.Get(23840)
				, this.RequestMethod
				, this.RequestUri
				, this.Length
				, this.FilePath
			));
		}
		public override void RemovePartialFile()
		{
			if (PathUtils.FileExists(PartialPath)) {
				PathUtils.DeleteFileWithRetry(PartialPath);
			}
			base.RemovePartialFile();
		}
	}
internal sealed class RangeDownload : DownloadBase
	{
		protected override string Describe()
		{
			return string.Format(
				  StringTable.Get(23553)
				, this.Offset
				, this.Offset + this.Length - 1L
				, this.RequestMethod
				, this.RequestUri
			);
		}
		public RangeDownload(
			  ClientCredentials credentials
			, StorageOptions options
			, string bucket
			, string key
			, long size
			, string filePath
			, long offset
			, long length
			)
			: base(
				  credentials
				, options
				, bucket
				, key
				, size
				, filePath
			)
		{
			// These values replace what the base constructor set from the full object size.
			this.Offset = offset;
			this.Length = length;
		}
		protected override string PartialPath
		{
			get
			{
				// Each offset and length pair gets its own partial path, so ranges of one file
				// never share a partial file.
				return FileTransfer.GetPartialPath(this.FilePath, this.Offset, this.Length);
			}
		}
		public override void Execute()
		{
			base.Execute();
			if (this.IsCancelled) return;

			this.LogTrace(string.Format(
				  StringTable.Get(23605)
				, this.Offset
				, this.Offset + this.Length - 1L
				, this.RequestMethod
				, this.RequestUri
			));
		}
	}
