/*
 * Runs as a Windows service that polls a database queue on a timer and turns each queued
 * production or press run into an ink-zone Excel report. The constructor and OnStart read settings
 * and build the timer, OnStart also loads name lookups, and the pause, continue, stop and shutdown
 * handlers switch the shared polling flag together with the timer. Each tick in t_Elapsed reads
 * one job into the static job object, checks the folders, adds production details, and calls
 * GenerateExcelReport. That method fills one worksheet in either a horizontal or a vertical
 * layout, saves it to the temp folder, and can copy it to an output folder or pass it to SendMail
 * before deleting the temp file. The job is removed from the queue after every attempt.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Resources;
using System.ServiceProcess;
using System.Timers;

using Aspose.Excel;

using System.Drawing;

namespace InkExcelGeneration {
  /// <summary>
  /// The service class itself, run through ServiceBase.Run from Main.
  /// </summary>
  public class InkExcelGeneration : System.ServiceProcess.ServiceBase {
    /// <summary>
    /// Poll timer, created in the constructor and rebuilt in OnStart. Its interval is
    /// Globals.pollInterval seconds, for example 30 gives 30000 ms, and 0 or a negative value falls
    /// back to 5000 ms.
    /// </summary>
    private System.Timers.Timer t = null;
    // False while the service is paused or stopped, so a poll that ends then leaves the timer off.
    private bool polling = false;
    /// <summary>
    /// Container released in Dispose.
    /// </summary>
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// One ReportJob shared by every tick. LookupNextExcelJob fills it by ref, so the values left
    /// from the previous job stay in it until the lookup overwrites them.
    /// </summary>
    private static ReportJob job = null;
    /// <summary>
    /// Trace level read from the "debugSwitch" entry of the config file. t_Elapsed checks
    /// TraceError and TraceVerbose before writing its detail traces.
    /// </summary>
    private static TraceSwitch appSwitch = new TraceSwitch("debugSwitch", "Switch in config file");

    /// <summary>
    /// Runs once when Main creates the service. The timer built here is not started, because
    /// OnStart replaces it before polling begins.
    /// </summary>
    public InkExcelGeneration() {
      InitializeComponent();
      // Settings are read here so the first timer interval can be set. OnStart reads them again.
      Globals.ReadSettings();

      Trace.WriteLine(Globals.LogTimeStamp() + "Initializing InkExcelGenerator Service..");
      Trace.WriteLine(string.Format(Globals.LogTimeStamp() + "Trace switch {0} configured as {1}", appSwitch.DisplayName, appSwitch.Level.ToString()));

      Thread.Sleep(1000);

      // The interval uses the same seconds-to-milliseconds rule as OnStart, with a 5000 ms
      // fallback when pollInterval is not positive.
      t = new System.Timers.Timer(Globals.pollInterval > 0 ? Globals.pollInterval * 1000 : 5000);
      t.Elapsed += new ElapsedEventHandler(t_Elapsed);

      Trace.WriteLine(Globals.LogTimeStamp() + "Exiting Main");
    }

    /// <summary>
    /// Process entry point, which hands the one service instance to the service control manager.
    /// </summary>
    static void Main() {
      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[] { new InkExcelGeneration() };
      ServiceBase.Run(ServicesToRun);
    }

    /// <summary>
    /// Sets the service name and lets the service accept pause, continue and shutdown requests, so
    /// OnPause, OnContinue and OnShutdown can be called.
    /// </summary>
    private void InitializeComponent() {
      components = new System.ComponentModel.Container();
      this.ServiceName = "InkExcelGeneration";
      this.CanPauseAndContinue = true;
      this.CanShutdown = true;
    }

    //
    //clean up after nominal execution
    //
    protected override void Dispose( bool disposing ) {
      // Only the managed container is released here. The timer is not disposed by this method.
      if( disposing && components != null ) {
        components.Dispose();
      }
      base.Dispose( disposing );
    }

    //
    // When starting the service, start a timer
    //
    protected override void OnStart(string[] args) {

      // The shared job is created only on the first start, so a later start reuses the same
      // object.
      if (job == null) {
        job = new ReportJob();
      }

      // The logger is created only once and keeps the same fixed log path after that.
      if (Globals.log == null) {
        Globals.log = new Logger("c:\\InkExcelGeneration.log");
      }
      Globals.WriteToEventLog("Service started..", EventLogEntryType.Information);
      // Settings are read again, so a changed poll interval, connection string or folder takes
      // effect on each start.
      Globals.ReadSettings();

      DBaccess db = new DBaccess(Globals.connectionString);

      string errorMsg = null;

      // Fills the four global name collections from the database before the first tick. The error
      // text from these calls is not checked.
      Globals.publicationNameCollection = db.GetPublicationCollection(out errorMsg);
      Globals.editionNameCollection = db.GetEditionCollection(out errorMsg);
      Globals.sectionNameCollection = db.GetSectionCollection(out errorMsg);
      Globals.eventNameCollection = db.GetEventCollection(out errorMsg);

      //Service should stop the timer before completing the OnStart.
      t.Stop();
      // Disposes the timer from the constructor. The replacement below is then built from the
      // pollInterval just read by ReadSettings.
      t.Dispose();
      t = null;

      Thread.Sleep(1000);

      //Create new Timer
      t = new System.Timers.Timer(Globals.pollInterval > 0 ? Globals.pollInterval * 1000 : 5000);
      // The handler is attached before Start, so the first elapsed event reaches t_Elapsed.
      t.Elapsed += new ElapsedEventHandler(t_Elapsed);
      // From here on t_Elapsed owns the timer: it stops it on entry and restarts it on every exit
      // path while polling is on.
      polling = true;
      // The first tick comes one full interval after this call, not at once.
      t.Start();

      Globals.WriteToEventLog("Service started..", EventLogEntryType.Information);
    }

    /// <summary>
    /// polling is set before Start so the tick that follows restarts the timer itself.
    /// </summary>
    protected override void OnContinue() {
      polling = true;
      t.Start();
      Globals.WriteToEventLog("Service continued..", EventLogEntryType.Information);
    }

    /// <summary>
    /// Clearing polling makes a tick that is already running end without restarting the timer.
    /// t.Stop only stops later ticks.
    /// </summary>
    protected override void OnPause() {
      polling = false;
      t.Stop();
      Globals.WriteToEventLog("Service paused..", EventLogEntryType.Information);
    }

    /// <summary>
    /// Same handling as OnStop, with its own event log text.
    /// </summary>
    protected override void OnShutdown() {
      polling = false;
      t.Stop();
      Globals.WriteToEventLog("Service stopped (shutdown)", EventLogEntryType.Information);
    }

    /// <summary>
    /// Stops polling. A report already being built still runs to the end, but the timer is not
    /// restarted after it.
    /// </summary>
    protected override void OnStop() {
      polling = false;
      t.Stop();
      Globals.WriteToEventLog("Service stopped", EventLogEntryType.Information);
    }

    /// <summary>
    /// Processes at most one queued job per tick, in this order: look up the job, check the
    /// folders, read the production parameters, generate the report, then delete the job. A failure
    /// before generation returns early and leaves the job in the queue, so the next tick tries it
    /// again.
    /// </summary>
    private void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
      // Stopping first keeps a slow report from overlapping the next tick; every return below must
      // call t.Start() unless the service was paused or stopped meanwhile, or polling ends for good.
      t.Stop();

      String errorMsg = "";

      // A new database helper is made on each tick with the current connection string.
      DBaccess db = new DBaccess(Globals.connectionString);

      try {

        bool result;
        // On success the lookup overwrites the shared job. On failure errorMsg carries the reason
        // into the event log.
        result=db.LookupNextExcelJob(ref job, out errorMsg);
        if (!result) {
          Globals.WriteToEventLog("LookupNextExcelJob() returned error: " + errorMsg, EventLogEntryType.Error);
          if (appSwitch.TraceError == true)
            Trace.WriteLine(Globals.LogTimeStamp() + "LookupNextExcelJob() returned error: " + errorMsg);
          if (polling) t.Start();
          return;
        }

        // Both IDs at zero means the queue was empty. If neither ID is positive but they are not
        // both zero, for example productionID -1 and pressRunID 0, neither branch runs and the
        // tick just ends.
        if (job.productionID == 0 && job.pressRunID == 0) {
          if (appSwitch.TraceVerbose == true)
            Trace.WriteLine(Globals.LogTimeStamp() + "No export jobs waiting");
        }
        else if (job.productionID > 0 || job.pressRunID > 0) {

          // A job is handled when either ID is positive. DeleteExcelJob later uses the same pair.
          Globals.WriteToEventLog(string.Format("INFO: Found productionID={0} pressrunID={1} in queue..",job.productionID,job.pressRunID), EventLogEntryType.Information);

          // The temp folder must exist because GenerateExcelReport always saves there first. If it
          // is missing, the job stays queued and is tried again on the next tick.
          if (!Directory.Exists(Globals.tempFolder)) {
            Globals.WriteToEventLog("Cannot access temp folder " + Globals.tempFolder, EventLogEntryType.Error);
            if (appSwitch.TraceError == true)
              Trace.WriteLine(Globals.LogTimeStamp() + "Directory " + Globals.tempFolder + " cannot be accessed");
            if (polling) t.Start();
            return;
          }

          // Use output folder from process queue table if available, if not use the output folder from config file
          string outputFolder = job.saveToFolder && job.outputFolder != "" ? job.outputFolder : Globals.outputFolder;
          // The output folder is checked only when the job saves to a folder and a path was found.
          // If both the job path and the config path are empty, nothing is checked, and the copy
          // in GenerateExcelReport then goes to a relative file name.
          if (job.saveToFolder && outputFolder != "") {
            if (!Directory.Exists(outputFolder)) {
              Globals.WriteToEventLog("Cannot access output folder " + outputFolder, EventLogEntryType.Error);
              if (appSwitch.TraceError == true)
                Trace.WriteLine(Globals.LogTimeStamp() + "Directory " + outputFolder + " cannot be accessed");
              if (polling) t.Start();
              return;
            }          
          }

          // retrieve additional production information
          result=db.GetProductionParameters(ref job, out errorMsg);
          // A failure here returns before the delete, so the job stays queued and is looked up
          // again on the next tick.
          if (!result) {
            Globals.WriteToEventLog("GetProductionParameters() returned error: " + errorMsg, EventLogEntryType.Error);
            if (appSwitch.TraceError == true)
              Trace.WriteLine(Globals.LogTimeStamp() + "GetProductionParameters() returned error: " + errorMsg);
            if (polling) t.Start();
            return;
          }
          // Logs the fully filled job as text before the report is built.
          Globals.WriteToEventLog(job.ToString(), EventLogEntryType.Information);
          
          // A publicationID of zero or less skips the report, but the job is still deleted below.
          if (job.publicationID > 0) {
            // A failed or throwing report is logged but the job is deleted anyway; it will not be
            // regenerated automatically.
            try {
              // Exceptions from the report, such as a FormatException from int.Parse on a bad zone
              // value or a cast error on a null column, are turned into a false result here. That
              // way the job still reaches DeleteExcelJob.
              result = GenerateExcelReport(db, job, outputFolder, out errorMsg);
            }
            catch (System.Exception excep) {
              // Only the exception message is kept for the event log entry.
              errorMsg = excep.Message;
              result = false;
            }
            // The trace line carries no detail; the error text goes only to the event log.
            if (!result) {
              Globals.WriteToEventLog("GenerateExcelReport() returned error: " + errorMsg, EventLogEntryType.Error);
              if (appSwitch.TraceError == true)
                Trace.WriteLine(Globals.LogTimeStamp() + "GenerateExcelReport() returned error");
            }
          }
          else {
            // This message is traced whatever level the trace switch is set to.
            Globals.WriteToEventLog("PublicationID not found for Excel export job - abandoning job", EventLogEntryType.Error);
            Trace.WriteLine(Globals.LogTimeStamp() + "PublicationID not found for Excel export job - abandoning job");
          }

          // delete processed job from process queue table
          result=db.DeleteExcelJob(job.productionID, job.pressRunID, out errorMsg);
          // If the delete fails, the job stays in the queue and will be processed again on a later
          // tick. That can produce the report or email once more.
          if (!result) {
            Globals.WriteToEventLog("DeleteExcelJob() returned error: " + errorMsg, EventLogEntryType.Error);
            if (appSwitch.TraceError == true)
              Trace.WriteLine(Globals.LogTimeStamp() + "DeleteExcelJob() returned error: " + errorMsg);
            if (polling) t.Start();
            return;
          }
        }
      }
      catch (System.Exception excep) {
        // Any other exception is logged here and the tick then falls through to the normal restart
        // below.
        Globals.WriteToEventLog(string.Format("Exception in t_Elapsed() - {0}", excep.Message), EventLogEntryType.Error);
      }
      // The normal exit, reached both after an empty queue and after a finished job.
      if (polling) t.Start();
    }

    /// <summary>
    /// Builds one worksheet from the press run statistics and saves it to the temp folder. It then
    /// may copy it to outputFolder and may email it, and always deletes the temp copy at the end.
    /// It returns false with errmsg set when there is no data. Other failures surface as exceptions
    /// for the caller to catch.
    /// </summary>
    private bool GenerateExcelReport(DBaccess db, ReportJob job, string outputFolder, out string errmsg) {
      errmsg = "";

      // This starting value is always replaced by the out value from GetStatCollectionExcel. That
      // value sets how many zone columns each colour block takes.
      int maxColumns = 8;

      // These three arrays are indexed in parallel by colour: 0 is Cyan, 1 Magenta, 2 Yellow, 3
      // Black. They give the block title, the header fill and the header text colour.
      string[] layers = { "Cyan", "Magenta", "Yellow", "Black" };
      Color[] backgroundColors = { Color.Cyan, Color.Magenta, Color.Yellow, Color.LightGray };
      Color[] foregroundColors = { Color.Black, Color.Black, Color.Black, Color.Black };

      // set Aspose license
      License lic = new License();
      // The Aspose license must be set before the workbook is created and filled.
      lic.SetLicense((Stream)null);

      // create Excel object
      Excel excel = new Excel();

      // prepare some Excel file details
      string sectionNameList = "";
      // Joins the section names with commas, for example A and B give "A,B". An empty list gives
      // an empty string.
      foreach (string sectionName in job.sectionNameList) {
        if (sectionNameList != "")
          sectionNameList += ",";
        sectionNameList += sectionName;
      }

      // Builds the base file name as publication-yyyymmdd-edition-sections. Month and day are
      // padded to two digits, so month 3 becomes 03.
      string outFile = string.Format("{0}-{1:0000}{2:00}{3:00}-{4}-{5}", job.publicationName, job.pubDate.Year, job.pubDate.Month, job.pubDate.Day, job.editionName, sectionNameList);
      // A non-empty ink comment is put in front of the name, giving
      // comment-publication-yyyymmdd-edition-sections.
      if (job.inkComment != "") {
        outFile = string.Format("{0}-{1}-{2:0000}{3:00}{4:00}-{5}-{6}", job.inkComment, job.publicationName, job.pubDate.Year, job.pubDate.Month, job.pubDate.Day, job.editionName, sectionNameList);
      }

      // The temp and output paths share the same file name. The temp file is the one that is
      // saved, mailed and then deleted.
      string tempFile = Path.Combine(Globals.tempFolder, outFile + ".xls");
      // When outputFolder is empty, Path.Combine returns just the file name.
      string savedFile = Path.Combine(outputFolder, outFile + ".xls");

      int worksheetIndex = 0;

      // The culture is set on the timer thread running this tick. It shapes the format of the
      // generated timestamp below, and the UI culture chooses which language rm.GetString returns
      // for the labels.
      Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(Globals.language);
      Thread.CurrentThread.CurrentUICulture = new CultureInfo(Globals.language);

      // Get data from DB
      DataSet ds = db.GetStatCollectionExcel(job.pressRunID, out maxColumns, out errmsg);
      // A non-empty errmsg counts as a failure even when a DataSet came back.
      if (ds == null || errmsg != "")
        return false;
      // An empty first table ends the report before any file is written. The caller still deletes
      // the job.
      if (ds.Tables[0].Rows.Count == 0) {
        errmsg = "No data available";
        return false;
      }

      // Everything below writes to the sheet at worksheetIndex 0.
      excel.Worksheets.Add();
      // The sheet is named after the file name, cut to the 31 characters an Excel sheet name allows.
      excel.Worksheets[worksheetIndex].Name = outFile.Length > 31 ? outFile.Substring(0, 31) : outFile;
      // Row and column numbers in cells[row, col] start at 0, so cells[2, 0] is the third row of
      // the first column.
      Cells cells = excel.Worksheets[worksheetIndex].Cells;
      // The header block takes rows 0 to 8, with a label in column 0 and its value in column 1 on
      // every other row.
      Aspose.Excel.Cell cell = cells[0, 0];

      // The title goes in the top-left cell in bold 18-point type.
      cell.PutValue(Globals.rm.GetString("txtInkZoneReport"));
      cell.Style.Font.IsBold = true;
      cell.Style.Font.Size = 18;
      // The first row is made taller to fit the larger title font.
      cells.SetRowHeight(0, 20);
      cells.SetColumnWidth(0, 12.00);
      cells.SetColumnWidth(1, 15.00);

      cell = cells[2, 0];
      cell.PutValue(Globals.rm.GetString("txtProduct"));
      cell.Style.Font.IsBold = true;
      cell = cells[2, 1];
      cell.PutValue(job.publicationName);
      cell.Style.Font.IsBold = false;

      cell = cells[4, 0];
      cell.PutValue(Globals.rm.GetString("txtPubDate"));
      cell.Style.Font.IsBold = true;
      cell = cells[4, 1];
      cell.PutValue(string.Format("{0:0000}-{1:00}-{2:00}", job.pubDate.Year, job.pubDate.Month, job.pubDate.Day));
      cell.Style.Font.IsBold = false;

      cell = cells[6, 0];
      cell.PutValue(Globals.rm.GetString("txtEdition"));
      cell.Style.Font.IsBold = true;
      cell = cells[6, 1];
      cell.PutValue(job.editionName);
      cell.Style.Font.IsBold = false;

      cell = cells[8, 0];
      cell.PutValue(Globals.rm.GetString("txtSection"));
      cell.Style.Font.IsBold = true;
      cell = cells[8, 1];
      cell.PutValue(sectionNameList);
      cell.Style.Font.IsBold = false;

      double tmpC = 0;
      double tmpM = 0;
      double tmpY = 0;
      double tmpK = 0;
      int countC = 0;
      int countM = 0;
      int countY = 0;
      int countK = 0;

      int row;

      // The horizontal layout puts all four colours side by side in one table. The vertical layout
      // stacks four separate tables, one for each colour.
      if (Globals.layoutHorizontal) {
        // First we insert the title row
        cell = cells[10, 2];
        // Row 10 holds the colour titles and row 11 holds the page labels and the zone numbers.
        cell.PutValue(Globals.rm.GetString("txtMinPage"));
        cell.Style.Font.IsBold = true;

        cell = cells[11, 0];
        cell.PutValue(Globals.rm.GetString("txtMinPage"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[11, 1];
        cell.PutValue(Globals.rm.GetString("txtAllPages"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        // Each colour j takes maxColumns columns starting at 2 + j*maxColumns. With maxColumns 8,
        // Cyan uses columns 2 to 9, Magenta 10 to 17, Yellow 18 to 25 and Black 26 to 33.
        for (int j = 0; j < 4; j++) {
          // The colour name is written into the first cell of its block, and the merge then spans
          // the whole block width.
          cell = cells[10, 2 + j * maxColumns];
          cell.PutValue(layers[j]);
          cell.Style.Font.IsBold = true;
          // The merge covers one row and maxColumns columns.
          cells.Merge(10, 2 + j * maxColumns, 1, maxColumns);
          cell = cells[10, 2 + j * maxColumns];
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;

          // Writes zone numbers 1 to maxColumns. For zone i, column 1 + i + j*maxColumns puts zone
          // 1 at the block's first column.
          for (int i = 1; i <= maxColumns; i++) {
            // Each zone header gets the solid fill colour of its block.
            cell = cells[11, 1 + i + j * maxColumns];
            cell.PutValue(i.ToString());
            cell.Style.Font.IsBold = true;
            cell.Style.Pattern = BackgroundType.Solid;
            cell.Style.BackgroundColor = backgroundColors[j];
            cell.Style.ForegroundColor = foregroundColors[j];
            cell.Style.HorizontalAlignment = TextAlignmentType.Center;
            cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;
            // The column index is cast to byte before the width is set.
            cells.SetColumnWidth((byte)(1 + i + j * maxColumns), Globals.zoneCellWidth);
          }
          // The last zone header written for this colour also gets a thin left border.
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        }

        // Data rows start at row 12, one sheet row for each DataSet row, in the DataSet's order.
        row = 12;
        // Each row holds the lowest page as an int, the page list as a string, and four
        // comma-separated ink lists. All six columns are cast directly.
        foreach (DataRow srow in ds.Tables[0].Rows) {
          cell = cells[row, 0];
          cell.PutValue((int)srow["LowestPage"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;

          cell = cells[row, 1];
          cell.PutValue((string)srow["Pages"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;

          // index is the next column to write. It starts after the two page columns and moves
          // forward across all four colours.
          int index = 2;

          // An empty list skips a full block of maxColumns columns. A non-empty list moves index
          // forward by one for each value. The colours stay under their headers only when each
          // non-empty list holds exactly maxColumns values.
          string list = (string)srow["InkC"];
          // Empty Cyan data leaves the Cyan block blank and jumps index straight to the Magenta
          // block.
          if (list == "") {
            index += maxColumns;
          }
          else {
            // Each value is written as an int and also added to the Cyan sum and count used for
            // the mean. For example, "10,20,30" adds 60 to tmpC and 3 to countC.
            string[] values = list.Split(new Char[] { ',' });
            // The two int.Parse calls read the same text, so the value written and the value
            // summed always match.
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpC += int.Parse(value);
              countC++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
            }
            // After the loop, cell is the last value written for this colour, and that cell gets
            // the dashed left border.
            cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          }

          list = (string)srow["InkM"];
          if (list == "") {
            index += maxColumns;
          }
          else {
            string[] values = list.Split(new Char[] { ',' });
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpM += int.Parse(value);
              countM++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
            }
            cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          }

          list = (string)srow["InkY"];
          if (list == "") {
            index += maxColumns;
          }
          else {
            string[] values = list.Split(new Char[] { ',' });
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpY += int.Parse(value);
              countY++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
            }
            cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          }

          list = (string)srow["InkK"];
          if (list == "") {
            index += maxColumns;
          }
          else {
            string[] values = list.Split(new Char[] { ',' });
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpK += int.Parse(value);
              countK++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
            }
            cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          }

          // Moves to the next sheet row. index restarts at 2 on every row.
          row++;
        }
      }
      else {
        // iColor picks the entry of layers, backgroundColors and foregroundColors for each stacked
        // block: 0 Cyan, then 1, 2 and 3.
        int iColor = 0;

        // Each block has a title row, then a zone-number row that also holds the two page labels,
        // then one row for each DataSet row. With 3 data rows, Cyan takes rows 10 to 14 and
        // Magenta starts at row 17.
        row = 10;
        // The page labels go in row+1, beside the zone numbers, not on the colour title row.
        cell = cells[row+1, 0];
        cell.PutValue(Globals.rm.GetString("txtMinPage"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[row + 1, 1];
        cell.PutValue(Globals.rm.GetString("txtAllPages"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        // The colour title is merged across zone columns 2 to maxColumns+1.
        cell = cells[row, 2];
        cell.PutValue(layers[iColor]);
        cell.Style.Font.IsBold = true;
        // The merge covers one row and maxColumns columns, matching the zone columns written
        // below.
        cells.Merge(row, 2, 1, maxColumns);
        cell = cells[row, 2];
        cell.Style.HorizontalAlignment = TextAlignmentType.Center;
        row++;

        // Every stacked block reuses zone columns 2 to maxColumns+1 and sets the same widths
        // again.
        for (int i = 1; i <= maxColumns; i++) {
          cell = cells[row, 1 + i];
          cell.PutValue(i.ToString());
          cell.Style.Font.IsBold = true;
          cell.Style.Pattern = BackgroundType.Solid;
          cell.Style.BackgroundColor = backgroundColors[iColor];
          cell.Style.ForegroundColor = foregroundColors[iColor];
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;
          cells.SetColumnWidth((byte)(1 + i), Globals.zoneCellWidth);
        }
        // After the loop, cell is the header of the last zone, which gets a thin left border.
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        row++;

        // Writes the Cyan values for every DataSet row, one sheet row each.
        foreach (DataRow srow in ds.Tables[0].Rows) {
          cell = cells[row, 0];
          cell.PutValue((int)srow["LowestPage"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          cell = cells[row, 1];
          cell.PutValue((string)srow["Pages"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          // index restarts at column 2 for every data row.
          int index = 2;

          string list = (string)srow["InkC"];
          // A non-empty list writes one cell per value and adds each value to the Cyan sum and
          // count. An empty list writes maxColumns cells holding a single space, so the dashed
          // borders still appear.
          if (list != "") {
            string[] values = list.Split(new Char[] { ',' });
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpC += int.Parse(value);
              countC++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          else {
            // The space cells do not change the sum or count, so rows with no data do not pull the
            // mean down.
            for (int i = 1; i <= maxColumns; i++) {
              cell = cells[row, index++];
              cell.PutValue(" ");
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          // cell is the last cell written in this row, either a value or a space.
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          row++;
        }

        // Leaves two blank rows, then builds the Magenta block in the same way from column InkM.
        row+=2; iColor = 1;
        cell = cells[row + 1, 0];
        cell.PutValue(Globals.rm.GetString("txtMinPage"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[row + 1, 1];
        cell.PutValue(Globals.rm.GetString("txtAllPages"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[row, 2];
        cell.PutValue(layers[iColor]);
        cell.Style.Font.IsBold = true;
        cells.Merge(row, 2, 1, maxColumns);
        cell = cells[row, 2];
        cell.Style.HorizontalAlignment = TextAlignmentType.Center;
        row++;

        for (int i = 1; i <= maxColumns; i++) {
          cell = cells[row, 1 + i];
          cell.PutValue(i.ToString());
          cell.Style.Font.IsBold = true;
          cell.Style.Pattern = BackgroundType.Solid;
          cell.Style.BackgroundColor = backgroundColors[iColor];
          cell.Style.ForegroundColor = foregroundColors[iColor];
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;
          cells.SetColumnWidth((byte)(1 + i), Globals.zoneCellWidth);
        }
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        row++;

        // Same row loop as Cyan, reading InkM and adding to tmpM and countM.
        foreach (DataRow srow in ds.Tables[0].Rows) {
          cell = cells[row, 0];
          cell.PutValue((int)srow["LowestPage"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          cell = cells[row, 1];
          cell.PutValue((string)srow["Pages"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          int index = 2;

          // An empty Magenta list again writes maxColumns space cells instead of values.
          string list = (string)srow["InkM"];
          if (list != "") {
            string[] values = list.Split(new Char[] { ',' });
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpM += int.Parse(value);
              countM++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          else {
            for (int i = 1; i <= maxColumns; i++) {
              cell = cells[row, index++];
              cell.PutValue(" ");
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          row++;
        }

        // Leaves two blank rows, then builds the Yellow block from column InkY.
        row += 2; iColor = 2;
        cell = cells[row + 1, 0];
        cell.PutValue(Globals.rm.GetString("txtMinPage"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[row + 1, 1];
        cell.PutValue(Globals.rm.GetString("txtAllPages"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[row, 2];
        cell.PutValue(layers[iColor]);
        cell.Style.Font.IsBold = true;
        cells.Merge(row, 2, 1, maxColumns);
        cell = cells[row, 2];
        cell.Style.HorizontalAlignment = TextAlignmentType.Center;
        row++;

        for (int i = 1; i <= maxColumns; i++) {
          cell = cells[row, 1 + i];
          cell.PutValue(i.ToString());
          cell.Style.Font.IsBold = true;
          cell.Style.Pattern = BackgroundType.Solid;
          cell.Style.BackgroundColor = backgroundColors[iColor];
          cell.Style.ForegroundColor = foregroundColors[iColor];
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;
          cells.SetColumnWidth((byte)(1 + i), Globals.zoneCellWidth);
        }
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        row++;

        // Same row loop as Cyan, reading InkY and adding to tmpY and countY.
        foreach (DataRow srow in ds.Tables[0].Rows) {
          cell = cells[row, 0];
          cell.PutValue((int)srow["LowestPage"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          cell = cells[row, 1];
          cell.PutValue((string)srow["Pages"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          int index = 2;

          string list = (string)srow["InkY"];
          if (list != "") {
            string[] values = list.Split(new Char[] { ',' });
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpY += int.Parse(value);
              countY++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          else {
            for (int i = 1; i <= maxColumns; i++) {
              cell = cells[row, index++];
              cell.PutValue(" ");
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          row++;
        }

        // Leaves two blank rows, then builds the Black block from column InkK, using the LightGray
        // header fill.
        row += 2; iColor = 3;
        cell = cells[row + 1, 0];
        cell.PutValue(Globals.rm.GetString("txtMinPage"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[row + 1, 1];
        cell.PutValue(Globals.rm.GetString("txtAllPages"));
        cell.Style.Font.IsBold = true;
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
        cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;

        cell = cells[row, 2];
        cell.PutValue(layers[iColor]);
        cell.Style.Font.IsBold = true;
        cells.Merge(row, 2, 1, maxColumns);
        cell = cells[row, 2];
        cell.Style.HorizontalAlignment = TextAlignmentType.Center;
        row++;

        for (int i = 1; i <= maxColumns; i++) {
          cell = cells[row, 1 + i];
          cell.PutValue(i.ToString());
          cell.Style.Font.IsBold = true;
          cell.Style.Pattern = BackgroundType.Solid;
          cell.Style.BackgroundColor = backgroundColors[iColor];
          cell.Style.ForegroundColor = foregroundColors[iColor];
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Thin;
          cells.SetColumnWidth((byte)(1 + i), Globals.zoneCellWidth);
        }
        cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
        row++;

        // Same row loop as Cyan, reading InkK and adding to tmpK and countK.
        foreach (DataRow srow in ds.Tables[0].Rows) {
          cell = cells[row, 0];
          cell.PutValue((int)srow["LowestPage"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.TopBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.Thin;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          cell = cells[row, 1];
          cell.PutValue((string)srow["Pages"]);
          cell.Style.HorizontalAlignment = TextAlignmentType.Center;
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;

          int index = 2;

          string list = (string)srow["InkK"];
          if (list != "") {
            string[] values = list.Split(new Char[] { ',' });
            foreach (string value in values) {
              cell = cells[row, index++];
              cell.PutValue(int.Parse(value));
              tmpK += int.Parse(value);
              countK++;
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          else {
            for (int i = 1; i <= maxColumns; i++) {
              cell = cells[row, index++];
              cell.PutValue(" ");
              cell.Style.HorizontalAlignment = TextAlignmentType.Center;
              cell.Style.Borders[BorderType.RightBorder].LineStyle = CellBorderType.Dash;
            }
          }
          cell.Style.Borders[BorderType.LeftBorder].LineStyle = CellBorderType.DashLargeGap;
          row++;
        }
      }

      // Leaves two blank rows after the table in either layout.
      row += 2;

      // Show average C, M, Y and K value
      if (countC > 0) {
        // A mean row is written only when its colour had at least one value, so the division never
        // divides by zero. Rows for missing colours are left out and the rows below move up.
        cell = cells[row, 0];
        cell.PutValue("Mean C");
        // The mean is taken over every single zone value across all pages, not per row. For
        // example, the values 10, 20 and 30 give 20.
        tmpC = tmpC / countC;
        cell = cells[row, 1];
        // Built-in number format 2 is set on the cell before the mean is written.
        cell.Style.Number = 2;
        cell.PutValue(tmpC);
        row++;
      }

      if (countM > 0) {
        cell = cells[row, 0];
        cell.PutValue("Mean M");
        tmpM = tmpM / countM;
        cell = cells[row, 1];
        cell.Style.Number = 2;
        cell.PutValue(tmpM);
        row++;
      }

      if (countY > 0) {
        cell = cells[row, 0];
        cell.PutValue("Mean Y");
        tmpY = tmpY / countY;
        cell = cells[row, 1];
        cell.Style.Number = 2;
        cell.PutValue(tmpY);
        row++;
      }

      // The Black mean follows the same rule, written only when countK is above zero.
      if (countK > 0) {
        cell = cells[row, 0];
        cell.PutValue("Mean K");
        tmpK = tmpK / countK;
        cell = cells[row, 1];
        cell.Style.Number = 2;
        cell.PutValue(tmpK);
        row++;
      }

      // at the bottom list date of document generation
      row++;
      // One more blank row, then a generation timestamp in the general date and time pattern of
      // the culture set above.
      cell = cells[row, 0];
      cell.PutValue(Globals.rm.GetString("txtGenerated"));
      cell = cells[row, 1];
      // The timestamp uses the local time of the machine the service runs on.
      cell.PutValue(DateTime.Now.ToString("G"));


      // The file is always saved to the temp folder first in Excel 2003 format. A failure here
      // throws to the caller before any copy or email.
      excel.Save(tempFile, FileFormatType.Excel2003);

      // optionally save file also in output folder
      if (job.saveToFolder) {
        // The old file is deleted first because File.Copy without its overwrite flag throws when
        // the target exists. File.Delete does nothing when the file is missing.
        File.Delete(savedFile);
        File.Copy(tempFile, savedFile);
      }

      // The mail is sent while the temp file still exists, since the attachment is read from it.
      if (job.sendEmail) {
        SendMail(job, tempFile);
      }

      // Runs after both the copy and the mail, so the temp folder does not keep the report.
      File.Delete(tempFile);

      // true is returned even when sending the mail failed, because SendMail handles its own
      // errors.
      return true;
    }


    //
    // Send generated report by e-mail
    //
    private void SendMail(ReportJob job, string attachmentFileName) {
      // Any failure while building or sending the message is logged and not thrown on, so it does
      // not fail the report.
      System.Web.Mail.MailMessage mail;
      try {
        mail = new System.Web.Mail.MailMessage();
        mail.From = Globals.mailFrom;
        // Each job field overrides the matching config default only when it is non-empty. The same
        // rule is used for To, Cc, Subject and Body.
        mail.To = job.emailRecipient != "" ? job.emailRecipient : Globals.mailTo;
        mail.Cc = job.emailCC != "" ? job.emailCC : Globals.mailCC;
        mail.Subject = job.emailSubject != "" ? job.emailSubject : Globals.mailSubject;
        // The subject gets a space, the publication name and the date in day-month-year order. Day
        // 5 and month 3 give "0503" followed by the four-digit year.
        mail.Subject += " " + string.Format("{0}-{1:00}{2:00}{3:0000}",job.publicationName, job.pubDate.Day, job.pubDate.Month, job.pubDate.Year);
        mail.Body = job.emailBody != "" ? job.emailBody : Globals.mailBody;
        // The attachment path is the temp file, which GenerateExcelReport deletes only after this
        // call returns.
        mail.Attachments.Add(new System.Web.Mail.MailAttachment(attachmentFileName));
        System.Web.Mail.SmtpMail.SmtpServer = Globals.mailServer;
        // The SMTP server is a static setting on SmtpMail, set again before each send.
        System.Web.Mail.SmtpMail.Send(mail);
      }
      catch {
        // Every exception type ends here with the same fixed message, and the real cause is not
        // recorded.
        Globals.WriteToEventLog("Error sending email: Cannot reach server or your e-mail address was rejected", EventLogEntryType.Error);
      }
    }
  }
}
