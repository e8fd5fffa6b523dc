/*
 * Runs the service in process, as a subclass that calls its protected start, pause, continue and
 * stop handlers. The tests check the service through its log file and the workbooks and mail it
 * produces. ReportJobTests shares one started service across its tests as a class fixture. Each of
 * its tests queues jobs in the shared database, polls until the service removes them, then reads
 * the workbook back with NPOI or finds the message in the maildir.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;
using static InkExcelGeneration.Tests.Servers;

namespace InkExcelGeneration.Tests
{
	/// <summary>Hosts the service as mono-service does: its constructor, then OnStart.</summary>
	public class ServiceHost : global::InkExcelGeneration.InkExcelGeneration, IDisposable
	{
		public ServiceHost()
		{
			OnStart(new string[0]);
		}

		public void Pause() { OnPause(); }
		public void Continue() { OnContinue(); }
		/// <summary>
		/// new hides the base Dispose, so disposing the host, by the using block or by xUnit for
		/// the class fixture, stops the service.
		/// </summary>
		public new void Dispose() { OnStop(); }

		public static string Log()
		{
			// FileShare.ReadWrite keeps the read from failing while the service is appending to
			// the log.
			using (StreamReader reader = new StreamReader(new FileStream(Globals.logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}
	}

	[Collection("servers")]
	public class ServiceTests
	{
		[Fact]
		public void ServiceLogsItsStartPauseContinueAndStop()
		{
			using (ServiceHost service = new ServiceHost())
			{
				service.Pause();
				service.Continue();
			}
			// Each ".." matches any two characters and [\s\S]* spans line breaks, so the four
			// messages need only appear in this order.
			Assert.Matches("Service started..[\\s\\S]*Service paused..[\\s\\S]*Service continued..[\\s\\S]*Service stopped", ServiceHost.Log());
		}
	}

	[Collection("servers")]
	public class ReportJobTests : IClassFixture<ServiceHost>
	{
		private static ISheet SavedReport(int pressRunID, string inkComment, string outputFolder, string fileName)
		{
			AddRun(pressRunID, inkComment, 1, 2);
			AddInk(pressRunID, 1, "C", "1", 1, "10,20", 1);
			AddInk(pressRunID, 1, "C", "4", 1, "10,20", 1);
			AddInk(pressRunID, 1, "M", "1", 2, "30,40", 1);
			AddInk(pressRunID, 1, "K", "4", 4, "50,60", 1);
			foreach (string page in new[] { "2", "3" })
			{
				AddInk(pressRunID, 2, "C", page, 5, "1,3", 2);
				AddInk(pressRunID, 2, "K", page, 8, "5,7", 2);
			}
			// The production ID equals the press run ID; saveToFolder 1 with an empty folder means
			// the file is expected in run/output.
			Queue(pressRunID, pressRunID, 1, outputFolder, 0, "");

			WaitFor(() => Queued(pressRunID) == 0);
			Assert.Empty(Directory.GetFiles("run/temp"));
			using (FileStream file = File.OpenRead(Path.Combine(outputFolder == "" ? "run/output" : outputFolder, fileName)))
				return new HSSFWorkbook(file).GetSheetAt(0);
		}

		private static string Row(ISheet sheet, int row, int columns)
		{
			return string.Join("|", Enumerable.Range(0, columns).Select(delegate (int column)
			{
				ICell cell = sheet.GetRow(row)?.GetCell(column);
				// Numbers come back in invariant form, e.g. 8.5; a missing row or cell reads as
				// empty.
				return cell == null ? "" : cell.CellType == CellType.Numeric ? cell.NumericCellValue.ToString(CultureInfo.InvariantCulture) : cell.StringCellValue;
			}));
		}

		[Fact]
		public void HorizontalReportIsSavedWithInksSideBySide()
		{
			ISheet sheet = SavedReport(900, "", "", "Daily-20240305-A-Main,Sport.xls");

			Assert.Equal(new[] { "Ink zone report|", "Product|Daily", "Publication date|2024-03-05", "Edition|A", "Section|Main,Sport" },
				new[] { 0, 2, 4, 6, 8 }.Select(row => Row(sheet, row, 2)));
			Assert.Equal("||Cyan||Magenta||Yellow||Black|", Row(sheet, 10, 10));
			Assert.Equal("1|1 , 4|10|20|30|40|||50|60", Row(sheet, 12, 10));
			Assert.Equal("2|2 , 3|1|3|||||5|7", Row(sheet, 13, 10));
			// Each mean covers every value of a colour: C (10+20+1+3)/4 = 8.5, M (30+40)/2 = 35, K
			// (50+60+5+7)/4 = 30.5.
			Assert.Equal(new[] { "Mean C|8.5", "Mean M|35", "Mean K|30.5", "|", "Generated" },
				new[] { 16, 17, 18, 19, 20 }.Select(row => Row(sheet, row, row == 20 ? 1 : 2)));
		}

		[Fact]
		public void VerticalReportIsSavedInTheJobsOwnFolderWithTheInkComment()
		{
			Directory.CreateDirectory("run/job-output");
			// layoutHorizontal is static and the service is shared, so finally restores it for the
			// other tests.
			Globals.layoutHorizontal = false;
			try
			{
				ISheet sheet = SavedReport(910, "Proof", "run/job-output", "Proof-Daily-20240305-A-Main,Sport.xls");
				// The sheet name is the file name cut to 31 characters.
				Assert.Equal("Proof-Daily-20240305-A-Main,Spo", sheet.SheetName);

				// Trailing empty columns are trimmed off; a colour without values shows its cells
				// as single spaces.
				Assert.Equal(new[] { "||Cyan", "1|1 , 4|10|20", "2|2 , 3|1|3", "||Magenta", "1|1 , 4|30|40", "2|2 , 3| | ", "||Yellow", "1|1 , 4| | ",
					"||Black", "1|1 , 4|50|60", "2|2 , 3|5|7", "Mean C|8.5", "Mean M|35", "Mean K|30.5" },
					new[] { 10, 12, 13, 16, 18, 19, 22, 24, 28, 30, 31, 34, 35, 36 }.Select(row => Row(sheet, row, 4).TrimEnd('|')));
			}
			finally
			{
				Globals.layoutHorizontal = true;
			}
		}

		[Fact]
		public void MailedReportGoesToTheConfiguredRecipientWithTheJobsSubject()
		{
			AddRun(920, "Mail", 1);
			AddInk(920, 1, "C", "1", 1, "10,20", 1);
			Queue(920, 920, 0, "", 1, "Ink run");

			WaitFor(() => Queued(920) == 0);
			string mail = null;
			// The job can be gone before the mail arrives, so the maildir is polled for the one
			// message whose subject is the job's subject followed by product and date.
			WaitFor(() => (mail = Directory.GetFiles(Path.Combine(MailDir, "new")).Select(File.ReadAllText).SingleOrDefault(m => m.Contains("Subject: Ink run Daily-05032024"))) != null);
			Assert.Contains("To: <finance@company.example>", mail);
			Assert.Contains("Cc: <management@company.example>", mail);
			Assert.Contains("filename=\"Mail-Daily-20240305-A-Main.xls\"", mail);
			// SaveToFolder is 0, so no copy lands in the output folder.
			Assert.False(File.Exists("run/output/Mail-Daily-20240305-A-Main.xls"));
		}

		[Fact]
		public void MissingTempOrOutputFolderLeavesTheJobQueued()
		{
			AddRun(930, "", 1);
			Globals.tempFolder = "run/missing";
			Queue(930, 930, 0, "", 0, "");
			WaitFor(() => ServiceHost.Log().Contains("Cannot access temp folder run/missing"));
			Assert.Equal(1, Queued(930));
			// A job the service cannot process stays queued, so it is deleted here before the next
			// step.
			Sql("DELETE FROM ReportExportJobs");
			Globals.tempFolder = "run/temp";

			Queue(931, 930, 1, "run/nowhere", 0, "");
			WaitFor(() => ServiceHost.Log().Contains("Cannot access output folder run/nowhere"));
			Assert.Equal(1, Queued(931));
			Sql("DELETE FROM ReportExportJobs");
		}

		[Fact]
		public void RunWithoutPublicationOrUsableInkDataIsRemovedWithoutAReport()
		{
			// Run 940 has no page rows, so no publication is found and the job is dropped without
			// a report.
			Queue(940, 940, 1, "", 0, "");
			WaitFor(() => Queued(940) == 0);
			Assert.Contains("PublicationID not found for Excel export job - abandoning job", ServiceHost.Log());

			AddRun(950, "NoInk", 1);
			Queue(950, 950, 1, "", 0, "");
			WaitFor(() => Queued(950) == 0);
			Assert.Contains("GenerateExcelReport() returned error", ServiceHost.Log());
			Assert.False(File.Exists("run/output/NoInk-Daily-20240305-A-Main.xls"));

			AddRun(960, "BadZone", 1);
			AddInk(960, 1, "C", "1", 1, "10,x", 1);
			Queue(960, 960, 1, "", 0, "");
			WaitFor(() => Queued(960) == 0);
			Assert.False(File.Exists("run/output/BadZone-Daily-20240305-A-Main.xls"));
		}
	}
}
