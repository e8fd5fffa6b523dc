/*
 * Reads print-run data from SQL Server for an ink report. It takes the oldest queued export job,
 * resolves the run's publication, edition and sections, deletes job rows, and turns the ink stored
 * procedure's rows into one table row per copy-flat separation set. All methods share the one
 * SqlConnection built from the constructor's string. The job, production and statistics readers
 * open it when it is closed or broken and close it in finally, so they can be called in any order
 * on one instance. Failures come back as a false or null result with the message in errmsg, not as
 * exceptions.
 */
using System;
using System.Data;
using System.Data.SqlClient;


namespace InkExcelGeneration
{
	public class DBaccess
	{
		/// <summary>
		/// One connection reused by every method of this instance, so each method leaves it closed
		/// for the next call.
		/// </summary>
		private SqlConnection connection;
		public DBaccess(string connString)
		{
			connection = new SqlConnection(connString);
		}

		/// <summary>
		/// Closes only an open connection, so calling this on a closed or broken one does nothing.
		/// </summary>
		public void CloseAll()
		{
			if (connection.State == ConnectionState.Open)
				connection.Close();
		}

		/// <summary>
		/// Each lookup loader returns null on failure, with the error in errmsg, so the cached
		/// lookups in Globals load it again on their next call.
		/// </summary>
		public DataSet GetEditionCollection(out string errmsg)
		{
			errmsg = "";
			DataSet ds = new DataSet();

			// Fill opens the closed connection for the query and closes it again, so no explicit
			// Open is needed. The ID and Name aliases are the column names the Globals lookups
			// read.
			SqlDataAdapter da = new SqlDataAdapter("SELECT DISTINCT EditionID AS ID, Name FROM EditionNames ORDER BY Name",connection);
			try { da.Fill(ds); }
			catch (Exception error) { errmsg = error.Message; ds = null; }
			return ds;
		}

		public DataSet GetSectionCollection(out string errmsg)
		{
			errmsg = "";
			DataSet ds = new DataSet();

			SqlDataAdapter da = new SqlDataAdapter("SELECT DISTINCT SectionID AS ID, Name FROM SectionNames ORDER BY Name",connection);
			try { da.Fill(ds); }
			catch (Exception error) { errmsg = error.Message; ds = null; }
			return ds;
		}

		public DataSet GetEventCollection(out string errmsg)
		{
			errmsg = "";
			DataSet ds = new DataSet();

			// EventNumber and EventName are aliased to ID and Name so the event lookup can search
			// this table the same way as the others.
			SqlDataAdapter da = new SqlDataAdapter("SELECT DISTINCT EventNumber AS ID, EventName AS Name FROM EventCodes ORDER BY Name",connection);
			try { da.Fill(ds); }
			catch (Exception error) { errmsg = error.Message; ds = null; }
			return ds;
		}

		public DataSet GetStatusCollection(out string errmsg)
		{
			errmsg = "";
			DataSet ds = new DataSet();

			SqlDataAdapter da = new SqlDataAdapter("SELECT DISTINCT StatusNumber AS ID, StatusName AS Name FROM StatusCodes ORDER BY Name",connection);
			try { da.Fill(ds); }
			catch (Exception error) { errmsg = error.Message; ds = null; }
			return ds;
		}

		public DataSet GetPublicationCollection(out string errmsg)
		{
			errmsg = "";
			DataSet ds = new DataSet();

			// Besides ID and Name this selects format and default columns; the Globals name lookup
			// reads only ID and Name from them.
			SqlDataAdapter da = new SqlDataAdapter("SELECT DISTINCT PublicationID AS ID,Name,PageFormatID,TrimToFormat,LatestHour,DefaultProofID,DefaultHardProofID,DefaultApprove FROM PublicationNames ORDER BY Name",connection);

			try { da.Fill(ds); }
			catch (Exception error) { errmsg = error.Message; ds = null; }
			return ds;
		}

