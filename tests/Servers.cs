using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InkExcelGeneration.Tests
{
	/// <summary>
	/// Starts what the service talks to, at the addresses in src/App.config: the SQL Server stand-in
	/// with db/schema.sql on 127.0.0.1:1433, and aiosmtpd on 127.0.0.1:25 with its Mailbox in run/mail.
	/// </summary>
	public class Servers : IDisposable
	{
		public static readonly string MailDir = Path.GetFullPath("run/mail");
		private Process smtp;

		public Servers()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			// BaseDirectory ends in a slash, so it is trimmed before each step up, e.g. /a/b/bin/
			// gives /a/b and then /a, until db/schema.sql is found.
			while (!File.Exists(Path.Combine(root, "db/schema.sql")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			SqlServerStandIn.TdsServer sql = new SqlServerStandIn.TdsServer(1433);
			sql.RunScript(File.ReadAllText(Path.Combine(root, "db/schema.sql")));
			sql.Start();
			// Deleting run first gives each test run empty temp, output and mail folders. The new,
			// cur and tmp folders make run/mail a maildir for the Mailbox handler, which files
			// each message under new.
			if (Directory.Exists("run"))
				Directory.Delete("run", true);
			foreach (string dir in new[] { "run/temp", "run/output", "run/mail/new", "run/mail/cur", "run/mail/tmp" })
				Directory.CreateDirectory(dir);
			smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox " + MailDir) { UseShellExecute = false });
			// Waits until port 25 accepts a connection, so no test sends mail before aiosmtpd
			// listens.
			WaitFor(delegate
			{
				try { new TcpClient("127.0.0.1", 25).Close(); return true; }
				catch (SocketException) { return false; }
			});

			// The settings must be read before the inserts, because Sql connects with
			// Globals.connectionString.
			Globals.ReadSettings();
			Sql("INSERT INTO PublicationNames (PublicationID, Name) VALUES (@p0, @p1), (@p2, @p3)", 1, "Daily", 2, "Weekly");
			Sql("INSERT INTO EditionNames (EditionID, Name) VALUES (@p0, @p1), (@p2, @p3)", 1, "A", 2, "B");
			Sql("INSERT INTO SectionNames (SectionID, Name) VALUES (@p0, @p1), (@p2, @p3)", 1, "Main", 2, "Sport");
		}

		public void Dispose()
		{
			smtp.Kill();
		}

		public static object Sql(string sql, params object[] values)
		{
			using (SqlConnection connection = new SqlConnection(Globals.connectionString))
			{
				connection.Open();
				SqlCommand command = new SqlCommand(sql, connection);
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				// Parameters are named @p0, @p1 and so on, in the order of the values; the result
				// is the first column of the first row, or null when no row comes back.
				return command.ExecuteScalar();
			}
		}

		/// <summary>A press run of Daily, edition A, on 2024-03-05, with a page in each section given.</summary>
		public static void AddRun(int pressRunID, string inkComment, params int[] sectionIDs)
		{
			Sql("INSERT INTO PressRunID (PressRunID, InkComment) VALUES (@p0, @p1)", pressRunID, inkComment);
			foreach (int sectionID in sectionIDs)
				Sql("INSERT INTO PageTable (PressRunID, LocationID, PressID, PublicationID, PubDate, EditionID, SectionID) VALUES (@p0, 3, 4, 1, @p1, 1, @p2)",
					pressRunID, new DateTime(2024, 3, 5), sectionID);
		}

		public static void AddInk(int pressRunID, int sectionID, string color, string page, long inkID, string zones, int copyFlatSeparationSet)
		{
			Sql("INSERT INTO InkZones (PressRunID, SectionID, ColorName, PageNumber, InkID, ZoneValues, CopyFlatSeparationSet, SheetNumber) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 1)",
				pressRunID, sectionID, color, page, inkID, zones, copyFlatSeparationSet);
		}

		public static void Queue(int productionID, int pressRunID, int saveToFolder, string outputFolder, int sendEmail, string emailSubject)
		{
			Sql("INSERT INTO ReportExportJobs (ProductionID, PressRunID, EventTime, MiscInt, SaveToFolder, OutputFolder, SendEmail, EmailSubject) VALUES (@p0, @p1, @p2, 2, @p3, @p4, @p5, @p6)",
				productionID, pressRunID, DateTime.Now, saveToFolder, outputFolder, sendEmail, emailSubject);
		}

		public static int Queued(int productionID)
		{
			return (int)Sql("SELECT COUNT(*) FROM ReportExportJobs WHERE ProductionID=@p0", productionID);
		}

		public static void WaitFor(Func<bool> condition)
		{
			// Polls up to 300 times at 100 ms, about 30 seconds, then checks once more, so a
			// timeout fails the test.
			for (int i = 0; i < 300 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}
	}

	[CollectionDefinition("servers")]
	public class ServersCollection : ICollectionFixture<Servers>
	{
	}
}
