using System;
using System.IO;
using Selrolia.WindowsPhone.Model;

namespace Selrolia.WindowsPhone.Diagnostics
{
	public class FileSystemLog : ILog
	{
		private string fileName;
		private IFileSystem fileSystem;
		private DateTimeOffset logDate;

		// there is no good way to lock around the file system so we
		// lock around this object when reading and writing which should
		// be quick
		private object lockObject = new object();

		public FileSystemLog(string fileName, IFileSystem fileSystem)
		{
			this.fileName = fileName;
			this.fileSystem = fileSystem;
			if (fileSystem.FileExists(fileName))
			{
				// An existing file is dated by its last write, so a stale log is dropped on the
				// first write.
				logDate = NormalizeDate(fileSystem.GetLastWriteTime(fileName));
			}
			else 
			{
				logDate = NormalizeDate(DateTimeOffset.Now);
			}
		}

		public void Write(string text)
		{
			// Every failure is swallowed, so logging never throws into the caller.
			try 
			{
				lock (lockObject)
				{
					using (var file = OpenWrite())
					using (var writer = new StreamWriter(file))
					{
						writer.WriteLine("[{0}] {1}", DateTime.Now, text);
					}
				}
			}
			catch (Exception) { }
		}

		private DateTimeOffset NormalizeDate(DateTimeOffset value)
		{
			// Shifting back 12 hours makes the log day roll over at noon, not midnight; 11:00 on
			// the 5th counts as the 4th.
			return value.AddHours(-12).Date;
		}

		private Stream OpenWrite()
		{
			var nowDate = NormalizeDate(DateTimeOffset.Now);
			// When the noon-based day changes, the old file is deleted, so the file only holds one
			// such day of entries.
			if (nowDate != logDate)
			{
				fileSystem.DeleteFile(fileName);
				logDate = nowDate;
			}

			return fileSystem.OpenAppend(fileName);
		}
	}
}
