/*
 * Holds process-wide settings and cached name lookups as static fields. The static constructor
 * creates the string resources and reads encoding and language. ReadSettings loads the rest of the
 * configuration, replaces those three values, and creates the file logger when logging is on, so
 * it has to run before connectionString or log are used. Each name lookup searches its cached
 * DataSet first. On a miss it reloads the whole table through a new DBaccess, searches again, and
 * returns an empty string if the ID is still absent.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.Configuration;
using System.Collections.Specialized;
using System.Resources;
using System.Reflection;

namespace InkExcelGeneration
{
	public class Globals
	{
		public Globals()
		{
		}
		/// <summary>
		/// Empty until ReadSettings runs; every name lookup builds its DBaccess from it.
		/// </summary>
		public static string connectionString = "";

		// lookup collections (caches)
		public static DataSet      publicationNameCollection = null;
		public static DataSet      editionNameCollection = null;
		public static DataSet      sectionNameCollection = null;
		public static DataSet      eventNameCollection = null;
		public static DataSet      statusNameCollection = null;
		public static ResourceManager rm = null;
		public static string encoding = "utf-8";
		public static string language = "en";

		/// <summary>
		/// Null until ReadSettings creates it, and WriteToEventLog drops messages while it is null.
		/// </summary>
		public static Logger	log = null;

		/// <summary>
		/// Runs before the first use of any Globals member. log is still null at that point, so a
		/// failure here is not recorded anywhere.
		/// </summary>
		static Globals()
		{
			try
			{
				rm = new ResourceManager("ExcelGeneration.strings", Assembly.GetExecutingAssembly());
				// AppSettings returns null for a missing key, which replaces the defaults above.
				encoding = ConfigurationSettings.AppSettings["Encoding"];
				language = ConfigurationSettings.AppSettings["Language"];
			}
			catch (Exception ex)
			{
				WriteToEventLog(string.Format("Exception in Globals() - {0}", ex.Message), EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// The initializers are the values used until ReadSettings runs. After that, numeric and
		/// flag settings fall back to these defaults when parsing fails, while string settings take
		/// whatever the config holds, including null.
		/// </summary>
		public static string outputFolder;
		public static bool	logging = false;
		public static string logFile = "c:\\temp";
		public static string tempFolder;
		public static int	 pollInterval = 5;
		public static bool   sendEmail = false;
		public static string mailServer = "smtp.mail.dk";
		public static string mailTo = "finance@company.example";
		public static string mailCC = "management@company.example";
		public static string mailFrom = "tools@company.example";
		public static string mailSubject = "\t";
		public static string mailBody = "Auto-generated production report. Please do not reply on this sender-address";

		public static bool layoutHorizontal = true;
		public static int  chartWidth = 600;
		public static int  chartHeight = 400;
		public static int  zoneCellWidth = 7;

		/// <summary>
		/// Sends msg to the file logger when ReadSettings has created one; with no logger the call
		/// does nothing.
		/// </summary>
		public static void WriteToEventLog(string msg, EventLogEntryType type)
		{
			if (log != null)
				log.WriteLog(msg);
		}

		/// <summary>
		/// Can be called again to reload: the resource manager is released and recreated, and a new
		/// Logger is made whenever logging is on. If an exception stops it partway, the settings
		/// read so far stay in place, and the error is logged only if a logger already exists.
		/// </summary>
		public static void ReadSettings()
		{
			try
			{
				NameValueCollection setting = ConfigurationSettings.AppSettings;

				connectionString = setting["ConnectionString"];
				outputFolder = setting["OutputFolder"];
				tempFolder = setting["TempFolder"];
				pollInterval = TryParse(setting["PollingInterval"],5);
				logging = TryParse(setting["Logging"],false);
				logFile = setting["LogFile"];
				sendEmail = TryParse(setting["SendEmail"],false);
				layoutHorizontal = TryParse(setting["LayoutHorizontal"],true);
				mailServer = setting["MailServer"];
				mailTo = setting["MailTo"];
				mailCC = setting["MailCC"];
				mailFrom = setting["MailFrom"];
				mailSubject = setting["MailSubject"];
				mailBody = setting["MailBody"];
				// The logger is created only when Logging parses to a number above 0 and LogFile
				// is not empty.
				if (logging && logFile != "")
					log = new Logger(logFile);

				if (rm != null)
					rm.ReleaseAllResources();
				rm = new ResourceManager("InkExcelGeneration.strings", Assembly.GetExecutingAssembly());
				encoding = ConfigurationSettings.AppSettings["Encoding"];
				language = ConfigurationSettings.AppSettings["Language"];

				chartWidth = TryParse(setting["ChartWidth"],600);
				chartHeight = TryParse(setting["ChartHeight"],400);
				zoneCellWidth = TryParse(setting["ZoneCellWidth"],7);

			}
			catch (Exception ex)
			{
				if (log != null)
					log.WriteLog(string.Format("ERROR: Exception in ReadSettings() - {0}", ex.Message));
			}
		}

		/// <summary>
		/// Returns def when s is null, empty or not an integer. For example, null with def 5 gives
		/// 5, and "10" gives 10.
		/// </summary>
		public static int TryParse(string s, int def)
		{
			int r = def;
			try { r = int.Parse(s); }
			catch {}
			return r;
		}

		/// <summary>
		/// Reads the flag as an integer: "1" or "2" give true, and "0" or "-1" give false. Text
		/// such as "true", or null, does not parse and returns def.
		/// </summary>
		public static bool TryParse(string s, bool def)
		{
			bool r = def;
			try { r = (int.Parse(s) > 0); }
			catch {}
			return r;
		}

		/// <summary>
		/// Local time as year-month-day hour:minute:second with zero padding and a trailing space,
		/// so a message can be appended directly.
		/// </summary>
		public static string LogTimeStamp()
		{
			DateTime ts = DateTime.Now;
			return String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00} ", ts.Year, ts.Month, ts.Day, ts.Hour, ts.Minute, ts.Second);
		}
		public static string GetEventNameFromID(int nID)
		{
			// A linear search of the cached table. The cast requires the ID column to come back as
			// a 32-bit integer.
			if (eventNameCollection != null && !eventNameCollection.HasErrors)
				foreach (DataRow row in eventNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];

			// A miss, or an empty cache, reloads the whole table. An ID that is not in the
			// database triggers this reload on every call.
			DBaccess db = new DBaccess(connectionString);
			string errmsg = "";
			eventNameCollection = db.GetEventCollection(out errmsg);

			if (eventNameCollection != null && !eventNameCollection.HasErrors)
				foreach (DataRow row in eventNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];
			return "";
		}

		public static string GetStatusNameFromID(int nID)
		{
			if (statusNameCollection != null && !statusNameCollection.HasErrors)
				foreach (DataRow row in statusNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];

			DBaccess db = new DBaccess(connectionString);
			string errmsg = "";
			// A failed load leaves the cache null, so the next call tries to load it again.
			statusNameCollection = db.GetStatusCollection(out errmsg);

			if (statusNameCollection != null && !statusNameCollection.HasErrors)
				foreach (DataRow row in statusNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];
			return "";
		}

		public static string GetPublicationNameFromID(int nID)
		{
			if (publicationNameCollection != null && !publicationNameCollection.HasErrors)
				foreach (DataRow row in publicationNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];

			DBaccess db = new DBaccess(connectionString);
			string errmsg = "";
			// The publication cache also holds the format and default columns selected by
			// GetPublicationCollection.
			publicationNameCollection = db.GetPublicationCollection(out errmsg);

			if (publicationNameCollection != null && !publicationNameCollection.HasErrors)
				foreach (DataRow row in publicationNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];
			return "";
		}

		public static string GetEditionNameFromID(int nID)
		{
			if (editionNameCollection != null && !editionNameCollection.HasErrors)
				foreach (DataRow row in editionNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];

			DBaccess db = new DBaccess(connectionString);
			string errmsg = "";
			editionNameCollection = db.GetEditionCollection(out errmsg);

			if (editionNameCollection != null && !editionNameCollection.HasErrors)
				foreach (DataRow row in editionNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];
			return "";
		}

		/// <summary>
		/// GetStatCollectionExcel calls this for each finished set. The section table is loaded on
		/// the first miss and then reused for later sets and reports.
		/// </summary>
		public static string GetSectionNameFromID(int nID)
		{
			if (sectionNameCollection != null && !sectionNameCollection.HasErrors)
				foreach (DataRow row in sectionNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];

			DBaccess db = new DBaccess(connectionString);
			string errmsg = "";
			sectionNameCollection = db.GetSectionCollection(out errmsg);

			if (sectionNameCollection != null && !sectionNameCollection.HasErrors)
				foreach (DataRow row in sectionNameCollection.Tables[0].Rows)
					if ((int)row["ID"] == nID)
						return (string)row["Name"];
			return "";
		}

	}
}
