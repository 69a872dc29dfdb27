/*
 * Encodes a STUDY record, appending date, time, accession number, modalities, description, patient
 * age, instance UID and study ID after the shared elements. The owning patient object is not
 * encoded, but it decides where DIR places the study in the hierarchy.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DICOM3
{
    public class DIRStudy : DIRItem
    {
        protected override CodeString DirectoryRecodeType
        {
            get => CALVATIA.DICOM3.DirectoryRecodeType.STUDY;
        }

        protected override IList<Element> InitElements()
        {
            var result = base.InitElements();

            var ec = new Util.ElementCreator(Tag.STUDY_DATE, TransferSyntax);

            if (string.IsNullOrEmpty(StudyDate))
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new Date(StudyDate.Replace("/", ""))));

            ec = new Util.ElementCreator(Tag.STUDY_TIME, TransferSyntax);

            if (string.IsNullOrEmpty(StudyTime))
            {
                ec.VR = VR.TM;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new Time(StudyTime.Replace(":", ""))));

            ec = new Util.ElementCreator(Tag.ACCESSION_NUMBER, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSet, StringVR.SH, AccessionNumber));

            ec = new Util.ElementCreator(Tag.MODALITIES_IN_STUDY, TransferSyntax);

            if (string.IsNullOrEmpty(ModalitiesInStudy))
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            else
            {
                // Modalities may be separated by spaces or backslashes, and empty entries are
                // dropped, so "CT MR" and "CT\MR" both give two values.
                var modalities = ModalitiesInStudy.Split(new[] { ' ', '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
                result.Add(ec.Create(modalities.Select(s => new CodeString(s, true)).ToArray()));
            }

            ec = new Util.ElementCreator(Tag.STUDY_DESCRIPTION, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSet, StringVR.LO, StudyDescription));

            ec = new Util.ElementCreator(Tag.PATIENT_AGE, TransferSyntax);

            // An empty age is written with VR AS and no value; otherwise the string is passed to
            // AgeString unchanged.
            if (string.IsNullOrEmpty(PatientAge))
            {
                ec.VR = VR.AS;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new AgeString(PatientAge)));

            ec = new Util.ElementCreator(Tag.STUDY_INSTANCE_UID, TransferSyntax);
            result.Add(ec.Create(new UID(StudyInstanceUID)));

            ec = new Util.ElementCreator(Tag.STUDY_ID, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSet, StringVR.SH, StudyID));

            return result;
        }

        public string PatientAge { get; set; }
        public string StudyID { get; set; }
        /// <summary>
        /// DIR keys its study map on this, and each series finds its study by matching its own
        /// StudyInstanceUID to it.
        /// </summary>
        public string StudyInstanceUID { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string AccessionNumber { get; set; }
        public string ModalitiesInStudy { get; set; }
        public string StudyDescription { get; set; }
        /// <summary>
        /// Set only in the constructor; DIR groups studies by this exact object, so it must be the
        /// same instance placed in DIR.Patients.
        /// </summary>
        public DIRPatient DIRPatient { get; }
        public uint NumberOfStudyRelatedSeries { get; set; }
        public uint NumberOfStudyRelatedInstances { get; set; }

        /// <summary>
        /// Leaves DIRPatient null.
        /// </summary>
        protected DIRStudy() : base()
        {
        }

        public DIRStudy(DIRPatient patient, params string[] specificCharacterSets) : base(specificCharacterSets)
        {
            DIRPatient = patient;
        }
    }
}