		public bool GetProductionParameters(ref ReportJob job, out string errmsg)
		{
			// Reset first so a run with no pages returns true with these defaults and not a
			// previous job's values. editionID and inkComment are not reset here and keep their
			// old values in that case.
			job.locationID = 0;
			job.pressID = 0;
			job.publicationID = 0;
			job.publicationName = "";
			job.editionName = "";
			job.pubDate = DateTime.MinValue;
			job.sectionIDList.Clear();
			job.sectionNameList.Clear();

			errmsg = "";
			// DISTINCT collapses page rows to one per combination of the selected columns. A
			// section therefore repeats in the lists only when another selected column differs
			// between its pages.
			SqlCommand command = new SqlCommand("SELECT DISTINCT P.LocationID, P.PressID, P.PublicationID, P.PubDate, PUB.Name, P.EditionID, ED.Name, P.SectionID, SEC.Name,RUN.InkComment FROM PageTable AS P WITH (NOLOCK) INNER JOIN PressRunID AS RUN ON RUN.PressRunID=P.PressRunID INNER JOIN PublicationNames AS PUB ON PUB.PublicationID=P.PublicationID INNER JOIN EditionNames AS ED ON ED.EditionID=P.EditionID INNER JOIN SectionNames AS SEC ON SEC.SectionID=P.SectionID WHERE P.PressRunID=@PressRunID",connection);
			command.CommandType = CommandType.Text;
			SqlDataReader reader = null;

			command.Parameters.Clear();
			// pressRunID must already be set on job, for example by LookupNextExcelJob, because it
			// is the only filter of the query.
			SqlParameter param = command.Parameters.Add("@PressRunID",SqlDbType.Int);
			param.Direction = ParameterDirection.Input;
			param.Value = job.pressRunID;

			try
			{
				// Opens only a closed or broken connection, so one that is already open is reused.
				if (connection.State == ConnectionState.Closed || connection.State == ConnectionState.Broken)
					connection.Open();
				reader = command.ExecuteReader();
				// The scalar fields are overwritten on every row and end up holding the last row's
				// values, while each row appends one section ID and name.
				while (reader.Read())
				{
					job.locationID = reader.GetInt32(0);
					job.pressID = reader.GetInt32(1);
					job.publicationID = reader.GetInt32(2);
					job.pubDate = reader.GetDateTime(3);
					job.publicationName = reader.GetString(4);
					job.editionID = reader.GetInt32(5);
					job.editionName = reader.GetString(6);
					job.sectionIDList.Add(reader.GetInt32(7));
					job.sectionNameList.Add(reader.GetString(8));
					job.inkComment = reader.GetString(9);
				}
			}
			catch (Exception error) 
			{
				errmsg = error.Message;
				return false; 
			}
			finally
			{
				if (reader != null)
					reader.Close();
				if (connection.State == ConnectionState.Open)
					connection.Close();
			}
			return true;
		}


		/// <summary>
		/// Looks up the oldest Excel job in the queue
		/// </summary>
		public bool LookupNextExcelJob(ref ReportJob job, out string errmsg)
		{
			errmsg = "";
			// Cleared first so that an empty queue leaves productionID and pressRunID at 0 while
			// the method still returns true.
			job.productionID = 0;
			job.pressRunID = 0;
			job.eventTime = DateTime.MinValue;

			// Only rows with MiscInt=2 are considered, and TOP 1 with ORDER BY EventTime picks the
			// oldest. SaveToFolder and SendEmail are integers, and any value above 0 becomes true.
			string queryString = "SELECT TOP 1 ProductionID, PressRunID, EventTime,SaveToFolder,OutputFolder,SendEmail,EmailRecipient,EmailCC,EmailSubject,EmailBody FROM ReportExportJobs WHERE MiscInt=2 ORDER BY EventTime";
			SqlCommand command = new SqlCommand(queryString, connection);
			command.CommandType = CommandType.Text;
			command.CommandTimeout = 500;
			SqlDataReader reader = null;
			bool bSuccess = false;
			int nNumberOfRetries = 3;
			// At most three attempts: the counter is checked and then decremented, so inside the
			// body it holds 2, 1 and 0. A success ends the loop. A failure sleeps one second only
			// while attempts remain, so the total wait is at most two seconds.
			while (nNumberOfRetries-- > 0 && !bSuccess)
			{
				try
				{
					if (connection.State == ConnectionState.Closed || connection.State == ConnectionState.Broken)
						connection.Open();
					reader = command.ExecuteReader();
					if (reader.Read())
					{
						job.productionID = reader.GetInt32(0);
						job.pressRunID = reader.GetInt32(1);
						job.eventTime = reader.GetDateTime(2);
						job.saveToFolder = reader.GetInt32(3) > 0;
						job.outputFolder = reader.GetString(4);
						job.sendEmail = reader.GetInt32(5) > 0;
						job.emailRecipient = reader.GetString(6);
						job.emailCC = reader.GetString(7);
						job.emailSubject = reader.GetString(8);
						job.emailBody = reader.GetString(9);
					}
					bSuccess = true;
				}
				catch (Exception error) 
				{
					// errmsg keeps the latest failure's text and is not cleared when a later
					// attempt succeeds.
					errmsg = error.Message;
					if (nNumberOfRetries > 0)
						System.Threading.Thread.Sleep(1000);
				}
				finally
				{
					if (reader != null)
						reader.Close();
					if (connection.State == ConnectionState.Open)
						connection.Close();
				}
			}
			return bSuccess;
		}

