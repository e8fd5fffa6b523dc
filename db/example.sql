-- Example data: two press runs of the publication Daily, with ink zone values, and two queued report jobs
-- (the first saved to the output folder, the second mailed). Start the stand-in with db/schema.sql first.
INSERT INTO PublicationNames (PublicationID, Name) VALUES (1, 'Daily');
INSERT INTO EditionNames (EditionID, Name) VALUES (1, 'A');
INSERT INTO SectionNames (SectionID, Name) VALUES (1, 'Main');
INSERT INTO SectionNames (SectionID, Name) VALUES (2, 'Sport');
INSERT INTO PressRunID (PressRunID, InkComment) VALUES (100, '');
INSERT INTO PressRunID (PressRunID, InkComment) VALUES (101, 'Proof');
INSERT INTO PageTable (PressRunID, LocationID, PressID, PublicationID, PubDate, EditionID, SectionID) VALUES (100, 1, 2, 1, '2024-03-05', 1, 1);
INSERT INTO PageTable (PressRunID, LocationID, PressID, PublicationID, PubDate, EditionID, SectionID) VALUES (100, 1, 2, 1, '2024-03-05', 1, 2);
INSERT INTO PageTable (PressRunID, LocationID, PressID, PublicationID, PubDate, EditionID, SectionID) VALUES (101, 1, 2, 1, '2024-03-06', 1, 1);
INSERT INTO InkZones (PressRunID, SectionID, ColorName, PageNumber, InkID, ZoneValues, CopyFlatSeparationSet, SheetNumber) VALUES
 (100, 1, 'C', '1', 1001, '10,12,9,14,8,11', 1, 1), (100, 1, 'C', '4', 1001, '10,12,9,14,8,11', 1, 1),
 (100, 1, 'M', '1', 1002, '20,22,19,24,18,21', 1, 1), (100, 1, 'M', '4', 1002, '20,22,19,24,18,21', 1, 1),
 (100, 1, 'Y', '1', 1003, '5,6,7,8,9,10', 1, 1), (100, 1, 'Y', '4', 1003, '5,6,7,8,9,10', 1, 1),
 (100, 1, 'K', '1', 1004, '30,31,32,33,34,35', 1, 1), (100, 1, 'K', '4', 1004, '30,31,32,33,34,35', 1, 1),
 (100, 2, 'C', '2', 2001, '11,11,11,11,11,11', 2, 1), (100, 2, 'C', '3', 2001, '11,11,11,11,11,11', 2, 1),
 (100, 2, 'K', '2', 2004, '40,41,42,43,44,45', 2, 1), (100, 2, 'K', '3', 2004, '40,41,42,43,44,45', 2, 1),
 (101, 1, 'C', '1', 3001, '1,2,3,4', 1, 1), (101, 1, 'K', '1', 3004, '5,6,7,8', 1, 1);
INSERT INTO ReportExportJobs (ProductionID, PressRunID, EventTime, SaveToFolder) VALUES (10, 100, '2024-03-05 06:00:00', 1);
INSERT INTO ReportExportJobs (ProductionID, PressRunID, EventTime, SendEmail, EmailRecipient, EmailSubject) VALUES (11, 101, '2024-03-06 06:00:00', 1, 'press@company.example', 'Proof run');
