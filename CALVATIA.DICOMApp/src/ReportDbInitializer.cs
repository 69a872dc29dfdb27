/*
 * Supplies table, column and index names, plus matching T-SQL text, for a SQL Server schema of
 * report documents, templates and viewer data. The five name properties rebuild their lists on
 * every read. GetCreateTableSql, GetCreateIndexSql and GetCreateColumnSql turn one such name into
 * a single statement by switching on the table and then the name, and they throw ArgumentException
 * for any name without a case. A name added to a list therefore needs a matching case, and a new
 * table needs both a TableNames entry and a create script.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Declares the report and template schema for the base initializer: the report, template and
    /// viewer tables (key images, annotations, window settings, monitors, displays), their create
    /// scripts, and the columns and indexes to add or drop per table.
    /// </summary>
    public class ReportDbInitializer : DbInitializer
    {
        #region DbInitializer



        /// <summary>
        /// Nine tables, each with a case in GetCreateTableSql; the array is built anew on each
        /// read, so a caller changing it affects nothing else.
        /// </summary>
        protected override string[] TableNames
        {
            get
            {
                return new String[] { "Documents", "Reports", "TemplateFolders", "TemplateItems", "KeyImages", "Annotations", "WindowSettings", "Monitors", "Displays" };
            }
        }

        protected override Dictionary<string, string[]> AddColumnNames
        {
            get
            {
                Dictionary<string, string[]> result = new Dictionary<string, string[]>();
                // Only "Status" and the columns of the current Document entity have a case in
                // GetCreateColumnSql; any other name listed here that is missing from an existing
                // Documents table makes that call throw ArgumentException("name").
                result.Add("Documents", new string[] { "Id", "Findings", "Impression", "Comments", "Account", "Report", "Status", "Edited", "Title", "Row_1", "Row_2", "Row_3", "Row_4", "Row_5", "Row_6", "Row_7", "UpdatedAt" });
                // Reports, TemplateFolders and TemplateItems list no columns to add, and KeyImages
                // and the later viewer tables have no key in this dictionary at all.
                result.Add("Reports", new string[] {  });
                result.Add("TemplateFolders", new string[] {  });
                result.Add("TemplateItems", new string[] {  });
                return result;
            }
        }
        /// <summary>
        /// Only four of the nine tables have a key and every list is empty, so no column is
        /// declared for removal.
        /// </summary>
        protected override Dictionary<string, string[]> DropColumnNames
        {
            get
            {
                Dictionary<string, string[]> result = new Dictionary<string, string[]>();
                result.Add("Documents", new string[] {  });
                result.Add("Reports", new string[] {  });
                result.Add("TemplateFolders", new string[] {  });
                result.Add("TemplateItems", new string[] {  });
                return result;
            }
        }
        /// <summary>
        /// Each index name here has a case under its table in GetCreateIndexSql; WindowSettings,
        /// Monitors and Displays get no index beyond their primary key.
        /// </summary>
        protected override Dictionary<string, string[]> AddIndexNames
        {
            get
            {
                Dictionary<string, string[]> result = new Dictionary<string, string[]>();
                result.Add("Documents", new string[] { "IX_Documents_Account", "IX_Documents_Report" });
                result.Add("Reports", new string[] { "IX_Reports_StudyInstanceUID" });
                result.Add("TemplateFolders", new string[] { "IX_TemplateFolders_Account_Folder" });
                result.Add("TemplateItems", new string[] { "IX_TemplateItems_Folder" });
                result.Add("KeyImages", new string[] { "IX_KeyImages_Document", "IX_KeyImages_StudyInstanceUID" });
                result.Add("Annotations", new string[] { "IX_Annotations_StudyInstanceUID", "IX_Annotations_PatientID" });
                return result;
            }
        }
        /// <summary>
        /// As with DropColumnNames, four tables with empty lists, so no index is declared for
        /// removal.
        /// </summary>
        protected override Dictionary<string, string[]> DropIndexNames
        {
            get
            {
                Dictionary<string, string[]> result = new Dictionary<string, string[]>();
                result.Add("Documents", new string[] {  });
                result.Add("Reports", new string[] {   });
                result.Add("TemplateFolders", new string[] {   });
                result.Add("TemplateItems", new string[] {  });
                return result;
            }
        }


        /// <summary>
        /// Returns the full CREATE TABLE script for one of the names in TableNames; any other name
        /// throws ArgumentException.
        /// </summary>
        protected override string GetCreateTableSql(string name)
        {
            switch (name)
            {

                // Documents is created only with the columns up to Edited; Title, Row_1 to Row_7
                // and UpdatedAt come only from GetCreateColumnSql. Edited takes getdate() when an
                // insert omits it.
                case ("Documents"): return "CREATE TABLE [Documents](\r\n[Id] [uniqueidentifier] NOT NULL,\r\n[Findings] [nvarchar](4000) NULL,\r\n[Impression] [nvarchar](4000) NULL,\r\n[Comments] [nvarchar](4000) NULL,\r\n[Account] [nvarchar](50) NOT NULL,\r\n[Report] [int] NOT NULL,\r\n[Status] [int] NOT NULL,\r\n[Edited] [datetime] NOT NULL CONSTRAINT [DF_Items_Created]  DEFAULT (getdate()),\r\nCONSTRAINT [PK_Documents] PRIMARY KEY ([Id]))";
                // No is an IDENTITY(1,1) key numbered by the server from 1; Status and
                // DocumentCount start at 0 when not given.
                case ("Reports"): return "CREATE TABLE [Reports](\r\n[No] [int] IDENTITY(1,1) NOT NULL,\r\n[StudyInstanceUID] [nvarchar](128) NOT NULL,\r\n[Name] [nvarchar](256) NULL,\r\n[Status] [int] NOT NULL CONSTRAINT [DF_Reports_Status]  DEFAULT ((0)),\r\n[DocumentCount] [int] NOT NULL CONSTRAINT [DF_Reports_ItemCount]  DEFAULT ((0)),\r\nCONSTRAINT [PK_Reports] PRIMARY KEY ([No]))";
                // Parent here is a plain NOT NULL int with no default, unlike
                // TemplateItems.Parent, which defaults to 0; the two counts and OrderNo default to
                // 0.
                case ("TemplateFolders"): return "CREATE TABLE [TemplateFolders](\r\n[No] [int] IDENTITY(1,1) NOT NULL,\r\n[Name] [nvarchar](512) NOT NULL,\r\n[Parent] [int] NOT NULL,\r\n[ItemCount] [int] NOT NULL CONSTRAINT [DF_TemplateFolders_ItemCount]  DEFAULT ((0)),\r\n[FolderCount] [int] NOT NULL CONSTRAINT [DF_TemplateFolders_FolderCount]  DEFAULT ((0)),\r\n[Account] [nvarchar](50) NOT NULL,\r\n[OrderNo] [int] NOT NULL CONSTRAINT [DF_TemplateFolders_OderNo]  DEFAULT ((0)),\r\nCONSTRAINT [PK_TemplateFolders] PRIMARY KEY ([No]))";
                // Key images, annotations, window presets, monitor layouts and device displays of
                // the viewer (tables the CALVATIA.DSP models and Model.Reports read and write).
                case ("KeyImages"): return "CREATE TABLE [KeyImages](\r\n[No] [int] IDENTITY(1,1) NOT NULL,\r\n[Document] [uniqueidentifier] NOT NULL,\r\n[StudyInstanceUID] [nvarchar](128) NOT NULL,\r\n[SeriesInstanceUID] [nvarchar](128) NOT NULL,\r\n[SOPInstanceUID] [nvarchar](128) NOT NULL,\r\n[Query] [nvarchar](4000) NULL,\r\n[Zoom] [float] NOT NULL,\r\n[Top] [int] NOT NULL,\r\n[Left] [int] NOT NULL,\r\n[OrderNo] [int] NOT NULL,\r\n[FrameNumber] [int] NOT NULL,\r\n[UpdatedAt] [datetime] NOT NULL,\r\nCONSTRAINT [PK_KeyImages] PRIMARY KEY ([No]))";
                // ReferenceNo defaults to 0 and DeletedAt is the one nullable datetime; every UID,
                // PatientID, Writer and ViewID value is required.
                case ("Annotations"): return "CREATE TABLE [Annotations](\r\n[No] [int] IDENTITY(1,1) NOT NULL,\r\n[ReferenceNo] [int] NOT NULL CONSTRAINT [DF_Annotations_ReferenceNo] DEFAULT ((0)),\r\n[SOPInstanceUID] [nvarchar](128) NOT NULL,\r\n[SeriesInstanceUID] [nvarchar](128) NOT NULL,\r\n[StudyInstanceUID] [nvarchar](128) NOT NULL,\r\n[PatientID] [nvarchar](256) NOT NULL,\r\n[Writer] [nvarchar](50) NOT NULL,\r\n[ViewID] [nvarchar](128) NOT NULL,\r\n[Data] [ntext] NULL,\r\n[UpdatedAt] [datetime] NOT NULL,\r\n[DeletedAt] [datetime] NULL,\r\nCONSTRAINT [PK_Annotations] PRIMARY KEY ([No]))";
                // Keyed by a caller-supplied string Id with no IDENTITY, so inserting an Id that
                // already exists violates PK_WindowSettings.
                case ("WindowSettings"): return "CREATE TABLE [WindowSettings](\r\n[Id] [nvarchar](256) NOT NULL,\r\n[Name] [nvarchar](256) NULL,\r\n[Value] [nvarchar](4000) NULL,\r\n[Value2] [nvarchar](4000) NULL,\r\n[Value3] [nvarchar](4000) NULL,\r\n[Value4] [nvarchar](4000) NULL,\r\n[UpdatedAt] [datetime] NOT NULL,\r\nCONSTRAINT [PK_WindowSettings] PRIMARY KEY ([Id]))";
                // Same string-keyed layout as WindowSettings, but with a single ntext Value.
                case ("Monitors"): return "CREATE TABLE [Monitors](\r\n[Id] [nvarchar](256) NOT NULL,\r\n[Name] [nvarchar](256) NULL,\r\n[Value] [ntext] NULL,\r\n[UpdatedAt] [datetime] NOT NULL,\r\nCONSTRAINT [PK_Monitors] PRIMARY KEY ([Id]))";
                // Keyed by IPAddress of at most 64 characters; its timestamp column is named
                // Updated, not UpdatedAt.
                case ("Displays"): return "CREATE TABLE [Displays](\r\n[IPAddress] [nvarchar](64) NOT NULL,\r\n[Items] [ntext] NULL,\r\n[Updated] [datetime] NOT NULL,\r\nCONSTRAINT [PK_Displays] PRIMARY KEY ([IPAddress]))";
                // Parent defaults to 0, so an item inserted without a parent gets 0 there.
                case ("TemplateItems"): return "CREATE TABLE [TemplateItems](\r\n[No] [int] IDENTITY(1,1) NOT NULL,\r\n[Account] [nvarchar](50) NOT NULL,\r\n[Name] [nvarchar](512) NOT NULL,\r\n[Findings] [nvarchar](4000) NULL,\r\n[Impression] [nvarchar](4000) NULL,\r\n[Comments] [nvarchar](4000) NULL,\r\n[Parent] [int] NOT NULL CONSTRAINT [DF_TemplateItems_Folder]  DEFAULT ((0)),\r\n[OrderNo] [int] NOT NULL CONSTRAINT [DF_TemplateItems_OderNo]  DEFAULT ((0)),\r\nCONSTRAINT [PK_TemplateItems] PRIMARY KEY ([No]))";


                // Reached for any name outside TableNames, including a name in another casing,
                // because a C# string switch compares ordinally.
                default:
                    throw new ArgumentException("name");
            }
        }
        /// <summary>
        /// Picks the table first and the index name second. An unknown table throws
        /// ArgumentException("table") at once. A known table with an unmatched name breaks out to
        /// the final ArgumentException("name"); for example, ("Reports", "IX_Documents_Account")
        /// ends there. Every statement returned creates a nonclustered, ascending index.
        /// </summary>
        protected override string GetCreateIndexSql(string table, string name)
        {
            switch (table)
            {

                case ("Documents"):

                    switch (name)
                    {
                        case ("IX_Documents_Account"): return "CREATE NONCLUSTERED INDEX [IX_Documents_Account] \r\n        ON [Documents]([Account] ASC)";
                        case ("IX_Documents_Report"): return "CREATE NONCLUSTERED INDEX [IX_Documents_Report] \r\n        ON [Documents]([Report] ASC)";

                    }
                    break;
                case ("Reports"):

                    switch (name)
                    {
                        case ("IX_Reports_StudyInstanceUID"): return "CREATE NONCLUSTERED INDEX [IX_Reports_StudyInstanceUID] \r\n        ON [Reports]([StudyInstanceUID] ASC)";

                    }
                    break;
                case ("TemplateFolders"):

                    switch (name)
                    {
                        // Composite on (Account, Parent): serves lookups by Account alone or by
                        // Account with Parent, but not by Parent alone.
                        case ("IX_TemplateFolders_Account_Folder"): return "CREATE NONCLUSTERED INDEX [IX_TemplateFolders_Account_Folder] \r\n        ON [TemplateFolders]([Account] ASC,[Parent] ASC)";

                    }
                    break;
                case ("TemplateItems"):

                     switch (name)
                    {
                        // Despite Folder in its name, this index covers the Parent column.
                        case ("IX_TemplateItems_Folder"): return "CREATE NONCLUSTERED INDEX [IX_TemplateItems_Folder] \r\n        ON [TemplateItems]([Parent] ASC)";
                    }
                    break;
                case ("KeyImages"):
                    switch (name)
                    {
                        case ("IX_KeyImages_Document"): return "CREATE NONCLUSTERED INDEX [IX_KeyImages_Document] \r\n        ON [KeyImages]([Document] ASC)";
                        case ("IX_KeyImages_StudyInstanceUID"): return "CREATE NONCLUSTERED INDEX [IX_KeyImages_StudyInstanceUID] \r\n        ON [KeyImages]([StudyInstanceUID] ASC)";
                    }
                    break;
                case ("Annotations"):
                    switch (name)
                    {
                        case ("IX_Annotations_StudyInstanceUID"): return "CREATE NONCLUSTERED INDEX [IX_Annotations_StudyInstanceUID] \r\n        ON [Annotations]([StudyInstanceUID] ASC)";
                        case ("IX_Annotations_PatientID"): return "CREATE NONCLUSTERED INDEX [IX_Annotations_PatientID] \r\n        ON [Annotations]([PatientID] ASC)";
                    }
                    break;
                // WindowSettings, Monitors and Displays also land here, since they have no index
                // cases.
                default:
                    throw new ArgumentException("table");
            }

            // Reached only through a break above, that is, a known table whose index name matched
            // no case.
            throw new ArgumentException("name");
        }
        /// <summary>
        /// Prefixes "ALTER TABLE [table] ADD [name] " to a type clause chosen per column. For
        /// example, ("Documents", "Row_3") gives ALTER TABLE [Documents] ADD [Row_3]
        /// [nvarchar](4000) NULL, with two spaces because both pieces carry one. Only Documents has
        /// cases: every other table throws ArgumentException("table"), and a Documents column
        /// without a case throws ArgumentException("name").
        /// </summary>
        protected override string GetCreateColumnSql(string table, string name)
        {
            string partialTableSql = "ALTER TABLE [" + table + "] ADD [" + name + "] ";
            switch (table)
            {

                case ("Documents"):
                    switch (name)
                    {
                        // NOT NULL with a default of 0, so SQL Server fills 0 into rows that
                        // already exist instead of rejecting the ALTER.
                        case ("Status"): return partialTableSql + " [int] NOT NULL CONSTRAINT [DF_Documents_Status] DEFAULT ((0))";
                        case ("Title"): return partialTableSql + " [nvarchar](256) NULL";
                        case ("Row_1"):
                        case ("Row_2"):
                        case ("Row_3"):
                        case ("Row_4"):
                        case ("Row_5"):
                        case ("Row_6"):
                        // Row_1 to Row_7 fall through to one shared nvarchar(4000) NULL
                        // definition.
                        case ("Row_7"): return partialTableSql + " [nvarchar](4000) NULL";
                        // Added as nullable, so existing rows hold NULL here, unlike the NOT NULL
                        // UpdatedAt columns of the viewer tables.
                        case ("UpdatedAt"): return partialTableSql + " [datetime] NULL";

                    }
                    break;
                default:
                    throw new ArgumentException("table");
            }

            throw new ArgumentException("name");
        }
        #endregion



        /// <summary>
        /// Chains to the public constructor with a null manager.
        /// </summary>
        protected ReportDbInitializer() : this(null) { }
        /// <summary>
        /// Passes the connection manager to DbInitializer; this class keeps no state of its own.
        /// </summary>
        public ReportDbInitializer(DbConnectionManager manager) : base(manager) { }


    }

}