		/// <summary>
		/// Deletes single or all Excel job rows from the database
		/// </summary>
		/// <param name="productionID">Production</param>
		/// <param name="pressRunID">Print run, 0 for all runs of the production</param>
		/// <param name="errmsg">Error message</param>
		public bool DeleteExcelJob(int productionID, int pressRunID, out string errmsg)
		{
			errmsg = "";
			// The @PressRunID=0 test makes 0 match every run. For example, production 5 with
			// pressRunID 0 deletes all of its job rows, while pressRunID 12 deletes only the rows
			// of run 12.
			string query = "DELETE ReportExportJobs WHERE ProductionID=@ProductionID AND (PressRunID=@PressRunID OR @PressRunID=0)";
			SqlCommand command = new SqlCommand();
			command.Connection = connection;
			command.CommandType = CommandType.Text;
			command.CommandText = query;
			SqlParameter param = command.Parameters.Add("@ProductionID",SqlDbType.Int);
			param.Value = productionID;
			param = command.Parameters.Add("@PressRunID",SqlDbType.Int);
			param.Value = pressRunID;

			try
			{
				connection.Open();
				command.ExecuteNonQuery();
			}
			catch (Exception error) 
			{ 
				errmsg = error.Message; 
				return false; 
			}
			finally
			{
				connection.Close();
			}
			return true;
		}

