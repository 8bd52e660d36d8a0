/*
 * Adds existence-checked, exception-tolerant helpers to IFileSystem. Each Try method returns false
 * when the target is absent or when an IOException or IsolatedStorageException occurs. Any other
 * exception reaches the caller. DeleteDirectoryRecursive empties a directory depth-first before
 * removing it.
 */
using Selrolia.WindowsPhone.Model;
using System.IO;
using IsoException = System.IO.IsolatedStorage.IsolatedStorageException;

namespace Selrolia.WindowsPhone.Extensions
{
	public static class FileSystemExtensions
	{
		public static bool TryDeleteDirectoryRecursive(this IFileSystem fileSystem, string path)
		{
			try 
			{
				fileSystem.DeleteDirectoryRecursive(path);
				return true;
			}
			catch (IOException) { }
			catch (IsoException) { }
			return false;
		}

		public static void DeleteDirectoryRecursive(this IFileSystem fileSystem, string path)
		{
			// this may partially leave the directory, which will throw on delete 
			var pattern = Path.Combine(path, "*");
			// The pattern is path joined with "*", so every file and subdirectory directly inside
			// path is matched.
			foreach (string file in fileSystem.GetFiles(pattern)) {
				fileSystem.DeleteFile(file);
			}
			foreach (string dir in fileSystem.GetDirectories(pattern)) {
				fileSystem.DeleteDirectoryRecursive(dir);
			}
			// The directory can only be removed once its files and subdirectories above are gone.
			fileSystem.DeleteDirectory(path);
		}

		/// <summary>
		/// Returns false when the source does not exist, without touching the target.
		/// </summary>
		public static bool TryMoveFile(this IFileSystem fileSystem, string source, string target)
		{
			try
			{
				if (fileSystem.FileExists(source))
				{
					fileSystem.MoveFile(source, target);
					return true;
				}
			}
			catch (IOException) { }
			catch (IsoException) { }
			return false;
		}

		public static bool TryDeleteFile(this IFileSystem fileSystem, string path)
		{
			try
			{
				if (fileSystem.FileExists(path))
				{
					fileSystem.DeleteFile(path);
					return true;
				}
			}
			catch (IOException) { }
			catch (IsoException) { }
			return false;
		}

		public static bool TryDeleteDirectory(this IFileSystem fileSystem, string path)
		{
			try
			{
				if (fileSystem.DirectoryExists(path))
				{
					fileSystem.DeleteDirectory(path);
					return true;
				}
			}
			catch (IOException) { }
			catch (IsoException) { }
			return false;
		}
	}
}
