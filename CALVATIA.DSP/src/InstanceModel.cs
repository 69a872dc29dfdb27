/*
 * Maps database rows to Instance entities. It also offers a delete by study, an institution update
 * across all of one uploader's rows, and a patient lookup grouped by study and series. ToEntity
 * resolves each column ordinal by name on first use and keeps it in _indexies, which every later
 * call on the same object shares. ClearIndexies discards that cache so the next record's layout is
 * looked up again. The delete and update build SQL around the table name from GetPluralizedName
 * and run it through DbExecute. FindTree runs a parameterised query through ExecuteQuery and nests
 * the instances it yields.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
	public class InstanceModel : EntityDbModel<Instance, string>
	{
		/// <summary>
		/// Cache from column name to ordinal, shared across ToEntity calls. The initial capacity of
		/// 64 covers all the columns ToEntity reads.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(64);
		/// <summary>
		/// Default sort handed to the base class: InstanceNumber ascending.
		/// </summary>
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("InstanceNumber", SortOrder.ASC) };

		protected override OrderBy[] DefaultOrderBys { get { return _defaultOrderBys; } }

		protected InstanceModel() { }

		public InstanceModel(IDbConnection dbConnection, String prefix) : base(dbConnection, prefix) { }

		/// <summary>
		/// A null record gives null. For each column, the ordinal is looked up by name only when it
		/// is missing from _indexies, then the value is read at that position. If the cache came
		/// from a record with a different column order, each read lands on whatever column now sits
		/// at the stored position, which is why ClearIndexies exists.
		/// </summary>
		protected override Instance ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}

			Instance item;
			item = new Instance();
			if (!_indexies.ContainsKey("TransferSyntaxUID"))
				_indexies.Add("TransferSyntaxUID", record.GetOrdinal("TransferSyntaxUID"));
			// The five UID columns are read with GetString rather than GetValueOrDefault, so each
			// row is expected to carry all of them. FindTree uses StudyInstanceUID and
			// SeriesInstanceUID as dictionary keys.
			item.TransferSyntaxUID = record.GetString(_indexies["TransferSyntaxUID"]);
			if (!_indexies.ContainsKey("SOPClassUID"))
				_indexies.Add("SOPClassUID", record.GetOrdinal("SOPClassUID"));
			item.SOPClassUID = record.GetString(_indexies["SOPClassUID"]);
			if (!_indexies.ContainsKey("SOPInstanceUID"))
				_indexies.Add("SOPInstanceUID", record.GetOrdinal("SOPInstanceUID"));
			item.SOPInstanceUID = record.GetString(_indexies["SOPInstanceUID"]);
			if (!_indexies.ContainsKey("SeriesInstanceUID"))
				_indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID"));
			item.SeriesInstanceUID = record.GetString(_indexies["SeriesInstanceUID"]);
			if (!_indexies.ContainsKey("StudyInstanceUID"))
				_indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
			item.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);
			if (!_indexies.ContainsKey("SpecificCharacterSet"))
				_indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet"));
			item.SpecificCharacterSet = record.GetValueOrDefault<String>(_indexies["SpecificCharacterSet"]);
			if (!_indexies.ContainsKey("PatientID"))
				_indexies.Add("PatientID", record.GetOrdinal("PatientID"));
			item.PatientID = record.GetValueOrDefault<String>(_indexies["PatientID"]);
			if (!_indexies.ContainsKey("PatientName"))
				_indexies.Add("PatientName", record.GetOrdinal("PatientName"));
			item.PatientName = record.GetValueOrDefault<String>(_indexies["PatientName"]);
			if (!_indexies.ContainsKey("ReferringPhysicianName"))
				_indexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName"));
			item.ReferringPhysicianName = record.GetValueOrDefault<String>(_indexies["ReferringPhysicianName"]);
			if (!_indexies.ContainsKey("PerformingPhysicianName"))
				_indexies.Add("PerformingPhysicianName", record.GetOrdinal("PerformingPhysicianName"));
			item.PerformingPhysicianName = record.GetValueOrDefault<String>(_indexies["PerformingPhysicianName"]);
			if (!_indexies.ContainsKey("PatientComments"))
				_indexies.Add("PatientComments", record.GetOrdinal("PatientComments"));
			item.PatientComments = record.GetValueOrDefault<String>(_indexies["PatientComments"]);
			if (!_indexies.ContainsKey("PatientBirthDate"))
				_indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate"));
			item.PatientBirthDate = record.GetValueOrDefault<String>(_indexies["PatientBirthDate"]);
			if (!_indexies.ContainsKey("PatientSex"))
				_indexies.Add("PatientSex", record.GetOrdinal("PatientSex"));
			item.PatientSex = record.GetValueOrDefault<String>(_indexies["PatientSex"]);
			if (!_indexies.ContainsKey("PatientAge"))
				_indexies.Add("PatientAge", record.GetOrdinal("PatientAge"));
			item.PatientAge = record.GetValueOrDefault<String>(_indexies["PatientAge"]);
			if (!_indexies.ContainsKey("StudyDescription"))
				_indexies.Add("StudyDescription", record.GetOrdinal("StudyDescription"));
			item.StudyDescription = record.GetValueOrDefault<String>(_indexies["StudyDescription"]);
			if (!_indexies.ContainsKey("StudyID"))
				_indexies.Add("StudyID", record.GetOrdinal("StudyID"));
			item.StudyID = record.GetValueOrDefault<String>(_indexies["StudyID"]);
			if (!_indexies.ContainsKey("StudyDate"))
				_indexies.Add("StudyDate", record.GetOrdinal("StudyDate"));
			item.StudyDate = record.GetValueOrDefault<String>(_indexies["StudyDate"]);
			if (!_indexies.ContainsKey("StudyTime"))
				_indexies.Add("StudyTime", record.GetOrdinal("StudyTime"));
			item.StudyTime = record.GetValueOrDefault<String>(_indexies["StudyTime"]);
			if (!_indexies.ContainsKey("AccessionNumber"))
				_indexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber"));
			item.AccessionNumber = record.GetValueOrDefault<String>(_indexies["AccessionNumber"]);
			if (!_indexies.ContainsKey("InstitutionName"))
				_indexies.Add("InstitutionName", record.GetOrdinal("InstitutionName"));
			item.InstitutionName = record.GetValueOrDefault<String>(_indexies["InstitutionName"]);
			if (!_indexies.ContainsKey("SeriesNumber"))
				_indexies.Add("SeriesNumber", record.GetOrdinal("SeriesNumber"));
			// SeriesNumber is the first of the numeric fields requested as Int32?. InstanceNumber,
			// Width, Height and the pixel-layout counts below follow the same pattern, while most
			// of the descriptive fields stay strings.
			item.SeriesNumber = record.GetValueOrDefault<Int32?>(_indexies["SeriesNumber"]);
			if (!_indexies.ContainsKey("SeriesDate"))
				_indexies.Add("SeriesDate", record.GetOrdinal("SeriesDate"));
			item.SeriesDate = record.GetValueOrDefault<String>(_indexies["SeriesDate"]);
			if (!_indexies.ContainsKey("SeriesTime"))
				_indexies.Add("SeriesTime", record.GetOrdinal("SeriesTime"));
			item.SeriesTime = record.GetValueOrDefault<String>(_indexies["SeriesTime"]);
			if (!_indexies.ContainsKey("SeriesDescription"))
				_indexies.Add("SeriesDescription", record.GetOrdinal("SeriesDescription"));
			item.SeriesDescription = record.GetValueOrDefault<String>(_indexies["SeriesDescription"]);
			if (!_indexies.ContainsKey("Modality"))
				_indexies.Add("Modality", record.GetOrdinal("Modality"));
			item.Modality = record.GetValueOrDefault<String>(_indexies["Modality"]);
			if (!_indexies.ContainsKey("BodypartExamined"))
				_indexies.Add("BodypartExamined", record.GetOrdinal("BodypartExamined"));
			// The cache key and GetOrdinal use the spelling BodypartExamined, while the property
			// is BodyPartExamined. Changing either one does not change the other.
			item.BodyPartExamined = record.GetValueOrDefault<String>(_indexies["BodypartExamined"]);
			if (!_indexies.ContainsKey("ImageType"))
				_indexies.Add("ImageType", record.GetOrdinal("ImageType"));
			item.ImageType = record.GetValueOrDefault<String>(_indexies["ImageType"]);
			if (!_indexies.ContainsKey("InstanceNumber"))
				_indexies.Add("InstanceNumber", record.GetOrdinal("InstanceNumber"));
			item.InstanceNumber = record.GetValueOrDefault<Int32?>(_indexies["InstanceNumber"]);
			if (!_indexies.ContainsKey("PixelSpacing"))
				_indexies.Add("PixelSpacing", record.GetOrdinal("PixelSpacing"));
			item.PixelSpacing = record.GetValueOrDefault<String>(_indexies["PixelSpacing"]);
			if (!_indexies.ContainsKey("PixelAspectRatio"))
				_indexies.Add("PixelAspectRatio", record.GetOrdinal("PixelAspectRatio"));
			item.PixelAspectRatio = record.GetValueOrDefault<String>(_indexies["PixelAspectRatio"]);
			if (!_indexies.ContainsKey("SliceThickness"))
				_indexies.Add("SliceThickness", record.GetOrdinal("SliceThickness"));
			item.SliceThickness = record.GetValueOrDefault<String>(_indexies["SliceThickness"]);
			if (!_indexies.ContainsKey("SpacingBetweenSlices"))
				_indexies.Add("SpacingBetweenSlices", record.GetOrdinal("SpacingBetweenSlices"));
			item.SpacingBetweenSlices = record.GetValueOrDefault<String>(_indexies["SpacingBetweenSlices"]);
			if (!_indexies.ContainsKey("SliceLocation"))
				_indexies.Add("SliceLocation", record.GetOrdinal("SliceLocation"));
			item.SliceLocation = record.GetValueOrDefault<String>(_indexies["SliceLocation"]);
			if (!_indexies.ContainsKey("PatientOrientation"))
				_indexies.Add("PatientOrientation", record.GetOrdinal("PatientOrientation"));
			item.PatientOrientation = record.GetValueOrDefault<String>(_indexies["PatientOrientation"]);
			if (!_indexies.ContainsKey("ImagePositionPatient"))
				_indexies.Add("ImagePositionPatient", record.GetOrdinal("ImagePositionPatient"));
			item.ImagePositionPatient = record.GetValueOrDefault<String>(_indexies["ImagePositionPatient"]);
			if (!_indexies.ContainsKey("ImageOrientationPatient"))
				_indexies.Add("ImageOrientationPatient", record.GetOrdinal("ImageOrientationPatient"));
			item.ImageOrientationPatient = record.GetValueOrDefault<String>(_indexies["ImageOrientationPatient"]);
			if (!_indexies.ContainsKey("PhotometricInterpretation"))
				_indexies.Add("PhotometricInterpretation", record.GetOrdinal("PhotometricInterpretation"));
			item.PhotometricInterpretation = record.GetValueOrDefault<String>(_indexies["PhotometricInterpretation"]);
			if (!_indexies.ContainsKey("Width"))
				_indexies.Add("Width", record.GetOrdinal("Width"));
			item.Width = record.GetValueOrDefault<Int32?>(_indexies["Width"]);
			if (!_indexies.ContainsKey("Height"))
				_indexies.Add("Height", record.GetOrdinal("Height"));
			item.Height = record.GetValueOrDefault<Int32?>(_indexies["Height"]);
			if (!_indexies.ContainsKey("RescaleIntercept"))
				_indexies.Add("RescaleIntercept", record.GetOrdinal("RescaleIntercept"));
			item.RescaleIntercept = record.GetValueOrDefault<Int32?>(_indexies["RescaleIntercept"]);
			if (!_indexies.ContainsKey("RescaleSlope"))
				_indexies.Add("RescaleSlope", record.GetOrdinal("RescaleSlope"));
			item.RescaleSlope = record.GetValueOrDefault<Double?>(_indexies["RescaleSlope"]);
			if (!_indexies.ContainsKey("RescaleType"))
				_indexies.Add("RescaleType", record.GetOrdinal("RescaleType"));
			item.RescaleType = record.GetValueOrDefault<String>(_indexies["RescaleType"]);
			if (!_indexies.ContainsKey("WindowWidth"))
				_indexies.Add("WindowWidth", record.GetOrdinal("WindowWidth"));
			item.WindowWidth = record.GetValueOrDefault<String>(_indexies["WindowWidth"]);
			if (!_indexies.ContainsKey("WindowCenter"))
				_indexies.Add("WindowCenter", record.GetOrdinal("WindowCenter"));
			item.WindowCenter = record.GetValueOrDefault<String>(_indexies["WindowCenter"]);
			if (!_indexies.ContainsKey("SamplesPerPixel"))
				_indexies.Add("SamplesPerPixel", record.GetOrdinal("SamplesPerPixel"));
			item.SamplesPerPixel = record.GetValueOrDefault<Int32?>(_indexies["SamplesPerPixel"]);
			if (!_indexies.ContainsKey("PlanarConfiguration"))
				_indexies.Add("PlanarConfiguration", record.GetOrdinal("PlanarConfiguration"));
			item.PlanarConfiguration = record.GetValueOrDefault<Int32?>(_indexies["PlanarConfiguration"]);
			if (!_indexies.ContainsKey("BitsAllocated"))
				_indexies.Add("BitsAllocated", record.GetOrdinal("BitsAllocated"));
			item.BitsAllocated = record.GetValueOrDefault<Int32?>(_indexies["BitsAllocated"]);
			if (!_indexies.ContainsKey("BitsStored"))
				_indexies.Add("BitsStored", record.GetOrdinal("BitsStored"));
			item.BitsStored = record.GetValueOrDefault<Int32?>(_indexies["BitsStored"]);
			if (!_indexies.ContainsKey("HighBit"))
				_indexies.Add("HighBit", record.GetOrdinal("HighBit"));
			item.HighBit = record.GetValueOrDefault<Int32?>(_indexies["HighBit"]);
			if (!_indexies.ContainsKey("PixelRepresentation"))
				_indexies.Add("PixelRepresentation", record.GetOrdinal("PixelRepresentation"));
			item.PixelRepresentation = record.GetValueOrDefault<Int32?>(_indexies["PixelRepresentation"]);
			if (!_indexies.ContainsKey("PixelData"))
				_indexies.Add("PixelData", record.GetOrdinal("PixelData"));
			item.PixelData = record.GetValueOrDefault<Int32?>(_indexies["PixelData"]);
			if (!_indexies.ContainsKey("VOILUT"))
				_indexies.Add("VOILUT", record.GetOrdinal("VOILUT"));
			item.VOILUT = record.GetValueOrDefault<Int32?>(_indexies["VOILUT"]);
			if (!_indexies.ContainsKey("LossyImageCompression"))
				_indexies.Add("LossyImageCompression", record.GetOrdinal("LossyImageCompression"));
			item.LossyImageCompression = record.GetValueOrDefault<String>(_indexies["LossyImageCompression"]);
			if (!_indexies.ContainsKey("FileSize"))
				_indexies.Add("FileSize", record.GetOrdinal("FileSize"));
			// FileSize is read as a 64-bit integer and UpdatedAt as a DateTime passed through
			// ToKindUtc. Both use the plain getters, so these columns need a value on every row.
			item.FileSize = record.GetInt64(_indexies["FileSize"]);
			if (!_indexies.ContainsKey("UpdatedAt"))
				_indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
			item.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
			if (!_indexies.ContainsKey("NumberOfFrames"))
				_indexies.Add("NumberOfFrames", record.GetOrdinal("NumberOfFrames"));

			// NumberOfFrames goes through GetValueOrDefault with non-nullable Int32, unlike the
			// other counts, which are requested as Int32?.
			item.NumberOfFrames = record.GetValueOrDefault<Int32>(_indexies["NumberOfFrames"]);
			if (!_indexies.ContainsKey("AETitle"))
				_indexies.Add("AETitle", record.GetOrdinal("AETitle"));
			item.AETitle = record.GetValueOrDefault<String>(_indexies["AETitle"]);
			if (!_indexies.ContainsKey("Method"))
				_indexies.Add("Method", record.GetOrdinal("Method"));
			// Method is read with GetInt32 and so must be present. Uploader and Institution, read
			// next, are the columns UpdateInstitution matches and rewrites.
			item.Method = record.GetInt32(_indexies["Method"]);
			if (!_indexies.ContainsKey("Uploader"))
				_indexies.Add("Uploader", record.GetOrdinal("Uploader"));
			item.Uploader = record.GetValueOrDefault<String>(_indexies["Uploader"]);
			if (!_indexies.ContainsKey("Institution"))
				_indexies.Add("Institution", record.GetOrdinal("Institution"));
			item.Institution = record.GetValueOrDefault<Int32?>(_indexies["Institution"]);
			if (!_indexies.ContainsKey("FPS"))
				_indexies.Add("FPS", record.GetOrdinal("FPS"));
			item.FPS = record.GetValueOrDefault<Double?>(_indexies["FPS"]);

			return item;
		}

		/// <summary>
		/// Replaces the cache with a new empty dictionary, so the next ToEntity call resolves every
		/// ordinal again from its own record. Call it before reading a result set whose column
		/// order differs from the one the cache was built on. Entities already built are not
		/// affected.
		/// </summary>
		public void ClearIndexies()
		{
			_indexies = new Dictionary<string, int>(64);
		}

		/// <summary>
		/// Deletes all instance rows of one study. A null or empty uid throws
		/// ArgumentNullException. Returns true only if at least one row was removed: a study with
		/// three stored rows gives true, and an unknown study UID gives false.
		/// </summary>
		public bool DeleteFromStudy(String uid)
		{
			if (String.IsNullOrEmpty(uid))
				throw new ArgumentNullException("uid");

			return DbExecute<Boolean>((cmd) =>
			{
				String sql = "DELETE FROM " + GetPluralizedName() + " WHERE StudyInstanceUID = @StudyInstanceUID";
				cmd.CommandText = sql;
				cmd.Parameters.Add(cmd.CreateParameter("StudyInstanceUID", DbType.String, uid));
				return cmd.ExecuteNonQuery() > 0;
			}, "DeleteFromStudy");
		}

		/// <summary>
		/// Sets Institution on every row whose Uploader equals account, so all instances uploaded
		/// by that account move together. A null or empty account throws ArgumentNullException. The
		/// institution number itself is not checked, so 0 or negative values are written as given.
		/// The boolean returned through DbExecute is discarded.
		/// </summary>
		public virtual void UpdateInstitution(string account, int institution)
		{
			if (String.IsNullOrEmpty(account))
				throw new ArgumentNullException("account");

			DbExecute<bool>((cmd) =>
			{

				// Both values are bound as parameters; only the table name is joined into the
				// text.
				String sql = "UPDATE " + GetPluralizedName() + " SET Institution = @Institution WHERE Uploader = @Uploader";
				cmd.CommandText = sql;
				cmd.Parameters.Add(cmd.CreateParameter("Uploader", DbType.String, account));
				cmd.Parameters.Add(cmd.CreateParameter("Institution", DbType.Int32, institution));
				cmd.ExecuteNonQuery();

				return true;
			}, "UpdateInstitution");
		}

		/// <summary>
		/// Returns the patient's instances as study UID to series UID to list of instances. id is
		/// not checked before the query runs. Rows sharing a study and series append to one list in
		/// the order ExecuteQuery yields them. For example, rows (S1,A), (S1,B), (S1,A) give {S1:
		/// {A: [first, third], B: [second]}}. No matching rows gives an empty dictionary, not null.
		/// </summary>
		public Dictionary<string, Dictionary<string, List<Instance>>> FindTree(string id)
		{
			var root = new Dictionary<string, Dictionary<string, List<Instance>>>();

			string name = GetPluralizedName();
			// SELECT * supplies every column by name, so this query does not have to list the
			// columns ToEntity looks up.
			string sql = "SELECT * FROM " + name + " WHERE PatientID = @PatientID";

			var p = new QueryParameter("PatientID", DbType.String, id);

			foreach (Instance i in ExecuteQuery(sql, p))
			{
				// Study and series buckets are created the first time they appear, so every bucket
				// in the result holds at least one instance.
				if (!root.ContainsKey(i.StudyInstanceUID))
					root.Add(i.StudyInstanceUID, new Dictionary<string, List<Instance>>());
				var s = root[i.StudyInstanceUID];

				if (!s.ContainsKey(i.SeriesInstanceUID))
					s.Add(i.SeriesInstanceUID, new List<Instance>());
				var l = s[i.SeriesInstanceUID];

				l.Add(i);
			}

			return root;
		}
	}
}
