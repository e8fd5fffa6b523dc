using System;
using System.IO;

namespace InkExcelGeneration
{
	/// <summary>
	/// Appends one time-stamped line per call to the log file. A write that fails is dropped, since
	/// the callers log from inside catch blocks.
	/// </summary>
	public class Logger
	{
		private string fileName;

		public Logger(string fileName)
		{
			this.fileName = fileName;
		}

		public void WriteLog(string msg)
		{
			try
			{
				lock (typeof(Logger))
					File.AppendAllText(fileName, Globals.LogTimeStamp() + msg + Environment.NewLine);
			}
			catch {}
		}
	}
}
