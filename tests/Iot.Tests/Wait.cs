using System;
using System.Diagnostics;

namespace Iot.Tests
{
	/// <summary>
	/// The bounded event pump the component tests share.
	/// </summary>
	static class Wait
	{
		/// <summary>
		/// Calls doEvents until the condition holds (true) or the time is up (false).
		/// </summary>
		public static bool Until(Func<bool> condition, Action doEvents, int milliseconds = 5000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				if (watch.ElapsedMilliseconds > milliseconds) return false;
				doEvents();
			}
			return true;
		}
	}
}
