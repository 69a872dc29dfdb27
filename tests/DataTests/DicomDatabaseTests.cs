using System;
using System.IO;
using System.Linq;
using CALVATIA.DICOMApp;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using Xunit;

namespace DataTests
{
    /// <summary>
    /// A fresh dicom.sdf made and laid out the way DICOMApp does it at start (CALVATIA.DICOMApp DBManager:
    /// connection manager Init, then DICOMDbInitializer), used through the CALVATIA.DSP entity models.
    /// </summary>
    public sealed class DicomDatabaseTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and database.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "DataTests-" + Guid.NewGuid().ToString("N"));
        private readonly SqlServerCeDbConnectionManager _manager;

        public DicomDatabaseTests()
        {
            Directory.CreateDirectory(_folder);
            _manager = new SqlServerCeDbConnectionManager("dicom", _folder);
            // Same order as DICOMApp at start: the connection manager first, then the initializer.
            _manager.Init();
            new DICOMDbInitializer(_manager).Init();
        }

        public void Dispose()
        {
            // Each test disposes its connections, so the database file can go with the folder.
            Directory.Delete(_folder, true);
        }

        private static SendSetting NewSendSetting(string account, string name, int port)
        {
            return new SendSetting { Account = account, Name = name, CalledAETitle = "PACS", CallingAETitle = "DICOMAPP", IPAddress = "127.0.0.1", Port = port };
        }

        [Fact]
        public void SendSettings_are_added_searched_counted_updated_and_deleted()
        {
            using (var connection = _manager.GetDbConnection())
            using (var model = new SendSettingModel(connection, null))
            {
                // A fresh table numbers its rows from 1.
                int first = model.AddAutoKeyEntity(NewSendSetting("admin", "B", 104));
                int second = model.AddAutoKeyEntity(NewSendSetting("admin", "C", 105));
                int third = model.AddAutoKeyEntity(NewSendSetting("other", "A", 106));
                Assert.Equal(new[] { 1, 2, 3 }, new[] { first, second, third });

                // The admin rows by Name descending are C then B; the one row returned is B, and
                // Count is the 2 matches, not the page size.
                var page = model.Search(1, 1, new FieldQuery("Account", SqlOperator.Equal, "admin", System.Data.DbType.String), new[] { new OrderBy("Name", SortOrder.DESC) });
                Assert.Equal(2, page.Count);
                Assert.Equal("B", Assert.Single(page.Items).Name);
                // Without a query every row is counted, the other account included.
                Assert.Equal(3, model.Count());

                var setting = model.Find(second);
                setting.Port = 11112;
                Assert.True(model.Update(setting));
                Assert.Equal(11112, model.Find(second).Port);

                Assert.True(model.Delete(first));
                // Deleting row 1 does not renumber the remaining keys.
                Assert.Equal(new[] { second, third }, model.All().Select(s => s.No).ToArray());
            }
        }

        [Fact]
        public void Initializer_upgrades_an_older_SendSettings_table()
        {
            using (var connection = _manager.GetDbConnection())
            using (var cmd = connection.CreateCommand())
            {
                connection.Open();
                // Replaces the table made by the initializer with the older layout: AETitle
                // instead of CalledAETitle and no Account index.
                cmd.CommandText = "DROP TABLE [SendSettings]";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "CREATE TABLE [SendSettings]([No] [int] IDENTITY(1,1) NOT NULL, [Account][nvarchar](50) NOT NULL, [AETitle] [nvarchar](50) NOT NULL, [Name] [nvarchar](50) NOT NULL, [CallingAETitle] [nvarchar](50) NOT NULL, [Port] [int] NOT NULL, [IPAddress] [nvarchar](50) NOT NULL, CONSTRAINT [PK_SendSettings] PRIMARY KEY ([No]))";
                cmd.ExecuteNonQuery();
                // One parameter fills every text column with "old".
                cmd.CommandText = "INSERT INTO [SendSettings] ([Account], [AETitle], [Name], [CallingAETitle], [Port], [IPAddress]) VALUES (@a, @a, @a, @a, 104, @a)";
                var p = cmd.CreateParameter();
                p.ParameterName = "@a";
                p.Value = "old";
                cmd.Parameters.Add(p);
                cmd.ExecuteNonQuery();
            }

            // Running the initializer again on an existing database brings the table to the
            // current layout.
            new DICOMDbInitializer(_manager).Init();

            var columns = _manager.GetColumnNames("SendSettings");
            Assert.Contains("CalledAETitle", columns);
            Assert.DoesNotContain("AETitle", columns);
            Assert.Contains("IX_SendSettings_Account", _manager.GetIndexNames("SendSettings"));
            using (var connection = _manager.GetDbConnection())
            using (var model = new SendSettingModel(connection, null))
            {
                // The old AETitle value is not carried over; the row gets "Called".
                Assert.Equal("Called", Assert.Single(model.All()).CalledAETitle);
            }
        }
    }
}
