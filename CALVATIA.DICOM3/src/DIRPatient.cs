/*
 * Encodes a PATIENT record, appending name, ID, birth date, sex and comments after the shared
 * elements. An empty birth date or sex is written as an element with no value, and its VR is set
 * on the creator before Create() is called.
 */
using System.Collections.Generic;

namespace CALVATIA.DICOM3
{
    public class DIRPatient : DIRItem
    {
        protected override CodeString DirectoryRecodeType
        {
            get => CALVATIA.DICOM3.DirectoryRecodeType.PATIENT;
        }

        protected override IList<Element> InitElements()
        {
            var result = base.InitElements();

            var ec = new Util.ElementCreator(Tag.PATIENT_NAME, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSet, StringVR.PN, PatientName));

            ec = new Util.ElementCreator(Tag.PATIENT_ID, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSet, StringVR.LO, PatientID));

            ec = new Util.ElementCreator(Tag.PATIENT_BIRTH_DATE, TransferSyntax);

            // Slashes are dropped from the birth date, so YYYY/MM/DD becomes YYYYMMDD before the
            // Date is built.
            if (string.IsNullOrEmpty(PatientBirthDate))
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new Date(PatientBirthDate.Replace("/", ""))));

            ec = new Util.ElementCreator(Tag.PATIENT_SEX, TransferSyntax);

            if (string.IsNullOrEmpty(PatientSex))
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new CodeString(PatientSex, true)));

            ec = new Util.ElementCreator(Tag.PATIENT_COMMENTS, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSet, TextVR.LT, PatientComments));

            return result;
        }

        public DIRPatient(params string[] specificCharacterSets) : base(specificCharacterSets)
        {
        }

        public string PatientComments { get; set; }
        public string PatientName { get; set; }
        /// <summary>
        /// DIR.GetPatient compares this value case-insensitively.
        /// </summary>
        public string PatientID { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientSex { get; set; }
    }
}
