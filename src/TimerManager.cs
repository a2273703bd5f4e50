using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Sellvage
{
	/// <summary>
	/// Timers by name, so that each job has at most one timer running.
	/// </summary>
	public class TimerManager : IDisposable
	{
		private Dictionary<string, Timer> timers = new Dictionary<string, Timer>();

		/// <summary>
		/// Starts a timer under the name, replacing any that runs under it.
		/// </summary>
		public void startTimer(string name, int interval, EventHandler handler)
		{
			stopTimer(name);
			Timer timer = new Timer();
			timer.Interval = interval;
			timer.Tick += handler;
			timers[name] = timer;
			timer.Start();
		}

		/// <returns>True if the timer was running.</returns>
		public bool stopTimer(string name)
		{
			Timer timer;
			if(!timers.TryGetValue(name, out timer))
				return false;
			timers.Remove(name);
			bool wasRunning = timer.Enabled;
			timer.Stop();
			timer.Dispose();
			return wasRunning;
		}

		public void Dispose()
		{
			foreach(string name in new List<string>(timers.Keys))
				stopTimer(name);
		}
	}
}
