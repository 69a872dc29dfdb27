using System;
using System.Threading;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	internal static class ParallelExtensions
	{
		/// <summary>
		/// Runs func on a new single-threaded-apartment thread, as the imaging code requires, and
		/// completes with its result or its exception.
		/// </summary>
		public static Task<T> StartNewSta<T>(this TaskFactory factory, Func<T> func)
		{
			var source = new TaskCompletionSource<T>();
			var thread = new Thread(() =>
			{
				try
				{
					source.SetResult(func());
				}
				catch (Exception ex)
				{
					source.SetException(ex);
				}
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			return source.Task;
		}
	}
}
