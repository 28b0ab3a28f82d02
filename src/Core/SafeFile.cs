/*
 * OpenText and ReadText wrap the file in a BoundedStream that counts the bytes it returns. It
 * throws InvalidDataException once the count passes the cap: 4 MB for settings files, 96 MB for
 * cube files. WriteText writes the full text to a sibling file, path + ".tmp". It then moves that
 * file into place when the target is new, or replaces the target when it exists. If replacing is
 * refused, it copies the file over instead. Whichever way it fails, the temporary file is removed
 * and the original exception is rethrown.
 */
namespace LightGreen.Core;

using System;
using System.IO;
using System.Text;

// File access for user-supplied files and the settings directory.
//
// `File.WriteAllText` truncates the target before writing, so a crash mid-write can leave it empty or partial.
// Settings are written to a temporary file and then replaced. Reads are capped because user grading files may be
// large, and the game should not allocate an unbounded amount from a malformed one.
internal static class SafeFile
{
    internal const long MaxSettingsBytes = 4L * 1024 * 1024;
    internal const long MaxCubeBytes = 96L * 1024 * 1024;

    // Reads at most maxBytes and throws if the file is larger.
    internal static string ReadText(string path, long maxBytes)
    {
        using var reader = OpenText(path, maxBytes);
        return reader.ReadToEnd();
    }

    // Opens a text reader that refuses to produce more than maxBytes, however the caller reads it. StreamReader
    // pulls chunks from the source as it reads, so a file that grows while it is being read, or one that reports
    // a small length but is not one, is caught at the limit rather than after the caller has taken its lines.
    internal static StreamReader OpenText(string path, long maxBytes)
    {
        // FileShare.ReadWrite allows the file to be opened while another process holds it for
        // writing.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            // The reported length rejects oversized files early. The byte counting in
            // BoundedStream catches any file that was not rejected here.
            if (stream.CanSeek && stream.Length > maxBytes) throw TooBig(stream.Length, maxBytes);
            // The reader detects a byte-order mark, falls back to UTF-8 and uses a 64 KB buffer.
            return new StreamReader(new BoundedStream(stream, maxBytes), Encoding.UTF8, true, 65536);
        }
        catch { stream.Dispose(); throw; }
    }

    private static InvalidDataException TooBig(long length, long maxBytes)
        => new InvalidDataException($"the file is {length / 1048576.0:0.#} MB; LightGreen reads files up to {maxBytes / (1024 * 1024)} MB");

    private sealed class BoundedStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _max;
        private long _read;

        internal BoundedStream(Stream inner, long max) { _inner = inner; _max = max; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Length passes through to the file's own length. Position counts the bytes returned so
        /// far.
        /// </summary>
        public override long Length => _inner.Length;
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _inner.Read(buffer, offset, count);
            if (n > 0)
            {
                _read += n;
                // A total of exactly _max bytes is allowed; one byte more throws.
                if (_read > _max) throw TooBig(_read, _max);
            }
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    internal static void WriteText(string path, string text)
    {
        // If a .tmp file was left by an earlier run, WriteAllText overwrites it.
        string temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, text, Utf8);
            // File.Replace needs the target to exist, so the first save moves the temporary file
            // into place.
            if (!File.Exists(path)) { File.Move(temp, path); return; }
            // A null backup path means no backup file is kept.
            try { File.Replace(temp, path, null); }
            catch (Exception e) when (e is PlatformNotSupportedException or System.IO.IOException or UnauthorizedAccessException)
            {
                // Replacement can fail on some platforms or while another process has the file open; an
                // overwriting copy is the fallback.
                File.Copy(temp, path, true);
                // After the copy the temporary file is no longer needed.
                TryDelete(temp);
            }
        }
        catch
        {
            // TryDelete swallows its own errors, so the exception that is rethrown is always the
            // original one.
            TryDelete(temp);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Written without a byte-order mark.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
}
