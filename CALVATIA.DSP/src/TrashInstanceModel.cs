/*
 * Maps rows of the trash-instance table to TrashInstance entities and runs the table's queries,
 * updates and file-size totals through the inherited DbExecute helper. Every query selects all
 * columns and hands each record to ToEntity, which looks up column ordinals once and keeps them in
 * a per-instance cache. Row state is kept in two date columns, RemovedAt and DeletedAt, which hold
 * the marker date 1800-01-01 while they are unset. So "active" rows are those with RemovedAt equal
 * to the marker, and rows waiting for final deletion have RemovedAt set but DeletedAt still at the
 * marker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dicom;
using Dicom.Imaging;
using Dicom.Imaging.Codec;

using Newtonsoft.Json.Linq;

using CALVATIA.DSP.Entities;
using CALVATIA.IO;
using CALVATIA.ServiceModel;
using CALVATIA.ServiceModel.S3;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Database model for TrashInstance rows keyed by a long; table naming, DbExecute, Sum and the
    /// connection handling come from the EntityDbModel base.
    /// </summary>
    public class TrashInstanceModel : EntityDbModel<TrashInstance, long>
    {
        /// <summary>
        /// Sort used by AllActive when the caller passes no OrderBy: study UID, then series UID,
        /// then instance number, so instances of one series come out grouped and numbered in order.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new[] {
            new OrderBy(nameof(TrashInstance.StudyInstanceUID)),
            new OrderBy(nameof(TrashInstance.SeriesInstanceUID)),
            new OrderBy(nameof(TrashInstance.InstanceNumber))
        };

        /// <summary>
        /// Column-name to ordinal cache filled lazily by ToEntity on the first record and reused
        /// for every later record on this model instance; it assumes every query returns the same
        /// column layout, which holds because all queries here use SELECT *.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(64);

        /// <summary>
        /// Parameterless constructor left for derived types; it passes nothing to the base, so no
        /// connection or prefix is set.
        /// </summary>
        protected TrashInstanceModel()
        {
        }

        /// <summary>
        /// The connection and table-name prefix go straight to the base class, which builds the
        /// table name that GetPluralizedName returns.
        /// </summary>
        public TrashInstanceModel(IDbConnection dbConnection, string prefix)
            : base(dbConnection, prefix)
        {
        }

        /// <summary>
        /// Exposes the study/series/instance-number sort to the base class and to AllActive.
        /// </summary>
        protected override OrderBy[] DefaultOrderBys => _defaultOrderBys;

        /// <summary>
        /// Builds one TrashInstance from the current record. Each column goes through the same two
        /// steps: resolve its ordinal (only on first sight, via GetOrdinal, which fails if the
        /// column is absent), then read the value at that ordinal.
        /// </summary>
        protected override TrashInstance ToEntity(IDataRecord record)
        {
            // A null record gives a null entity rather than an exception, so callers of the
            // enumerators may meet null items only if the record source yields nulls.
            if (record == null)
                return null;

            var ob = new TrashInstance();
            // No, CreatedBy, the UID columns, FileSize, UpdatedAt and Method are read with the
            // plain typed getters and no null check, so those columns are expected to always hold
            // a value; the rest go through GetValueOrDefault.
            if (!_indexies.ContainsKey("No")) _indexies.Add("No", record.GetOrdinal("No"));
            ob.No = record.GetInt64(_indexies["No"]);
            if (!_indexies.ContainsKey("CreatedAt")) _indexies.Add("CreatedAt", record.GetOrdinal("CreatedAt"));
            // Every date read here goes through ToKindUtc, so all DateTime values on the entity
            // come out with the same kind, whatever the provider reports.
            ob.CreatedAt = record.GetDateTime(_indexies["CreatedAt"]).ToKindUtc();
            if (!_indexies.ContainsKey("CreatedBy")) _indexies.Add("CreatedBy", record.GetOrdinal("CreatedBy"));
            ob.CreatedBy = record.GetString(_indexies["CreatedBy"]);
            if (!_indexies.ContainsKey("RemovedAt")) _indexies.Add("RemovedAt", record.GetOrdinal("RemovedAt"));
            // RemovedAt and DeletedAt are read as nullable dates, so a row holding the marker date
            // 1800-01-01 comes back with that date, not null; only a database null gives null.
            ob.RemovedAt = record.GetValueOrDefault<DateTime?>(_indexies["RemovedAt"])?.ToKindUtc();
            if (ob.RemovedAt.HasValue) ob.RemovedAt = DateTimeExtensions.ToKindUtc(ob.RemovedAt);
            if (!_indexies.ContainsKey("RemovedBy")) _indexies.Add("RemovedBy", record.GetOrdinal("RemovedBy"));
            ob.RemovedBy = record.GetValueOrDefault<String>(_indexies["RemovedBy"]);
            if (!_indexies.ContainsKey("DeletedAt")) _indexies.Add("DeletedAt", record.GetOrdinal("DeletedAt"));
            ob.DeletedAt = record.GetValueOrDefault<DateTime?>(_indexies["DeletedAt"])?.ToKindUtc();
            if (ob.DeletedAt.HasValue) ob.DeletedAt = DateTimeExtensions.ToKindUtc(ob.DeletedAt);
            if (!_indexies.ContainsKey("TransferSyntaxUID")) _indexies.Add("TransferSyntaxUID", record.GetOrdinal("TransferSyntaxUID"));
            ob.TransferSyntaxUID = record.GetString(_indexies["TransferSyntaxUID"]);
            if (!_indexies.ContainsKey("SOPClassUID")) _indexies.Add("SOPClassUID", record.GetOrdinal("SOPClassUID"));
            ob.SOPClassUID = record.GetString(_indexies["SOPClassUID"]);
            if (!_indexies.ContainsKey("SOPInstanceUID")) _indexies.Add("SOPInstanceUID", record.GetOrdinal("SOPInstanceUID"));
            ob.SOPInstanceUID = record.GetString(_indexies["SOPInstanceUID"]);
            if (!_indexies.ContainsKey("SeriesInstanceUID")) _indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID"));
            ob.SeriesInstanceUID = record.GetString(_indexies["SeriesInstanceUID"]);
            if (!_indexies.ContainsKey("StudyInstanceUID")) _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            ob.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);
            if (!_indexies.ContainsKey("SpecificCharacterSet")) _indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet"));
            ob.SpecificCharacterSet = record.GetValueOrDefault<String>(_indexies["SpecificCharacterSet"]);
            if (!_indexies.ContainsKey("PatientID")) _indexies.Add("PatientID", record.GetOrdinal("PatientID"));
            ob.PatientID = record.GetValueOrDefault<String>(_indexies["PatientID"]);
            if (!_indexies.ContainsKey("PatientName")) _indexies.Add("PatientName", record.GetOrdinal("PatientName"));
            ob.PatientName = record.GetValueOrDefault<String>(_indexies["PatientName"]);
            if (!_indexies.ContainsKey("ReferringPhysicianName")) _indexies.Add("ReferringPhysicianName", record.GetOrdinal("ReferringPhysicianName"));
            ob.ReferringPhysicianName = record.GetValueOrDefault<String>(_indexies["ReferringPhysicianName"]);
            if (!_indexies.ContainsKey("PerformingPhysicianName")) _indexies.Add("PerformingPhysicianName", record.GetOrdinal("PerformingPhysicianName"));
            ob.PerformingPhysicianName = record.GetValueOrDefault<String>(_indexies["PerformingPhysicianName"]);
            if (!_indexies.ContainsKey("PatientComments")) _indexies.Add("PatientComments", record.GetOrdinal("PatientComments"));
            ob.PatientComments = record.GetValueOrDefault<String>(_indexies["PatientComments"]);
            if (!_indexies.ContainsKey("PatientBirthDate")) _indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate"));
            ob.PatientBirthDate = record.GetValueOrDefault<String>(_indexies["PatientBirthDate"]);
            if (!_indexies.ContainsKey("PatientSex")) _indexies.Add("PatientSex", record.GetOrdinal("PatientSex"));
            ob.PatientSex = record.GetValueOrDefault<String>(_indexies["PatientSex"]);
            if (!_indexies.ContainsKey("PatientAge")) _indexies.Add("PatientAge", record.GetOrdinal("PatientAge"));
            ob.PatientAge = record.GetValueOrDefault<String>(_indexies["PatientAge"]);
            if (!_indexies.ContainsKey("StudyDescription")) _indexies.Add("StudyDescription", record.GetOrdinal("StudyDescription"));
            ob.StudyDescription = record.GetValueOrDefault<String>(_indexies["StudyDescription"]);
            if (!_indexies.ContainsKey("StudyID")) _indexies.Add("StudyID", record.GetOrdinal("StudyID"));
            ob.StudyID = record.GetValueOrDefault<String>(_indexies["StudyID"]);
            if (!_indexies.ContainsKey("StudyDate")) _indexies.Add("StudyDate", record.GetOrdinal("StudyDate"));
            ob.StudyDate = record.GetValueOrDefault<String>(_indexies["StudyDate"]);
            if (!_indexies.ContainsKey("StudyTime")) _indexies.Add("StudyTime", record.GetOrdinal("StudyTime"));
            ob.StudyTime = record.GetValueOrDefault<String>(_indexies["StudyTime"]);
            if (!_indexies.ContainsKey("AccessionNumber")) _indexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber"));
            ob.AccessionNumber = record.GetValueOrDefault<String>(_indexies["AccessionNumber"]);
            if (!_indexies.ContainsKey("InstitutionName")) _indexies.Add("InstitutionName", record.GetOrdinal("InstitutionName"));
            ob.InstitutionName = record.GetValueOrDefault<String>(_indexies["InstitutionName"]);
            if (!_indexies.ContainsKey("SeriesNumber")) _indexies.Add("SeriesNumber", record.GetOrdinal("SeriesNumber"));
            ob.SeriesNumber = record.GetValueOrDefault<int?>(_indexies["SeriesNumber"]);
            if (!_indexies.ContainsKey("SeriesDate")) _indexies.Add("SeriesDate", record.GetOrdinal("SeriesDate"));
            ob.SeriesDate = record.GetValueOrDefault<String>(_indexies["SeriesDate"]);
            if (!_indexies.ContainsKey("SeriesTime")) _indexies.Add("SeriesTime", record.GetOrdinal("SeriesTime"));
            ob.SeriesTime = record.GetValueOrDefault<String>(_indexies["SeriesTime"]);
            if (!_indexies.ContainsKey("SeriesDescription")) _indexies.Add("SeriesDescription", record.GetOrdinal("SeriesDescription"));
            ob.SeriesDescription = record.GetValueOrDefault<String>(_indexies["SeriesDescription"]);
            if (!_indexies.ContainsKey("Modality")) _indexies.Add("Modality", record.GetOrdinal("Modality"));
            ob.Modality = record.GetValueOrDefault<String>(_indexies["Modality"]);
            // The column is spelled BodypartExamined in the table and in the cache key, while the
            // entity property is BodyPartExamined; renaming either string alone makes GetOrdinal
            // fail.
            if (!_indexies.ContainsKey("BodypartExamined")) _indexies.Add("BodypartExamined", record.GetOrdinal("BodypartExamined"));
            ob.BodyPartExamined = record.GetValueOrDefault<String>(_indexies["BodypartExamined"]);
            if (!_indexies.ContainsKey("ImageType")) _indexies.Add("ImageType", record.GetOrdinal("ImageType"));
            ob.ImageType = record.GetValueOrDefault<String>(_indexies["ImageType"]);
            if (!_indexies.ContainsKey("InstanceNumber")) _indexies.Add("InstanceNumber", record.GetOrdinal("InstanceNumber"));
            ob.InstanceNumber = record.GetValueOrDefault<int?>(_indexies["InstanceNumber"]);
            if (!_indexies.ContainsKey("PixelSpacing")) _indexies.Add("PixelSpacing", record.GetOrdinal("PixelSpacing"));
            ob.PixelSpacing = record.GetValueOrDefault<String>(_indexies["PixelSpacing"]);
            if (!_indexies.ContainsKey("PixelAspectRatio")) _indexies.Add("PixelAspectRatio", record.GetOrdinal("PixelAspectRatio"));
            ob.PixelAspectRatio = record.GetValueOrDefault<String>(_indexies["PixelAspectRatio"]);
            if (!_indexies.ContainsKey("SliceThickness")) _indexies.Add("SliceThickness", record.GetOrdinal("SliceThickness"));
            ob.SliceThickness = record.GetValueOrDefault<String>(_indexies["SliceThickness"]);
            if (!_indexies.ContainsKey("SpacingBetweenSlices")) _indexies.Add("SpacingBetweenSlices", record.GetOrdinal("SpacingBetweenSlices"));
            ob.SpacingBetweenSlices = record.GetValueOrDefault<String>(_indexies["SpacingBetweenSlices"]);
            if (!_indexies.ContainsKey("SliceLocation")) _indexies.Add("SliceLocation", record.GetOrdinal("SliceLocation"));
            ob.SliceLocation = record.GetValueOrDefault<String>(_indexies["SliceLocation"]);
            if (!_indexies.ContainsKey("PatientOrientation")) _indexies.Add("PatientOrientation", record.GetOrdinal("PatientOrientation"));
            ob.PatientOrientation = record.GetValueOrDefault<String>(_indexies["PatientOrientation"]);
            if (!_indexies.ContainsKey("ImagePositionPatient")) _indexies.Add("ImagePositionPatient", record.GetOrdinal("ImagePositionPatient"));
            ob.ImagePositionPatient = record.GetValueOrDefault<String>(_indexies["ImagePositionPatient"]);
            if (!_indexies.ContainsKey("ImageOrientationPatient")) _indexies.Add("ImageOrientationPatient", record.GetOrdinal("ImageOrientationPatient"));
            ob.ImageOrientationPatient = record.GetValueOrDefault<String>(_indexies["ImageOrientationPatient"]);
            if (!_indexies.ContainsKey("PhotometricInterpretation")) _indexies.Add("PhotometricInterpretation", record.GetOrdinal("PhotometricInterpretation"));
            ob.PhotometricInterpretation = record.GetValueOrDefault<String>(_indexies["PhotometricInterpretation"]);
            if (!_indexies.ContainsKey("Width")) _indexies.Add("Width", record.GetOrdinal("Width"));
            ob.Width = record.GetValueOrDefault<int?>(_indexies["Width"]);
            if (!_indexies.ContainsKey("Height")) _indexies.Add("Height", record.GetOrdinal("Height"));
            ob.Height = record.GetValueOrDefault<int?>(_indexies["Height"]);
            if (!_indexies.ContainsKey("RescaleIntercept")) _indexies.Add("RescaleIntercept", record.GetOrdinal("RescaleIntercept"));
            // RescaleIntercept is read as a nullable int while RescaleSlope below is a nullable
            // double, so the two columns carry different numeric types.
            ob.RescaleIntercept = record.GetValueOrDefault<int?>(_indexies["RescaleIntercept"]);
            if (!_indexies.ContainsKey("RescaleSlope")) _indexies.Add("RescaleSlope", record.GetOrdinal("RescaleSlope"));
            ob.RescaleSlope = record.GetValueOrDefault<double?>(_indexies["RescaleSlope"]);
            if (!_indexies.ContainsKey("RescaleType")) _indexies.Add("RescaleType", record.GetOrdinal("RescaleType"));
            ob.RescaleType = record.GetValueOrDefault<String>(_indexies["RescaleType"]);
            if (!_indexies.ContainsKey("WindowWidth")) _indexies.Add("WindowWidth", record.GetOrdinal("WindowWidth"));
            ob.WindowWidth = record.GetValueOrDefault<String>(_indexies["WindowWidth"]);
            if (!_indexies.ContainsKey("WindowCenter")) _indexies.Add("WindowCenter", record.GetOrdinal("WindowCenter"));
            ob.WindowCenter = record.GetValueOrDefault<String>(_indexies["WindowCenter"]);
            if (!_indexies.ContainsKey("SamplesPerPixel")) _indexies.Add("SamplesPerPixel", record.GetOrdinal("SamplesPerPixel"));
            ob.SamplesPerPixel = record.GetValueOrDefault<int?>(_indexies["SamplesPerPixel"]);
            if (!_indexies.ContainsKey("PlanarConfiguration")) _indexies.Add("PlanarConfiguration", record.GetOrdinal("PlanarConfiguration"));
            ob.PlanarConfiguration = record.GetValueOrDefault<int?>(_indexies["PlanarConfiguration"]);
            if (!_indexies.ContainsKey("BitsAllocated")) _indexies.Add("BitsAllocated", record.GetOrdinal("BitsAllocated"));
            ob.BitsAllocated = record.GetValueOrDefault<int?>(_indexies["BitsAllocated"]);
            if (!_indexies.ContainsKey("BitsStored")) _indexies.Add("BitsStored", record.GetOrdinal("BitsStored"));
            ob.BitsStored = record.GetValueOrDefault<int?>(_indexies["BitsStored"]);
            if (!_indexies.ContainsKey("HighBit")) _indexies.Add("HighBit", record.GetOrdinal("HighBit"));
            ob.HighBit = record.GetValueOrDefault<int?>(_indexies["HighBit"]);
            if (!_indexies.ContainsKey("PixelRepresentation")) _indexies.Add("PixelRepresentation", record.GetOrdinal("PixelRepresentation"));
            ob.PixelRepresentation = record.GetValueOrDefault<int?>(_indexies["PixelRepresentation"]);
            if (!_indexies.ContainsKey("PixelData")) _indexies.Add("PixelData", record.GetOrdinal("PixelData"));
            ob.PixelData = record.GetValueOrDefault<int?>(_indexies["PixelData"]);
            if (!_indexies.ContainsKey("LossyImageCompression")) _indexies.Add("LossyImageCompression", record.GetOrdinal("LossyImageCompression"));
            ob.LossyImageCompression = record.GetValueOrDefault<String>(_indexies["LossyImageCompression"]);
            if (!_indexies.ContainsKey("FileSize")) _indexies.Add("FileSize", record.GetOrdinal("FileSize"));
            ob.FileSize = record.GetInt64(_indexies["FileSize"]);
            if (!_indexies.ContainsKey("UpdatedAt")) _indexies.Add("UpdatedAt", record.GetOrdinal("UpdatedAt"));
            ob.UpdatedAt = record.GetDateTime(_indexies["UpdatedAt"]).ToKindUtc();
            if (!_indexies.ContainsKey("NumberOfFrames")) _indexies.Add("NumberOfFrames", record.GetOrdinal("NumberOfFrames"));
            // NumberOfFrames is read as a non-nullable int, unlike the other integer columns, so
            // the entity never receives null for it.
            ob.NumberOfFrames = record.GetValueOrDefault<int>(_indexies["NumberOfFrames"]);
            if (!_indexies.ContainsKey("AETitle")) _indexies.Add("AETitle", record.GetOrdinal("AETitle"));
            ob.AETitle = record.GetValueOrDefault<String>(_indexies["AETitle"]);
            if (!_indexies.ContainsKey("Method")) _indexies.Add("Method", record.GetOrdinal("Method"));
            ob.Method = record.GetInt32(_indexies["Method"]);
            if (!_indexies.ContainsKey("Uploader")) _indexies.Add("Uploader", record.GetOrdinal("Uploader"));
            ob.Uploader = record.GetValueOrDefault<String>(_indexies["Uploader"]);
            if (!_indexies.ContainsKey("VOILUT")) _indexies.Add("VOILUT", record.GetOrdinal("VOILUT"));
            ob.VOILUT = record.GetValueOrDefault<int?>(_indexies["VOILUT"]);
            if (!_indexies.ContainsKey("Institution")) _indexies.Add("Institution", record.GetOrdinal("Institution"));
            ob.Institution = record.GetValueOrDefault<int?>(_indexies["Institution"]);
            if (!_indexies.ContainsKey("FPS")) _indexies.Add("FPS", record.GetOrdinal("FPS"));
            ob.FPS = record.GetValueOrDefault<double?>(_indexies["FPS"]);

            return ob;
        }

        /// <summary>
        /// Returns the rows for one SOP instance UID whose DeletedAt is still the marker date,
        /// whatever their RemovedAt holds, so both active and removed-but-not-deleted rows match.
        /// Null or empty UIDs throw ArgumentNullException.
        /// </summary>
        public virtual IEnumerable<TrashInstance> FindJustRemove(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ArgumentNullException(nameof(uid));

            return DbExecute(cmd =>
            {
                // Only the table name is put into the SQL text; the UID and the date go in as
                // parameters.
                var sql = $"SELECT * FROM {GetPluralizedName()} WHERE SOPInstanceUID = @SOPInstanceUID AND DeletedAt=@DeletedAt";
                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("SOPInstanceUID", DbType.String, uid));
                // DeletedAt must equal 1800-01-01 exactly; any real deletion date excludes the
                // row.
                cmd.Parameters.Add(cmd.CreateParameter("DeletedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                // The records are handed to ToEntity through EnumerateRecords inside the DbExecute
                // callback, so the rows are turned into entities while the command set up here is
                // in use.
                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindJustRemove));
        }

        /// <summary>
        /// Lists rows that were removed but not yet deleted: RemovedAt differs from the marker date
        /// and DeletedAt still equals it. An empty or null account lists them for all users;
        /// otherwise only rows whose RemovedBy equals the account.
        /// </summary>
        public virtual IEnumerable<TrashInstance> FindAllJustDelete(string account = "")
        {
            // The default "" and an explicit null both take this unfiltered branch, since
            // IsNullOrEmpty is true for both.
            if (string.IsNullOrEmpty(account))
            {
                return DbExecute(cmd =>
                {
                    // Rows with a null RemovedAt do not match the <> test in SQL, so they fall out
                    // of both branches.
                    var sql = $"SELECT * FROM {GetPluralizedName()} WHERE RemovedAt <> @RemovedAt AND DeletedAt=@DeletedAt";
                    cmd.CommandText = sql;
                    cmd.Parameters.Add(cmd.CreateParameter("RemovedAt", DbType.DateTime, new DateTime(1800, 1, 1)));
                    cmd.Parameters.Add(cmd.CreateParameter("DeletedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                    return cmd.EnumerateRecords(ToEntity);
                }, nameof(FindAllJustDelete));
            }
            else
            {
                return DbExecute(cmd =>
                {
                    // Same filter as the unfiltered branch plus an exact RemovedBy match; the
                    // account text is passed as a parameter, not spliced into the SQL.
                    var sql = $"SELECT * FROM {GetPluralizedName()} WHERE RemovedAt <> @RemovedAt AND RemovedBy=@RemovedBy AND DeletedAt=@DeletedAt";
                    cmd.CommandText = sql;
                    cmd.Parameters.Add(cmd.CreateParameter("RemovedBy", DbType.String, account));
                    cmd.Parameters.Add(cmd.CreateParameter("RemovedAt", DbType.DateTime, new DateTime(1800, 1, 1)));
                    cmd.Parameters.Add(cmd.CreateParameter("DeletedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                    return cmd.EnumerateRecords(ToEntity);
                }, nameof(FindAllJustDelete));
            }
        }


        /// <summary>
        /// Returns every row whose RemovedAt is the marker date, sorted by the given OrderBy values
        /// or, when none are given, by the default study/series/instance-number sort.
        /// </summary>
        public virtual IEnumerable<TrashInstance> AllActive(params OrderBy[] orderBys)
        {
            var order = "";

            // A null array or an empty one both fall back to DefaultOrderBys; for example calling
            // AllActive() gives ORDER BY on StudyInstanceUID, SeriesInstanceUID and
            // InstanceNumber, in that order.
            if (orderBys != null && orderBys.Length > 0)
                order = " ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
            else
                order = " ORDER BY " + string.Join(",", DefaultOrderBys.Select(o => o.ToString()));

            return DbExecute(cmd =>
            {
                // The ORDER BY text is built from OrderBy.ToString and appended straight into the
                // SQL, while the date filter stays a parameter.
                var sql = $"SELECT * FROM {GetPluralizedName()} WHERE RemovedAt = @RemovedAt{order}";
                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("RemovedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                return cmd.EnumerateRecords(ToEntity);
            }, nameof(AllActive));
        }

        /// <summary>
        /// Active rows (RemovedAt at the marker date) for one SOP instance UID; the result is a
        /// sequence because the query puts no uniqueness rule on the UID. Null or empty UIDs throw.
        /// </summary>
        public virtual IEnumerable<TrashInstance> FindActive(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ArgumentNullException(nameof(uid));

            return DbExecute(cmd =>
            {
                var sql = $"SELECT * FROM {GetPluralizedName()} WHERE SOPInstanceUID = @SOPInstanceUID AND RemovedAt = @RemovedAt";
                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("SOPInstanceUID", DbType.String, uid));
                cmd.Parameters.Add(cmd.CreateParameter("RemovedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindActive));
        }

        /// <summary>
        /// Same active-row filter as FindActive, matched on SeriesInstanceUID so it yields every
        /// active instance of one series.
        /// </summary>
        public virtual IEnumerable<TrashInstance> FindActiveFromSeries(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ArgumentNullException(nameof(uid));

            return DbExecute(cmd =>
            {
                var sql = $"SELECT * FROM {GetPluralizedName()} WHERE SeriesInstanceUID = @SeriesInstanceUID AND RemovedAt = @RemovedAt";
                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("SeriesInstanceUID", DbType.String, uid));
                cmd.Parameters.Add(cmd.CreateParameter("RemovedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindActiveFromSeries));
        }

        /// <summary>
        /// Same active-row filter, matched on StudyInstanceUID so it yields every active instance
        /// of one study.
        /// </summary>
        public virtual IEnumerable<TrashInstance> FindActiveFromStudy(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ArgumentNullException(nameof(uid));

            return DbExecute(cmd =>
            {
                var sql = $"SELECT * FROM {GetPluralizedName()} WHERE StudyInstanceUID = @StudyInstanceUID AND RemovedAt = @RemovedAt";
                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("StudyInstanceUID", DbType.String, uid));
                cmd.Parameters.Add(cmd.CreateParameter("RemovedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                return cmd.EnumerateRecords(ToEntity);
            }, nameof(FindActiveFromStudy));
        }


        /// <summary>
        /// Sets CreatedAt on every active row of the given study in one UPDATE; rows already
        /// removed keep their old CreatedAt. Null or empty study UIDs throw.
        /// </summary>
        public virtual void UpdateActiveStudyCreatedAt(string uid, DateTime createdAt)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ArgumentNullException(nameof(uid));

            DbExecute(cmd =>
            {
                var sql = $"UPDATE {GetPluralizedName()} SET CreatedAt = @CreatedAt WHERE StudyInstanceUID = @StudyInstanceUID AND RemovedAt = @RemovedAt";

                cmd.CommandText = sql;
                // createdAt is written as passed, without the ToKindUtc step used when reading, so
                // the caller decides which time base is stored.
                cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, createdAt));
                cmd.Parameters.Add(cmd.CreateParameter("StudyInstanceUID", DbType.String, uid));
                cmd.Parameters.Add(cmd.CreateParameter("RemovedAt", DbType.DateTime, new DateTime(1800, 1, 1)));

                cmd.ExecuteNonQuery();

                // The lambda returns true only to give DbExecute a value; this method discards it
                // and reports no affected-row count.
                return true;
            }, nameof(UpdateActiveStudyCreatedAt));
        }

        /// <summary>
        /// Sets Institution on every row whose Uploader equals the account, regardless of RemovedAt
        /// or DeletedAt, so removed and deleted rows are relabelled too. Null or empty accounts
        /// throw.
        /// </summary>
        public virtual void UpdateInstitution(string account, int institution)
        {
            if (string.IsNullOrEmpty(account))
                throw new ArgumentNullException(nameof(account));

            DbExecute(cmd =>
            {
                var sql = $"UPDATE {GetPluralizedName()} SET Institution = @Institution WHERE Uploader = @Uploader";

                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("Uploader", DbType.String, account));
                cmd.Parameters.Add(cmd.CreateParameter("Institution", DbType.Int32, institution));
                cmd.ExecuteNonQuery();

                return true;
            }, nameof(UpdateInstitution));
        }


        /// <summary>
        /// Totals FileSize for rows created strictly before endDatetime; a row created exactly at
        /// endDatetime is excluded.
        /// </summary>
        public virtual long SumFileSize(DateTime endDatetime)
        {
            // A cutoff later than the current UTC time skips the date filter and sums the whole
            // table through the base Sum. DateTime comparison ignores Kind, so a local-time cutoff
            // is compared as if it were UTC. For example a cutoff one day ahead sums all rows,
            // while a cutoff one year back runs the filtered query below.
            if (endDatetime > DateTime.UtcNow)
                return Sum<long>("FileSize");

            return DbExecute(cmd =>
            {
                // Unlike the other queries, neither RemovedAt nor DeletedAt is checked, so removed
                // and deleted rows count toward the total.
                var sql = $"SELECT SUM(FileSize) FROM {GetPluralizedName()} WHERE CreatedAt < @CreatedAt";

                cmd.CommandText = sql;
                cmd.Parameters.Add(cmd.CreateParameter("CreatedAt", DbType.DateTime, endDatetime));

                var result = cmd.ExecuteScalar();
                // SUM over no matching rows gives a database null, which is returned as 0 so
                // callers always receive a number.
                if (result == null || result == DBNull.Value)
                    return 0L;

                return (long)result;
            }, nameof(SumFileSize));
        }
    }
}
