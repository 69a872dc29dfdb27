using System.Linq;
using CALVATIA.DICOM3;
using Entities = CALVATIA.DSP.Entities;

namespace DICOMHost
{
    /// <summary>
    /// Maps the DICOMDIR records (CALVATIA.DICOM3) to the entities the web contracts answer with (CALVATIA.DSP). Only
    /// what the record holds is filled in; a missing record gives null.
    /// </summary>
    public static class DIRExtensions
    {
        /// <summary>
        /// A null record gives null, as do the other mappers.
        /// </summary>
        public static Entities.Patient ToPatient(this DIRPatient patient)
        {
            if (patient == null)
            {
                return null;
            }

            return new Entities.Patient
            {
                SpecificCharacterSet = patient.SpecificCharacterSet,
                PatientID = patient.PatientID,
                PatientName = patient.PatientName,
                PatientComments = patient.PatientComments,
                PatientBirthDate = patient.PatientBirthDate,
                PatientSex = patient.PatientSex
            };
        }

        /// <summary>
        /// The series of the study give its modality and body part lists (space separated, as
        /// DIRReader writes ModalitiesInStudy) and its counts.
        /// </summary>
        public static Entities.Study ToStudy(this DIRStudy study, DIRSeries[] series)
        {
            if (study == null)
            {
                return null;
            }

            // Checked after the null study, so series is touched only for a real study. Series and
            // its entries must be non-null. Distinct keeps first-seen order: CT, CT, MR gives "CT
            // MR".
            var modalities = series.Select(s => s.Modality).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray();
            var bodyParts = series.Select(s => s.BodyPartExamined).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray();

            // With no non-empty modality, the study's own ModalitiesInStudy is kept. With no body
            // part, BodyPartsInStudy is null.
            return new Entities.Study
            {
                StudyInstanceUID = study.StudyInstanceUID,
                SpecificCharacterSet = study.SpecificCharacterSet,
                PatientID = study.DIRPatient?.PatientID,
                PatientName = study.DIRPatient?.PatientName,
                PatientComments = study.DIRPatient?.PatientComments,
                PatientBirthDate = study.DIRPatient?.PatientBirthDate,
                PatientSex = study.DIRPatient?.PatientSex,
                PatientAge = study.PatientAge,
                StudyDescription = study.StudyDescription,
                StudyID = study.StudyID,
                StudyDate = study.StudyDate,
                StudyTime = study.StudyTime,
                AccessionNumber = study.AccessionNumber,
                ModalitiesInStudy = modalities.Length != 0 ? string.Join(" ", modalities) : study.ModalitiesInStudy,
                BodyPartsInStudy = bodyParts.Length != 0 ? string.Join(" ", bodyParts) : null,
                NumberOfStudyRelatedSeries = series.Length,
                NumberOfStudyRelatedInstances = (int)series.Sum(s => (long)s.NumberOfSeriesRelatedInstances)
            };
        }

        public static Entities.Series ToSeries(this DIRSeries series)
        {
            if (series == null)
            {
                return null;
            }

            return new Entities.Series
            {
                SeriesInstanceUID = series.SeriesInstanceUID,
                StudyInstanceUID = series.StudyInstanceUID,
                SpecificCharacterSet = series.SpecificCharacterSet,
                SeriesNumber = ToNullableInt32(series.SeriesNumber),
                SeriesDate = series.SeriesDate,
                SeriesTime = series.SeriesTime,
                SeriesDescription = series.SeriesDescription,
                Modality = series.Modality,
                BodyPartExamined = series.BodyPartExamined,
                NumberOfSeriesRelatedInstances = (int)series.NumberOfSeriesRelatedInstances
            };
        }

        /// <summary>
        /// An image record of a DICOMDIR usually names its instance only by the referenced SOP
        /// instance UID, which is also the key DIR.GetImage finds it by.
        /// </summary>
        public static Entities.Instance ToInstance(this DIRImage image, DIRStudy study, DIRSeries series)
        {
            if (image == null)
            {
                return null;
            }

            // image is null-checked, but study and series must be non-null because they are read
            // directly.
            return new Entities.Instance
            {
                SOPInstanceUID = image.SOPInstanceUID ?? image.ReferencedSOPInstanceUIDInFile,
                SeriesInstanceUID = series.SeriesInstanceUID,
                StudyInstanceUID = study.StudyInstanceUID,
                SOPClassUID = image.ReferencedSOPClassUIDInFile,
                TransferSyntaxUID = image.ReferencedTransferSyntaxUIDInFile,
                SpecificCharacterSet = image.SpecificCharacterSet,
                PatientID = study.DIRPatient?.PatientID,
                PatientName = study.DIRPatient?.PatientName,
                PatientComments = study.DIRPatient?.PatientComments,
                PatientBirthDate = study.DIRPatient?.PatientBirthDate,
                PatientSex = study.DIRPatient?.PatientSex,
                PatientAge = study.PatientAge,
                StudyDescription = study.StudyDescription,
                StudyID = study.StudyID,
                StudyDate = study.StudyDate,
                StudyTime = study.StudyTime,
                AccessionNumber = study.AccessionNumber,
                SeriesNumber = ToNullableInt32(series.SeriesNumber),
                SeriesDate = series.SeriesDate,
                SeriesTime = series.SeriesTime,
                SeriesDescription = series.SeriesDescription,
                Modality = series.Modality,
                BodyPartExamined = series.BodyPartExamined,
                InstanceNumber = ToNullableInt32(image.InstanceNumber),
                ImageType = image.ImageType,
                NumberOfFrames = image.NumberOfFrames > 0 ? image.NumberOfFrames : (int?)null,
                FileSize = image.FileSize
            };
        }

        /// <summary>
        /// A lenient number for ordering: text that is not an integer counts as 0.
        /// </summary>
        public static int ToInt32(this string value)
        {
            int result;
            // "12" gives 12; null, empty or "x" gives 0.
            return int.TryParse(value, out result) ? result : 0;
        }

        private static int? ToNullableInt32(string value)
        {
            int result;
            // Unlike ToInt32, an absent or non-numeric value gives null rather than 0.
            return int.TryParse(value, out result) ? result : (int?)null;
        }
    }
}
