using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Data.SqlServerCe;
using CALVATIA.DICOMApp;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using Xunit;
using Xunit.Abstractions;

namespace DataTests
{
    public class Scratch
    {
        private readonly ITestOutputHelper _out;
        public Scratch(ITestOutputHelper o) { _out = o; }
        [Fact]
        public void Everything()
        {
            string folder = Path.Combine(Path.GetTempPath(), "scratch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var m = new SqlServerCeDbConnectionManager("dicom", folder);
            m.Init();
            new DICOMDbInitializer(m).Init();
            _out.WriteLine(string.Join(",", m.GetTableNames()));
            _out.WriteLine(string.Join(",", m.GetIndexNames("Studies")));
            _out.WriteLine(string.Join(",", m.GetColumnNames("Instances").Take(5)));
            using (var c = m.GetDbConnection())
            using (var model = new SendSettingModel(c, null))
            {
                model.AddAutoKeyEntity(new SendSetting { Account = "a", Name = "n", CalledAETitle = "x", CallingAETitle = "y", IPAddress = "i", Port = 1 });
                _out.WriteLine("top: " + string.Join(",", model.All(1, new OrderBy("No", SortOrder.DESC)).Select(s => s.No)));
                Assert.True(model.AddInt32Identity(new SendSetting(55) { Account = "a", Name = "n", CalledAETitle = "x", CallingAETitle = "y", IPAddress = "i", Port = 1 }, "No", 55));
                int next = model.AddAutoKeyEntity(new SendSetting { Account = "a", Name = "n", CalledAETitle = "x", CallingAETitle = "y", IPAddress = "i", Port = 1 });
                _out.WriteLine("after identity insert: " + next);
                _out.WriteLine("max port: " + model.Max<int>("Port") + " sum: " + model.Sum<int>("Port"));
                _out.WriteLine("groupby: " + string.Join(",", model.GroupBy<string>("Account")));
                _out.WriteLine("count a: " + model.Count("Account", "A") + " count q: " + model.Count(new FieldQuery("Port", SqlOperator.GreaterThan, 0)));
                _out.WriteLine("exists: " + model.Exsits(55));
                _out.WriteLine("between: " + model.FindAll(new BetweenQuery("No", 2, 100)).Count());
                _out.WriteLine("startwith: " + model.FindAll(new FieldQuery("Name", SqlOperator.StartWith, "N")).Count());
                _out.WriteLine("paged all: " + model.All(1, -1, null).Items.Length + " " + model.All(0, 1, null).Count);
                _out.WriteLine("stat: " + string.Join(",", model.Statistics("Account", "No", null).Select(s => s.Date + "=" + s.Count)));
            }
            using (var c = m.GetDbConnection())
            using (var model = new ConfigModel(c))
            {
                model.Add(new Config("x") { Value = "v", Edited = new DateTime(2020, 1, 1) });
                model.Add(new Config("y") { Value = "v", Edited = new DateTime(2021, 1, 1) });
                _out.WriteLine("max dt: " + model.Max<string, DateTime>("Value", "v", "Edited").ToString("o"));
                _out.WriteLine("search dt: " + model.Search(0, 10, new FieldQuery("Edited", SqlOperator.GreaterThan, "2020/06/01 00:00:00", DbType.DateTime), null).Count);
                var tx = model.DbTransactionExecute(null, () => { model.Delete("x"); return false; });
                _out.WriteLine("after rollback: " + model.Count());
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT '%' + \"Name\" + '%' FROM Configs WHERE \"Name\" = 'x'";
                    _out.WriteLine("concat: " + cmd.ExecuteScalar());
                    cmd.CommandText = "SELECT \"Edited\" FROM Instances";
                    _out.WriteLine("empty scalar null: " + (cmd.ExecuteScalar() == null));
                }
            }
            var r = new SqlServerCeDbConnectionManager("report", folder);
            r.Init();
            new ReportDbInitializer(r).Init();
            new ReportDbInitializer(r).Init();
            _out.WriteLine(string.Join(",", r.GetTableNames()) + " / " + string.Join(",", r.GetIndexNames("TemplateFolders")));
            using (var c = r.GetDbConnection()) using (var cmd = c.CreateCommand()) {
                c.Open();
                cmd.CommandText = "INSERT INTO Documents (\"Id\", \"Account\", \"Report\", \"Status\") VALUES (@id, 'a', 1, 0)";
                var p = cmd.CreateParameter(); p.ParameterName = "@id"; p.DbType = DbType.Guid; p.Value = Guid.NewGuid(); cmd.Parameters.Add(p);
                cmd.ExecuteNonQuery();
                cmd.CommandText = "SELECT \"Id\", \"Edited\" FROM Documents WHERE \"Id\" = @id";
                using (var rd = cmd.ExecuteReader()) { rd.Read(); _out.WriteLine("guid: " + (rd.GetGuid(0) == (Guid)p.Value) + " " + rd.GetValue(1).GetType() + " " + rd.GetDateTime(1)); }
                cmd.CommandText = "SET IDENTITY_INSERT Reports ON;INSERT INTO Reports (\"No\", \"StudyInstanceUID\") VALUES (7, '1.2');SET IDENTITY_INSERT Reports OFF;";
                _out.WriteLine("batch rows: " + cmd.ExecuteNonQuery());
                cmd.CommandText = "DBCC CHECKIDENT ('Reports', RESEED, 100)"; cmd.ExecuteNonQuery();
                cmd.CommandText = "INSERT INTO Reports (\"StudyInstanceUID\") VALUES ('1.3')"; cmd.ExecuteNonQuery();
                cmd.CommandText = "SELECT @@IDENTITY"; _out.WriteLine("identity after reseed: " + cmd.ExecuteScalar());
            }
            Directory.Delete(folder, true);
        }
    }
}
