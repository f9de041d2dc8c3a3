using System;
using System.IO;


internal static class DirectoryZipper
{
    public static void ZipDirectory(string src, string dest)
    {
        DirectoryInfo dirInfo = new DirectoryInfo(src);
        // File.Create overwrites an existing archive at dest.
        using (FileStream fileStream = File.Create(dest))
        using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Create))
            CreateInternal(dirInfo.FullName, archive);
    }

    private static void CreateInternal(string src, System.IO.Compression.ZipArchive archive)
    {
        string[] files = Directory.GetFiles(src);

        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            string entryName = Path.Combine(Path.GetFileName(src), Path.GetFileName(file)).Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
            var entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
            // FileShare.ReadWrite allows reading files that other processes still hold open for
            // writing.
            using (FileStream sourceStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var fileStream = entry.Open())
                sourceStream.CopyTo(fileStream);
        }

        string[] dirs = Directory.GetDirectories(src);

        for (int i = 0; i < dirs.Length; i++)
        {
            CreateInternal(dirs[i], archive);
        }
    }
}
