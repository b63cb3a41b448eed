/*
 * Provides file helpers: a byte-sampling check for text, a recursive directory copy, and unpacking
 * an uploaded file into a directory. UnpackArchive extracts every non-directory entry of an
 * archive it recognizes. If the input is not an archive but passes the text check, it is copied
 * under the given name or a time-based one. IsInsideDirectory checks both paths, so nothing is
 * written outside the destination.
 */
using System;
using System.IO;
using System.IO.Compression;
using SharpCompress;
using SharpCompress.Common;
using SharpCompress.Crypto;
using SharpCompress.Readers;

namespace Elratra
{
    public static class FileUtils
    {
        public static bool IsTextFile(string filePath)
        {
            // Only the first 1024 bytes are sampled, and the file counts as text when fewer than
            // 10% of them are above 127. Example: 102 high bytes of 1024 give 0.0996, so it is
            // text; 103 give 0.1006, so it is not. An empty file gives 0/0, which is NaN, so the
            // comparison fails and the file is not text.
            var sampleSize = 1024;
            var fileInfo = new FileInfo(filePath);
            var len = (int)Math.Min(fileInfo.Length, sampleSize);
            var data = new byte[len];
            using (var fs = fileInfo.OpenRead())
                fs.Read(data, 0, len);
            var cnt = 0;
            for (var i = 0; i < len; i++)
                if (data[i] > 127)
                    cnt++;
            return cnt / (double)len < 0.1;
        }

        /// <summary>
        /// Subdirectories are copied first, depth first, then the files of this level. CopyTo does
        /// not overwrite, so an existing target file makes it throw an IOException.
        /// </summary>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(target.FullName, file.Name));
        }
        public static void CopyFilesRecursively(string source, string target)
        {
            CopyFilesRecursively(new DirectoryInfo(source), new DirectoryInfo(target));
        }

        public static void UnpackArchive(string pathToArchive, string destDirectory, string filename)
        {
            try
            {
                using (Stream stream = File.OpenRead(pathToArchive))
                using (var reader = ReaderFactory.Open(stream))
                {
                    while (reader.MoveToNextEntry())
                    {
                        if (!reader.Entry.IsDirectory)
                        {
                            // Each entry key is resolved against the destination before it is
                            // written. An entry outside it stops the unpack, but entries already
                            // written stay on disk. This plain Exception is not an
                            // InvalidOperationException, so it passes the catch below and reaches
                            // the caller.
                            if (!IsInsideDirectory(destDirectory, Path.Combine(destDirectory, reader.Entry.Key)))
                            {
                                throw new Exception("Invalid archive entry path, unable unpack it");
                            }
                            reader.WriteEntryToDirectory(destDirectory,
                                new ExtractionOptions()
                                {
                                    ExtractFullPath = true,
                                    Overwrite = true
                                });
                        }
                    }
                }
            }
            catch (InvalidOperationException) //not archive
            {
                // An InvalidOperationException from opening or reading the stream is taken to mean
                // the input is not an archive, and the file is then copied only if it passes
                // IsTextFile.
                if (IsTextFile(pathToArchive)) //text file
                {
                    if (string.IsNullOrEmpty(filename))
                    {
                        // Without a name, the current Unix time in seconds is used. File.Copy does
                        // not overwrite, so an existing file with that name makes it throw.
                        filename = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
                    }
                    string destPath = destDirectory + @"/" + filename;
                    if (!IsInsideDirectory(destDirectory, destPath))
                    {
                        throw new Exception("Invalid file name, unable unpack it");
                    }
                    File.Copy(pathToArchive, destPath);
                }
                else
                {
                    //throw error
                    throw new Exception("Invalid file format, unable unpack it");
                }
            }
        }

        private static bool IsInsideDirectory(string directory, string path)
        {
            // The trailing separator makes /data reject /data2/x, and the length check rejects the
            // directory itself. Example: destination /data with entry ../etc/x resolves to /etc/x,
            // which does not start with /data/, so the result is false.
            string root = Path.GetFullPath(directory + Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.Ordinal);
        }
    }
}
