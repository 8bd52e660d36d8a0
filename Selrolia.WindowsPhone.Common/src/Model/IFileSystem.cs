using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Selrolia.WindowsPhone.Model
{
    /// <summary>
    /// This interface wraps access to the device's file system.
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>
        /// Opens the write stream.
        /// </summary>
        /// <param name="relativeFilePath">The relative file path, which will be combined with the base private storage directory.</param>
        Stream OpenWrite(string relativeFilePath);

        /// <summary>
        /// Writes the contents of a stream to a file.
        /// </summary>
        /// <param name="relativeFilePath">The relative file path, which will be combined with the base private storage directory.</param>
        /// <param name="stream">The input stream containing the data to write to the filesystem.</param>
        Task WriteAllBytesAsync(string relativeFilePath, Stream stream);

        /// <summary>
        /// Creates a directory.
        /// </summary>
        /// <param name="path">The relative directory to create, which will be combined with the base private storage directory.</param>
        Task CreateDirectory(string path);

        /// <summary>
        /// Opens the read stream.
        /// </summary>
        /// <param name="path">The relative file path, which will be combined with the base private storage directory.</param>
        Stream OpenRead(string path);

        /// <summary>
        /// Determines whether the specified file exists.
        /// </summary>
        /// <param name="path">The file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file exists; otherwise, <c>false</c>.
        /// </returns>
        bool FileExists(string path);

        /// <summary>
        /// Deletes the file specified by path.
        /// </summary>
        /// <param name="path">The relative file path, which will be combined with the base private storage directory.</param>
        void DeleteFile(string path);

        /// <summary>
        /// Enumerates a directory.
        /// </summary>
        /// <param name="path">The relative directory path, which will be combined with the base private storage directory.</param>
        IEnumerable<string> GetFiles(string path);

        /// <summary>
        /// Opens a read/write stream, creates the file if it doesn't already exist.
        /// </summary>
        /// <param name="path">The path.</param>
        Stream OpenAppend(string path);

        /// <summary>
        /// Determines whether the specified directory path exists.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// 	<c>true</c> if directory exists; otherwise, <c>false</c>.
        /// </returns>
        bool DirectoryExists(string path);

        /// <summary>
        /// Enumerates the directories.
        /// </summary>
        /// <param name="wildcardPattern">The wildcard pattern.</param>
        IEnumerable<string> GetDirectories(string wildcardPattern);

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <param name="path">The path.</param>
        void DeleteDirectory(string path);

        /// <summary>
        /// Moves a file to a different location.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
        void MoveFile(string source, string target);

        /// <summary>
        /// Copies a file.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
        void CopyFile(string source, string target);

        /// <summary>
        /// Returns the last write time of the entry at path. DateTimeOffset keeps the offset from
        /// UTC alongside the time, so values read on devices in different time zones can be
        /// compared directly.
        /// </summary>
        DateTimeOffset GetLastWriteTime(string path);
    }
}
