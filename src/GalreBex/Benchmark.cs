using System.Diagnostics;
using Serilog.Events;

namespace GalreBex
{
	/*
	Stopwatch is used to track how long methods take to execute.
	Each method should call Start() after it's previous method has
	called Stop(). Each method should presume no other methods have
	been called and allow that method it's full time.
	*/
	public static class Benchmark
	{
		/// <summary>
		/// Each entry holds a stopwatch and a total in milliseconds that Pause accumulates.
		/// </summary>
		private static Dictionary<string, Tuple<Stopwatch, long>> activeBenchmarks = new();    // Active benchmarks currently running

		public static void Start(string id)
		{
			Stopwatch? stopwatch = GetTimer(id);

			if(stopwatch != null)
			{
				if(!stopwatch.IsRunning) stopwatch.Start();
			}
			else
			{   // Create and start a new stopwatch
				stopwatch = new();
				activeBenchmarks.Add(id, new(stopwatch, 0));
				stopwatch.Start();
			}
		}

		/// <summary>
		/// Adds the stopwatch's cumulative elapsed time on every pause: pausing at 100 ms and again
		/// at 250 ms stores 0+100, then 100+250 = 350.
		/// </summary>
		public static void Pause(string id)
		{
			Tuple<Stopwatch, long>? benchmark = GetBenchmark(id);

			if(benchmark != null)
			{
				Stopwatch timer = benchmark.Item1;
				timer.Stop();

				// Store elapsed time so it doesn't get overwritten later
				activeBenchmarks[id] = new(timer, benchmark.Item2 + timer.ElapsedMilliseconds);
			}
		}

		/// <summary>
		/// Removes the entry, so a later Start with the same id begins again from zero.
		/// </summary>
		public static void End(string id)
		{
			Stopwatch? stopwatch = GetTimer(id);

			if(stopwatch != null)
			{
				stopwatch.Stop();
				activeBenchmarks.Remove(id);
			}
		}

		/// <summary>
		/// Does nothing for an unknown id; it does not create a timer.
		/// </summary>
		public static void Restart(string id)
		{
			Stopwatch? stopwatch = GetTimer(id);

			if(stopwatch != null)
			{
				stopwatch.Stop();
				activeBenchmarks.Remove(id);

				Stopwatch newstopwatch = new();
				activeBenchmarks.Add(id, new(newstopwatch, 0));

				newstopwatch.Start();
			}
		}

		/// <summary>
		/// Only looks up the timer; nothing is reported and extraMsg is not used.
		/// </summary>
		public static void Report(string id, string? extraMsg = null)
		{
			GetTimer(id);
		}

		private static Stopwatch? GetTimer(string id)
		{
			return GetBenchmark(id)?.Item1;
		}

		private static Tuple<Stopwatch, long>? GetBenchmark(string id)
		{
			activeBenchmarks.TryGetValue(id, out Tuple<Stopwatch, long>? benchmark);
			return benchmark;
		}
	}
}
