using System.Diagnostics;

namespace StreamingVisualize.View
{
	class UpdateThrottler
	{
		private int minMsBetweenUpdates;
		private Stopwatch stopwatch = new Stopwatch();

		public UpdateThrottler(int minMsBetweenUpdates)
		{
			this.minMsBetweenUpdates = minMsBetweenUpdates;
			stopwatch.Start();
		}

		/// <summary>
		/// Returns true at most once per interval; the clock restarts only on a true result.
		/// </summary>
		public bool MayUpdate()
		{
			if (stopwatch.ElapsedMilliseconds > minMsBetweenUpdates)
			{
				stopwatch.Restart();
				return true;
			}
			return false;
		}
	}
}
