/*
 * Maps database rows to Frame entities and deletes all frames that belong to one SOP instance.
 * ToEntity builds a Frame from one record. It looks up each column's ordinal by name the first
 * time and keeps it in _indexies, so later records skip GetOrdinal. That cache lasts as long as
 * the model object, so every record read through it must keep the same column order.
 * DeleteFromInstance builds its SQL around the table name from GetPluralizedName and runs it
 * through DbExecute.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
	public class FrameModel : EntityDbModel<Frame, String>
	{
		/// <summary>
		/// Cache from column name to ordinal, shared by every ToEntity call on this object. It
		/// fills as columns are first met and is never cleared in this class, so the first record's
		/// layout is reused for all later records.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(8);
		/// <summary>
		/// Default sort handed to the base class through DefaultOrderBys: FrameNumber ascending, so
		/// frames 1, 2, 3 of an instance come back in that order.
		/// </summary>
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("FrameNumber", SortOrder.ASC) };

		protected override OrderBy[] DefaultOrderBys { get { return _defaultOrderBys; } }

		protected FrameModel() { }

		public FrameModel(IDbConnection dbConnection, String prefix) : base(dbConnection, prefix) { }

		/// <summary>
		/// A null record gives null. Otherwise each column follows one pattern: resolve its ordinal
		/// only if _indexies lacks it, then read the value at that cached position.
		/// </summary>
		protected override Frame ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}

			var item = new Frame();

			if (!_indexies.ContainsKey("FrameUID"))
				_indexies.Add("FrameUID", record.GetOrdinal("FrameUID"));
			// FrameUID, SOPInstanceUID, FrameNumber, MaxValue and MinValue are read with the plain
			// typed getters rather than GetValueOrDefault, so these columns are expected to hold a
			// value on every row.
			item.FrameUID = record.GetString(_indexies["FrameUID"]);
			if (!_indexies.ContainsKey("SOPInstanceUID"))
				_indexies.Add("SOPInstanceUID", record.GetOrdinal("SOPInstanceUID"));
			item.SOPInstanceUID = record.GetString(_indexies["SOPInstanceUID"]);
			if (!_indexies.ContainsKey("FrameNumber"))
				_indexies.Add("FrameNumber", record.GetOrdinal("FrameNumber"));
			item.FrameNumber = record.GetInt32(_indexies["FrameNumber"]);
			if (!_indexies.ContainsKey("WindowWidth"))
				_indexies.Add("WindowWidth", record.GetOrdinal("WindowWidth"));
			item.WindowWidth = record.GetValueOrDefault<String>(_indexies["WindowWidth"]);
			if (!_indexies.ContainsKey("WindowCenter"))
				_indexies.Add("WindowCenter", record.GetOrdinal("WindowCenter"));
			item.WindowCenter = record.GetValueOrDefault<String>(_indexies["WindowCenter"]);
			if (!_indexies.ContainsKey("MaxValue"))
				_indexies.Add("MaxValue", record.GetOrdinal("MaxValue"));
			item.MaxValue = record.GetInt32(_indexies["MaxValue"]);
			if (!_indexies.ContainsKey("MinValue"))
				_indexies.Add("MinValue", record.GetOrdinal("MinValue"));
			item.MinValue = record.GetInt32(_indexies["MinValue"]);
			if (!_indexies.ContainsKey("PixelSpacing"))
				_indexies.Add("PixelSpacing", record.GetOrdinal("PixelSpacing"));
			item.PixelSpacing = record.GetValueOrDefault<String>(_indexies["PixelSpacing"]);
			if (!_indexies.ContainsKey("SliceThickness"))
				_indexies.Add("SliceThickness", record.GetOrdinal("SliceThickness"));
			item.SliceThickness = record.GetValueOrDefault<String>(_indexies["SliceThickness"]);
			if (!_indexies.ContainsKey("SpacingBetweenSlices"))
				_indexies.Add("SpacingBetweenSlices", record.GetOrdinal("SpacingBetweenSlices"));
			item.SpacingBetweenSlices = record.GetValueOrDefault<String>(_indexies["SpacingBetweenSlices"]);
			if (!_indexies.ContainsKey("PatientOrientation"))
				_indexies.Add("PatientOrientation", record.GetOrdinal("PatientOrientation"));
			item.PatientOrientation = record.GetValueOrDefault<String>(_indexies["PatientOrientation"]);
			if (!_indexies.ContainsKey("ImagePositionPatient"))
				_indexies.Add("ImagePositionPatient", record.GetOrdinal("ImagePositionPatient"));
			item.ImagePositionPatient = record.GetValueOrDefault<String>(_indexies["ImagePositionPatient"]);
			if (!_indexies.ContainsKey("ImageOrientationPatient"))
				_indexies.Add("ImageOrientationPatient", record.GetOrdinal("ImageOrientationPatient"));
			item.ImageOrientationPatient = record.GetValueOrDefault<String>(_indexies["ImageOrientationPatient"]);
			if (!_indexies.ContainsKey("RescaleIntercept"))
				_indexies.Add("RescaleIntercept", record.GetOrdinal("RescaleIntercept"));
			// The intercept is requested as Int32? and the slope as Double?, so only the slope
			// keeps a fractional part.
			item.RescaleIntercept = record.GetValueOrDefault<Int32?>(_indexies["RescaleIntercept"]);
			if (!_indexies.ContainsKey("RescaleSlope"))
				_indexies.Add("RescaleSlope", record.GetOrdinal("RescaleSlope"));
			item.RescaleSlope = record.GetValueOrDefault<Double?>(_indexies["RescaleSlope"]);
			if (!_indexies.ContainsKey("RescaleType"))
				_indexies.Add("RescaleType", record.GetOrdinal("RescaleType"));
			item.RescaleType = record.GetValueOrDefault<String>(_indexies["RescaleType"]);
			if (!_indexies.ContainsKey("UltrasoundRegions"))
				_indexies.Add("UltrasoundRegions", record.GetOrdinal("UltrasoundRegions"));
			item.UltrasoundRegions = record.GetValueOrDefault<String>(_indexies["UltrasoundRegions"]);

			return item;
		}

		/// <summary>
		/// Deletes every frame row whose SOPInstanceUID equals uid. A null or empty uid throws
		/// ArgumentNullException before any command runs. It returns true whenever the command
		/// completes, even if no rows matched, unlike DeleteFromStudy in InstanceModel.
		/// </summary>
		public virtual Boolean DeleteFromInstance(String uid)
		{
			if (String.IsNullOrEmpty(uid))
				throw new ArgumentNullException("uid");

			return DbExecute<Boolean>((cmd) =>
			{
				// Only the table name is joined into the SQL text; uid is sent as a parameter.
				String sql = "DELETE FROM " + GetPluralizedName() + " WHERE SOPInstanceUID = @SOPInstanceUID";
				cmd.CommandText = sql;
				cmd.Parameters.Add(cmd.CreateParameter("SOPInstanceUID", DbType.String, uid));
				cmd.ExecuteNonQuery();
				return true;
			}, "DeleteFromInstance");
		}
	}
}
