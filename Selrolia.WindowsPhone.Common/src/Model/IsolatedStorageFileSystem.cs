/*
 * Implements IFileSystem directly on an IsolatedStorageFile, passing every path through Normalize
 * before the store sees it. Methods that return Task do their work synchronously, except
 * WriteAllBytesAsync, which copies through OpenWrite. Streams returned by the Open methods belong
 * to the caller, who must dispose them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// The application's isolated storage. The phone's paths use '\', which is turned into '/'.
    /// </summary>
    public class IsolatedStorageFileSystem : IFileSystem
    {
        private readonly IsolatedStorageFile store;

        public IsolatedStorageFileSystem(IsolatedStorageFile store)
        {
            this.store = store;
        }

        private static string Normalize(string path)
        {
            // Only backslashes change: a\b\c.jpg becomes a/b/c.jpg, and everything else passes
            // through as written.
            return path.Replace('\\', '/');
        }

        public Stream OpenWrite(string relativeFilePath)
        {
            // FileMode.Create truncates an existing file. FileShare.Read lets readers open the
            // file while it is being written.
            return store.OpenFile(Normalize(relativeFilePath), FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public async Task WriteAllBytesAsync(string relativeFilePath, Stream stream)
        {
            using (var output = OpenWrite(relativeFilePath))
            {
                // Copies from the source stream's current position to its end, and leaves the
                // caller's stream open.
                await stream.CopyToAsync(output);
            }
        }

        public Task CreateDirectory(string path)
        {
            store.CreateDirectory(Normalize(path));
            // Directory creation has already happened by the time this completed task is returned.
            return TaskEx.FromResult(default(object));
        }

        public Stream OpenRead(string path)
        {
            // FileShare.ReadWrite lets writers and appenders open the same file while this reader
            // holds it. A missing file makes FileMode.Open throw.
            return store.OpenFile(Normalize(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public bool FileExists(string path)
        {
            return store.FileExists(Normalize(path));
        }

        public void DeleteFile(string path)
        {
            store.DeleteFile(Normalize(path));
        }

        public IEnumerable<string> GetFiles(string path)
        {
            return store.GetFileNames(Normalize(path));
        }

        public Stream OpenAppend(string path)
        {
            // OpenOrCreate makes an empty file when none exists. The seek to the end puts writes
            // after the existing content, so a 100-byte file starts at position 100.
            var stream = store.OpenFile(Normalize(path), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            stream.Seek(0, SeekOrigin.End);
            return stream;
        }

        public bool DirectoryExists(string path)
        {
            return store.DirectoryExists(Normalize(path));
        }

        public IEnumerable<string> GetDirectories(string wildcardPattern)
        {
            // The wildcard pattern is normalized too, so backslashes in its directory part become
            // slashes.
            return store.GetDirectoryNames(Normalize(wildcardPattern));
        }

        public void DeleteDirectory(string path)
        {
            store.DeleteDirectory(Normalize(path));
        }

        public void MoveFile(string source, string target)
        {
            store.MoveFile(Normalize(source), Normalize(target));
        }

        public void CopyFile(string source, string target)
        {
            store.CopyFile(Normalize(source), Normalize(target));
        }

        public DateTimeOffset GetLastWriteTime(string path)
        {
            return store.GetLastWriteTime(Normalize(path));
        }
    }
}
