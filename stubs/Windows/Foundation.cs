// Stand-in for WinRT's Windows.Foundation, which Windows itself gives: only what LANSALIX calls.
using System;

namespace Windows.Foundation
{
	public enum AsyncStatus
	{
		Started = 0,
		Completed = 1,
		Canceled = 2,
		Error = 3,
	}

	/// <summary>
	/// What an ...Async call returns. The work runs at once, so the status is already Completed, or
	/// Error when the work threw.
	/// </summary>
	public class AsyncOperation<TResult>
	{
		readonly TResult result;
		readonly Exception error;

		internal AsyncOperation(Func<TResult> work)
		{
			try
			{
				result = work();
			}
			catch (Exception e)
			{
				error = e;
			}
		}

		public AsyncStatus Status { get { return error == null ? AsyncStatus.Completed : AsyncStatus.Error; } }

		public TResult GetResults()
		{
			if (error != null)
				throw new InvalidOperationException(error.Message, error);
			return result;
		}
	}

	public struct Rect
	{
		public double X, Y, Width, Height;
	}
}
