using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The memory content cache of one drive: whole files loaded after a download and the blocks of
/// ranged reads, by path. Content older than the max age is not served, and the least recently used
/// files are dropped once the cache holds more than its size in KB.
/// </summary>
internal sealed class FileStore
{
    private sealed class Content
    {
        public readonly SortedList<long, byte[]> Blocks = new SortedList<long, byte[]>();
        public readonly DateTime Stored = DateTime.Now;
        public DateTime Used = DateTime.Now;
        public long Length;
    }

    private readonly ClockSkewValidator validator;
    private readonly long capacity;
    private readonly Dictionary<string, Content> files = new Dictionary<string, Content>();

    public FileStore(int maxAgeSeconds, string instanceId, long maxSizeKb)
    {
        validator = new ClockSkewValidator(maxAgeSeconds);
        capacity = maxSizeKb * 1024;
    }

    public void Purge()
    {
        lock (files)
        {
            files.Clear();
        }
    }

    public void RemovePath(string p)
    {
        lock (files)
        {
            files.Remove(PathNormalizer.Normalize(p));
        }
    }

    /// <summary>
    /// Copies into buffer what one stored block holds from position on, at most count bytes, and
    /// returns how many; 0 when no fresh block holds the position.
    /// </summary>
    public int Read(string path, long position, int count, byte[] buffer)
    {
        string key = PathNormalizer.Normalize(path);
        lock (files)
        {
            Content content;
            if (!files.TryGetValue(key, out content)) return 0;

            if (!validator.IsWithinWindow(content.Stored))
            {
                files.Remove(key);
                return 0;
            }

            foreach (var block in content.Blocks)
            {
                if (block.Key <= position && position < block.Key + block.Value.Length)
                {
                    int read = (int)Math.Min(count, block.Key + block.Value.Length - position);
                    Array.Copy(block.Value, position - block.Key, buffer, 0, read);
                    content.Used = DateTime.Now;
                    return read;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Takes in a downloaded copy of the whole file, in place of what was stored for the path, and
    /// deletes the local file.
    /// </summary>
    public void Load(string path, string localFile)
    {
        byte[] data = File.ReadAllBytes(localFile);
        File.Delete(localFile);

        Content content = new Content();
        content.Blocks.Add(0L, data);
        content.Length = data.Length;

        lock (files)
        {
            files[PathNormalizer.Normalize(path)] = content;
        }
    }

    public void Write(string path, long position, byte[] buffer)
    {
        string key = PathNormalizer.Normalize(path);
        lock (files)
        {
            Content content;
            if (!files.TryGetValue(key, out content))
            {
                content = new Content();
                files.Add(key, content);
            }

            byte[] replaced;
            if (content.Blocks.TryGetValue(position, out replaced))
            {
                content.Length -= replaced.Length;
            }
            content.Blocks[position] = (byte[])buffer.Clone();
            content.Length += buffer.Length;
            content.Used = DateTime.Now;
        }

        Trim();
    }

    /// <summary>
    /// Drops the least recently used files until the stored bytes fit the capacity.
    /// </summary>
    public void Trim()
    {
        lock (files)
        {
            long total = files.Values.Sum(c => c.Length);
            foreach (var entry in files.OrderBy(e => e.Value.Used).ToArray())
            {
                if (total <= capacity) break;

                files.Remove(entry.Key);
                total -= entry.Value.Length;
            }
        }
    }
}
