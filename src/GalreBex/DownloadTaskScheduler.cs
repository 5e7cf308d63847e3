namespace GalreBex
{
	/// <summary>
	/// Limits concurrently running tasks to the given parallelism; further callers wait
	/// asynchronously on the semaphore. A parallelism of zero makes every call wait forever; a
	/// negative value throws in the constructor.
	/// </summary>
	public class DownloadTaskScheduler
	{
		private SemaphoreSlim semaphore;

		public DownloadTaskScheduler(int parallellism) => semaphore = new SemaphoreSlim(parallellism);

		/// <summary>
		/// Enqueues a task to the scheduler, making sure to limit the number of the
		/// tasks that are running simultaneously based on the parallelism specified earlier.
		/// </summary>
		public async Task<T> Enqueue<T>(Func<Task<T>> taskGenerator)
		{
			await semaphore.WaitAsync();

			try
			{
				// The generator is invoked only after a slot is acquired, so work does not start
				// early; the slot is released even if the generator throws.
				return await taskGenerator();
			}
			finally
			{
				semaphore.Release();
			}
		}

		/// <summary>
		/// Enqueues a task to the scheduler, making sure to limit the number of the
		/// tasks that are running simultaneously based on the parallelism specified earlier.
		/// </summary>
		public async Task Enqueue(Func<Task> taskGenerator)
		{
			await semaphore.WaitAsync();

			try
			{
				await taskGenerator();
			}
			finally
			{
				semaphore.Release();
			}
		}
	}
}
