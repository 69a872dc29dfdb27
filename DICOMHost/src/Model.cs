/*
 * Serves a host's data and imaging requests from a single directory index held in DIR, with one
 * in-memory guest account in place of user accounts. Query methods turn index records into entity
 * objects and return empty or null results while DIR is unset. Image requests go through a view:
 * View or RefreshView registers a ViewStatus in the shared ViewStatuses map, and GetImage loads,
 * decodes and caches images in that view's Images map while writing decoded frames below the
 * folder from GetTempFolder. Coronal and sagittal reconstructions use series and instance UIDs
 * prefixed with "c." or "s.", and GetImage, GetSeriesImage and the MPR methods use that prefix to
 * route requests to the reconstruction code. The other members cover thumbnails, metadata listing,
 * network ping and echo, starting helper programs, and fixed answers for the remaining interface
 * members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using CALVATIA.DSP;
using CALVATIA.DSP.Net;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;
using Imaging = CALVATIA.DICOM3.Imaging;
using Entities = CALVATIA.DSP.Entities;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using Ping = System.Net.NetworkInformation.Ping;

namespace DICOMHost
{
    public partial class Model : IApiHandler, IDBHandler, IImporter
    {
        /// <summary>
        /// Shared by every Model instance and keyed by view id. Ids made by GetTempId are
        /// lowercase. GetImage, GetCoronalImages, GetSagittalImages and SaveTempFile lower the id
        /// before lookup, while FindViewStatus and RefreshView use it as given. Each ViewStatus's
        /// Images map caches decoded images by SOP instance UID or by a reconstructed UID such as
        /// "c.&lt;series&gt;.&lt;index&gt;".
        /// </summary>
        public static ConcurrentDictionary<string, ViewStatus> ViewStatuses = new ConcurrentDictionary<string, ViewStatus>();

        /// <summary>
        /// The one account this model knows. It is created in the constructor, and only its Name
        /// and Settings can change, through UpdateAccount. Its Id also names the folder returned by
        /// GetTempFolder.
        /// </summary>
        private Account SignedAccount;

        /// <summary>
        /// Creates the fixed guest account with authority 0 and empty settings. The public
        /// constructor chains here, so SignedAccount is set before StartupPath.
        /// </summary>
        protected Model()
        {
            SignedAccount = new Account("sonicdicom_media_guest") { Authority = 0, Name = "sonicdicom_media_guest", Settings = "" };
        }

        /// <summary>
        /// startupPath is the base of the "option" folder used by ExecuteOtherProcess and
        /// ExistsOtherProcess, and GetStartupPath returns it.
        /// </summary>
        public Model(string startupPath) : this()
        {
            StartupPath = startupPath;
        }

        private string StartupPath { get; }

        public Account[] AllAccounts(params OrderBy[] orderBys)
        {
            return new[] { SignedAccount };
        }
        /// <summary>
        /// The Id match ignores case, so "ABC" finds an account whose Id is "abc", and a null id
        /// finds nothing. The result is a new Account with the same Id, Name and Settings, so
        /// changes to the result do not reach SignedAccount.
        /// </summary>
        public Account FindAccount(string id)
        {
            if (SignedAccount.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return new Account(SignedAccount.Id) { Authority = 0, Name = SignedAccount.Name, Settings = SignedAccount.Settings };
            }

            return null;
        }
        /// <summary>
        /// Accepts only a change of Name and Settings for the guest account. A non-null password,
        /// an authority other than 0, or a different Id (compared ignoring case) returns false and
        /// changes nothing. The Id and Authority of SignedAccount are never changed here.
        /// </summary>
        public bool UpdateAccount(Account account, string password)
        {
            if (password != null)
            {
                return false;
            }

            if (account.Authority != 0)
            {
                return false;
            }

            if (!SignedAccount.Id.Equals(account.Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            SignedAccount.Name = account.Name;
            SignedAccount.Settings = account.Settings;

            return true;
        }

        /// <summary>
        /// Pages over DIR.Patients in index order. The third argument is the full patient count and
        /// the last is the number returned. For example, 25 patients with offset 20 and limit 10
        /// give 5 items and a total of 25, and an offset past the end gives an empty page. With no
        /// DIR the page is empty and its total is 0.
        /// </summary>
        public SearchedItems<Entities.Patient> AllPatients(int offset, int limit, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new SearchedItems<Entities.Patient>(new Entities.Patient[0], 0, offset, 0);
            }

            var items = DIR.Patients.Skip(offset).Take(limit).Select(s => s.ToPatient()).ToArray();

            return new SearchedItems<Entities.Patient>(items, DIR.Patients.Length, offset, items.Length);
        }
        public Entities.Patient FindPatient(string id)
        {
            if (DIR == null)
            {
                return null;
            }

            return DIR.GetPatient(id).ToPatient();
        }
        /// <summary>
        /// Returns null when there is no DIR or no study with this UID. Otherwise the study is
        /// converted together with all of its series from the index.
        /// </summary>
        public Entities.Study FindStudy(string uid)
        {
            if (DIR == null)
            {
                return null;
            }

            var study = DIR.GetStudy(uid);
            if (study == null)
            {
                return null;
            }

            var series = DIR.GetSeriesFromStudy(study.StudyInstanceUID).ToArray();

            return study.ToStudy(series);
        }
        /// <summary>
        /// Sorts studies newest first by StudyDate, then by StudyTime within a date, before paging,
        /// so offset and limit apply to that order. Each returned study carries its series, looked
        /// up per item, and the total is the full study count.
        /// </summary>
        public SearchedItems<Entities.Study> AllStudies(int offset, int limit, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new SearchedItems<Entities.Study>(new Entities.Study[0], 0, offset, 0);
            }

            var items =
                DIR.Studies.OrderByDescending(s => s.StudyDate)
                    .ThenByDescending(s => s.StudyTime)
                    .Skip(offset)
                    .Take(limit)
                    .Select(s => s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray()))
                    .ToArray();

            return new SearchedItems<Entities.Study>(items, DIR.Studies.Length, offset, items.Length);
        }
        /// <summary>
        /// Matches studies whose AccessionNumber equals number, ignoring case. When number is null
        /// or empty it matches studies that have no accession number, so an empty query returns
        /// those studies rather than nothing. Results are newest first by StudyDate and StudyTime
        /// and include their series.
        /// </summary>
        public Entities.Study[] FindStudiesFromAccessionNumber(string number, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new Entities.Study[0];
            }

            return
                DIR.Studies.Where(s => (string.IsNullOrEmpty(s.AccessionNumber) && string.IsNullOrEmpty(number)) ||
                    (!string.IsNullOrEmpty(s.AccessionNumber) &&
                    s.AccessionNumber.Equals(number, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(s => s.StudyDate)
                    .ThenByDescending(s => s.StudyTime)
                    .Select(s => s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray())).ToArray();
        }
        /// <summary>
        /// Uses the same matching rule as FindStudiesFromAccessionNumber, applied to the patient ID
        /// of each study's DIRPatient. Case is ignored, and a null or empty id selects studies
        /// whose patient has no ID.
        /// </summary>
        public Entities.Study[] FindStudiesFromPatientID(string id, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new Entities.Study[0];
            }

            return
                DIR.Studies.Where(
                    s =>
                        (string.IsNullOrEmpty(s.DIRPatient.PatientID) && string.IsNullOrEmpty(id)) ||
                        (!string.IsNullOrEmpty(s.DIRPatient.PatientID) &&
                            s.DIRPatient.PatientID.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(s => s.StudyDate)
                    .ThenByDescending(s => s.StudyTime)
                    .Select(s => s.ToStudy(DIR.GetSeriesFromStudy(s.StudyInstanceUID).ToArray())).ToArray();
        }

        public SearchedItems<Entities.Patient> SearchPatients(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new SearchedItems<Entities.Patient>(new Entities.Patient[0], 0, offset, 0);
            }

            return null;
        }
        public SearchedItems<Entities.Study> SearchStudies(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new SearchedItems<Entities.Study>(new Entities.Study[0], 0, offset, 0);
            }

            return null;
        }

        /// <summary>
        /// Looks up the series by UID and converts it. FindCoronalSeries and FindSagittalSeries
        /// then change fields on the entity returned here.
        /// </summary>
        public Entities.Series FindSeries(string uid)
        {
            if (DIR == null)
            {
                return null;
            }

            return DIR.GetSeries(uid).ToSeries();
        }
        /// <summary>
        /// Orders a study's series by SeriesDate, then SeriesTime, then SeriesNumber read as an
        /// integer. Within one date and time, series 2 therefore comes before series 10, which a
        /// text comparison would reverse.
        /// </summary>
        public Entities.Series[] FindSeriesFromStudy(string uid, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new Entities.Series[0];
            }

            return
                DIR.GetSeriesFromStudy(uid)
                    .OrderBy(s => s.SeriesDate)
                    .ThenBy(s => s.SeriesTime)
                    .ThenBy(s => s.SeriesNumber.ToInt32())
                    .Select(s => s.ToSeries())
                    .ToArray();
        }

        /// <summary>
        /// Returns null unless the image, its series and its study are all in the index. The
        /// instance is built from all three records.
        /// </summary>
        public Entities.Instance FindInstance(string uid)
        {
            if (DIR == null)
            {
                return null;
            }

            var image = DIR.GetImage(uid);
            if (image == null)
            {
                return null;
            }

            var series = DIR.GetSeries(image.SeriesInstanceUID);
            if (series == null)
            {
                return null;
            }

            var study = DIR.GetStudy(image.StudyInstanceUID);
            if (study == null)
            {
                return null;
            }

            return image.ToInstance(study, series);
        }
        /// <summary>
        /// Returns the instances of one series sorted by InstanceNumber read as an integer.
        /// </summary>
        public Entities.Instance[] FindInstancesFromSeries(string uid, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new Entities.Instance[0];
            }

            var images = DIR.GetImageFromSeries(uid).ToArray();
            // There are two kinds of empty result. No DIR gives an empty array, but a series with
            // no images, or a missing series or study record, gives null. Callers therefore check
            // both for null and for length 0.
            if (images == null || images.Length == 0)
            {
                return null;
            }

            // The series and study are read once, from the first image, and applied to every
            // instance, so all images of the series are taken to share them.
            var series = DIR.GetSeries(images[0].SeriesInstanceUID);
            if (series == null)
            {
                return null;
            }

            var study = DIR.GetStudy(images[0].StudyInstanceUID);
            if (study == null)
            {
                return null;
            }

            return images.OrderBy(s => s.InstanceNumber.ToInt32()).Select(s => s.ToInstance(study, series)).ToArray();
        }
        /// <summary>
        /// Collects instances series by series in index order, without sorting. A missing study
        /// gives null, while a study with no series gives an empty array.
        /// </summary>
        public Entities.Instance[] FindInstancesFromStudy(string uid, params OrderBy[] orderBys)
        {
            if (DIR == null)
            {
                return new Entities.Instance[0];
            }

            var study = DIR.GetStudy(uid);
            if (study == null)
            {
                return null;
            }

            var instances = new List<Entities.Instance>();
            foreach (var series in DIR.GetSeriesFromStudy(uid))
            {
                foreach (var image in DIR.GetImageFromSeries(series.SeriesInstanceUID))
                {
                    instances.Add(image.ToInstance(study, series));
                }
            }

            return instances.ToArray();
        }

        /// <summary>
        /// Builds the coronal reconstruction of a plain series UID (without the "c." prefix) for
        /// view id. Source images are loaded through GetImage, so they come from, and are added to,
        /// the view's cache. If any one of them cannot be loaded, the whole build returns null.
        /// Each slice's decoded pixels are written once to a per-slice cache folder. The middle
        /// slice also becomes the thumbnail that GetSeriesImage serves for "c." series.
        /// </summary>
        private async Task<Imaging.Image[]> CreateCoronalImages(string account, string id, string uid)
        {
            var folder = Path.Combine(GetTempFolder(), id);

            var instances = FindInstancesFromSeries(uid);
            var images = new Imaging.Image[instances.Length];
            // Images reach the reconstruction in the order FindInstancesFromSeries sorted them, by
            // InstanceNumber, and are loaded one at a time.
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = await GetImage(account, id, instances[i].SOPInstanceUID);
                if (images[i] == null)
                {
                    return null;
                }
            }

            // ReadyCoronal must succeed before DecodeCoronalFrame or Results are used. A failure
            // raises an exception instead of returning null.
            var creator = new Imaging.MPRCreator(images);
            if (!creator.ReadyCoronal())
            {
                throw new Exception("MPRCreator.Ready");
            }

            // Index of the middle slice, whose image becomes the thumbnail. A height of 512 gives
            // ceil(256) - 1 = 255, and a height of 5 gives ceil(2.5) - 1 = 2. Math.Max keeps a
            // height of 0 at index 0 instead of -1.
            var harfIndex = Math.Max(0, (int)Math.Ceiling((double)creator.Images[0].Height / 2) - 1);

            // Runs one iteration per coronal slice, and the slice count is the height of the first
            // source image. Each iteration owns its folder "c.<uid>.<s>" under the view folder, so
            // no two iterations write the same slice file.
            Parallel.For(0, creator.Images[0].Height, Util.ParallelOptions, (s) =>
            {
                var cacheFolder = "c." + uid + "." + s;
                var path = Path.Combine(folder, cacheFolder);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // The decoded bytes are written to the cache file and reused for the thumbnail
                // below. TempFolder points the slice's result image at its folder.
                var bytes = creator.DecodeCoronalFrame(s);
                var dstImage = creator.Results[s];
                dstImage.TempFolder = path;

                // The file is written only when it is absent, so a later build for the same view
                // reuses existing slice data. FileMode.CreateNew refuses to overwrite a file that
                // appears between the check and the open.
                var file = Path.Combine(path, "0");
                if (!File.Exists(file))
                {
                    using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                // The thumbnail goes to "c.<uid>" directly under the account temp folder, not
                // under the view id. Every view therefore shares one thumbnail per reconstructed
                // series, and it is rendered only when absent.
                if (s == harfIndex)
                {
                    path = Path.Combine(GetTempFolder(), "c." + uid);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    file = Path.Combine(path, "thumbnail.jpg");

                    if (!File.Exists(file))
                    {
                        // Missing or empty MaxValues and MinValues fall back to 0, and the
                        // renderer receives them as the pixel range.
                        var maxValue = 0;
                        if (dstImage.MaxValues != null && dstImage.MaxValues.Length != 0)
                        {
                            maxValue = dstImage.MaxValues[0];
                        }

                        var minValue = 0;
                        if (dstImage.MinValues != null && dstImage.MinValues.Length != 0)
                        {
                            minValue = dstImage.MinValues[0];
                        }

                        // The window starts at width 255, centre 127, which colour images keep. A
                        // monochrome image takes its first stored window, or one spanning the
                        // rescaled pixel range when none is stored or its width is under 1. For
                        // example, max 4095, min 0, slope 1 and intercept -1024 give 3071 and
                        // -1024, so width 4095 and centre (int)(3071 - 2047.5) = 1023.
                        var wl = new WindowLevel(255, 127);
                        if (dstImage.PhotometricInterpretation == "MONOCHROME1" ||
                            dstImage.PhotometricInterpretation == "MONOCHROME2")
                        {
                            if (dstImage.WindowLevels != null && dstImage.WindowLevels.Length != 0)
                            {
                                wl = dstImage.WindowLevels[0];
                            }
                            else
                            {
                                var max = maxValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                var min = minValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                            }

                            if (wl.Width < 1)
                            {
                                var max = maxValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                var min = minValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                            }
                        }

                        // Calculator.ZoomMapping gives the scale for a 300 by 300 canvas, and
                        // LocationCenterMapping gives the offset. The slice is then rendered with
                        // bilinear filtering, no pseudo colour and the chosen window.
                        var cSize = new Size(300, 300);
                        var magnification = Calculator.ZoomMapping(cSize, new Size(dstImage.Width, dstImage.Height));
                        var iSize = new Size(magnification * dstImage.Width, magnification * dstImage.Height);
                        var point = Calculator.LocationCenterMapping(cSize, iSize);

                        var imageSource = new BilinearFilter(dstImage).GetBitmap(
                            PseudoColor.None,
                            0,
                            bytes,
                            magnification,
                            (int)point.X,
                            (int)point.Y,
                            (int)cSize.Width,
                            (int)cSize.Height,
                            false,
                            false,
                            false,
                            wl.Width,
                            wl.Center,
                            maxValue,
                            minValue);

                        if (imageSource != null)
                        {
                            // Freezing the WPF bitmap makes it read-only and usable from any
                            // thread before it is encoded here.
                            imageSource.Freeze();
                            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                ConverToJpeg(imageSource, stream);
                            }
                        }
                    }
                }
            });

            // Returns one result image per slice in slice order, each with its TempFolder set
            // above.
            return creator.Results.Take(creator.Images[0].Height).ToArray();
        }
        /// <summary>
        /// Sagittal counterpart of CreateCoronalImages. The slices follow the width of the first
        /// source image instead of its height, and folders and thumbnail use the "s." prefix. The
        /// same loading, caching, windowing and thumbnail rules apply.
        /// </summary>
        private async Task<Imaging.Image[]> CreateSagittalImages(string account, string id, string uid)
        {
            var folder = Path.Combine(GetTempFolder(), id);

            var instances = FindInstancesFromSeries(uid);
            var images = new Imaging.Image[instances.Length];
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = await GetImage(account, id, instances[i].SOPInstanceUID);
                if (images[i] == null)
                {
                    return null;
                }
            }

            var creator = new Imaging.MPRCreator(images);
            if (!creator.ReadySagittal())
            {
                throw new Exception("MPRCreator.Ready");
            }

            // Index of the middle sagittal slice: a width of 512 gives 255, and a width of 3 gives
            // ceil(1.5) - 1 = 1.
            var harfIndex = Math.Max(0, (int)Math.Ceiling((double)creator.Images[0].Width / 2) - 1);

            Parallel.For(0, creator.Images[0].Width, Util.ParallelOptions, (s) =>
            {
                var cacheFolder = "s." + uid + "." + s;
                var path = Path.Combine(folder, cacheFolder);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var bytes = creator.DecodeSagittalFrame(s);
                var dstImage = creator.Results[s];
                dstImage.TempFolder = path;

                var file = Path.Combine(path, "0");
                if (!File.Exists(file))
                {
                    using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                if (s == harfIndex)
                {
                    path = Path.Combine(GetTempFolder(), "s." + uid);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    file = Path.Combine(path, "thumbnail.jpg");

                    if (!File.Exists(file))
                    {
                        var maxValue = 0;
                        if (dstImage.MaxValues != null && dstImage.MaxValues.Length != 0)
                        {
                            maxValue = dstImage.MaxValues[0];
                        }

                        var minValue = 0;
                        if (dstImage.MinValues != null && dstImage.MinValues.Length != 0)
                        {
                            minValue = dstImage.MinValues[0];
                        }

                        var wl = new WindowLevel(255, 127);
                        if (dstImage.PhotometricInterpretation == "MONOCHROME1" ||
                            dstImage.PhotometricInterpretation == "MONOCHROME2")
                        {
                            if (dstImage.WindowLevels != null && dstImage.WindowLevels.Length != 0)
                            {
                                wl = dstImage.WindowLevels[0];
                            }
                            else
                            {
                                var max = maxValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                var min = minValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                            }

                            if (wl.Width < 1)
                            {
                                var max = maxValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                var min = minValue * dstImage.RescaleSlope + (double)dstImage.RescaleIntercept;
                                wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                            }
                        }

                        var cSize = new Size(300, 300);
                        var magnification = Calculator.ZoomMapping(cSize, new Size(dstImage.Width, dstImage.Height));
                        var iSize = new Size(magnification * dstImage.Width, magnification * dstImage.Height);
                        var point = Calculator.LocationCenterMapping(cSize, iSize);

                        var imageSource = new BilinearFilter(dstImage).GetBitmap(
                            PseudoColor.None,
                            0,
                            bytes,
                            magnification,
                            (int)point.X,
                            (int)point.Y,
                            (int)cSize.Width,
                            (int)cSize.Height,
                            false,
                            false,
                            false,
                            wl.Width,
                            wl.Center,
                            maxValue,
                            minValue);

                        if (imageSource != null)
                        {
                            imageSource.Freeze();
                            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                ConverToJpeg(imageSource, stream);
                            }
                        }
                    }
                }
            });

            return creator.Results.Take(creator.Images[0].Width).ToArray();
        }


        /// <summary>
        /// Describes the coronal reconstruction of series uid as instance entities without writing
        /// any slices. The source images are loaded through the view cache only to compute the
        /// first coronal image. Returns null when the series is empty, a source image is missing,
        /// or no coronal image results. One instance is made per slice, and the slice count is that
        /// image's Height.
        /// </summary>
        public async Task<Entities.Instance[]> FindCoronalInstancesFromSeries(string account, string id, string uid, params OrderBy[] orderBys)
        {
            var instances = FindInstancesFromSeries(uid, orderBys);
            if (instances == null || instances.Length == 0)
            {
                return null;
            }

            var images = new Imaging.Image[instances.Length];
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = await GetImage(account, id, instances[i].SOPInstanceUID);
                if (images[i] == null)
                {
                    return null;
                }
            }

            var image = new Imaging.MPRCreator(images).GetCoronalFirstImage();
            if (image == null)
            {
                return null;
            }

            // Patient, study and series fields are copied from the source instance whose
            // SOPInstanceUID matches the first coronal image. First throws if no instance matches.
            var first = instances.First(x => x.SOPInstanceUID == image.SOPInstanceUID);

            var count = image.Height;

            var ret = new Entities.Instance[count];

            // Each iteration fills only its own array slot, so the parallel writes never overlap.
            Parallel.For(0, count, Util.ParallelOptions, (s) =>
            {
                ret[s] = new Entities.Instance();
                ret[s].AccessionNumber = first.AccessionNumber;
                ret[s].BitsAllocated = image.BitsAllocated;
                ret[s].BitsStored = image.BitsStored;
                ret[s].BodyPartExamined = first.BodyPartExamined;
                ret[s].HighBit = image.HighBit;
                ret[s].ImageType = first.ImageType;

                // Rewrites ImageType: "ORIGINAL\PRIMARY\AXIAL" becomes "DIRIVED\PRIMARY\CORONAL"
                // with the description "MPR Coronal". A type without "AXIAL" only has "ORIGINAL"
                // replaced and gets the description "MPR". A null or empty ImageType leaves
                // SeriesDescription unset.
                if (!string.IsNullOrEmpty(ret[s].ImageType))
                {
                    ret[s].ImageType = ret[s].ImageType.Replace("ORIGINAL", "DIRIVED");

                    if (ret[s].ImageType.IndexOf("AXIAL") > -1)
                    {
                        ret[s].SeriesDescription = "MPR Coronal";
                        ret[s].ImageType = ret[s].ImageType.Replace("AXIAL", "CORONAL");
                    }
                    else
                    {
                        ret[s].SeriesDescription = "MPR";
                    }
                }

                // Instance numbers run from 1 to count in slice order.
                ret[s].InstanceNumber = s + 1;
                ret[s].InstitutionName = first.InstitutionName;
                ret[s].LossyImageCompression = first.LossyImageCompression;
                ret[s].Modality = first.Modality;
                ret[s].NumberOfFrames = 1;
                ret[s].PatientAge = first.PatientAge;
                ret[s].PatientBirthDate = first.PatientBirthDate;
                ret[s].PatientComments = first.PatientComments;
                ret[s].PatientID = first.PatientID;
                ret[s].PatientName = first.PatientName;
                ret[s].PatientOrientation = first.PatientOrientation;
                ret[s].PatientSex = first.PatientSex;
                ret[s].PhotometricInterpretation = first.PhotometricInterpretation;
                ret[s].PixelRepresentation = image.PixelRepresentation;
                ret[s].PlanarConfiguration = image.PlanarConfiguration;
                ret[s].RescaleIntercept = image.RescaleIntercept;
                ret[s].RescaleSlope = image.RescaleSlope;
                ret[s].RescaleType = first.RescaleType;
                ret[s].SamplesPerPixel = image.SamplesPerPixel;
                ret[s].SeriesDate = first.SeriesDate;
                // UIDs follow the reconstruction scheme: "c.<series>" for the series and
                // "c.<series>.<s>" for each instance. These are the keys under which
                // GetCoronalImages caches slice images and which GetImage routes to the
                // reconstruction.
                ret[s].SeriesInstanceUID = "c." + first.SeriesInstanceUID;
                ret[s].SeriesNumber = first.SeriesNumber;
                ret[s].SeriesTime = first.SeriesTime;
                ret[s].PixelSpacing = first.PixelSpacing;
                ret[s].SOPClassUID = first.SOPClassUID;
                ret[s].SOPInstanceUID = "c." + first.SeriesInstanceUID + "." + s;
                ret[s].SpecificCharacterSet = first.SpecificCharacterSet;
                ret[s].StudyDate = first.StudyDate;
                ret[s].StudyDescription = first.StudyDescription;
                ret[s].StudyID = first.StudyID;
                ret[s].StudyInstanceUID = first.StudyInstanceUID;
                ret[s].StudyTime = first.StudyTime;
                ret[s].TransferSyntaxUID = first.TransferSyntaxUID;
                ret[s].Width = null;
                ret[s].Height = null;
                ret[s].WindowCenter = first.WindowCenter;
                ret[s].WindowWidth = first.WindowWidth;
            });

            return ret;
        }
        /// <summary>
        /// Sagittal counterpart of FindCoronalInstancesFromSeries. The count is the first sagittal
        /// image's Width, UIDs use the "s." prefix, and an axial ImageType becomes "SAGITTAL" with
        /// the description "MPR Sagittal".
        /// </summary>
        public async Task<Entities.Instance[]> FindSagittalInstancesFromSeries(string account, string id, string uid, params OrderBy[] orderBys)
        {
            var instances = FindInstancesFromSeries(uid, orderBys);
            if (instances == null || instances.Length == 0)
            {
                return null;
            }

            var images = new Imaging.Image[instances.Length];
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = await GetImage(account, id, instances[i].SOPInstanceUID);
                if (images[i] == null)
                {
                    return null;
                }
            }

            var image = new Imaging.MPRCreator(images).GetSagittalFirstImage();
            if (image == null)
            {
                return null;
            }

            var first = instances.First(x => x.SOPInstanceUID == image.SOPInstanceUID);

            var count = image.Width;

            var ret = new Entities.Instance[count];

            Parallel.For(0, count, Util.ParallelOptions, (s) =>
            {
                ret[s] = new Entities.Instance();
                ret[s].AccessionNumber = first.AccessionNumber;
                ret[s].BitsAllocated = image.BitsAllocated;
                ret[s].BitsStored = image.BitsStored;
                ret[s].BodyPartExamined = first.BodyPartExamined;
                ret[s].HighBit = image.HighBit;
                ret[s].ImageType = first.ImageType;

                if (!string.IsNullOrEmpty(ret[s].ImageType))
                {
                    ret[s].ImageType = ret[s].ImageType.Replace("ORIGINAL", "DIRIVED");

                    if (ret[s].ImageType.IndexOf("AXIAL") > -1)
                    {
                        ret[s].SeriesDescription = "MPR Sagittal";
                        ret[s].ImageType = ret[s].ImageType.Replace("AXIAL", "SAGITTAL");
                    }
                    else
                    {
                        ret[s].SeriesDescription = "MPR";
                    }
                }

                ret[s].InstanceNumber = s + 1;
                ret[s].InstitutionName = first.InstitutionName;
                ret[s].LossyImageCompression = first.LossyImageCompression;
                ret[s].Modality = first.Modality;
                ret[s].NumberOfFrames = 1;
                ret[s].PatientAge = first.PatientAge;
                ret[s].PatientBirthDate = first.PatientBirthDate;
                ret[s].PatientComments = first.PatientComments;
                ret[s].PatientID = first.PatientID;
                ret[s].PatientName = first.PatientName;
                ret[s].PatientOrientation = first.PatientOrientation;
                ret[s].PatientSex = first.PatientSex;
                ret[s].PhotometricInterpretation = first.PhotometricInterpretation;
                ret[s].PixelRepresentation = image.PixelRepresentation;
                ret[s].PlanarConfiguration = image.PlanarConfiguration;
                ret[s].RescaleIntercept = image.RescaleIntercept;
                ret[s].RescaleSlope = image.RescaleSlope;
                ret[s].RescaleType = first.RescaleType;
                ret[s].SamplesPerPixel = image.SamplesPerPixel;
                ret[s].SeriesDate = first.SeriesDate;
                ret[s].SeriesInstanceUID = "s." + first.SeriesInstanceUID;
                ret[s].SeriesNumber = first.SeriesNumber;
                ret[s].SeriesTime = first.SeriesTime;
                ret[s].PixelSpacing = first.PixelSpacing;
                ret[s].SOPClassUID = first.SOPClassUID;
                ret[s].SOPInstanceUID = "s." + first.SeriesInstanceUID + "." + s;
                ret[s].SpecificCharacterSet = first.SpecificCharacterSet;
                ret[s].StudyDate = first.StudyDate;
                ret[s].StudyDescription = first.StudyDescription;
                ret[s].StudyID = first.StudyID;
                ret[s].StudyInstanceUID = first.StudyInstanceUID;
                ret[s].StudyTime = first.StudyTime;
                ret[s].TransferSyntaxUID = first.TransferSyntaxUID;
                ret[s].Width = null;
                ret[s].Height = null;
                ret[s].WindowCenter = first.WindowCenter;
                ret[s].WindowWidth = first.WindowWidth;
            });

            return ret;
        }

        /// <summary>
        /// Builds the coronal slices for a "c."-prefixed series UID and caches each one under
        /// "&lt;uid&gt;.&lt;i&gt;" in the view: "c.1.2.3" caches "c.1.2.3.0", "c.1.2.3.1" and so
        /// on. Returns null for an unknown view and an empty array for a UID without the prefix.
        /// TryAdd leaves in place any entry already cached under a key.
        /// </summary>
        public async Task<Imaging.Image[]> GetCoronalImages(string account, string id, string uid)
        {
            ViewStatus status;
            ViewStatuses.TryGetValue(id.ToLower(), out status);
            if (status == null)
            {
                return null;
            }

            // The length check keeps Substring(0, 2) from throwing on a one-character UID.
            if (uid.Length > 1 && uid.Substring(0, 2) == "c.")
            {
                var images = await CreateCoronalImages(account, id, uid.Substring(2));
                for (int i = 0; i < images.Length; i++)
                {
                    status.Images.TryAdd(uid + "." + i, images[i]);
                }

                return images;
            }
            else
            {
                return new Image[0];
            }
        }
        /// <summary>
        /// Sagittal counterpart of GetCoronalImages, for "s."-prefixed series UIDs.
        /// </summary>
        public async Task<Imaging.Image[]> GetSagittalImages(string account, string id, string uid)
        {
            ViewStatus status;
            ViewStatuses.TryGetValue(id.ToLower(), out status);
            if (status == null)
            {
                return null;
            }

            if (uid.Length > 1 && uid.Substring(0, 2) == "s.")
            {
                var images = await CreateSagittalImages(account, id, uid.Substring(2));
                for (int i = 0; i < images.Length; i++)
                {
                    status.Images.TryAdd(uid + "." + i, images[i]);
                }

                return images;
            }
            else
            {
                return new Image[0];
            }
        }
        /// <summary>
        /// Returns the decoded image for uid in view id, from the view cache when present. For a
        /// "c." or "s." UID, the whole reconstruction is built and the slice is then read from the
        /// cache. Otherwise the source file is read, every frame is decoded into "&lt;index&gt;"
        /// files under "&lt;temp&gt;/&lt;id&gt;/&lt;uid&gt;", a window level is ensured, and the
        /// image is cached. Null means an unknown view, a missing slice or an unreadable file.
        /// </summary>
        public async Task<Imaging.Image> GetImage(string account, string id, string uid)
        {
            ViewStatus status;
            ViewStatuses.TryGetValue(id.ToLower(), out status);
            if (status == null)
            {
                return null;
            }

            Imaging.Image image;

            if (status.Images.TryGetValue(uid, out image))
            {
                return image;
            }

            // Path.GetFileNameWithoutExtension drops only the text after the last dot, which turns
            // a slice UID into its series UID. For example, "c.1.2.3.7" becomes "c.1.2.3", that
            // series is built, and the key "c.1.2.3.7" is then looked up.
            if (uid.Length > 1 && uid.Substring(0, 2) == "c.")
            {
                await GetCoronalImages(account, id, Path.GetFileNameWithoutExtension(uid));
                if (status.Images.TryGetValue(uid, out image))
                {
                    return image;
                }

                return null;
            }

            if (uid.Length > 1 && uid.Substring(0, 2) == "s.")
            {
                await GetSagittalImages(account, id, Path.GetFileNameWithoutExtension(uid));
                if (status.Images.TryGetValue(uid, out image))
                {
                    return image;
                }

                return null;
            }

            var folder = Path.Combine(GetTempFolder(), id, uid);

            // DIR must be set here; this path has no null check on DIR. A missing or unreadable
            // file makes ToImage return null, and so does this call.
            image = await ToImage(DIR.GetImage(uid));
            if (image == null)
            {
                return null;
            }

            image.TempFolder = folder;

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var decoder = new PixelDataDecoder(image, null);

            // Each frame is written under a random name and then moved to its index name, so a
            // file named by index only ever holds complete data. If the index file already exists,
            // the move is skipped.
            Parallel.ForEach(decoder.DecodeFrames(), Util.ParallelOptions, (bytes, state, index) =>
            {
                var tempFile = Path.Combine(folder, Path.GetRandomFileName());
                using (var stream = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                var file = Path.Combine(folder, index.ToString());
                if (!File.Exists(file))
                {
                    File.Move(tempFile, file);
                }
            });

            // A monochrome image always ends with at least one window. A missing list gets one
            // window spanning the rescaled min and max, and any stored window narrower than 1 is
            // replaced the same way. For example, range 0 to 255 with slope 1 and intercept 0
            // gives width 255 and centre (int)127.5 = 127. Other images get the fixed 255/127
            // window.
            if (image.PhotometricInterpretation == "MONOCHROME1" ||
                image.PhotometricInterpretation == "MONOCHROME2")
            {
                var max = image.MaxValues[0];
                var min = image.MinValues[0];

                if (image.WindowLevels == null || image.WindowLevels.Length == 0)
                {
                    var rescaleMax = max * image.RescaleSlope + (double)image.RescaleIntercept;
                    var rescaleMin = min * image.RescaleSlope + (double)image.RescaleIntercept;
                    image.WindowLevels = new[] { new WindowLevel((int)(rescaleMax - rescaleMin), (int)(rescaleMax - ((rescaleMax - rescaleMin) / 2))) };
                }

                for (int i = 0; i < image.WindowLevels.Length; i++)
                {
                    if (image.WindowLevels[i].Width < 1)
                    {
                        var rescaleMax = max * image.RescaleSlope + (double)image.RescaleIntercept;
                        var rescaleMin = min * image.RescaleSlope + (double)image.RescaleIntercept;
                        image.WindowLevels[i] = new WindowLevel((int)(rescaleMax - rescaleMin), (int)(rescaleMax - ((rescaleMax - rescaleMin) / 2)));
                    }
                }
            }
            else
            {
                image.WindowLevels = new[] { new WindowLevel(255, 127) };
            }

            // TryAdd keeps an entry that another call cached under the same key, but this call
            // still returns the image it built.
            status.Images.TryAdd(uid, image);

            return image;
        }
        /// <summary>
        /// Lists every data element of the instance's file as entity items. Null comes back for an
        /// instance not in the index, an empty file path, or a file shorter than 132 bytes. DIR
        /// must be set.
        /// </summary>
        public async Task<Entities.ElementItem[]> GetMetaData(string uid)
        {
            var dImg = DIR.GetImage(uid);
            if (dImg == null)
            {
                return null;
            }

            var file = await GetFile(dImg);
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }

            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 132)
                {
                    return null;
                }

                // The four bytes at offsets 128 to 131 are compared with a fixed marker. On a
                // match, reading continues at byte 132. Otherwise the file is read from byte 0, as
                // one without a preamble.
                stream.Position = 128;
                if (((stream.ReadByte() << 24) |
                    (stream.ReadByte() << 16) |
                    (stream.ReadByte() << 8) |
                    stream.ReadByte()) != 0x4449434D)
                {
                    stream.Position = 0;
                }

                // Elements are decoded with this default character set until a Specific Character
                // Set element names another one. A null or empty value, or a single "ISO 2022 IR
                // 6" entry, keeps the current set. Elements before that element keep the default.
                var characterSets = new[] { "ISO 2022 IR 6" };

                using (var reader = new ElementReader(stream, true))
                {
                    var length = stream.Length;
                    var set = new ElementSet();
                    // Reads elements until the stream ends, and collects all of them in the
                    // ElementSet before any conversion.
                    while (length > stream.Position)
                    {
                        set.Add(reader.Read());
                    }

                    var elements = new List<Entities.ElementItem>();
                    foreach (var element in set)
                    {
                        if (element.Tag == Tag.SPECIFIC_CHARACTER_SET)
                        {
                            var chars = DataReader.ReadStringArray(element);
                            if (chars != null && chars.Length != 0)
                            {
                                if (!(chars.Length == 1 && chars[0] == "ISO 2022 IR 6"))
                                {
                                    characterSets = chars;
                                }
                            }
                        }

                        elements.Add(new Entities.ElementItem(element, reader, characterSets));
                    }

                    return elements.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads the instance's file into an image and records its full path as SourceFile. Returns
        /// null for a missing file or one that ImageReader cannot read.
        /// </summary>
        private async Task<Imaging.Image> ToImage(DIRImage image)
        {
            var info = new FileInfo(await GetFile(image));
            if (!info.Exists)
            {
                return null;
            }

            using (var input = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var dicom = Imaging.ImageReader.Read(input);
                if (dicom == null)
                {
                    return null;
                }

                dicom.SourceFile = info.FullName;
                return dicom;
            }
        }

        /// <summary>
        /// Resolves the file path of an entity instance from its SOPInstanceUID through the index,
        /// on a thread-pool task.
        /// </summary>
        public async Task<string> GetFile(Entities.Instance instance)
        {
            return await Task.Run(() =>
            {
                var image = DIR.GetImage(instance.SOPInstanceUID);

                return GetFile(image);
            });
        }

        /// <summary>
        /// Joins the folder of the index file with the image's ReferencedFileID, after turning its
        /// backslashes into the platform separator. An index at "D:\media\DICOMDIR" with the ID
        /// "IMAGES\IM0001" gives "D:\media\IMAGES\IM0001". Whether the file exists is not checked
        /// here.
        /// </summary>
        private async Task<string> GetFile(DIRImage image)
        {
            return await Task.Run(() =>
            {
                return Path.Combine(Path.GetDirectoryName(DIR.FilePath), image.ReferencedFileID.Replace('\\', Path.DirectorySeparatorChar));
            });
        }



        /// <summary>
        /// Copies a 300 by 300 JPEG thumbnail of the series to output. On the first request the
        /// thumbnail is made from the series' first image and cached under "&lt;temp&gt;/&lt;series
        /// UID&gt;". Returns false when no thumbnail exists and none can be made.
        /// </summary>
        public async Task<bool> GetSeriesImage(string account, Entities.Series series, Stream output)
        {
            var uid = series.SeriesInstanceUID;

            var folder = Path.Combine(GetTempFolder(), uid);

            // The series thumbnail file name carries the series UpdatedAt stamp. A changed series
            // therefore gets a new file instead of a stale one. A reconstructed series has the
            // thumbnail.jpg the MPR build wrote into the same folder.
            var file = Path.Combine(folder, (uid.StartsWith("c.") || uid.StartsWith("s.")) ? "thumbnail.jpg" : series.UpdatedAt.ToString("yyyyMMddHHmmss") + ".jpg");

            if (!File.Exists(file))
            {
                // Reconstructed series have no source file, so no thumbnail is made here. Their
                // thumbnails only come from the MPR build.
                if (uid.Length > 1 && uid.Substring(0, 2) == "c.")
                {
                    return false;
                }

                if (uid.Length > 1 && uid.Substring(0, 2) == "s.")
                {
                    return false;
                }

                // The first image comes from ordering by the stored InstanceNumber value, and only
                // its first frame is rendered.
                var image = DIR.GetImageFromSeries(uid).OrderBy(x => x.InstanceNumber).FirstOrDefault();
                if (image == null)
                {
                    return false;
                }

                var dicom = await ToImage(image);
                // A missing or unreadable file, or a PixelData value below zero, which is taken to
                // mean the file has no pixel data, produces no thumbnail.
                if (dicom == null || dicom.PixelData < 0)
                {
                    return false;
                }

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // A null decode result raises an exception instead of returning false.
                var bytes = new PixelDataDecoder(dicom).DecodeFirstFrame();
                if (bytes == null)
                {
                    throw new NullReferenceException("bytes");
                }

                var maxValue = 0;
                if (dicom.MaxValues != null && dicom.MaxValues.Length != 0)
                {
                    maxValue = dicom.MaxValues[0];
                }

                var minValue = 0;
                if (dicom.MinValues != null && dicom.MinValues.Length != 0)
                {
                    minValue = dicom.MinValues[0];
                }

                // Windowing follows the same rules as for the reconstruction thumbnails: the first
                // stored window, or a range-spanning window for monochrome images.
                var wl = new WindowLevel(255, 127);
                if (dicom.PhotometricInterpretation == "MONOCHROME1" || dicom.PhotometricInterpretation == "MONOCHROME2")
                {
                    if (dicom.WindowLevels != null && dicom.WindowLevels.Length != 0)
                    {
                        wl = dicom.WindowLevels[0];
                    }
                    else
                    {
                        var max = maxValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        var min = minValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                    }

                    if (wl.Width < 1)
                    {
                        var max = maxValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        var min = minValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                    }
                }

                var cSize = new Size(300, 300);
                var magnification = Calculator.ZoomMapping(cSize, new Size(dicom.Width, dicom.Height));
                var iSize = new Size(magnification * dicom.Width, magnification * dicom.Height);
                var point = Calculator.LocationCenterMapping(cSize, iSize);

                var imageSource = new BilinearFilter(dicom).GetBitmap(
                    PseudoColor.None,
                    0,
                    bytes,
                    magnification,
                    (int)point.X,
                    (int)point.Y,
                    (int)cSize.Width,
                    (int)cSize.Height,
                    false,
                    false,
                    false,
                    wl.Width,
                    wl.Center,
                    maxValue,
                    minValue);

                if (imageSource != null)
                {
                    imageSource.Freeze();

                    // The file is checked again just before writing, because a parallel request
                    // may have created it meanwhile. FileMode.Create would otherwise overwrite
                    // that copy.
                    if (!File.Exists(file))
                    {
                        using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                        {
                            ConverToJpeg(imageSource, stream);
                        }
                    }
                }
            }

            // The file is served whether it was just made or cached earlier. If rendering produced
            // no bitmap, nothing was written and false is returned.
            if (File.Exists(file))
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    stream.CopyTo(output);
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Per-instance counterpart of GetSeriesImage. The thumbnail lives at
        /// "&lt;temp&gt;/&lt;instance UID&gt;/instances/thumbnail.jpg", whose name carries no date
        /// stamp, so once written it is served unchanged. An instance not in the index, a missing
        /// or unreadable file, or no pixel data returns false.
        /// </summary>
        public async Task<bool> GetInstanceImage(string account, Entities.Instance instance, Stream output)
        {
            var uid = instance.SOPInstanceUID;

            var folder = Path.Combine(GetTempFolder(), uid, "instances");

            var file = Path.Combine(folder, "thumbnail.jpg");

            if (!File.Exists(file))
            {
                var image = DIR.GetImage(uid);
                if (image == null)
                {
                    return false;
                }

                var dicom = await ToImage(image);
                if (dicom == null || dicom.PixelData < 0)
                {
                    return false;
                }

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                var bytes = new PixelDataDecoder(dicom).DecodeFirstFrame();
                if (bytes == null)
                {
                    throw new NullReferenceException("bytes");
                }

                var maxValue = 0;
                if (dicom.MaxValues != null && dicom.MaxValues.Length != 0)
                {
                    maxValue = dicom.MaxValues[0];
                }

                var minValue = 0;
                if (dicom.MinValues != null && dicom.MinValues.Length != 0)
                {
                    minValue = dicom.MinValues[0];
                }

                var wl = new WindowLevel(255, 127);
                if (dicom.PhotometricInterpretation == "MONOCHROME1" || dicom.PhotometricInterpretation == "MONOCHROME2")
                {
                    if (dicom.WindowLevels != null && dicom.WindowLevels.Length != 0)
                    {
                        wl = dicom.WindowLevels[0];
                    }
                    else
                    {
                        var max = maxValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        var min = minValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                    }

                    if (wl.Width < 1)
                    {
                        var max = maxValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        var min = minValue * dicom.RescaleSlope + (double)dicom.RescaleIntercept;
                        wl = new WindowLevel((int)(max - min), (int)(max - ((max - min) / 2)));
                    }
                }

                var cSize = new Size(300, 300);
                var magnification = Calculator.ZoomMapping(cSize, new Size(dicom.Width, dicom.Height));
                var iSize = new Size(magnification * dicom.Width, magnification * dicom.Height);
                var point = Calculator.LocationCenterMapping(cSize, iSize);

                var imageSource = new BilinearFilter(dicom).GetBitmap(
                    PseudoColor.None,
                    0,
                    bytes,
                    magnification,
                    (int)point.X,
                    (int)point.Y,
                    (int)cSize.Width,
                    (int)cSize.Height,
                    false,
                    false,
                    false,
                    wl.Width,
                    wl.Center,
                    maxValue,
                    minValue);

                if (imageSource != null)
                {
                    imageSource.Freeze();

                    if (!File.Exists(file))
                    {
                        using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                        {
                            ConverToJpeg(imageSource, stream);
                        }
                    }
                }
            }

            if (File.Exists(file))
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    stream.CopyTo(output);
                }

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Places all temporary data under "&lt;system temp&gt;/DICOM/&lt;guest account Id&gt;".
        /// View folders, series thumbnails and reconstruction thumbnails all sit below this folder.
        /// </summary>
        public string GetTempFolder()
        {
            return Path.Combine(Path.GetTempPath(), "DICOM", SignedAccount.Id);
        }
        /// <summary>
        /// Returns the same folder as GetTempFolder for every id.
        /// </summary>
        public string GetAccountTempFolder(string id)
        {
            return GetTempFolder();
        }

        /// <summary>
        /// Creates and registers a new view with a fresh id for account.
        /// </summary>
        public ViewStatus View(string account)
        {
            var id = GetTempId();
            var path = Path.Combine(GetTempFolder(), id);
            // If a folder with the id has appeared by now, or another thread registered the id
            // first so that TryAdd fails, the method tries again with a new id.
            if (Directory.Exists(path))
            {
                return View(account);
            }

            var working = new ViewStatus(id);
            working.Timestamp = DateTime.UtcNow;
            working.Account = account;
            if (ViewStatuses.TryAdd(id, working))
            {
                return working;
            }

            return View(account);
        }
        /// <summary>
        /// Registers view id for account when it is not yet known, and starts preloading each
        /// listed series into its cache. A view already in ViewStatuses is left as it is. Plain
        /// series are loaded image by image through GetImage, skipping instances already cached.
        /// "c." and "s." series are collected during the first pass and handed to a second pass.
        /// </summary>
        public void RefreshView(string account, string id, string[] uids)
        {
            if (ViewStatuses.ContainsKey(id))
            {
                return;
            }

            var status = new ViewStatus(id);
            status.Timestamp = DateTime.UtcNow;
            status.Account = account;
            if (ViewStatuses.TryAdd(id, status))
            {
                var listMPR = new List<string>();
                Parallel.ForEach(uids, async (series) =>
                {
                    try
                    {
                        // A UID shorter than two characters makes Substring throw. The catch
                        // swallows this like any other failure, so one series does not stop the
                        // others.
                        if (series.Substring(0, 2) == "c." || series.Substring(0, 2) == "s.")
                        {
                            listMPR.Add(series);
                            return;
                        }

                        foreach (var instance in FindInstancesFromSeries(series))
                        {
                            if (!status.Images.ContainsKey(instance.SOPInstanceUID))
                            {
                                await GetImage(account, id, instance.SOPInstanceUID);
                            }
                        }
                    }
                    catch
                    {
                    }
                });
                if (listMPR.Count > 0)
                {
                    Parallel.ForEach(listMPR, async (series) =>
                    {
                        try
                        {
                            if (series.Substring(0, 2) == "c.")
                            {
                                // The series UID is passed with its prefix, which GetCoronalImages
                                // and GetSagittalImages require.
                                await GetCoronalImages(account, id, series);
                            }
                            else if (series.Substring(0, 2) == "s.")
                            {
                                await GetSagittalImages(account, id, series);
                            }
                        }
                        catch
                        {
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Looks up a view by id exactly as given, without lowering its case. Returns null when the
        /// id is unknown.
        /// </summary>
        public ViewStatus FindViewStatus(string id)
        {
            ViewStatus ret;
            ViewStatuses.TryGetValue(id, out ret);

            return ret;
        }
        /// <summary>
        /// Refreshes the view's Timestamp only when account matches the account stored on the view.
        /// A mismatch returns the status unchanged, and only an unknown id returns null.
        /// </summary>
        public ViewStatus UpdateViewStatus(string account, string id)
        {
            var status = FindViewStatus(id);
            if (status == null)
            {
                return null;
            }

            if (status.Account != account)
            {
                return status;
            }

            status.Timestamp = DateTime.UtcNow;

            return status;
        }

        /// <summary>
        /// Takes the first eight-character group of a new lowercase GUID, such as "3f2a9c1e". It
        /// retries until the id is neither a registered view nor an existing folder under the temp
        /// folder.
        /// </summary>
        private string GetTempId()
        {
            var guid = Guid.NewGuid().ToString().ToLower().Split(new[] { '-' });
            if (!ViewStatuses.ContainsKey(guid[0]) && !Directory.Exists(Path.Combine(GetTempFolder(), guid[0])))
            {
                return guid[0];
            }
            return GetTempId();
        }

        /// <summary>
        /// Describes the coronal reconstruction of series uid as a series entity. Its UID gets the
        /// "c." prefix, its instance count becomes the first coronal image's height, its
        /// description becomes "MPR Coronal", and its number is cleared. Returns null when the
        /// series is unknown or empty, a source image cannot be loaded, or no slices result.
        /// </summary>
        public async Task<Entities.Series> FindCoronalSeries(string account, string id, string uid)
        {
            var series = FindSeries(uid);
            if (series == null)
            {
                return null;
            }

            series.SeriesInstanceUID = "c." + series.SeriesInstanceUID;

            var instances = FindInstancesFromSeries(uid);
            if (instances == null || instances.Length == 0)
            {
                return null;
            }

            var images = new Imaging.Image[instances.Length];
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = await GetImage(account, id, instances[i].SOPInstanceUID);
                if (images[i] == null)
                {
                    return null;
                }
            }

            // A null first image, as when the series has one image, and a zero height are both
            // treated as no reconstruction.
            series.NumberOfSeriesRelatedInstances = new Imaging.MPRCreator(images).GetCoronalFirstImage()?.Height ?? 0;
            if (series.NumberOfSeriesRelatedInstances == 0)
            {
                return null;
            }

            series.SeriesDescription = "MPR Coronal";
            series.SeriesNumber = null;

            return series;
        }
        /// <summary>
        /// Sagittal counterpart of FindCoronalSeries. The count is the first sagittal image's width
        /// and the UID prefix is "s.".
        /// </summary>
        public async Task<Entities.Series> FindSagittalSeries(string account, string id, string uid)
        {
            var series = FindSeries(uid);
            if (series == null)
            {
                return null;
            }

            series.SeriesInstanceUID = "s." + series.SeriesInstanceUID;

            var instances = FindInstancesFromSeries(uid);
            if (instances == null || instances.Length == 0)
            {
                return null;
            }

            var images = new Imaging.Image[instances.Length];
            for (int i = 0; i < images.Length; i++)
            {
                images[i] = await GetImage(account, id, instances[i].SOPInstanceUID);
                if (images[i] == null)
                {
                    return null;
                }
            }

            series.NumberOfSeriesRelatedInstances = new Imaging.MPRCreator(images).GetSagittalFirstImage()?.Width ?? 0;
            if (series.NumberOfSeriesRelatedInstances == 0)
            {
                return null;
            }

            series.SeriesDescription = "MPR Sagittal";
            series.SeriesNumber = null;

            return series;
        }




        /// <summary>
        /// The index that every query reads. While it is null, the query methods return null or
        /// empty results, but GetImage's file path, GetMetaData, GetFile and the thumbnail methods
        /// read it directly.
        /// </summary>
        public DIR DIR { get; set; }

        /// <summary>
        /// Id, WebServerLogger, IsCloud, IsTeleradiology and PACS all return fixed values.
        /// </summary>
        public string Id
        {
            get { return ""; }
        }

        public IWebServerLogger WebServerLogger
        {
            get { return null; }
        }

        /// <summary>
        /// Sends count ICMP echoes one after another on the calling thread, each with the default
        /// timeout of Ping.Send(string). A count of 0 or less gives a result with no replies.
        /// </summary>
        public Entities.PingResult SendPing(string ip, int count)
        {
            using (var ping = new Ping())
            {
                var replies = new List<Entities.ReplyWrapper>();
                for (int i = 0; i < count; i++)
                {
                    replies.Add(new Entities.ReplyWrapper(ping.Send(ip)));
                }

                return new Entities.PingResult(ip, count, replies.ToArray());
            }
        }
        /// <summary>
        /// Runs a DICOM C-ECHO over a new IPv4 TCP connection, using called's address, port and AE
        /// title and calling's AE title. A failed connect returns a result marked not connected
        /// with status -1. Otherwise the result is marked connected and carries the echo status
        /// when the association was accepted and a response came back, or -1 if not. It also holds
        /// the acknowledge or reject response.
        /// </summary>
        public Entities.EchoResult SendEcho(Provider calling, User called)
        {
            // IPAddress.Parse throws on a host name or a malformed address, before any socket is
            // opened.
            var endPoint = new IPEndPoint(IPAddress.Parse(called.IPAddress), called.Port);

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // 0x4000 gives 16384-byte send and receive buffers. NoDelay sends small PDUs at
                // once instead of batching them.
                socket.SendBufferSize = 0x4000;
                socket.ReceiveBufferSize = 0x4000;
                socket.NoDelay = true;
                try
                {
                    socket.Connect(endPoint);
                }
                catch
                {
                    return new Entities.EchoResult(false, -1, null, null);
                }

                using (var scu = new SCU(socket))
                {
                    // A single presentation context, ID 1, proposes the Verification SOP class
                    // with Implicit VR Little Endian only. SendEchoRequest below uses the same
                    // context ID.
                    var presentation = new AssociateRQPresentationContext();
                    presentation.PresentationContextID = 0x01;
                    presentation.AbstractSyntaxUID = new UID(SOPClassUID.VERIFICATION_CLASS);
                    presentation.TransferSyntaxUIDs.Add(new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN));

                    var request = new AssociateRequest();
                    request.AssociateRQPresentationContexts.Add(presentation);
                    request.CalledAETitle = new ApplicationEntity(called.AETitle);
                    request.CallingAETitle = new ApplicationEntity(calling.AETitle);
                    request.ImplementationClassUID = new UID("1.2.392.100224.1.2001.100.5");
                    request.ImplementationVersionName = "3.0";

                    var response = scu.SendAssociateRequest(request);

                    AssociateAcknowledge ack = null;
                    AssociateReject rej = null;
                    var code = -1;

                    if (response.ResponseType == AssociateResponseType.Acknowledge)
                    {
                        ack = response as AssociateAcknowledge;

                        var echoResponse = scu.SendEchoRequest(0x01);
                        if (echoResponse != null)
                        {
                            // The status is the first numeric value of the response's Status
                            // element, truncated to an integer.
                            code = (int)DataReader.Read(echoResponse[Tag.STATUS]).ToDoubleArray()[0];
                        }

                        // Only an accepted association is released; a rejecting peer has closed it.
                        scu.SendReleaseRequest();
                    }

                    if (response.ResponseType == AssociateResponseType.Reject)
                    {
                        rej = response as AssociateReject;
                    }

                    return new Entities.EchoResult(true, code, ack, rej);
                }
            }
        }

        /// <summary>
        /// Set by the caller, and reported by GetProduct as UpdatedAt.
        /// </summary>
        public DateTime ProductUpdateTime { get; set; }

        public bool IsCloud
        {
            get
            {
                return false;
            }
        }

        public ISignedApiContract WebHandler { get; set; }

        public bool IsTeleradiology
        {
            get
            {
                return false;
            }
        }

        public string PACS
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Reports fixed product details. Only UpdatedAt comes from ProductUpdateTime.
        /// </summary>
        public Entities.Product GetProduct()
        {
            return new Entities.Product() { UpdatedAt = this.ProductUpdateTime, Name = "SonicDICOM Media Viewer", Version = "2.3.20", ReleaseDate = "2017/06/01" };
        }

        /// <summary>
        /// Starts a program found under "&lt;StartupPath&gt;/option", with no window and no shell.
        /// Code starts at 255. It becomes 32 when the option folder is missing, and 48 when file
        /// leaves that folder or does not exist. It becomes 16, with the exception text in
        /// ErrorMessage, when Process.Start throws. It becomes 0 only when waitExit is false and
        /// the start succeeds.
        /// </summary>
        public ExecuteStatus ExecuteOtherProcess(string file, string arguments, bool waitExit)
        {
            var ret = new ExecuteStatus();
            ret.Code = 255;
            ret.ExitCode = -1;
            ret.WaitExit = waitExit;

            var folder = Path.Combine(StartupPath, "option");
            if (!Directory.Exists(folder))
            {
                ret.Code = 32;

                return ret;
            }

            var path = Path.Combine(folder, file);
            // The containment check runs before the existence check, so a name such as
            // "..\tool.exe" is refused without looking at files outside the folder.
            if (!IsInsideFolder(folder, path) || !File.Exists(path))
            {
                ret.Code = 48;

                return ret;
            }

            var info = new ProcessStartInfo();
            info.FileName = path;
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            if (!string.IsNullOrEmpty(arguments))
            {
                info.Arguments = arguments;
            }

            Console.WriteLine(info.Arguments);

            try
            {
                if (!waitExit)
                {
                    Process.Start(info);
                    ret.Code = 0;
                }
            }
            catch (Exception ex)
            {
                ret.ErrorMessage = ex.ToString();
                ret.Code = 16;
            }

            return ret;
        }

        /// <summary>
        /// Reports whether file passes the same folder and path checks that ExecuteOtherProcess
        /// applies.
        /// </summary>
        public bool ExistsOtherProcess(string file)
        {
            var folder = Path.Combine(StartupPath, "option");
            if (Directory.Exists(folder) && IsInsideFolder(folder, Path.Combine(folder, file)) && File.Exists(Path.Combine(folder, file)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares full paths, ignoring case, with the folder plus one trailing separator. With
        /// folder "C:\app\option", "C:\app\option\tool.exe" passes, while
        /// "C:\app\option\..\tool.exe" resolves to "C:\app\tool.exe" and fails. The separator also
        /// keeps "C:\app\option2\tool.exe" from passing as a mere prefix. The folder itself fails
        /// too.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Encodes src as a single-frame JPEG at quality 70 into dst. Every thumbnail writer in
        /// this class uses it.
        /// </summary>
        public void ConverToJpeg(BitmapSource src, Stream dst)
        {
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.QualityLevel = 70;
            encoder.Save(dst);
        }
        /// <summary>
        /// PNG counterpart of ConverToJpeg, using the encoder's default settings.
        /// </summary>
        public void ConverToPng(BitmapSource src, Stream dst)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            encoder.Save(dst);
        }


        /// <summary>
        /// Moves a file into "&lt;temp&gt;/&lt;id&gt;/Temp/&lt;sender&gt;/&lt;name&gt;" for a
        /// registered view. Returns false when the source file is missing, the lowered view id is
        /// unknown, or sender or name holds enough ".." parts to climb out of the temp folder.
        /// </summary>
        public bool SaveTempFile(string id, string sender, string file, string name)
        {
            if (!File.Exists(file))
            {
                return false;
            }

            ViewStatus status;
            ViewStatuses.TryGetValue(id.ToLower(), out status);
            if (status == null)
            {
                return false;
            }

            var directory = Path.Combine(GetTempFolder(), id, "Temp", sender);

            var destination = Path.Combine(directory, name);
            if (!IsInsideFolder(GetTempFolder(), destination))
            {
                return false;
            }

            // File.Move throws if the destination already exists; the directory is created first.
            Directory.CreateDirectory(directory);
            File.Move(file, destination);

            return true;
        }
        /// <summary>
        /// Returns the full path of a file saved by SaveTempFile. Returns an empty string if the
        /// file is absent or the combined path leaves the temp folder. Unlike SaveTempFile, it does
        /// not require the view to be registered.
        /// </summary>
        public string GetTempFile(string id, string sender, string name)
        {
            var file = Path.Combine(GetTempFolder(), id, "Temp", sender, name);
            if (IsInsideFolder(GetTempFolder(), file) && File.Exists(file))
            {
                return file;
            }

            return "";
        }


        /// <summary>
        /// All four annotation queries return empty arrays, whatever key they are given.
        /// </summary>
        public Entities.Annotation[] FindAnnotationsFromPatient(string id, params OrderBy[] orderBys)
        {
            return new Entities.Annotation[0];
        }
        public Entities.Annotation[] FindAnnotationsFromStudy(string uid, params OrderBy[] orderBys)
        {
            return new Entities.Annotation[0];
        }
        public Entities.Annotation[] FindAnnotationsFromSeries(string uid, params OrderBy[] orderBys)
        {
            return new Entities.Annotation[0];
        }
        public Entities.Annotation[] FindAnnotationsFromInstance(string uid, params OrderBy[] orderBys)
        {
            return new Entities.Annotation[0];
        }

        /// <summary>
        /// HTTP connections and keep-alives are always accepted, while AliveConnector always
        /// reports false.
        /// </summary>
        public Task<bool> AcceptHTTPConnection(string key)
        {
            return Task.Run(() =>
            {
                return true;
            });
        }
        public Task<bool> AliveHTTPConnection(string key)
        {
            return Task.Run(() =>
            {
                return true;
            });
        }
        public Task<bool> AliveConnector(string key)
        {
            return Task.Run(() =>
            {
                return false;
            });
        }

        public string GetTimeZone()
        {
            return "";
        }

        /// <summary>
        /// Relabels the same ticks as local time without shifting them, and timeZone plays no part:
        /// 09:00 UTC comes back as 09:00 local. ToUTCDateTime does the same in reverse.
        /// </summary>
        public DateTime ToLocalDateTime(DateTime utc, string timeZone)
        {
            return new DateTime(utc.Ticks, DateTimeKind.Local);
        }
        public DateTime ToUTCDateTime(DateTime local, string timeZone)
        {
            return new DateTime(local.Ticks, DateTimeKind.Utc);
        }

        public int GetTrashRetentionPeriod()
        {
            return 0;
        }

        public string GetStartupPath()
        {
            return StartupPath;
        }
    }
}
