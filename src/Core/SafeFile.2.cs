namespace LightGreen.Core
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// File handling shared by the settings store and the LUT scanner: UTF-8 without a signature is written,
    /// a leading signature and a UTF-16 file decoded, and a file too large to be a settings or LUT file is
    /// refused before it reaches memory.
    /// </summary>
    internal static class SafeFile
    {
        /// <summary>Larger than any settings file this mod writes would be.</summary>
        internal const long MaxSettingsBytes = 4L << 20;

        /// <summary>Upper bound for a <c>.CUBE</c> LUT file.</summary>
        internal const long MaxCubeBytes = 96L << 20;

        /// <summary>UTF-8 without a signature.</summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        internal static string ReadText(string path, long maxBytes)
        {
            CheckSize(path, maxBytes);

            // ReadAllText still honours a byte order mark, so a file a text editor saved as UTF-16
            // reads correctly.
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>A streaming reader with autodetected encoding and a large buffer -- for files too big to read as one string.</summary>
        internal static StreamReader OpenText(string path, long maxBytes)
        {
            CheckSize(path, maxBytes);
            // The buffer is 64 KiB; a byte order mark overrides the UTF-8 default.
            return new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 << 10);
        }

        private static void CheckSize(string path, long maxBytes)
        {
            // A missing file throws here, before anything is read.
            long size = new FileInfo(path).Length;
            if (size > maxBytes)
                throw new InvalidDataException($"the file is {size / 1048576.0:0.#} MB; LightGreen reads files up to {maxBytes / 1048576L} MB");
        }

        /// <summary>Write via a temp file and substitute it, so an interrupted write never leaves a half file behind.</summary>
        internal static void WriteText(string path, string text)
        {
            // The temp file sits beside the target, so Move and Replace stay on one volume; a
            // leftover .tmp is overwritten.
            string temp = path + ".tmp";
            File.WriteAllText(temp, text, Utf8);
            // File.Replace needs an existing destination, so a first write is a plain move.
            if (!File.Exists(path))
            {
                File.Move(temp, path);
                return;
            }

            try
            {
                // A null backup name keeps no backup copy.
                File.Replace(temp, path, null);
            }
            catch (Exception e) when (e is PlatformNotSupportedException || e is IOException || e is UnauthorizedAccessException)
            {
                // File.Replace is not available everywhere; the temp file is already complete, so fall
                // back to copying it over.
                File.Copy(temp, path, overwrite: true);
                // Until this delete runs, both files exist.
                File.Delete(temp);
            }
        }
    }
}
