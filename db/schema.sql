-- Tables and procedure that InkExcelGeneration reads (src/DBaccess.cs). T-SQL; batches end at GO.

CREATE TABLE ReportExportJobs (
	ProductionID int NOT NULL,
	PressRunID int NOT NULL,
	EventTime datetime NOT NULL,
	MiscInt int NOT NULL DEFAULT 2,
	SaveToFolder int NOT NULL DEFAULT 0,
	OutputFolder nvarchar(256) NOT NULL DEFAULT '',
	SendEmail int NOT NULL DEFAULT 0,
	EmailRecipient nvarchar(256) NOT NULL DEFAULT '',
	EmailCC nvarchar(256) NOT NULL DEFAULT '',
	EmailSubject nvarchar(256) NOT NULL DEFAULT '',
	EmailBody nvarchar(2000) NOT NULL DEFAULT ''
)
GO

-- One row per page of a press run.
CREATE TABLE PageTable (
	PressRunID int NOT NULL,
	LocationID int NOT NULL,
	PressID int NOT NULL,
	PublicationID int NOT NULL,
	PubDate datetime NOT NULL,
	EditionID int NOT NULL,
	SectionID int NOT NULL
)
GO

CREATE TABLE PressRunID (
	PressRunID int NOT NULL PRIMARY KEY,
	InkComment nvarchar(100) NOT NULL DEFAULT ''
)
GO

CREATE TABLE PublicationNames (
	PublicationID int NOT NULL PRIMARY KEY,
	Name nvarchar(100) NOT NULL,
	PageFormatID int NOT NULL DEFAULT 0,
	TrimToFormat int NOT NULL DEFAULT 0,
	LatestHour int NOT NULL DEFAULT 0,
	DefaultProofID int NOT NULL DEFAULT 0,
	DefaultHardProofID int NOT NULL DEFAULT 0,
	DefaultApprove int NOT NULL DEFAULT 0
)
GO

CREATE TABLE EditionNames (
	EditionID int NOT NULL PRIMARY KEY,
	Name nvarchar(100) NOT NULL
)
GO

CREATE TABLE SectionNames (
	SectionID int NOT NULL PRIMARY KEY,
	Name nvarchar(100) NOT NULL
)
GO

CREATE TABLE EventCodes (
	EventNumber int NOT NULL PRIMARY KEY,
	EventName nvarchar(100) NOT NULL
)
GO

CREATE TABLE StatusCodes (
	StatusNumber int NOT NULL PRIMARY KEY,
	StatusName nvarchar(100) NOT NULL
)
GO

-- Ink zone values, one row per page and colour. InkID names one ink plate; pages printed from the same
-- plate share it and its comma-separated ZoneValues. CopyFlatSeparationSet names one side of a sheet.
CREATE TABLE InkZones (
	PressRunID int NOT NULL,
	SectionID int NOT NULL,
	ColorName nvarchar(20) NOT NULL,
	PageNumber nvarchar(10) NOT NULL,
	InkID bigint NOT NULL,
	ZoneCount int NOT NULL DEFAULT 0,
	ZoneValues nvarchar(4000) NOT NULL,
	Comment nvarchar(100) NOT NULL DEFAULT '',
	CopyFlatSeparationSet int NOT NULL,
	SheetNumber int NOT NULL
)
GO

CREATE PROCEDURE spInkReport @PressRunID int
AS
SELECT SectionID, ColorName, PageNumber, InkID, ZoneCount, ZoneValues, Comment, CopyFlatSeparationSet, SheetNumber
FROM InkZones WHERE PressRunID=@PressRunID ORDER BY CopyFlatSeparationSet, InkID
GO
