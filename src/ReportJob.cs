/*
 * Carries one queued export job through the process. LookupNextExcelJob fills the queue fields
 * (production, run, output and mail options, event time), and GetProductionParameters adds
 * location, press, publication, date, edition, sections and ink comment for that run. Fields are
 * exposed through plain get/set properties. Both constructors allocate the two section lists, so
 * GetProductionParameters can Clear and Add to them directly.
 */
using System;
using System.Collections;

namespace InkExcelGeneration
{
	public class ReportJob
	{
		private int _productionID;
		private int _pressRunID;
		private bool _saveToFolder;
		private string _outputFolder;
		private bool _sendEmail;
		private string _emailRecipient;
		private string _emailCC;
		private string _emailSubject;
		private string _emailBody;
		private DateTime _eventTime;
		private int _locationID;
		private int _pressID;
		private int _publicationID;
		private DateTime _pubDate;
		private string _publicationName;
		private string _editionName;
		private int _editionID;

		/// <summary>
		/// Parallel lists: entry n of sectionNameList names the section whose ID is entry n of
		/// sectionIDList, because GetProductionParameters adds them in pairs.
		/// </summary>
		public ArrayList sectionNameList;
		public ArrayList sectionIDList;

		/// <summary>
		/// A public field that is also exposed through the inkComment property; both read and write
		/// the same value.
		/// </summary>
		public string _inkComment;

		/// <summary>
		/// Sets the queue fields to zero, empty or DateTime.MinValue. The production integers
		/// default to 0 by the language, but publicationName and editionName stay null until they
		/// are assigned.
		/// </summary>
		public ReportJob()
		{
			_productionID = 0;
			_pressRunID = 0;
			_saveToFolder = false;
			_outputFolder = "";
			_sendEmail = false;
			_emailRecipient = "";
			_emailCC = "";
			_emailSubject = "";
			_emailBody = "";
			_eventTime = DateTime.MinValue;
			sectionIDList = new ArrayList();
			sectionNameList = new ArrayList();
			_inkComment = "";
		}

		/// <summary>
		/// Takes the queue fields as arguments and resets every production field to 0, an empty
		/// string or DateTime.MinValue.
		/// </summary>
		public ReportJob(int productionID, 
			             int pressRunID, 
			             bool saveToFolder, 
			             string outputFolder, 
			             bool sendEmail, 
			             string emailRecipient,
						 string emailCC,
						 string emailSubject,
						 string emailBody,
			             DateTime eventTime)
		{
			_productionID = productionID;
			_pressRunID = pressRunID;
			_saveToFolder = saveToFolder;
			_outputFolder = outputFolder;
			_sendEmail = sendEmail;
			_emailRecipient = emailRecipient;
			_emailCC = emailCC;
			_emailSubject = emailSubject;
			_emailBody = emailBody;
			_eventTime = eventTime;

			_publicationID = 0;
			_locationID = 0;
			_pressID = 0;
			_pubDate = DateTime.MinValue;
			sectionIDList = new ArrayList();
			_publicationName = "";
			_editionName = "";
			_editionID = 0;
			sectionNameList = new ArrayList();
			_inkComment = "";
		}

		/// <summary>
		/// Lists only the queue fields, not the production fields or sections. EventTime is
		/// formatted with the current culture.
		/// </summary>
		public override string ToString()
		{
			return string.Format("ProductionID={0}, PressRunID={1}, SaveToFolder={2}, OutputFolder={3}, SendMail={4}, EmailRecipient={5}, EmailCC={6}, EmailSubject={7}, EmailBody={8},EventTime={9}",
				_productionID,_pressRunID,_saveToFolder.ToString(),_outputFolder,_sendEmail,_emailRecipient,_emailCC,_emailSubject,_emailBody,_eventTime.ToString());
		}

		public int productionID
		{
			get { return _productionID; }
			set { _productionID = value; }
		}

		/// <summary>
		/// The key that GetProductionParameters queries by, so it must be set before that call.
		/// </summary>
		public int pressRunID
		{
			get { return _pressRunID; }
			set { _pressRunID = value; }
		}

		public bool saveToFolder
		{
			get { return _saveToFolder; }
			set { _saveToFolder = value; }
		}

		public string outputFolder
		{
			get { return _outputFolder; }
			set { _outputFolder = value; }
		}

		public string inkComment
		{
			get { return _inkComment; }
			set { _inkComment = value; }
		}

		public bool sendEmail
		{
			get { return _sendEmail; }
			set { _sendEmail = value; }
		}

		public string emailRecipient
		{
			get { return _emailRecipient; }
			set { _emailRecipient = value; }
		}

		public string emailCC
		{
			get { return _emailCC; }
			set { _emailCC = value; }
		}

		public string emailSubject
		{
			get { return _emailSubject; }
			set { _emailSubject = value; }
		}

		public string emailBody
		{
			get { return _emailBody; }
			set { _emailBody = value; }
		}

		public DateTime eventTime
		{
			get { return _eventTime; }
			set { _eventTime = value; }
		}

		public int locationID
		{
			get { return _locationID; }
			set { _locationID = value; }
		}

		public int pressID
		{
			get { return _pressID; }
			set { _pressID = value; }
		}

		public int publicationID
		{
			get { return _publicationID; }
			set { _publicationID = value; }
		}

		public int editionID
		{
			get { return _editionID; }
			set { _editionID = value; }
		}

		public DateTime pubDate
		{
			get { return _pubDate; }
			set { _pubDate = value; }
		}

		public string publicationName
		{
			get { return _publicationName; }
			set { _publicationName = value; }
		}

		public string editionName
		{
			get { return _editionName; }
			set { _editionName = value; }
		}

	}
}
