using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for browse, search and view studies.
    /// </summary>
    public partial class Model
    {
        /// <summary>
        /// The account of the web call being served; the favourite flags of studies are the
        /// ones this account set. Empty outside a web call.
        /// </summary>
        private string SignedAccountId => this.WebHandler?.SignedId ?? "";

        public void ConverToJpeg(BitmapSource src, Stream dst)
        {
            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            // The JPEG quality is fixed at 70 on the 1–100 scale; PNG output is lossless.
            encoder.QualityLevel = 70;
            encoder.Save(dst);
        }

        public void ConverToPng(BitmapSource src, Stream dst)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(dst);
        }

        public Task<Image[]> GetCoronalImages(string account, string id, string uid)
        {
            return this.GetMPRImages(account, id, uid, "c.");
        }

        public Task<Image[]> GetSagittalImages(string account, string id, string uid)
        {
            return this.GetMPRImages(account, id, uid, "s.");
        }

        /// <summary>
        /// Builds the planes of the series named by uid ("c.&lt;series&gt;" coronal, "s.&lt;series&gt;"
        /// sagittal) from the series' images of the view id. Plane i is kept in the view as
        /// "&lt;uid&gt;.&lt;i&gt;" (the SOPInstanceUID FindCoronal/SagittalInstancesFromSeries give it)
        /// with its pixels in the file "0" of its own folder, and the middle plane is the
        /// thumbnail of the MPR series.
        /// </summary>
        private async Task<Image[]> GetMPRImages(string account, string id, string uid, string prefix)
        {
            // Null means the view is unknown or one of its source images can't be loaded. An empty
            // array means the uid is not of this plane or the planes can't be built.
            ViewStatus status = this.FindViewStatus(id.ToLower());
            if (status == null)
            {
                return null;
            }
            // A uid of the other plane, such as "s." asked of the coronal call, yields no planes
            // rather than null.
            if (!uid.StartsWith(prefix))
            {
                return new Image[0];
            }
            // "c.1.2.3" names the source series "1.2.3".
            Instance[] instances = this.FindInstancesFromSeries(uid.Substring(prefix.Length));
            Image[] images = new Image[instances.Length];
            for (int i = 0; i < instances.Length; i++)
            {
                // Source images are loaded one at a time in series order, and a single missing
                // image abandons the whole build.
                images[i] = await this.GetImage(account, id, instances[i].SOPInstanceUID);
                if (images[i] == null)
                {
                    return null;
                }
            }
            MPRCreator creator = new MPRCreator(images);
            bool coronal = prefix == "c.";
            // When the creator isn't ready, nothing is written to disk or to the view.
            if (!(coronal ? creator.ReadyCoronal() : creator.ReadySagittal()))
            {
                return new Image[0];
            }
            // Middle plane, zero-based: 5 planes give ceil(2.5) - 1 = 2, 4 planes give ceil(2) - 1
            // = 1, and 1 plane gives 0. With no planes the value would be -1, so it is clamped to
            // 0; the loop then never runs and no thumbnail is written.
            int half = Math.Max(0, (int)Math.Ceiling((double)creator.Results.Length / 2) - 1);
            // Each plane writes only its own folder and file, so the planes can be built in
            // parallel. Only the middle plane touches the thumbnail.
            Parallel.For(0, creator.Results.Length, CALVATIA.DICOM3.Imaging.Util.ParallelOptions, s =>
            {
                string folder = Path.Combine(this.GetTempFolder(), id, uid + "." + s);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                byte[] bytes = coronal ? creator.DecodeCoronalFrame(s) : creator.DecodeSagittalFrame(s);
                Image image = creator.Results[s];
                // Plane s of "c.1.2.3" becomes "c.1.2.3.s". That name is both its key in the view
                // and its folder name.
                image.SOPInstanceUID = uid + "." + s;
                image.TempFolder = folder;
                string file = Path.Combine(folder, "0");
                // A plane file already on disk is kept. A later build reuses the first pixels
                // written and only registers the image again.
                if (!File.Exists(file))
                {
                    File.WriteAllBytes(file, bytes);
                }
                // TryAdd leaves an image already registered under this uid in place.
                status.Images.TryAdd(image.SOPInstanceUID, image);
                if (s == half)
                {
                    // The thumbnail is kept per account under the series uid, while the plane
                    // files are kept per view id. GetSeriesImage reads this exact path.
                    string thumbFolder = Path.Combine(this.GetTempFolder(), account, uid);
                    string thumb = Path.Combine(thumbFolder, "Thumbnail.jpg");
                    if (!File.Exists(thumb))
                    {
                        Directory.CreateDirectory(thumbFolder);
                        this.SaveThumbnail(image, bytes, thumb);
                    }
                }
            });
            // These are the same objects the loop gave a SOPInstanceUID and TempFolder.
            return creator.Results;
        }

        public async Task<bool> GetInstanceImage(string account, Instance instance, Stream output)
        {
            string folder = Path.Combine(this.GetTempFolder(), account, instance.SOPInstanceUID);
            string thumb = Path.Combine(folder, "Thumbnail.jpg");
            if (!File.Exists(thumb))
            {
                // The path returned may differ from the one asked for or be empty, and
                // CopyThumbnail then returns false.
                thumb = this.CreateThumbnail(instance, folder, thumb);
            }
            return this.CopyThumbnail(thumb, output);
        }

        /// <summary>
        /// A series uid "m..&lt;SOPInstanceUID&gt;" is one multi-frame instance shown as a series;
        /// "c." and "s." series are the MPR planes, whose thumbnail GetCoronalImages and
        /// GetSagittalImages write.
        /// </summary>
        public async Task<bool> GetSeriesImage(string account, Series series, Stream output)
        {
            string uid = series.SeriesInstanceUID;
            if (uid.StartsWith("m.."))
            {
                // "m..1.2.3" names the instance "1.2.3".
                Instance instance = this.FindInstance(uid.Substring(3));
                // An unknown instance gives false and writes nothing to output.
                return instance != null && await this.GetInstanceImage(account, instance, output);
            }
            if (uid.StartsWith("c.") || uid.StartsWith("s."))
            {
                // This file exists only after GetCoronalImages or GetSagittalImages has run for
                // this account; until then the result is false.
                return this.CopyThumbnail(Path.Combine(this.GetTempFolder(), account, uid, "Thumbnail.jpg"), output);
            }
            return this.CopyThumbnail(this.GetSeriesImage(account, uid), output);
        }

        private bool CopyThumbnail(string thumb, Stream output)
        {
            // False always means nothing was written to output.
            if (string.IsNullOrEmpty(thumb) || !File.Exists(thumb))
            {
                return false;
            }
            // FileShare.Read lets other requests read the same thumbnail at the same time.
            using (FileStream input = new FileStream(thumb, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                input.CopyTo(output);
            }
            return true;
        }

        /// <summary>
        /// The age in whole years on the study date; -1 when either date is not a date.
        /// </summary>
        public int GetPatientAge(string studyDate, string patientBirthDate)
        {
            Date study, birth;
            if (!Date.TryParse(studyDate, out study) || !Date.TryParse(patientBirthDate, out birth))
            {
                return -1;
            }
            int age = int.Parse(study.Year) - int.Parse(birth.Year);
            // Month and day are compared as text, so this relies on Date giving them at fixed
            // width. If the study's month-day "0315" is before the birth's "0316", the birthday
            // has not come yet and the year difference drops by one.
            if (string.CompareOrdinal(study.Month + study.Day, birth.Month + birth.Day) < 0)
            {
                age--;
            }
            return age;
        }

        /// <summary>
        /// A zone that Culture.TimeZone names converts by its offset; any other (or none) by the
        /// server's own zone.
        /// </summary>
        public System.DateTime ToLocalDateTime(System.DateTime utc, string timeZone)
        {
            TimeSpan? offset = GetTimeZoneOffset(timeZone);
            if (offset == null)
            {
                return utc.ToKindUtc().ToLocalTime();
            }
            // The ticks are read as UTC and the zone's offset is added. For example, 15:00 at
            // -05:00 gives 10:00. The Kind is Local, though the clock is the named zone's, not the
            // server's.
            return new DateTime(utc.Ticks, DateTimeKind.Local).Add(offset.Value);
        }

        public System.DateTime ToUTCDateTime(System.DateTime local, string timeZone)
        {
            TimeSpan? offset = GetTimeZoneOffset(timeZone);
            if (offset == null)
            {
                // The input's Kind is ignored, and its ticks are read as the server's local time.
                return new DateTime(local.Ticks, DateTimeKind.Local).ToUniversalTime();
            }
            // The reverse of ToLocalDateTime: 10:00 at -05:00 gives 15:00 UTC.
            return new DateTime(local.Ticks, DateTimeKind.Utc).Subtract(offset.Value);
        }

        private static TimeSpan? GetTimeZoneOffset(string timeZone)
        {
            // Null, empty or unlisted zone names all fall back to the server's zone.
            if (string.IsNullOrEmpty(timeZone) || !Culture.TimeZone.ContainsKey(timeZone))
            {
                return null;
            }
            TimeOffset offset = TimeOffset.Parse(Culture.TimeZone[timeZone]);
            TimeSpan span = new TimeSpan(offset.Hour, offset.Minute, 0);
            // Hour and Minute are taken as magnitudes, and the sign is applied to the whole span.
            // A minus offset of 3 and 30 gives -03:30, not the -02:30 that new TimeSpan(-3, 30, 0)
            // would give.
            return offset.Sign == Sign.Minus ? span.Negate() : span;
        }

        /// <summary>
        /// The site's time zone from the Status row; empty when none is set, which QueryCreator
        /// takes as the server's own clock.
        /// </summary>
        public string GetTimeZone()
        {
            // A status without a zone gives "", never null.
            return this.FindDataStatus().TimeZone ?? "";
        }

        #region Favorites

        public int AddFavorite(Favorite favorite)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (FavoriteModel model = new FavoriteModel(connection, null))
            {
                return model.AddAutoKeyEntity(favorite);
            }
        }

        public bool DeleteFavorite(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (FavoriteModel model = new FavoriteModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        public Favorite FindFavorite(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (FavoriteModel model = new FavoriteModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public Favorite[] FindFavoritesFromAccount(string id, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (FavoriteModel model = new FavoriteModel(connection, null))
            {
                return model.FindAll("Account", id, orderBys).ToArray();
            }
        }

        /// <summary>
        /// Marks or unmarks the study as a favourite of the signed-in account.
        /// </summary>
        private void SetFavorite(string uid, bool favorite)
        {
            string account = this.SignedAccountId;
            // Outside a web call there is no account, and the flag is left unchanged.
            if (string.IsNullOrEmpty(account))
            {
                return;
            }
            // All of the account's favourites are loaded and then filtered by study here.
            Favorite[] favorites = this.FindFavoritesFromAccount(account).Where(f => f.StudyInstanceUID == uid).ToArray();
            // A study already marked is not added again.
            if (favorite && favorites.Length == 0)
            {
                this.AddFavorite(new Favorite { StudyInstanceUID = uid, Account = account, CreatedAt = DateTime.UtcNow });
            }
            if (!favorite)
            {
                // Unmarking removes every row of the study, duplicates included.
                foreach (var item in favorites)
                {
                    this.DeleteFavorite(item.No);
                }
            }
        }

        public QueryBase GetExistsFavoriteSubQueryText(bool favorite, string account)
        {
            // The third argument is true when favorite is false, so the same subquery selects the
            // studies the account has not marked.
            return new InSubTextQuery("StudyInstanceUID", "(SELECT f.StudyInstanceUID FROM Favorites f WHERE f.Account = @FavoriteAccount9998)", !favorite,
                new QueryParameter("FavoriteAccount9998", DbType.String, account ?? ""));
        }

        #endregion

        #region Shares (filters only; the share records are model-shares')

        /// <summary>
        /// The StudyInstanceUIDs of unexpired study shares, and of the studies of unexpired
        /// patient shares whose Modalities is empty or names the modality of one of the study's
        /// series (as StudyModel's IsShared column); {0} adds conditions on the share (alias s).
        /// </summary>
        private const string SharedStudies = "(SELECT s.StudyInstanceUID FROM ShareStudies s WHERE s.ExpiresAt >= @ShareExpiresAt9998{0})";
        private const string SharedPatientStudies = "(SELECT b1.StudyInstanceUID FROM Series b1 INNER JOIN SharePatients s ON b1.PatientID = s.PatientID WHERE s.ExpiresAt >= @ShareExpiresAt9998 AND (s.Modalities IS NULL OR s.Modalities LIKE '%' + b1.Modality + '%'){0})";

        public QueryBase GetExistsSharedSubQueryText(bool shared)
        {
            // One timestamp serves both subqueries, so expiry is judged at the same instant in
            // each.
            var now = new QueryParameter("ShareExpiresAt9998", DbType.DateTime, DateTime.UtcNow);
            var study = new InSubTextQuery("StudyInstanceUID", string.Format(SharedStudies, ""), !shared, now);
            var patient = new InSubTextQuery("StudyInstanceUID", string.Format(SharedPatientStudies, ""), !shared, now);
            if (shared)
            {
                return new OrQuery(study, patient);
            }
            // With shared false, both negated conditions must hold: an unshared study is in
            // neither the study-share nor the patient-share list.
            return new AndQuery(study, patient);
        }

        /// <summary>
        /// The studies shared to the account, its role or its institution, and (for a guest)
        /// those shared through the access key.
        /// </summary>
        public QueryBase[] GetShareInSubQueryText(string account, int role, int institution, string accessKey)
        {
            var now = new QueryParameter("ShareExpiresAt9998", DbType.DateTime, DateTime.UtcNow);
            var to = new[]
            {
                now,
                new QueryParameter("ShareAccount9998", DbType.String, account ?? ""),
                new QueryParameter("ShareRole9998", DbType.Int32, role),
                new QueryParameter("ShareInstitution9998", DbType.Int32, institution),
            };
            // Any one of account, role or institution is enough for the share to count.
            string toText = " AND (s.Account = @ShareAccount9998 OR s.Role = @ShareRole9998 OR s.Institution = @ShareInstitution9998)";
            var queries = new List<QueryBase>
            {
                new InSubTextQuery("StudyInstanceUID", string.Format(SharedStudies, toText), false, to),
                new InSubTextQuery("StudyInstanceUID", string.Format(SharedPatientStudies, toText), false, to),
            };
            // Access-key shares are matched on the key alone, not on the account. They are added
            // only when a key is given.
            if (!string.IsNullOrEmpty(accessKey))
            {
                var key = new[] { now, new QueryParameter("ShareAccessKey9998", DbType.String, accessKey) };
                string keyText = " AND s.AccessKey = @ShareAccessKey9998";
                queries.Add(new InSubTextQuery("StudyInstanceUID", string.Format(SharedStudies, keyText), false, key));
                queries.Add(new InSubTextQuery("StudyInstanceUID", string.Format(SharedPatientStudies, keyText), false, key));
            }
            // Two queries, or four with an access key.
            return queries.ToArray();
        }

        #endregion

        #region Lists

        public string[] AllAETitlesInStudy()
        {
            return this.AllInStudy("AETitle");
        }

        public string[] AllInstitutionNamesInStudy()
        {
            return this.AllInStudy("InstitutionName");
        }

        public string[] AllPerformingPhysicianNamesInStudy()
        {
            return this.AllInStudy("PerformingPhysicianName");
        }

        public string[] AllReferringPhysicianNamesInStudy()
        {
            return this.AllInStudy("ReferringPhysicianName");
        }

        /// <summary>
        /// inStudy: the BodyPartsInStudy values of the studies (as Studies.Search matches them);
        /// otherwise the body parts examined of the series.
        /// </summary>
        public string[] AllBodyParts(bool inStudy)
        {
            if (inStudy)
            {
                return this.AllInStudy("BodyPartsInStudy");
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (SeriesModel model = new SeriesModel(connection, null))
            {
                // Empty and null body parts are dropped.
                return model.GroupBy<string>("BodyPartExamined").Where(v => !string.IsNullOrEmpty(v)).ToArray();
            }
        }

        /// <summary>
        /// The distinct non-empty values of one Studies column, in order.
        /// </summary>
        private string[] AllInStudy(string column)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null))
            {
                // Null and empty values are dropped.
                return model.GroupBy<string>(column).Where(v => !string.IsNullOrEmpty(v)).ToArray();
            }
        }

        #endregion

        #region Patient informations

        public int AddPatientInformation(PatientInformation info)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientInformationModel model = new PatientInformationModel(connection, null))
            {
                return model.AddAutoKeyEntity(info);
            }
        }

        /// <summary>
        /// Records each patient's names, birth dates, sexes and comments as the stored studies
        /// hold them, skipping those already recorded for the patient.
        /// </summary>
        public void CreatePatientInformations()
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel studyModel = new StudyModel(connection, null))
            using (PatientInformationModel model = new PatientInformationModel(connection, null))
            {
                // The studies are read in full before any row is added on the same connection.
                foreach (var study in studyModel.All().ToArray())
                {
                    string key = study.PatientName + study.PatientBirthDate + study.PatientSex + study.PatientComments;
                    // Rows are re-read for each study, so rows added earlier in this run count.
                    // Two studies of one patient with the same details add one row.
                    // SpecificCharacterSet is not part of the match.
                    if (model.FindFromID(study.PatientID).Any(i => i.PatientName + i.PatientBirthDate + i.PatientSex + i.PatientComments == key))
                    {
                        continue;
                    }
                    model.AddAutoKeyEntity(new PatientInformation
                    {
                        PatientID = study.PatientID,
                        PatientName = study.PatientName,
                        PatientBirthDate = study.PatientBirthDate,
                        PatientSex = study.PatientSex,
                        PatientComments = study.PatientComments,
                        SpecificCharacterSet = study.SpecificCharacterSet,
                        UpdatedAt = DateTime.UtcNow
                    });
                }
            }
        }

        public bool DeletePatientInformation(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientInformationModel model = new PatientInformationModel(connection, null))
            {
                return model.Delete(no);
            }
        }

        public PatientInformation FindPatientInformation(int no)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientInformationModel model = new PatientInformationModel(connection, null))
            {
                return model.Find(no);
            }
        }

        public PatientInformation[] FindPatientInformationsFromID(string id)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientInformationModel model = new PatientInformationModel(connection, null))
            {
                return model.FindFromID(id).ToArray();
            }
        }

        public SearchedItems<PatientInformation> SearchPatientInformations(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientInformationModel model = new PatientInformationModel(connection, null))
            {
                return model.Search(offset, limit, query, orderBys);
            }
        }

        public bool UpdatePatientInformation(PatientInformation info)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (PatientInformationModel model = new PatientInformationModel(connection, null))
            {
                return model.Update(info);
            }
        }

        #endregion

        #region Studies

        public Study[] FindStudiesFromPatientIDQuery(QueryBase query, params OrderBy[] orderBys)
        {
            // The signed account decides the favourite flags. Outside a web call it is empty.
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null, this.SignedAccountId))
            {
                return model.FindAll(query, orderBys).ToArray();
            }
        }

        /// <summary>
        /// The patient with its studies, their series and instances. notIncludeFavorite leaves
        /// the studies' favourite flags unset.
        /// </summary>
        public PatientTreeItem FindTreeFromPatientID(string id, bool notIncludeFavorite, params OrderBy[] orderBys)
        {
            // An unknown patient returns null before any connection is opened.
            Patient patient = this.FindPatient(id);
            if (patient == null)
            {
                return null;
            }
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel studyModel = notIncludeFavorite ? new StudyModel(connection, null) : new StudyModel(connection, null, this.SignedAccountId))
            using (SeriesModel seriesModel = new SeriesModel(connection, null))
            using (InstanceModel instanceModel = new InstanceModel(connection, null))
            {
                // Instances come grouped by study uid, then series uid. A study or series missing
                // from the grouping gets no instances.
                var tree = instanceModel.FindTree(id);
                var studies = studyModel.FindAll("PatientID", id, orderBys).ToArray();
                return new PatientTreeItem
                {
                    Patient = patient,
                    Studies = studies.Select(study => new StudyTreeItem
                    {
                        Study = study,
                        Series = seriesModel.FindAll("StudyInstanceUID", study.StudyInstanceUID).ToArray().Select(series => new SeriesTreeItem
                        {
                            Series = series,
                            Instances = (tree.ContainsKey(study.StudyInstanceUID) && tree[study.StudyInstanceUID].ContainsKey(series.SeriesInstanceUID) ? tree[study.StudyInstanceUID][series.SeriesInstanceUID] : new List<Instance>())
                                .OrderBy(i => i.InstanceNumber ?? 0)
                                .Select(i => new InstanceTreeItem
                                {
                                    StudyInstanceUID = i.StudyInstanceUID,
                                    SeriesInstanceUID = i.SeriesInstanceUID,
                                    SOPInstanceUID = i.SOPInstanceUID,
                                    PatientID = i.PatientID,
                                    PatientName = i.PatientName,
                                    InstanceNumber = i.InstanceNumber,
                                    NumberOfFrames = i.NumberOfFrames
                                }).ToArray()
                        }).ToArray()
                    }).ToArray()
                };
            }
        }

        public SearchedItems<Study> SearchStudiesFromInstances(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null, this.SignedAccountId))
            {
                return model.SearchFromInstances(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        public SearchedItems<Study> SearchStudiesFromStudies(int offset, int limit, QueryBase query, bool? isShared, bool? favorite, params OrderBy[] orderBys)
        {
            using (IDbConnection connection = DBManager.Instance.GetDICOMDbConnection())
            using (StudyModel model = new StudyModel(connection, null, this.SignedAccountId))
            {
                return model.SearchFromStudies(offset, limit, query, orderBys, isShared, favorite);
            }
        }

        #endregion
    }
}
