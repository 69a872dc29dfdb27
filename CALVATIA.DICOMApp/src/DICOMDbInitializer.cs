/*
 * Holds the SQL Server schema of the archive database as names and SQL text for the DbInitializer
 * base class. It has a list of tables, per-table lists of columns and indexes to add or drop, and
 * three builders. The builders turn a table name, a table and column, or a table and index into
 * CREATE TABLE, ALTER TABLE ADD or CREATE INDEX text. Lists and builders are tied only by string
 * names, so a listed name must match a case label exactly or the builder throws ArgumentException.
 * Many tables get some columns from CREATE TABLE and the rest from ALTER, so both builders must
 * change together.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Schema definition for the archive database. Each table named in TableNames needs a matching
    /// case in GetCreateTableSql, and each index named in AddIndexNames needs a matching case in
    /// GetCreateIndexSql. A name with no case makes those methods throw ArgumentException.
    /// </summary>
    public class DICOMDbInitializer : DbInitializer
    {
        /// <summary>
        /// Passes a null connection manager to the base class. Code using this constructor must not
        /// depend on a manager being present.
        /// </summary>
        protected DICOMDbInitializer() : this(null) { }
        /// <summary>
        /// Hands the connection manager straight to DbInitializer. This class declares no fields
        /// and never touches the manager in its own code.
        /// </summary>
        public DICOMDbInitializer(DbConnectionManager manager) : base(manager) { }

        /// <summary>
        /// A new table must be added here and also given a CREATE statement in GetCreateTableSql.
        /// </summary>
        protected override string[] TableNames => new string[] { "Accounts", "Settings", "Instances", "Passwords", "Providers", "Series", "Users", "Studies", "SendSettings", "Patients", "Configs", "AETitles", "Institutions", "Connectors", "PrintSettings", "QuerySettings", "ModalityWorks", "Events",
            "Favorites", "ShareStudies", "SharePatients", "DoseReports",
            "SharePasswords", "Orders", "Assignments", "AnonymizedStudies", "Customers", "Subscriptions", "SurveyResponses",
            "PatientInformations",
            "Roles", "LoginErrors", "Status", "Licenses",
            "TrashInstances", "AutoDeleteResults", "TrashDeleteResults" };
        /// <summary>
        /// Lists every column each table should have, including the ones its CREATE TABLE already
        /// defines. GetCreateColumnSql can only produce ALTER statements for the columns added after
        /// the tables first existed (Instances.Method, SendSettings.CalledAETitle, Series.PatientID
        /// and the columns of the current entity models). Requesting any other listed column makes
        /// it throw.
        /// </summary>
        protected override Dictionary<string, string[]> AddColumnNames
        {
            // Builds entries for 18 tables. The 19 tables from Favorites onward in TableNames
            // (Favorites through TrashDeleteResults) have no key here. Dictionary.Add throws
            // ArgumentException when a key is added twice, so a second line for the same table
            // would make every read of this property fail.
            get
            {
                // Built anew on every read, so callers can change the returned dictionary without
                // affecting later reads.
                Dictionary<string, string[]> dic = new Dictionary<string, string[]>();
                // Id, Name and Authority come from CREATE TABLE Accounts. ReferringPhysicianName
                // and Title exist only through their ALTER cases, and both are added as
                // nvarchar(256) NULL.
                dic.Add("Accounts", new string[] { "Id", "Name", "Authority", "ReferringPhysicianName", "Title" });
                // The names up to LossyImageCompression exist only in CREATE TABLE Instances. From
                // Method on, all ten names have an ALTER case. Nine of them
                // (PerformingPhysicianName through FPS) are not in CREATE TABLE at all.
                // PhotoMatricInterpretation, from CREATE TABLE, and PhotometricInterpretation,
                // from ALTER, are two separate columns.
                dic.Add("Instances", new string[] { "SOPInstanceUID", "SeriesInstanceUID", "StudyInstanceUID", "SOPClassUID", "TransferSyntaxUID", "PatientID", "PatientName", "PatientComments", "PatientBirthDate", "PatientSex", "StudyDescription", "StudyID", "StudyDate", "StudyTime", "AccessionNumber", "InstitutionName", "SeriesNumber", "SeriesDate", "SeriesTime", "SeriesDescription", "Modality", "BodypartExamined", "InstanceNumber", "NumberOfFrames", "PixelSpacing", "PixelAspectRatio", "SliceThickness", "SpacingBetweenSlices", "SliceLocation", "PatientOrientation", "ImagePositionPatient", "ImageOrientationPatient", "Width", "Height", "RescaleIntercept", "RescaleSlope", "RescaleType", "WindowWidth", "WindowCenter", "SamplesPerPixel", "PlanarConfiguration", "BitsAllocated", "BitsStored", "HighBit", "PixelRepresentation", "PixelData", "Sender", "FileSize", "Created", "SpecificCharacterSet", "ImageType", "PhotoMatricInterpretation", "PatientAge", "LossyImageCompression", "Method", "PerformingPhysicianName", "ReferringPhysicianName", "PhotometricInterpretation", "AETitle", "UpdatedAt", "VOILUT", "Uploader", "Institution", "FPS" });
                // Both Passwords columns are in CREATE TABLE, and GetCreateColumnSql has no
                // Passwords case, so asking it for either throws with "table".
                dic.Add("Passwords", new string[] { "Id", "Value" });
                // Connector and Institution are absent from CREATE TABLE Providers and come only
                // from ALTER. Connector is a nullable int; Institution is NOT NULL and defaults to
                // 0.
                dic.Add("Providers", new string[] { "No", "Name", "AETitle", "Port", "IsAnonymous", "AllowAnonymousUsers", "Connector", "Institution" });
                // Every name here is in CREATE TABLE SendSettings. CalledAETitle is the only one
                // with an ALTER case, which fills existing rows with 'Called'.
                dic.Add("SendSettings", new string[] { "No", "Account", "CalledAETitle", "Name", "CallingAETitle", "Port", "IPAddress" });
                // UpdatedAt and FileSize come only from ALTER. PatientID is in both CREATE TABLE
                // Series and ALTER. A fresh table's PatientID has no default constraint, while a
                // column added by ALTER carries DF_Series_PatientID with ''.
                dic.Add("Series", new string[] { "SeriesInstanceUID", "PatientID", "StudyInstanceUID", "SeriesNumber", "SeriesDate", "SeriesTime", "SeriesDescription", "Modality", "BodypartExamined", "NumberOfSeriesRelatedInstances", "SpecificCharacterSet", "Edited", "UpdatedAt", "FileSize" });
                // All three Settings columns are in CREATE TABLE, and GetCreateColumnSql has no
                // Settings case.
                dic.Add("Settings", new string[] { "No", "Account", "Value" });
                // The names up to ReportStatus come from CREATE TABLE Studies. The eleven after
                // it, PerformingPhysicianName through Institution, each have an ALTER case and are
                // not in CREATE TABLE.
                dic.Add("Studies", new string[] { "StudyInstanceUID", "PatientID", "PatientName", "PatientComments", "PatientBirthDate", "PatientSex", "StudyDescription", "StudyID", "StudyDate", "StudyTime", "AccessionNumber", "InstitutionName", "ModalitiesInStudy", "NumberOfStudyRelatedSeries", "NumberOfStudyRelatedInstances", "SpecificCharacterSet", "PatientAge", "Edited", "ReportStatus", "PerformingPhysicianName", "ReferringPhysicianName", "BodyPartsInStudy", "UpdatedAt", "AETitle", "FileSize", "Uploader", "CTDIvols", "TotalDLP", "Note", "Institution" });
                // All six Users columns are in CREATE TABLE. GetCreateColumnSql has no Users case,
                // so it throws with "table" for any of them.
                dic.Add("Users", new string[] { "No", "Provider", "Name", "AETitle", "Port", "IPAddress" });
                // UpdatedAt and FileSize are not in CREATE TABLE Patients and come only from
                // ALTER. FileSize is added as NOT NULL with a default of 0.
                dic.Add("Patients", new string[] { "PatientID", "PatientName", "PatientComments", "PatientBirthDate", "PatientSex", "NumberOfPatientRelatedStudies", "NumberOfPatientRelatedSeries", "NumberOfPatientRelatedInstances", "SpecificCharacterSet", "Edited", "UpdatedAt", "FileSize" });
                // Name, Value and Edited all come from CREATE TABLE Configs; no ALTER case exists
                // for this table.
                dic.Add("Configs", new string[] { "Name", "Value", "Edited" });
                // Tables of the admin part (AE titles, institutions, connectors, print/query peers,
                // worklist, events): their CREATE TABLE holds every column.
                dic.Add("AETitles", new string[] { "Title", "Name" });
                // Logo is a uniqueidentifier column, so it holds a GUID value, not image bytes.
                dic.Add("Institutions", new string[] { "No", "Name", "Logo", "Website", "Phone", "Fax", "Email", "Address", "Target" });
                // The eight Connectors columns match CREATE TABLE Connectors. Id and No are
                // distinct: No is the identity primary key and Id is a separate NOT NULL text
                // column.
                dic.Add("Connectors", new string[] { "No", "Id", "PACS", "Name", "Status", "UpdatedAt", "UploaderKey", "Institution" });
                // PrintSettings and QuerySettings list the same seven columns as SendSettings,
                // matching the single CREATE template the two tables share in GetCreateTableSql.
                dic.Add("PrintSettings", new string[] { "No", "Account", "CalledAETitle", "Name", "CallingAETitle", "Port", "IPAddress" });
                dic.Add("QuerySettings", new string[] { "No", "Account", "CalledAETitle", "Name", "CallingAETitle", "Port", "IPAddress" });
                // Names appear in the same order as the columns of CREATE TABLE ModalityWorks. The
                // table has no ALTER case, so every column has to be present from creation.
                dic.Add("ModalityWorks", new string[] { "StudyInstanceUID", "SpecificCharacterSet", "PatientName", "PatientID", "PatientBirthDate", "PatientSex", "PatientAge", "Allergies", "PatientComments", "StudyDate", "StudyTime", "AccessionNumber", "Modality", "ReferringPhysicianName", "StudyID", "StudyDescription", "PerformingPhysicianName", "ScheduledStationAETitle", "ScheduledProcedureStepStartDate", "ScheduledProcedureStepStartTime", "ScheduledProcedureStepDescription", "ScheduledProcedureStepID", "ScheduledStationName", "Disabled", "CreatedAt", "UpdatedAt", "ReceivedAt", "SendAt", "Account", "AETitle", "DeletedAt", "ReportStatus" });
                // Events columns match CREATE TABLE Events, where No is a bigint identity and
                // Content is ntext.
                dic.Add("Events", new string[] { "No", "Name", "Account", "Content", "IPAddress", "CreatedAt" });
                return dic;
            }
        }
        /// <summary>
        /// Patients has no entry here, unlike the other tables.
        /// </summary>
        protected override Dictionary<string, string[]> DropColumnNames
        {
            // Holds keys for 11 tables, of which only SendSettings and Events have a non-empty
            // array. The empty arrays name nothing to drop.
            get
            {
                Dictionary<string, string[]> dic = new Dictionary<string, string[]>();
                dic.Add("Accounts", new string[] { });
                dic.Add("Instances", new string[] { });
                dic.Add("Passwords", new string[] { });
                dic.Add("Providers", new string[] { });
                // The old AETitle column of SendSettings is dropped; CalledAETitle and
                // CallingAETitle replace it in the current schema.
                dic.Add("SendSettings", new string[] { "AETitle" });
                dic.Add("Series", new string[] { });
                dic.Add("Settings", new string[] { });
                dic.Add("Studies", new string[] { });
                dic.Add("Users", new string[] { });
                dic.Add("Configs", new string[] { });
                dic.Add("Events", new string[] { "IX_Events_Name_CreatedAt" });
                return dic;
            }
        }
        /// <summary>
        /// The names listed here must match the case labels in GetCreateIndexSql exactly. Accounts,
        /// Passwords and Configs list no indexes and have no case there.
        /// </summary>
        protected override Dictionary<string, string[]> AddIndexNames
        {
            // Names 15 indexes over 8 tables. Accounts, Passwords and Configs map to empty arrays,
            // and Events has no key even though GetCreateIndexSql has an Events case.
            get
            {
                Dictionary<string, string[]> dic = new Dictionary<string, string[]>();
                dic.Add("Accounts", new string[] { });
                // Four nonclustered single-column indexes. SOPInstanceUID is the primary key,
                // which SQL Server makes clustered by default, so these give lookup paths by
                // modality, series, study and patient without going through that key.
                dic.Add("Instances", new string[] { "IX_Instances_Modality", "IX_Instances_SeriesInstanceUID", "IX_Instances_StudyInstanceUID", "IX_Instances_PatientID" });
                dic.Add("Passwords", new string[] { });
                // Both Providers indexes are unique, so creating them on a table that already
                // holds a duplicate AETitle or Port fails.
                dic.Add("Providers", new string[] { "IX_Providers_AETitle", "IX_Providers_Port" });
                dic.Add("SendSettings", new string[] { "IX_SendSettings_Account" });
                // Series is keyed by SeriesInstanceUID; these two indexes serve lookups of the
                // series under a study or a patient.
                dic.Add("Series", new string[] { "IX_Series_StudyInstanceUID", "IX_Series_PatientID" });
                dic.Add("Settings", new string[] { "IX_Settings_Account" });
                // Three Studies indexes: PatientID, AccessionNumber, and a two-column
                // StudyDate/StudyTime index in descending order.
                dic.Add("Studies", new string[] { "IX_Studies_PatientID", "IX_Studies_AccessionNumber", "IX_Studies_StudyDate_StudyTime" });
                // A single composite unique index on Provider then AETitle; Users has no
                // single-column index on either.
                dic.Add("Users", new string[] { "IX_Users_Provider_AETitle" });
                // PatientID is already the primary key of Patients, so PatientName is the one
                // extra lookup column.
                dic.Add("Patients", new string[] { "IX_Patients_PatientName" });
                dic.Add("Configs", new string[] { });
                return dic;
            }
        }
        /// <summary>
        /// No index is scheduled for removal. Patients has no entry here.
        /// </summary>
        protected override Dictionary<string, string[]> DropIndexNames
        {
            // Every array is empty. The keys are the DropColumnNames tables except Events.
            get
            {
                Dictionary<string, string[]> dic = new Dictionary<string, string[]>();
                dic.Add("Accounts", new string[] { });
                dic.Add("Instances", new string[] { });
                dic.Add("Passwords", new string[] { });
                dic.Add("Providers", new string[] { });
                dic.Add("SendSettings", new string[] { });
                dic.Add("Series", new string[] { });
                dic.Add("Settings", new string[] { });
                dic.Add("Studies", new string[] { });
                dic.Add("Users", new string[] { });
                dic.Add("Configs", new string[] { });
                return dic;
            }
        }
        /// <summary>
        /// Returns the CREATE INDEX statement for one named index. An unknown index name throws
        /// with "name", and an unknown table throws with "table".
        /// </summary>
        protected override string GetCreateIndexSql(string table, string name)
        {
            // Switches on table first, then on name. Each inner switch returns or throws, so
            // control reaches the final throw only when table matches no case. For example,
            // ("Series", "IX_Series_PatientID") returns the Series PatientID index. ("Series",
            // "IX_Studies_PatientID") throws with "name", and ("Configs", anything) throws with
            // "table".
            switch (table)
            {
                // Each returned statement puts a \r\n between the index clause and the ON clause;
                // this line break is part of the string.
                case "Instances":
                    switch (name)
                    {
                        case "IX_Instances_Modality":
                            // The index names inside the SQL strings repeat the dictionary keys.
                            // Both must change together.
                            return "CREATE NONCLUSTERED INDEX [IX_Instances_Modality] \r\nON [Instances]([Modality] ASC)";
                        case "IX_Instances_SeriesInstanceUID":
                            return "CREATE NONCLUSTERED INDEX [IX_Instances_SeriesInstanceUID] \r\nON [Instances]([SeriesInstanceUID] ASC)";
                        case "IX_Instances_StudyInstanceUID":
                            return "CREATE NONCLUSTERED INDEX [IX_Instances_StudyInstanceUID] \r\nON [Instances]([StudyInstanceUID] ASC)";
                        case "IX_Instances_PatientID":
                            return "CREATE NONCLUSTERED INDEX [IX_Instances_PatientID] \r\nON [Instances]([PatientID] ASC)";
                        // The one-argument ArgumentException constructor takes a message, so
                        // "name" becomes the Message text and ParamName stays null.
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                case "Providers":
                    switch (name)
                    {
                        case "IX_Providers_AETitle":
                            // Unique index, so two Providers rows can never share an AETitle.
                            // Inserting a duplicate fails.
                            return "CREATE UNIQUE NONCLUSTERED INDEX [IX_Providers_AETitle] \r\nON [Providers]([AETitle] ASC)";
                        case "IX_Providers_Port":
                            // Also unique, so each provider must listen on its own port.
                            return "CREATE UNIQUE NONCLUSTERED INDEX [IX_Providers_Port] \r\nON [Providers]([Port] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // A nonunique index, so several SendSettings rows may share one Account.
                case "SendSettings":
                    switch (name)
                    {
                        case "IX_SendSettings_Account":
                            return "CREATE NONCLUSTERED INDEX [IX_SendSettings_Account] \r\nON [SendSettings]([Account] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // Both Series indexes are plain nonclustered ones, so neither limits how many
                // series a study or patient has.
                case "Series":
                    switch (name)
                    {
                        case "IX_Series_StudyInstanceUID":
                            return "CREATE NONCLUSTERED INDEX [IX_Series_StudyInstanceUID] \r\nON [Series]([StudyInstanceUID] ASC)";
                        case "IX_Series_PatientID":
                            return "CREATE NONCLUSTERED INDEX [IX_Series_PatientID] \r\nON [Series]([PatientID] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // Nonunique, so an Account can own several Settings rows, each with its own
                // identity No.
                case "Settings":
                    switch (name)
                    {
                        case "IX_Settings_Account":
                            return "CREATE NONCLUSTERED INDEX [IX_Settings_Account] \r\nON [Settings]([Account] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // The cases here are in a different order from AddIndexNames; a switch matches by
                // label, so order does not matter.
                case "Studies":
                    switch (name)
                    {
                        // Single-column ascending index on PatientID, separate from the date index
                        // below.
                        case "IX_Studies_PatientID":
                            return "CREATE NONCLUSTERED INDEX [IX_Studies_PatientID] \r\nON [Studies]([PatientID] ASC)";
                        case "IX_Studies_StudyDate_StudyTime":
                            // StudyDate and StudyTime are stored as nvarchar, so this descending
                            // order is string order, not date order.
                            return "CREATE NONCLUSTERED INDEX [IX_Studies_StudyDate_StudyTime] \r\nON [Studies]([StudyDate] DESC,[StudyTime] DESC)";
                        // Nonunique, so two studies can share an AccessionNumber.
                        case "IX_Studies_AccessionNumber":
                            return "CREATE NONCLUSTERED INDEX [IX_Studies_AccessionNumber] \r\nON [Studies]([AccessionNumber] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                case "Users":
                    switch (name)
                    {
                        case "IX_Users_Provider_AETitle":
                            // Unique on the pair: within one Provider an AETitle may appear only
                            // once. The same AETitle can still appear under different providers.
                            return "CREATE UNIQUE NONCLUSTERED INDEX [IX_Users_Provider_AETitle] \r\nON [Users]([Provider] ASC,[AETitle] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // Nonunique, so patients with the same name are allowed.
                case "Patients":
                    switch (name)
                    {
                        case "IX_Patients_PatientName":
                            return "CREATE NONCLUSTERED INDEX [IX_Patients_PatientName] \r\nON [Patients]([PatientName] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // Name first, then CreatedAt, both ascending, so rows of one event name are
                // ordered oldest first within the index.
                case "Events":
                    switch (name)
                    {
                        case "IX_Events_Name_CreatedAt":
                            return "CREATE NONCLUSTERED INDEX [IX_Events_Name_CreatedAt] \r\nON [Events]([Name] ASC,[CreatedAt] ASC)";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
            }
            // Reached for tables with no index case, such as Accounts, Passwords, Configs or any
            // table added after Events.
            throw new ArgumentException(nameof(table));
        }
        /// <summary>
        /// Full CREATE TABLE text for a fresh table. Any column added here should also appear in
        /// AddColumnNames. If older databases need that column, it also needs an ALTER case in
        /// GetCreateColumnSql.
        /// </summary>
        protected override string GetCreateTableSql(string name)
        {
            // Each case returns one complete statement; only the PrintSettings/QuerySettings case
            // builds its text from the argument. An unknown name falls to the default and throws
            // with "name".
            switch (name)
            {
                // Every column is NOT NULL with no default, so an insert must supply all values
                // except the identity No.
                case "SendSettings":
                    return
                        @"CREATE TABLE [SendSettings](
[No] [int] IDENTITY(1,1) NOT NULL,
[Account][nvarchar](50) NOT NULL,
[CalledAETitle] [nvarchar](50) NOT NULL,
[Name] [nvarchar](50) NOT NULL,
[CallingAETitle] [nvarchar](50) NOT NULL,
[Port] [int] NOT NULL,
[IPAddress] [nvarchar](50) NOT NULL,
CONSTRAINT [PK_SendSettings] PRIMARY KEY ([No]))";
                // Authority defaults to 0 through DF_Accounts_Authority. Name is the only nullable
                // column in this CREATE TABLE.
                case "Accounts":
                    return
                        @"CREATE TABLE [Accounts](
[Id][nvarchar](50) NOT NULL,
[Name][nvarchar](100) NULL,
[Authority] [int] NOT NULL CONSTRAINT[DF_Accounts_Authority] DEFAULT((0)),
CONSTRAINT [PK_Accounts] PRIMARY KEY ([Id]))";
                // Only No is the key, and the Account index on this table is nonunique, so one
                // account can have many Settings rows. Value is limited to 4000 characters, the
                // largest fixed nvarchar length SQL Server allows.
                case "Settings":
                    return
                        @"CREATE TABLE [Settings](
[No] [int] IDENTITY(1,1) NOT NULL,
[Account][nvarchar](50) NOT NULL,
[Value] [nvarchar](4000) NULL,
CONSTRAINT [PK_Settings] PRIMARY KEY ([No]))";
                // Dates and times in this table are kept as nvarchar(16) text, not as datetime.
                // Created is the exception and defaults to the insert time.
                case "Instances":
                    // Width, Height and PixelData are nullable yet default to 0 when an insert
                    // omits them. FileSize is NOT NULL with default 0. getdate() returns the
                    // server's local time, not UTC.
                    return @"
CREATE TABLE [Instances](
[SOPInstanceUID] [nvarchar](128) NOT NULL,
[SeriesInstanceUID] [nvarchar](128) NOT NULL,
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[SOPClassUID] [nvarchar](128) NOT NULL,
[TransferSyntaxUID] [nvarchar](128) NOT NULL,
[PatientID] [nvarchar](256) NOT NULL,
[PatientName] [nvarchar](256) NULL,
[PatientComments] [nvarchar](4000) NULL,
[PatientBirthDate] [nvarchar](16) NULL,
[PatientSex] [nvarchar](8) NULL,
[StudyDescription] [nvarchar](256) NULL,
[StudyID] [nvarchar](256) NULL,
[StudyDate] [nvarchar](16) NULL,
[StudyTime] [nvarchar](16) NULL,
[AccessionNumber] [nvarchar](256) NULL,
[InstitutionName] [nvarchar](128) NULL,
[SeriesNumber] [int] NULL,
[SeriesDate] [nvarchar](16) NULL,
[SeriesTime] [nvarchar](16) NULL,
[SeriesDescription] [nvarchar](256) NULL,
[Modality] [nvarchar](8) NULL,
[BodypartExamined] [nvarchar](256) NULL,
[InstanceNumber] [int] NULL,
[NumberOfFrames] [int] NULL,
[PixelSpacing] [nvarchar](64) NULL,
[PixelAspectRatio] [nvarchar](64) NULL,
[SliceThickness] [nvarchar](64) NULL,
[SpacingBetweenSlices] [nvarchar](64) NULL,
[SliceLocation] [nvarchar](64) NULL,
[PatientOrientation] [nvarchar](256) NULL,
[ImagePositionPatient] [nvarchar](256) NULL,
[ImageOrientationPatient] [nvarchar](256) NULL,
[Width] [int] NULL CONSTRAINT [DF_Instances_Width]  DEFAULT ((0)),
[Height] [int] NULL CONSTRAINT [DF_Instances_Height]  DEFAULT ((0)),
[RescaleIntercept] [int] NULL,
[RescaleSlope] [float] NULL,
[RescaleType] [nvarchar](32) NULL,
[WindowWidth] [nvarchar](128) NULL,
[WindowCenter] [nvarchar](128) NULL,
[SamplesPerPixel] [int] NULL,
[PlanarConfiguration] [int] NULL,
[BitsAllocated] [int] NULL,
[BitsStored] [int] NULL,
[HighBit] [int] NULL,
[PixelRepresentation] [int] NULL,
[PixelData] [int] NULL CONSTRAINT [DF_Instances_PixelData]  DEFAULT ((0)),
[Sender] [nvarchar](64) NULL,
[FileSize] [bigint] NOT NULL CONSTRAINT [DF_Instances_FileSize]  DEFAULT ((0)),
[Created] [datetime] NOT NULL CONSTRAINT [DF_Instances_Created]  DEFAULT (getdate()),
[SpecificCharacterSet] [nvarchar](256) NULL,
[ImageType] [nvarchar](256) NULL,
[PhotoMatricInterpretation] [nvarchar](32) NULL,
[PatientAge] [nvarchar](8) NULL,
[LossyImageCompression] [nvarchar](32) NULL,
[Method] [int] NOT NULL CONSTRAINT [DF_Instances_Method] DEFAULT ((0)),
CONSTRAINT [PK_Instances] PRIMARY KEY ([SOPInstanceUID]))";
                // Passwords is keyed by Id with one Value per Id.
                case "Passwords":
                    // Value is NOT NULL, so a Passwords row cannot exist without a value.
                    return
                        @"CREATE TABLE [Passwords](
[Id] [nvarchar](50) NOT NULL,
[Value] [nvarchar](256) NOT NULL,
CONSTRAINT [PK_Passwords] PRIMARY KEY ([Id]))";
                // The default constraint name DF_Table_1_IsAnonymous does not follow the table's
                // own naming. Code that drops it by name must use this exact text.
                case "Providers":
                    // Connector and Institution are not created here; they reach the table only
                    // through GetCreateColumnSql. AETitle and Port carry unique indexes from
                    // GetCreateIndexSql.
                    return
                        @"CREATE TABLE [Providers](
[No] [int] IDENTITY(1,1) NOT NULL,
[Name] [nvarchar](50) NOT NULL,
[AETitle] [nvarchar](50) NOT NULL,
[Port] [int] NOT NULL,
[IsAnonymous] [bit] NOT NULL CONSTRAINT [DF_Table_1_IsAnonymous]  DEFAULT ((0)),
[AllowAnonymousUsers] [bit] NOT NULL CONSTRAINT [DF_Providers_AllowAnonymousUsers]  DEFAULT ((0)),
CONSTRAINT [PK_Providers] PRIMARY KEY ([No]))";
                // NumberOfSeriesRelatedInstances starts at 0 and Edited at the insert time;
                // UpdatedAt and FileSize are added later by ALTER.
                case "Series":
                    return
                        @"CREATE TABLE [Series](
[SeriesInstanceUID] [nvarchar](128) NOT NULL,
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[PatientID] [nvarchar](256) NOT NULL,
[SeriesNumber] [int] NULL,
[SeriesDate] [nvarchar](16) NULL,
[SeriesTime] [nvarchar](16) NULL,
[SeriesDescription] [nvarchar](256) NULL,
[Modality] [nvarchar](8) NULL,
[BodypartExamined] [nvarchar](256) NULL,
[NumberOfSeriesRelatedInstances] [int] NOT NULL CONSTRAINT [DF_Series_NumberOfSeriesRelatedInstances]  DEFAULT ((0)),
[SpecificCharacterSet] [nvarchar](256) NULL,
[Edited] [datetime] NOT NULL CONSTRAINT [DF_Series_Edited]  DEFAULT (getdate()),
CONSTRAINT [PK_Series] PRIMARY KEY ([SeriesInstanceUID]))";
                // The counters NumberOfStudyRelatedSeries and NumberOfStudyRelatedInstances start
                // at 0. They are plain columns, so nothing in the schema keeps them in step with
                // the Series and Instances tables.
                case "Studies":
                    // ReportStatus defaults to 0 through a constraint named DF_Studies_Report, not
                    // DF_Studies_ReportStatus. Code that drops it by name must use that text.
                    return
                        @"CREATE TABLE [Studies](
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[PatientID] [nvarchar](256) NOT NULL,
[PatientName] [nvarchar](256) NULL,
[PatientComments] [nvarchar](4000) NULL,
[PatientBirthDate] [nvarchar](16) NULL,
[PatientSex] [nvarchar](8) NULL,
[StudyDescription] [nvarchar](256) NULL,
[StudyID] [nvarchar](256) NULL,
[StudyDate] [nvarchar](16) NULL,
[StudyTime] [nvarchar](16) NULL,
[AccessionNumber] [nvarchar](256) NULL,
[InstitutionName] [nvarchar](128) NULL,
[ModalitiesInStudy] [nvarchar](256) NULL,
[NumberOfStudyRelatedSeries] [int] NOT NULL CONSTRAINT [DF_Studies_NumberOfStudyRelatedSeries]  DEFAULT ((0)),
[NumberOfStudyRelatedInstances] [int] NOT NULL CONSTRAINT [DF_Studies_NumberOfStudyRelatedInstances]  DEFAULT ((0)),
[SpecificCharacterSet] [nvarchar](256) NULL,
[PatientAge] [nvarchar](256) NULL,
[Edited] [datetime] NOT NULL CONSTRAINT [DF_Studies_Edited]  DEFAULT (getdate()),
[ReportStatus] [int] NOT NULL CONSTRAINT [DF_Studies_Report]  DEFAULT ((0)),
CONSTRAINT [PK_Studies] PRIMARY KEY ([StudyInstanceUID]))";
                // Provider is a plain int with no foreign key, so the schema does not check that
                // it names an existing Providers.No.
                case "Users":
                    return
                        @"CREATE TABLE [Users](
[No] [int] IDENTITY(1,1) NOT NULL,
[Provider] [int] NOT NULL,
[Name] [nvarchar](50) NOT NULL,
[AETitle] [nvarchar](50) NOT NULL,
[Port] [int] NOT NULL,
[IPAddress] [nvarchar](50) NOT NULL,
CONSTRAINT [PK_Users] PRIMARY KEY ([No]))";
                // The three NumberOfPatientRelated counters start at 0 and, like the Studies
                // counters, are plain columns.
                case "Patients":
                    return
                        @"CREATE TABLE [Patients](
[PatientID] [nvarchar](256) NOT NULL,
[PatientName] [nvarchar](256) NULL,
[PatientComments] [nvarchar](4000) NULL,
[PatientBirthDate] [nvarchar](16) NULL,
[PatientSex] [nvarchar](8) NULL,
[NumberOfPatientRelatedStudies] [int] NOT NULL CONSTRAINT [DF_Patients_NumberOfPatientRelatedStudies]  DEFAULT ((0)),
[NumberOfPatientRelatedSeries] [int] NOT NULL CONSTRAINT [DF_Patients_NumberOfPatientRelatedSeries]  DEFAULT ((0)),
[NumberOfPatientRelatedInstances] [int] NOT NULL CONSTRAINT [DF_Patients_NumberOfPatientRelatedInstances]  DEFAULT ((0)),
[SpecificCharacterSet] [nvarchar](256) NULL,
[Edited] [datetime] NOT NULL CONSTRAINT [DF_Patients_Edited]  DEFAULT (getdate()),
CONSTRAINT [PK_Patients] PRIMARY KEY ([PatientID]))";
                // The primary key constraint is named PK_Name rather than PK_Configs.
                case "Configs":
                    return
                        @"CREATE TABLE [Configs](
[Name] [nvarchar](256) NOT NULL,
[Value] [nvarchar](4000) NULL,
[Edited] [datetime] NOT NULL CONSTRAINT [DF_Configs_Edited]  DEFAULT (getdate()),
CONSTRAINT [PK_Name] PRIMARY KEY ([Name]))";
                // Trash box (TrashInstanceModel): an instance's columns plus when and by whom it
                // was put in, taken out (RemovedAt) and its kept file deleted (DeletedAt); both are
                // 1800-01-01 while it is in the trash box.
                case "TrashInstances":
                    // The key is a bigint identity No, not SOPInstanceUID, so one instance can
                    // appear in several trash rows. FileSize, UpdatedAt and Method are NOT NULL
                    // with no defaults, so every insert must set them.
                    return @"
CREATE TABLE [TrashInstances](
[No] [bigint] IDENTITY(1,1) NOT NULL,
[CreatedAt] [datetime] NOT NULL,
[CreatedBy] [nvarchar](64) NOT NULL,
[RemovedAt] [datetime] NULL,
[RemovedBy] [nvarchar](64) NULL,
[DeletedAt] [datetime] NULL,
[SOPInstanceUID] [nvarchar](128) NOT NULL,
[SeriesInstanceUID] [nvarchar](128) NOT NULL,
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[SOPClassUID] [nvarchar](128) NOT NULL,
[TransferSyntaxUID] [nvarchar](128) NOT NULL,
[SpecificCharacterSet] [nvarchar](256) NULL,
[PatientID] [nvarchar](256) NULL,
[PatientName] [nvarchar](256) NULL,
[PerformingPhysicianName] [nvarchar](256) NULL,
[ReferringPhysicianName] [nvarchar](256) NULL,
[PatientComments] [nvarchar](4000) NULL,
[PatientBirthDate] [nvarchar](16) NULL,
[PatientSex] [nvarchar](8) NULL,
[PatientAge] [nvarchar](8) NULL,
[StudyDescription] [nvarchar](256) NULL,
[StudyID] [nvarchar](256) NULL,
[StudyDate] [nvarchar](16) NULL,
[StudyTime] [nvarchar](16) NULL,
[AccessionNumber] [nvarchar](256) NULL,
[InstitutionName] [nvarchar](128) NULL,
[SeriesNumber] [int] NULL,
[SeriesDate] [nvarchar](16) NULL,
[SeriesTime] [nvarchar](16) NULL,
[SeriesDescription] [nvarchar](256) NULL,
[Modality] [nvarchar](8) NULL,
[BodypartExamined] [nvarchar](256) NULL,
[InstanceNumber] [int] NULL,
[ImageType] [nvarchar](256) NULL,
[NumberOfFrames] [int] NULL,
[PixelSpacing] [nvarchar](64) NULL,
[PixelAspectRatio] [nvarchar](64) NULL,
[SliceThickness] [nvarchar](64) NULL,
[SpacingBetweenSlices] [nvarchar](64) NULL,
[SliceLocation] [nvarchar](64) NULL,
[PatientOrientation] [nvarchar](256) NULL,
[ImagePositionPatient] [nvarchar](256) NULL,
[ImageOrientationPatient] [nvarchar](256) NULL,
[PhotometricInterpretation] [nvarchar](32) NULL,
[Width] [int] NULL,
[Height] [int] NULL,
[RescaleIntercept] [int] NULL,
[RescaleSlope] [float] NULL,
[RescaleType] [nvarchar](32) NULL,
[WindowWidth] [nvarchar](128) NULL,
[WindowCenter] [nvarchar](128) NULL,
[SamplesPerPixel] [int] NULL,
[PlanarConfiguration] [int] NULL,
[BitsAllocated] [int] NULL,
[BitsStored] [int] NULL,
[HighBit] [int] NULL,
[PixelRepresentation] [int] NULL,
[PixelData] [int] NULL,
[VOILUT] [int] NULL,
[AETitle] [nvarchar](64) NULL,
[FileSize] [bigint] NOT NULL,
[UpdatedAt] [datetime] NOT NULL,
[LossyImageCompression] [nvarchar](32) NULL,
[Method] [int] NOT NULL,
[Uploader] [nvarchar](64) NULL,
[Institution] [int] NULL,
[FPS] [float] NULL,
CONSTRAINT [PK_TrashInstances] PRIMARY KEY ([No]))";
                // One row per auto delete run (AutoDeleteResultModel).
                case "AutoDeleteResults":
                    // TimeZone and Settings are NOT NULL without defaults. All counts, sizes and
                    // timestamps other than CreatedAt are nullable, so a run row can be stored
                    // before its results are known.
                    return
                        @"CREATE TABLE [AutoDeleteResults](
[No] [int] IDENTITY(1,1) NOT NULL,
[CreatedAt] [datetime] NOT NULL,
[RemovedAt] [datetime] NULL,
[DeletedAt] [datetime] NULL,
[OverLifetime] [int] NULL,
[OverNumberOfStudies] [int] NULL,
[OverCapacity] [int] NULL,
[DeletedSize] [bigint] NULL,
[RemovedSize] [bigint] NULL,
[DeletedStudies] [int] NULL,
[RemovedStudies] [int] NULL,
[Error] [nvarchar](4000) NULL,
[TimeZone] [nvarchar](64) NOT NULL,
[Settings] [nvarchar](4000) NOT NULL,
[CanceledAt] [datetime] NULL,
CONSTRAINT [PK_AutoDeleteResults] PRIMARY KEY ([No]))";
                // One row per run of the trash expiry (TrashDeleteResultModel).
                case "TrashDeleteResults":
                    // Has the same shape as AutoDeleteResults but keeps one count of expired trash
                    // studies instead of the three Over columns and the removed figures.
                    return
                        @"CREATE TABLE [TrashDeleteResults](
[No] [int] IDENTITY(1,1) NOT NULL,
[CreatedAt] [datetime] NOT NULL,
[DeletedAt] [datetime] NULL,
[ExpiredTrashStudies] [int] NULL,
[DeletedSize] [bigint] NULL,
[DeletedStudies] [int] NULL,
[Error] [nvarchar](4000) NULL,
[TimeZone] [nvarchar](64) NOT NULL,
[Settings] [nvarchar](4000) NOT NULL,
[CanceledAt] [datetime] NULL,
CONSTRAINT [PK_TrashDeleteResults] PRIMARY KEY ([No]))";
                // Tables of the CALVATIA.DSP entity models that the DICOM network jobs read: InstitutionModel,
                // ModalityWorkModel, and the Favorites/ShareStudies/SharePatients/DoseReports tables
                // that the study and series selects join.
                case "Favorites":
                    // Only No is unique, so nothing in the schema stops the same StudyInstanceUID
                    // and Account pair being stored twice.
                    return
                        @"CREATE TABLE [Favorites](
[No] [int] IDENTITY(1,1) NOT NULL,
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[Account] [nvarchar](50) NOT NULL,
[CreatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_Favorites] PRIMARY KEY ([No]))";
                // Account and Institution are both nullable, so a share row may name either one,
                // both or neither. ExpiresAt is NOT NULL.
                case "ShareStudies":
                    return
                        @"CREATE TABLE [ShareStudies](
[No] [int] IDENTITY(1,1) NOT NULL,
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[Account] [nvarchar](50) NULL,
[Institution] [int] NULL,
[Role] [int] NULL,
[UpdatedAt] [datetime] NOT NULL,
[CreatedAt] [datetime] NOT NULL,
[Writer] [nvarchar](50) NULL,
[ExpiresAt] [datetime] NOT NULL,
[AccessKey] [nvarchar](256) NULL,
[Name] [nvarchar](256) NULL,
[Email] [nvarchar](256) NULL,
CONSTRAINT [PK_ShareStudies] PRIMARY KEY ([No]))";
                // Matches ShareStudies but keys on PatientID and adds a Modalities text column.
                case "SharePatients":
                    return
                        @"CREATE TABLE [SharePatients](
[No] [int] IDENTITY(1,1) NOT NULL,
[PatientID] [nvarchar](256) NOT NULL,
[Account] [nvarchar](50) NULL,
[Institution] [int] NULL,
[Role] [int] NULL,
[UpdatedAt] [datetime] NOT NULL,
[CreatedAt] [datetime] NOT NULL,
[Writer] [nvarchar](50) NULL,
[ExpiresAt] [datetime] NOT NULL,
[Modalities] [nvarchar](256) NULL,
[AccessKey] [nvarchar](256) NULL,
[Name] [nvarchar](256) NULL,
[Email] [nvarchar](256) NULL,
CONSTRAINT [PK_SharePatients] PRIMARY KEY ([No]))";
                // One row per dose value. DLP and CTDIvol are required floats, while
                // SeriesInstanceUID and SeriesNumber may be null.
                case "DoseReports":
                    return
                        @"CREATE TABLE [DoseReports](
[No] [int] IDENTITY(1,1) NOT NULL,
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[SeriesInstanceUID] [nvarchar](128) NULL,
[SeriesNumber] [int] NULL,
[DLP] [float] NOT NULL,
[CTDIvol] [float] NOT NULL,
CONSTRAINT [PK_DoseReports] PRIMARY KEY ([No]))";
                // Roles, login failures, site status (auth and password policy) and licence
                // holder, read by the CALVATIA.DSP RoleModel, LoginErrorModel, StatusModel, LicenseModel.
                case "Roles":
                    // Institution defaults to 0. Permissions and Target are text columns of up to
                    // 4000 characters.
                    return
                        @"CREATE TABLE [Roles](
[No] [int] IDENTITY(1,1) NOT NULL,
[Name] [nvarchar](256) NOT NULL,
[Permissions] [nvarchar](4000) NULL,
[Target] [nvarchar](4000) NULL,
[Institution] [int] NOT NULL CONSTRAINT [DF_Roles_Institution] DEFAULT ((0)),
[Teleradiology] [nvarchar](64) NULL,
CONSTRAINT [PK_Roles] PRIMARY KEY ([No]))";
                // The identity is bigint. Locked is a bit defaulting to 0, and Account may be null
                // while IPAddress may not.
                case "LoginErrors":
                    return
                        @"CREATE TABLE [LoginErrors](
[No] [bigint] IDENTITY(1,1) NOT NULL,
[IPAddress] [nvarchar](64) NOT NULL,
[Account] [nvarchar](256) NULL,
[Locked] [bit] NOT NULL CONSTRAINT [DF_LoginErrors_Locked] DEFAULT ((0)),
[CreatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_LoginErrors] PRIMARY KEY ([No]))";
                // Keyed by the PACS text, so the table holds one row per PACS value. The capacity
                // and count columns and TrashRetentionPeriod default to 0.
                case "Status":
                    return
                        @"CREATE TABLE [Status](
[PACS] [nvarchar](64) NOT NULL,
[UsedCapacity] [bigint] NOT NULL CONSTRAINT [DF_Status_UsedCapacity] DEFAULT ((0)),
[SharedCount] [bigint] NOT NULL CONSTRAINT [DF_Status_SharedCount] DEFAULT ((0)),
[AddSettings] [nvarchar](4000) NULL,
[DefaultSpecificCharacterSets] [nvarchar](4000) NULL,
[TimeZone] [nvarchar](256) NULL,
[AutoDeleteSettings] [nvarchar](4000) NULL,
[PasswordConfig] [nvarchar](4000) NULL,
[AuthConfig] [nvarchar](4000) NULL,
[UpdatedAt] [datetime] NOT NULL,
[TrashRetentionPeriod] [int] NOT NULL CONSTRAINT [DF_Status_TrashRetentionPeriod] DEFAULT ((0)),
CONSTRAINT [PK_Status] PRIMARY KEY ([PACS]))";
                // The text columns ProductName, LicensedTo, LicenseType, LicensePeriod and
                // SupportPeriod default to an empty string. The MaxNumberOf and MaxCapacity limits
                // are NOT NULL with no default and must be given on insert.
                case "Licenses":
                    return
                        @"CREATE TABLE [Licenses](
[PACS] [nvarchar](64) NOT NULL,
[ProductName] [nvarchar](256) NOT NULL CONSTRAINT [DF_Licenses_ProductName] DEFAULT (''),
[SerialNumber] [nvarchar](256) NULL,
[LicensedTo] [nvarchar](256) NOT NULL CONSTRAINT [DF_Licenses_LicensedTo] DEFAULT (''),
[LicenseType] [nvarchar](64) NOT NULL CONSTRAINT [DF_Licenses_LicenseType] DEFAULT (''),
[LicensePeriod] [nvarchar](256) NOT NULL CONSTRAINT [DF_Licenses_LicensePeriod] DEFAULT (''),
[SupportPeriod] [nvarchar](256) NOT NULL CONSTRAINT [DF_Licenses_SupportPeriod] DEFAULT (''),
[MaxNumberOfStudy] [bigint] NOT NULL,
[MaxNumberOfSharedStudy] [bigint] NOT NULL,
[MaxNumberOfWebConnection] [int] NOT NULL,
[MaxNumberOfDicomConnection] [int] NOT NULL,
[MaxNumberOfCXR] [int] NOT NULL,
[MaxCapacity] [bigint] NOT NULL,
[DistributorName] [nvarchar](256) NULL,
[DistributorAddress] [nvarchar](256) NULL,
[DistributorEmail] [nvarchar](256) NULL,
[DistributorPhone] [nvarchar](64) NULL,
[DistributorFax] [nvarchar](64) NULL,
[DistributorWebsite] [nvarchar](256) NULL,
[ConcatenatedLinks] [nvarchar](4000) NULL,
[UpdatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_Licenses] PRIMARY KEY ([PACS]))";
                // The patient information records of PatientInformationModel.
                case "PatientInformations":
                    // The key is an identity No, so several rows may share a PatientID.
                    return
                        @"CREATE TABLE [PatientInformations](
[No] [int] IDENTITY(1,1) NOT NULL,
[PatientID] [nvarchar](256) NOT NULL,
[PatientName] [nvarchar](256) NULL,
[PatientComments] [nvarchar](4000) NULL,
[PatientBirthDate] [nvarchar](16) NULL,
[PatientSex] [nvarchar](8) NULL,
[UpdatedAt] [datetime] NOT NULL,
[SpecificCharacterSet] [nvarchar](256) NULL,
CONSTRAINT [PK_PatientInformations] PRIMARY KEY ([No]))";
                // Share passwords, teleradiology orders and assignments, the anonymization map and
                // the billing records (the tables of the CALVATIA.DSP SharePassword, Order, Assignment,
                // AnonymizedStudy, Customer, Subscription and SurveyResponse models).
                case "SharePasswords":
                    // Keyed by AccessKey, so each key has exactly one Value.
                    return
                        @"CREATE TABLE [SharePasswords](
[AccessKey] [nvarchar](64) NOT NULL,
[Value] [nvarchar](256) NOT NULL,
CONSTRAINT [PK_SharePasswords] PRIMARY KEY ([AccessKey]))";
                // Status and Priority default to 0. Study is nvarchar(128), the same width as
                // StudyInstanceUID elsewhere.
                case "Orders":
                    return
                        @"CREATE TABLE [Orders](
[No] [int] IDENTITY(1,1) NOT NULL,
[Study] [nvarchar](128) NOT NULL,
[Status] [int] NOT NULL CONSTRAINT [DF_Orders_Status] DEFAULT ((0)),
[Priority] [int] NOT NULL CONSTRAINT [DF_Orders_Priority] DEFAULT ((0)),
[PatientInformation] [nvarchar](4000) NULL,
[StudyInformation] [nvarchar](4000) NULL,
[BodyParts] [nvarchar](256) NULL,
[Account] [nvarchar](50) NOT NULL,
[CreatedAt] [datetime] NOT NULL,
[DeletedAt] [datetime] NULL,
CONSTRAINT [PK_Orders] PRIMARY KEY ([No]))";
                // ORDER is a reserved word in T-SQL, so queries must write this column as [Order]
                // with brackets, as the CREATE does.
                case "Assignments":
                    return
                        @"CREATE TABLE [Assignments](
[No] [int] IDENTITY(1,1) NOT NULL,
[Order] [int] NOT NULL,
[Account] [nvarchar](50) NOT NULL,
[AssignedTo] [nvarchar](50) NOT NULL,
[Comments] [nvarchar](4000) NULL,
[ExpiresAt] [datetime] NULL,
[ReadAt] [datetime] NULL,
[UnassignedAt] [datetime] NULL,
[CreatedAt] [datetime] NOT NULL,
[UnassignedBy] [nvarchar](50) NULL,
CONSTRAINT [PK_Assignments] PRIMARY KEY ([No]))";
                // Keyed by a separate Id, so one StudyInstanceUID may have several rows.
                case "AnonymizedStudies":
                    return
                        @"CREATE TABLE [AnonymizedStudies](
[Id] [nvarchar](64) NOT NULL,
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[PatientID] [nvarchar](256) NOT NULL,
[PatientBirthDate] [nvarchar](16) NULL,
[StudyDate] [nvarchar](16) NULL,
[CreatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_AnonymizedStudies] PRIMARY KEY ([Id]))";
                // Email is the primary key, so each address holds at most one Customers row.
                // NoHubSpot defaults to 0.
                case "Customers":
                    return
                        @"CREATE TABLE [Customers](
[Email] [nvarchar](256) NOT NULL,
[Agent] [nvarchar](256) NULL,
[PACS] [nvarchar](64) NOT NULL,
[Id] [nvarchar](64) NULL,
[Name] [nvarchar](256) NOT NULL,
[FirstName] [nvarchar](256) NULL,
[MiddleName] [nvarchar](256) NULL,
[LastName] [nvarchar](256) NULL,
[Occupation] [nvarchar](256) NULL,
[Organization] [nvarchar](256) NULL,
[Phone] [nvarchar](64) NULL,
[Country] [nvarchar](64) NULL,
[Area] [nvarchar](64) NULL,
[Language] [nvarchar](64) NULL,
[NoHubSpot] [int] NOT NULL CONSTRAINT [DF_Customers_NoHubSpot] DEFAULT ((0)),
[UpdatedAt] [datetime] NOT NULL,
[CreatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_Customers] PRIMARY KEY ([Email]))";
                // Identity No is the key, so one Email and PACS may have several subscriptions.
                // Canceled defaults to 0.
                case "Subscriptions":
                    return
                        @"CREATE TABLE [Subscriptions](
[No] [int] IDENTITY(1,1) NOT NULL,
[Id] [nvarchar](64) NULL,
[Email] [nvarchar](256) NOT NULL,
[PACS] [nvarchar](64) NOT NULL,
[PlanName] [nvarchar](64) NOT NULL,
[Interval] [nvarchar](16) NULL,
[WebOption] [int] NOT NULL,
[StorageOption] [int] NOT NULL,
[ShareOption] [int] NOT NULL,
[Price] [int] NOT NULL,
[Currency] [nvarchar](8) NOT NULL,
[Canceled] [int] NOT NULL CONSTRAINT [DF_Subscriptions_Canceled] DEFAULT ((0)),
[UpdatedAt] [datetime] NOT NULL,
[CreatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_Subscriptions] PRIMARY KEY ([No]))";
                // Only PACS and CreatedAt are required; Name and Response may be null.
                case "SurveyResponses":
                    return
                        @"CREATE TABLE [SurveyResponses](
[No] [int] IDENTITY(1,1) NOT NULL,
[PACS] [nvarchar](64) NOT NULL,
[Name] [nvarchar](256) NULL,
[Response] [nvarchar](4000) NULL,
[CreatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_SurveyResponses] PRIMARY KEY ([No]))";
                // Tables of the admin part. Connectors.Status 0 is Unregistered; ModalityWorks
                // rows are keyed by their StudyInstanceUID; Events times are UTC.
                case "AETitles":
                    // Title is the primary key and capped at 50 characters.
                    return
                        @"CREATE TABLE [AETitles](
[Title] [nvarchar](50) NOT NULL,
[Name] [nvarchar](256) NULL,
CONSTRAINT [PK_AETitles] PRIMARY KEY ([Title]))";
                // Address allows 512 characters, more than the other text columns of this table.
                case "Institutions":
                    return
                        @"CREATE TABLE [Institutions](
[No] [int] IDENTITY(1,1) NOT NULL,
[Name] [nvarchar](256) NOT NULL,
[Logo] [uniqueidentifier] NULL,
[Website] [nvarchar](256) NULL,
[Phone] [nvarchar](64) NULL,
[Fax] [nvarchar](64) NULL,
[Email] [nvarchar](256) NULL,
[Address] [nvarchar](512) NULL,
[Target] [nvarchar](4000) NULL,
CONSTRAINT [PK_Institutions] PRIMARY KEY ([No]))";
                // PACS defaults to an empty string, Status and Institution to 0, and UpdatedAt to
                // the insert time.
                case "Connectors":
                    return
                        @"CREATE TABLE [Connectors](
[No] [int] IDENTITY(1,1) NOT NULL,
[Id] [nvarchar](50) NOT NULL,
[PACS] [nvarchar](256) NOT NULL CONSTRAINT [DF_Connectors_PACS] DEFAULT (''),
[Name] [nvarchar](256) NOT NULL,
[Status] [int] NOT NULL CONSTRAINT [DF_Connectors_Status] DEFAULT ((0)),
[UpdatedAt] [datetime] NOT NULL CONSTRAINT [DF_Connectors_UpdatedAt] DEFAULT (getdate()),
[UploaderKey] [nvarchar](64) NULL,
[Institution] [int] NOT NULL CONSTRAINT [DF_Connectors_Institution] DEFAULT ((0)),
CONSTRAINT [PK_Connectors] PRIMARY KEY ([No]))";
                // Both names share this case, and the interpolated verbatim string puts the name
                // into the table and key names. For example, "QuerySettings" yields CREATE TABLE
                // [QuerySettings] with CONSTRAINT [PK_QuerySettings].
                case "PrintSettings":
                case "QuerySettings":
                    return
                        $@"CREATE TABLE [{name}](
[No] [int] IDENTITY(1,1) NOT NULL,
[Account][nvarchar](50) NOT NULL,
[CalledAETitle] [nvarchar](50) NOT NULL,
[Name] [nvarchar](50) NOT NULL,
[CallingAETitle] [nvarchar](50) NOT NULL,
[Port] [int] NOT NULL,
[IPAddress] [nvarchar](50) NOT NULL,
CONSTRAINT [PK_{name}] PRIMARY KEY ([No]))";
                // Disabled and ReportStatus default to 0. CreatedAt, UpdatedAt and Account are NOT
                // NULL without defaults.
                case "ModalityWorks":
                    return
                        @"CREATE TABLE [ModalityWorks](
[StudyInstanceUID] [nvarchar](128) NOT NULL,
[SpecificCharacterSet] [nvarchar](256) NULL,
[PatientName] [nvarchar](256) NULL,
[PatientID] [nvarchar](256) NOT NULL,
[PatientBirthDate] [nvarchar](16) NULL,
[PatientSex] [nvarchar](8) NULL,
[PatientAge] [nvarchar](8) NULL,
[Allergies] [nvarchar](256) NULL,
[PatientComments] [nvarchar](4000) NULL,
[StudyDate] [nvarchar](16) NULL,
[StudyTime] [nvarchar](16) NULL,
[AccessionNumber] [nvarchar](256) NULL,
[Modality] [nvarchar](8) NULL,
[ReferringPhysicianName] [nvarchar](256) NULL,
[StudyID] [nvarchar](256) NULL,
[StudyDescription] [nvarchar](256) NULL,
[PerformingPhysicianName] [nvarchar](256) NULL,
[ScheduledStationAETitle] [nvarchar](64) NULL,
[ScheduledProcedureStepStartDate] [nvarchar](16) NULL,
[ScheduledProcedureStepStartTime] [nvarchar](16) NULL,
[ScheduledProcedureStepDescription] [nvarchar](256) NULL,
[ScheduledProcedureStepID] [nvarchar](64) NULL,
[ScheduledStationName] [nvarchar](64) NULL,
[Disabled] [int] NOT NULL CONSTRAINT [DF_ModalityWorks_Disabled] DEFAULT ((0)),
[CreatedAt] [datetime] NOT NULL,
[UpdatedAt] [datetime] NOT NULL,
[ReceivedAt] [datetime] NULL,
[SendAt] [datetime] NULL,
[Account] [nvarchar](50) NOT NULL,
[AETitle] [nvarchar](64) NULL,
[DeletedAt] [datetime] NULL,
[ReportStatus] [int] NOT NULL CONSTRAINT [DF_ModalityWorks_ReportStatus] DEFAULT ((0)),
CONSTRAINT [PK_ModalityWorks] PRIMARY KEY ([StudyInstanceUID]))";
                // Content is ntext, which SQL Server cannot use as an index key column and which
                // does not support plain = comparison.
                case "Events":
                    return
                        @"CREATE TABLE [Events](
[No] [bigint] IDENTITY(1,1) NOT NULL,
[Name] [nvarchar](50) NOT NULL,
[Account] [nvarchar](256) NOT NULL,
[Content] [ntext] NULL,
[IPAddress] [nvarchar](64) NULL,
[CreatedAt] [datetime] NOT NULL,
CONSTRAINT [PK_Events] PRIMARY KEY ([No]))";
                // Reached for any name with no case, including names not in TableNames.
                default:
                    throw new ArgumentException(nameof(name));
            }
        }
        /// <summary>
        /// Builds ALTER TABLE ADD statements for columns introduced after a table first existed.
        /// The table and column names are placed inside brackets without escaping, so they must
        /// come from the fixed lists above.
        /// </summary>
        protected override string GetCreateColumnSql(string table, string name)
        {
            // Both pre and each suffix contribute a space, so the result has two spaces before the
            // type. For example, ("Studies", "Note") gives ALTER TABLE [Studies] ADD [Note]
            // [nvarchar](4000) NULL.
            var pre = $@"ALTER TABLE [{table}] ADD [{name}] ";

            // Only seven tables have cases: Accounts, Providers, Studies, Patients, Instances,
            // SendSettings and Series. Any other table leaves the switch and throws with "table".
            switch (table)
            {
                case "Accounts":
                    switch (name)
                    {
                        case "ReferringPhysicianName":
                            return pre + @" [nvarchar](256) NULL";
                        case "Title":
                            return pre + @" [nvarchar](256) NULL";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // Institution is the only NOT NULL column here, so it carries
                // DF_Providers_Institution to fill existing rows with 0.
                case "Providers":
                    switch (name)
                    {
                        case "Connector":
                            return pre + @" [int] NULL";
                        case "Institution":
                            return pre + @" [int] NOT NULL CONSTRAINT [DF_Providers_Institution] DEFAULT ((0))";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // Stacked case labels share one return, so PerformingPhysicianName,
                // ReferringPhysicianName, BodyPartsInStudy and CTDIvols all become nvarchar(256)
                // NULL.
                case "Studies":
                    switch (name)
                    {
                        case "PerformingPhysicianName":
                        case "ReferringPhysicianName":
                        case "BodyPartsInStudy":
                        case "CTDIvols":
                            return pre + @" [nvarchar](256) NULL";
                        case "AETitle":
                        case "Uploader":
                            return pre + @" [nvarchar](64) NULL";
                        case "Note":
                            return pre + @" [nvarchar](4000) NULL";
                        case "UpdatedAt":
                            return pre + @" [datetime] NULL";
                        // FileSize is NOT NULL, so it needs DF_Studies_FileSize to give existing
                        // rows 0.
                        case "FileSize":
                            return pre + @" [bigint] NOT NULL CONSTRAINT [DF_Studies_FileSize] DEFAULT ((0))";
                        case "TotalDLP":
                            return pre + @" [float] NULL";
                        case "Institution":
                            return pre + @" [int] NULL";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // The Patients cases mirror two of the Studies cases with the same types and a
                // DF_Patients_FileSize default.
                case "Patients":
                    switch (name)
                    {
                        case "UpdatedAt":
                            return pre + @" [datetime] NULL";
                        case "FileSize":
                            return pre + @" [bigint] NOT NULL CONSTRAINT [DF_Patients_FileSize] DEFAULT ((0))";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // Instance columns listed before Method in AddColumnNames have no case here and
                // throw with "name".
                case "Instances":
                    switch (name)
                    {
                        case "PerformingPhysicianName":
                        case "ReferringPhysicianName":
                            return pre + @" [nvarchar](256) NULL";
                        case "PhotometricInterpretation":
                            return pre + @" [nvarchar](32) NULL";
                        case "AETitle":
                        case "Uploader":
                            return pre + @" [nvarchar](64) NULL";
                        case "UpdatedAt":
                            return pre + @" [datetime] NULL";
                        case "VOILUT":
                        case "Institution":
                            return pre + @" [int] NULL";
                        case "FPS":
                            return pre + @" [float] NULL";
                        case "Method":
                            // Adding a NOT NULL column to a table that already has rows needs a
                            // DEFAULT to fill those rows. The constraint name matches the one in
                            // CREATE TABLE Instances, so new and upgraded databases end up with
                            // the same name.
                            return pre + @" [int] NOT NULL CONSTRAINT [DF_Instances_Method] DEFAULT ((0))";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // The only SendSettings column that can be added is CalledAETitle.
                case "SendSettings":
                    switch (name)
                    {
                        case "CalledAETitle":
                            // Existing SendSettings rows receive the literal 'Called' as their
                            // CalledAETitle.
                            return pre + @" [nvarchar](50) NOT NULL CONSTRAINT [DF_SendSettings_CalledAETitle] DEFAULT ('Called')";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
                // FileSize gets DF_Series_FileSize with 0, following the same rule as the other
                // NOT NULL additions.
                case "Series":
                    switch (name)
                    {
                        case "PatientID":
                            // The DEFAULT lets Series rows that already exist satisfy the NOT NULL
                            // rule when the column is added.
                            return pre + @" [nvarchar](256) NOT NULL CONSTRAINT [DF_Series_PatientID] DEFAULT ('')";
                        case "UpdatedAt":
                            return pre + @" [datetime] NULL";
                        case "FileSize":
                            return pre + @" [bigint] NOT NULL CONSTRAINT [DF_Series_FileSize] DEFAULT ((0))";
                        default:
                            throw new ArgumentException(nameof(name));
                    }
            }
            // Reached for any table without a case above, for example Settings, Users or Configs.
            throw new ArgumentException(nameof(table));
        }
    }
}
