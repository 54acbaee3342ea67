// Stand-in for WinRT's Windows.Storage, which Windows itself gives: files opened as System.IO streams.
using System;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
	public enum FileAccessMode
	{
		Read = 0,
		ReadWrite = 1,
	}

	public class StorageFile
	{
		readonly string path;

		StorageFile(string path)
		{
			this.path = path;
		}

		public static AsyncOperation<StorageFile> GetFileFromPathAsync(string path)
		{
			return new AsyncOperation<StorageFile>(() =>
			{
				if (!File.Exists(path))
					throw new FileNotFoundException("No such file", path);
				return new StorageFile(path);
			});
		}

		public AsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
		{
			var access = accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite;
			// Real Windows gives a file-backed stream here, and its InMemoryRandomAccessStream
			// holds data in memory. This stub wraps the FileStream directly.
			return new AsyncOperation<IRandomAccessStream>(() => new InMemoryRandomAccessStream(new FileStream(path, FileMode.Open, access)));
		}
	}
}

namespace Windows.Storage.Streams
{
	public interface IRandomAccessStream : IDisposable
	{
	}

	/// <summary>
	/// A random-access stream over a System.IO stream.
	/// </summary>
	public class InMemoryRandomAccessStream : IRandomAccessStream
	{
		internal readonly Stream Stream;

		internal InMemoryRandomAccessStream(Stream stream)
		{
			Stream = stream;
		}

		public void Seek(ulong position)
		{
			Stream.Position = (long)position;
		}

		public void Dispose()
		{
			Stream.Dispose();
		}
	}
}
