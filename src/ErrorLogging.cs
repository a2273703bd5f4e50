using System;
using System.IO;

namespace Sellvage
{
	public static class ErrorLogging
	{
		/// <summary>
		/// Appends the time and the exception to the given file.
		/// </summary>
		public static void LogError(string file, Exception ex)
		{
			File.AppendAllText(file, string.Format("{0} {1}{2}", DateTime.Now, ex, Environment.NewLine));
		}
	}
}
