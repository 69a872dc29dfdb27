/*
 * Snapshot of one Database with its study and account counts and a maintenance flag. It also holds
 * backup settings: an hour and three flags, one for each backup target path.
 */
namespace CALVATIA.DSP.Entities
{
	public class DatabaseStatus
	{
		public DatabaseStatus() { }
		public DatabaseStatus(Database database) { this.Database = database; }

		public Database Database { get; set; }
		public long NumberOfStudies { get; set; }
		public int NumberOfAccounts { get; set; }
		public bool NeedMaintenance { get; set; }

		public int DatabaseBackupHour { get; set; }
		public bool DatabaseBackupToDataPath { get; set; }
		public bool DatabaseBackupToBackupPath1 { get; set; }
		public bool DatabaseBackupToBackupPath2 { get; set; }
	}
}
