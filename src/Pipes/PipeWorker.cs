using System;
using System.Threading;

namespace VelvaBex.Pipes
{
	/// <summary>
	/// Runs a pipe operation on a background thread and reports what it throws
	/// </summary>
	internal class PipeWorker
	{
		public event WorkerExceptionEventHandler Error;

		/// <summary>
		/// Starts the action on a background thread; an exception it throws raises Error
		/// </summary>
		/// <param name="action">The work to run</param>
		public void DoWork(Action action)
		{
			Thread thread = new Thread(() =>
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					if (Error != null)
					{
						Error(ex);
					}
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}
	}
}