		/// <summary>
		/// Calls stored procedure to collect ink statistics
		/// </summary>
		/// <param name="pressRunID">Print run</param>
		/// <param name="errmsg">Error message</param>
		public DataSet GetStatCollectionExcel(int pressRunID, out int numberOfZones, out string errmsg)
		{
			errmsg = "";
			numberOfZones = 0;

			// Calling stored procedure
			SqlCommand command = new SqlCommand("spInkReport",connection);
			command.CommandType = CommandType.StoredProcedure;
			SqlDataReader reader = null;

			// Output rows are built one per copy-flat separation set. A row is emitted whenever
			// CFSS differs from the previous reader row, so the procedure's rows need to arrive
			// grouped by CFSS; a set that reappears after another would yield a second row.
			DataTable	dtable = new DataTable();
			DataSet		dset = new DataSet();

			dtable.Columns.Add("Section",System.Type.GetType("System.String"));
			dtable.Columns.Add("Sheet",System.Type.GetType("System.Int32"));
			dtable.Columns.Add("CopyFlatSeparationSet",System.Type.GetType("System.Int32"));
			dtable.Columns.Add("LowestPage",System.Type.GetType("System.Int32"));
			dtable.Columns.Add("Pages",System.Type.GetType("System.String"));
			// InkC to InkK hold raw comma-separated zone strings, taken from the latest ink ID
			// seen in the set for that colour.
			dtable.Columns.Add("InkC",System.Type.GetType("System.String"));
			dtable.Columns.Add("InkM",System.Type.GetType("System.String"));
			dtable.Columns.Add("InkY",System.Type.GetType("System.String"));
			dtable.Columns.Add("InkK",System.Type.GetType("System.String"));
			
			DataRow dRec = null;

			try
			{
				command.Parameters.Clear();
				SqlParameter param = command.Parameters.Add("@PressRunID",SqlDbType.Int);
				param.Direction = ParameterDirection.Input;
				param.Value = pressRunID;
				if (connection.State == ConnectionState.Closed || connection.State == ConnectionState.Broken)
					connection.Open();

				reader = command.ExecuteReader();
				// nPrevCFSS 0 means no set is open yet, so the first row starts a set without
				// emitting one.
				int nPrevCFSS = 0;
				int nSectionID = 0;
				long lPrevInkID = 0;
				int nSheetNumber = 0;

				// Holds the distinct page numbers of the current set, with i as the next free
				// slot.
				int[] pages = new int[16];
				int i;
				for (i = 0; i < 16; i++)
					pages[i] = 0;
				i = 0;

				string strInkC = "", strInkM = "",strInkY = "",strInkK = "";

				while (reader.Read())
				{
					int fld = 0;
					// Columns are read by position, so the procedure's column order and types must
					// match these Get calls. The page number arrives as text and is parsed to int.
					int    nRowSectionID = reader.GetInt32(fld++);
					string strColorName = reader.GetString(fld++);
					int    nPage = int.Parse(reader.GetString(fld++));
					long   lInkID = reader.GetInt64(fld++);
					int    four  = reader.GetInt32(fld++);
					string strZoneValues = reader.GetString(fld++);
					string dummy = reader.GetString(fld++);
					int    nCFSS = reader.GetInt32(fld++);
					int    nSheetNo = reader.GetInt32(fld++);


					// A change of CFSS finishes the previous set from the values carried over from
					// the previous reader row, then resets the page slots and ink strings for the
					// new set.
					if (nCFSS != nPrevCFSS)
					{
						if (nPrevCFSS != 0)
						{
							dRec["Section"] = Globals.GetSectionNameFromID(nSectionID);
							dRec["Sheet"] = nSheetNumber;
							dRec["InkC"] = strInkC;
							dRec["InkM"] = strInkM;
							dRec["InkY"] = strInkY;
							dRec["InkK"] = strInkK;

							// Pages are joined with " , " in first-seen order, and the smallest
							// nonzero page becomes LowestPage. For example, rows with pages 5, 4
							// and 5 give "5 , 4" and 4. A set with no nonzero page keeps 9999.
							string strPages = "";
							int nLowestPage = 9999;
							foreach (int k in pages)
								if (k != 0)
								{
									if (k<nLowestPage)
										nLowestPage = k;
									if (strPages != "")
										strPages += " , ";
									strPages += k.ToString();
								}
							dRec["Pages"] = strPages;
							dRec["LowestPage"] = nLowestPage;

							dRec["CopyFlatSeparationSet"] = nPrevCFSS;
							dtable.Rows.Add(dRec);
						}
						dRec = dtable.NewRow();
						lPrevInkID = 0;
						for (i = 0; i < 16; i++)
							pages[i] = 0;
						i = 0;
						strInkC = "";
						strInkM = "";
						strInkY = "";
						strInkK = "";
					}

					// The zone count is taken once, from the first nonempty zone string: "10,12,9"
					// gives 3. Later strings are not compared.
					if (strZoneValues != "" && numberOfZones == 0)
					{
						string[] zones = strZoneValues.Split(',');
						if (numberOfZones < zones.Length)
							numberOfZones = zones.Length;
					}

					// Colour strings are set only when the ink ID changes from the previous row,
					// so consecutive rows of one ink set them once. The first letter of the colour
					// name picks C, M, Y or K, and any other letter sets nothing.
					if (lPrevInkID != lInkID)
					{
						if (strColorName[0] == 'C')
							strInkC = strZoneValues;
						if (strColorName[0] == 'M')
							strInkM = strZoneValues;
						if (strColorName[0] == 'Y')
							strInkY = strZoneValues;
						if (strColorName[0] == 'K')
							strInkK = strZoneValues;
					}
					// Page 0 counts as an empty slot and is skipped when building the page list.
					// More than 16 distinct pages in one set throws IndexOutOfRange.
					bool found = false;
					foreach (int n in pages)
						if (n == nPage)
						{	
							found = true; break;
						}
					if (!found)
						pages[i++] =  nPage;
					// These values carry this row into the next iteration, which uses them to
					// finish the set if CFSS changes.
					lPrevInkID = lInkID;
					nPrevCFSS = nCFSS;
					nSectionID = nRowSectionID;
					nSheetNumber = nSheetNo;
				}

				{
					// The last set is never followed by a CFSS change, so it is finished here
					// after the loop with the same steps.
					if (nPrevCFSS != 0)
					{
						dRec["Section"] = Globals.GetSectionNameFromID(nSectionID);
						dRec["Sheet"] = nSheetNumber;
						dRec["InkC"] = strInkC;
						dRec["InkM"] = strInkM;
						dRec["InkY"] = strInkY;
						dRec["InkK"] = strInkK;

						string strPages = "";
						int nLowestPage = 9999;
						foreach (int k in pages)
							if (k != 0)
							{
								if (k<nLowestPage)
									nLowestPage = k;
								if (strPages != "")
									strPages += " , ";
								strPages += k.ToString();
							}
						dRec["Pages"] = strPages;
						dRec["LowestPage"] = nLowestPage;

						dRec["CopyFlatSeparationSet"] = nPrevCFSS;
						dtable.Rows.Add(dRec);
					}
				}
			}
			catch (Exception e)
			{
				// Any failure makes the result null, even when some rows were already built. The
				// "!!" prefix marks this method's messages.
				errmsg = "!!  " + e.Message;
				dset = null;
			}
			finally
			{
				if (reader != null)
					reader.Close();
				if (connection.State == ConnectionState.Open)
					connection.Close();
			}
			// The table is attached only on success, so callers find it as Tables[0].
			if (dset!=null)
				dset.Tables.Add(dtable);
			return dset;
		}
	}
}
