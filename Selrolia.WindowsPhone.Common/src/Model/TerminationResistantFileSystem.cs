/*
 * Decorates another IFileSystem so that a file is replaced in two renames. OpenWrite returns a
 * stream on a uniquely named .writing file. Disposing that stream renames the file to path.written
 * and then onto path, while Abandon deletes it instead. OpenRead, OpenAppend and FileExists treat
 * a leftover .written file as the current content, and the two Open methods finish its move first.
 * GetFiles hides .writing files and lists .written ones under their target name. One static lock
 * serializes these steps across all instances, and the remaining members pass straight through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// A file system whose writes survive the phone terminating the app mid-write: a file
    /// is written beside its target and only replaces it once it is complete, so a write
    /// cut off before it finishes leaves the previous content readable.
    /// </summary>
    public class TerminationResistantFileSystem : IFileSystem
    {
        /// <summary>
        /// Marks in-progress files. Each one carries a unique GUID part before this suffix, so
        /// concurrent writers to one path never share a temporary file.
        /// </summary>
        private const string WritingSuffix = ".writing";
        /// <summary>
        /// Marks a complete file that is waiting to be moved over its target. At most one exists
        /// per target, because Replace deletes an older one first.
        /// </summary>
        private const string WrittenSuffix = ".written";

        /// <summary>
        /// Static, so every instance shares it. Methods that already hold it take it again, which
        /// C# monitors allow because they are reentrant.
        /// </summary>
        private static readonly object replaceLock = new object();

        private readonly IFileSystem inner;

        public TerminationResistantFileSystem(IFileSystem inner)
        {
            this.inner = inner;
        }

        public Stream OpenWrite(string relativeFilePath)
        {
            // data\feeds.xml becomes data\feeds.xml.<32 hex digits>.writing, since GUID format N
            // has no hyphens.
            var writingPath = relativeFilePath + "." + Guid.NewGuid().ToString("N") + WritingSuffix;
            // The inner stream is opened before the wrapper exists, so a failure to open leaves no
            // wrapper behind.
            return new ReplacingStream(this, relativeFilePath, writingPath, inner.OpenWrite(writingPath));
        }

        public async Task WriteAllBytesAsync(string relativeFilePath, Stream stream)
        {
            using (var output = OpenWrite(relativeFilePath))
            {
                try
                {
                    await stream.CopyToAsync(output);
                }
                catch
                {
                    ((ReplacingStream)output).Abandon();
                    // Abandon has already cleared the inner stream, so when the using block
                    // disposes the wrapper it skips Replace and the target keeps its old content.
                    throw;
                }
            }
        }

        private void Replace(string path, string writingPath)
        {
            lock (replaceLock)
            {
                // A .written file left by an earlier interrupted replace is deleted first, so the
                // move below has a free target.
                if (inner.FileExists(path + WrittenSuffix))
                    inner.DeleteFile(path + WrittenSuffix);
                // After this rename the content is complete on disk. If the app dies before
                // Recover finishes, the next OpenRead, OpenAppend or Replace for this path
                // completes the move.
                inner.MoveFile(writingPath, path + WrittenSuffix);
                Recover(path);
            }
        }

        /// <summary>Puts a completely written file in place of its target.</summary>
        private void Recover(string path)
        {
            lock (replaceLock)
            {
                if (!inner.FileExists(path + WrittenSuffix))
                    return;
                // Between the delete and the move the target is absent, yet FileExists still
                // reports true because the .written file remains.
                if (inner.FileExists(path))
                    inner.DeleteFile(path);
                inner.MoveFile(path + WrittenSuffix, path);
            }
        }

        /// <summary>
        /// Holding the lock across both steps keeps another thread's Replace from swapping the file
        /// between recovery and opening.
        /// </summary>
        public Stream OpenRead(string path)
        {
            lock (replaceLock)
            {
                Recover(path);
                return inner.OpenRead(path);
            }
        }

        public bool FileExists(string path)
        {
            // A pending .written file counts as existing, because the next read moves it into
            // place.
            lock (replaceLock)
                return inner.FileExists(path) || inner.FileExists(path + WrittenSuffix);
        }

        public IEnumerable<string> GetFiles(string path)
        {
            // a.xml, a.xml.written and a.xml.1234.writing are listed as a.xml once: the .writing
            // name is filtered out and Distinct merges the other two.
            return inner.GetFiles(path)
                .Where(name => !name.EndsWith(WritingSuffix, StringComparison.Ordinal))
                .Select(name => name.EndsWith(WrittenSuffix, StringComparison.Ordinal) ? name.Substring(0, name.Length - WrittenSuffix.Length) : name)
                .Distinct()
                .ToList();
        }

        public Stream OpenAppend(string path)
        {
            lock (replaceLock)
            {
                // Recovering first means an append extends the newest complete content, not a file
                // that is about to be replaced.
                Recover(path);
                return inner.OpenAppend(path);
            }
        }

        /// <summary>
        /// The members from here down act only on the names given, without recovery or the lock.
        /// </summary>
        public Task CreateDirectory(string path)
        {
            return inner.CreateDirectory(path);
        }

        public void DeleteFile(string path)
        {
            inner.DeleteFile(path);
        }

        public bool DirectoryExists(string path)
        {
            return inner.DirectoryExists(path);
        }

        public IEnumerable<string> GetDirectories(string wildcardPattern)
        {
            return inner.GetDirectories(wildcardPattern);
        }

        public void DeleteDirectory(string path)
        {
            inner.DeleteDirectory(path);
        }

        public void MoveFile(string source, string target)
        {
            inner.MoveFile(source, target);
        }

        public void CopyFile(string source, string target)
        {
            inner.CopyFile(source, target);
        }

        public DateTimeOffset GetLastWriteTime(string path)
        {
            return inner.GetLastWriteTime(path);
        }

        /// <summary>
        /// A write-only stream over the .writing file that commits it to the target on dispose.
        /// </summary>
        private class ReplacingStream : Stream
        {
            private readonly TerminationResistantFileSystem fileSystem;
            private readonly string path;
            private readonly string writingPath;
            private Stream stream;

            public ReplacingStream(TerminationResistantFileSystem fileSystem, string path, string writingPath, Stream stream)
            {
                this.fileSystem = fileSystem;
                this.path = path;
                this.writingPath = writingPath;
                this.stream = stream;
            }

            /// <summary>
            /// Reading is refused even when the inner stream could read, and Read throws
            /// NotSupportedException.
            /// </summary>
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return stream.CanSeek; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return stream.Length; } }

            public override long Position
            {
                get { return stream.Position; }
                set { stream.Position = value; }
            }

            public override void Flush()
            {
                stream.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return stream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                stream.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                stream.Write(buffer, offset, count);
            }

            /// <summary>Drops what was written: the target keeps its previous content.</summary>
            public void Abandon()
            {
                // Abandon must be called before Dispose, while the inner stream is still set.
                // Nulling it makes the later Dispose skip Replace.
                stream.Dispose();
                stream = null;
                // Only the temporary file is deleted, so any .written file and the target stay as
                // they were.
                fileSystem.inner.DeleteFile(writingPath);
            }

            protected override void Dispose(bool disposing)
            {
                // The null check means only the first Dispose commits, and none does after
                // Abandon.
                if (disposing && stream != null)
                {
                    // The inner stream is closed before the renames, so every buffered byte is in
                    // the .writing file when it moves.
                    stream.Dispose();
                    stream = null;
                    fileSystem.Replace(path, writingPath);
                }
                base.Dispose(disposing);
            }
        }
    }
}
