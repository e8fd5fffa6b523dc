using System;
using System.Data;
using System.Linq;
using Xunit;
using static InkExcelGeneration.Tests.Servers;

namespace InkExcelGeneration.Tests
{
	[Collection("servers")]
	public class DBaccessTests
	{
		private DBaccess db = new DBaccess(Globals.connectionString);
		private string errmsg;

		[Fact]
		public void LookupNextExcelJobTakesTheOldestJobWithMiscInt2()
		{
			// Job 502 has the earliest time but MiscInt 1, so the expected pick is 501, the older
			// of the two MiscInt 2 jobs.
			Sql("INSERT INTO ReportExportJobs (ProductionID, PressRunID, EventTime, MiscInt, SaveToFolder, OutputFolder, SendEmail, EmailRecipient) VALUES (@p0, 1, @p1, 2, 1, @p2, 1, @p3), (@p4, 2, @p5, 1, 0, '', 0, ''), (@p6, 3, @p7, 2, 0, '', 0, '')",
				501, new DateTime(2001, 1, 2), "out", "a@company.example", 502, new DateTime(2001, 1, 1), 503, new DateTime(2001, 1, 3));
			ReportJob job = new ReportJob();

			Assert.True(db.LookupNextExcelJob(ref job, out errmsg));
			Assert.Equal(new object[] { 501, 1, new DateTime(2001, 1, 2), true, "out", true, "a@company.example" },
				new object[] { job.productionID, job.pressRunID, job.eventTime, job.saveToFolder, job.outputFolder, job.sendEmail, job.emailRecipient });

			Sql("DELETE FROM ReportExportJobs WHERE MiscInt=2");
			// Only 502 remains, with MiscInt 1: finding no job still returns true but gives
			// productionID 0.
			Assert.True(db.LookupNextExcelJob(ref job, out errmsg));
			Assert.Equal(0, job.productionID);
			Sql("DELETE FROM ReportExportJobs");
		}

		[Fact]
		public void DeleteExcelJobRemovesOneRunOrEveryRunOfTheProduction()
		{
			foreach (int run in new[] { 1, 2, 3 })
				Queue(601, run, 0, "", 0, "");
			Queue(602, 1, 0, "", 0, "");

			// Run 2 removes one of 601's three jobs; run 0 then removes the rest, and 602's job
			// stays.
			Assert.True(db.DeleteExcelJob(601, 2, out errmsg));
			Assert.Equal(2, Queued(601));
			Assert.True(db.DeleteExcelJob(601, 0, out errmsg));
			Assert.Equal(0, Queued(601));
			Assert.Equal(1, Queued(602));
			db.DeleteExcelJob(602, 0, out errmsg);
		}

		[Fact]
		public void GetProductionParametersFillsTheJobFromTheRunsPages()
		{
			AddRun(700, "Proof", 1, 2);
			ReportJob job = new ReportJob();
			job.pressRunID = 700;

			Assert.True(db.GetProductionParameters(ref job, out errmsg));
			// Location 3 and press 4 come from the page rows AddRun writes; Daily and A are the
			// names the fixture seeded for ID 1.
			Assert.Equal(new object[] { 3, 4, 1, "Daily", new DateTime(2024, 3, 5), 1, "A", "Proof" },
				new object[] { job.locationID, job.pressID, job.publicationID, job.publicationName, job.pubDate, job.editionID, job.editionName, job.inkComment });
			// Both section lists are sorted before comparing, so any order from the lookup passes.
			Assert.Equal(new object[] { 1, 2 }, job.sectionIDList.ToArray().OrderBy(id => id));
			Assert.Equal(new object[] { "Main", "Sport" }, job.sectionNameList.ToArray().OrderBy(name => name));
		}

		[Fact]
		public void GetStatCollectionExcelGivesOneRowPerSheetSide()
		{
			AddInk(800, 1, "C", "1", 1, "10,20,30", 1);
			AddInk(800, 1, "C", "4", 1, "10,20,30", 1);
			AddInk(800, 1, "K", "1", 2, "5,6,7", 1);
			AddInk(800, 1, "K", "5", 2, "5,6,7", 1);
			AddInk(800, 2, "M", "3", 3, "1,2,3", 2);
			int zones;

			DataSet ds = db.GetStatCollectionExcel(800, out zones, out errmsg);

			Assert.Equal("", errmsg);
			Assert.Equal(3, zones);
			// Section 1, set 1 (C pages 1 and 4, K pages 1 and 5) folds into one Main row with
			// pages "1 , 4 , 5", lowest page 1 and each colour's zones; the set 2 magenta page
			// becomes the Sport row. Zones is 3, like the count of values in every list.
			Assert.Equal(new[] { "Main|1|1 , 4 , 5|1|10,20,30|||5,6,7", "Sport|1|3|3||1,2,3||" },
				ds.Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r["Section"], r["Sheet"], r["Pages"], r["LowestPage"], r["InkC"], r["InkM"], r["InkY"], r["InkK"])));

			// A page number that is not a number aborts the whole report.
			AddInk(801, 1, "C", "x", 1, "1", 1);
			Assert.Null(db.GetStatCollectionExcel(801, out zones, out errmsg));
			Assert.StartsWith("!!", errmsg);
		}

		[Fact]
		public void LookupCollectionsListByNameAndNameLookupsReloadOnAMiss()
		{
			Sql("INSERT INTO EventCodes (EventNumber, EventName) VALUES (@p0, @p1), (@p2, @p3)", 10, "Printed", 11, "Approved");
			Sql("INSERT INTO StatusCodes (StatusNumber, StatusName) VALUES (@p0, @p1), (@p2, @p3)", 20, "Ready", 21, "Done");

			// Lists are ordered by name, not number: Approved (11) comes before Printed (10).
			Assert.Equal(new[] { "Daily", "Weekly" }, Names(db.GetPublicationCollection(out errmsg)));
			Assert.Equal(new[] { "A", "B" }, Names(db.GetEditionCollection(out errmsg)));
			Assert.Equal(new[] { "Main", "Sport" }, Names(db.GetSectionCollection(out errmsg)));
			Assert.Equal(new[] { "Approved", "Printed" }, Names(db.GetEventCollection(out errmsg)));
			Assert.Equal(new[] { "Done", "Ready" }, Names(db.GetStatusCollection(out errmsg)));
			Assert.Equal(new[] { "Weekly", "B", "Printed", "Done" },
				new[] { Globals.GetPublicationNameFromID(2), Globals.GetEditionNameFromID(2), Globals.GetEventNameFromID(10), Globals.GetStatusNameFromID(21) });

			// The cache is loaded before Weekend is inserted, so finding ID 9 shows that a miss
			// reloads it; 99 exists nowhere and gives "".
			Globals.sectionNameCollection = db.GetSectionCollection(out errmsg);
			Sql("INSERT INTO SectionNames (SectionID, Name) VALUES (@p0, @p1)", 9, "Weekend");
			Assert.Equal("Weekend", Globals.GetSectionNameFromID(9));
			Assert.Equal("", Globals.GetSectionNameFromID(99));
		}

		[Fact]
		public void WithoutADatabaseLookupsReportTheError()
		{
			// Nothing listens on port 1, and the 2-second timeout keeps the failed connects short.
			DBaccess offline = new DBaccess("Data Source=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=2");
			ReportJob job = new ReportJob();

			Assert.False(offline.LookupNextExcelJob(ref job, out errmsg));
			Assert.NotEqual("", errmsg);
			Globals.sectionNameCollection = offline.GetSectionCollection(out errmsg);
			Assert.NotEqual("", errmsg);
			// A failed load is not kept as the cache: the next lookup loads the names again.
			Assert.Equal("Main", Globals.GetSectionNameFromID(1));
		}

		private static string[] Names(DataSet ds)
		{
			return ds.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["Name"]).ToArray();
		}
	}
}
