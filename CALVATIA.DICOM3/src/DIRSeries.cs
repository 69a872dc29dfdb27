/*
 * Encodes a SERIES record, appending date, time, modality, description, body part, instance UID
 * and number after the shared elements; each optional coded value is written empty when missing.
 * StudyInstanceUID is not encoded; DIR uses it to place the series under its study.
 */
using System.Collections.Generic;

namespace CALVATIA.DICOM3
{
    public class DIRSeries : DIRItem
    {
        protected override CodeString DirectoryRecodeType
        {
            get => CALVATIA.DICOM3.DirectoryRecodeType.SERIES;
        }

        protected override IList<Element> InitElements()
        {
            var result = base.InitElements();

            var ec = new Util.ElementCreator(Tag.SERIES_DATE, TransferSyntax);

            if (string.IsNullOrEmpty(SeriesDate))
            {
                ec.VR = VR.DA;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new Date(SeriesDate.Replace("/", ""))));

            // Colons are stripped, so HH:MM:SS becomes HHMMSS, just as slashes are dropped from
            // the date above.
            ec = new Util.ElementCreator(Tag.SERIES_TIME, TransferSyntax);

            if (string.IsNullOrEmpty(SeriesTime))
            {
                ec.VR = VR.TM;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new Time(SeriesTime.Replace(":", ""))));

            ec = new Util.ElementCreator(Tag.MODALITY, TransferSyntax);

            if (string.IsNullOrEmpty(Modality))
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new CodeString(Modality, true)));

            ec = new Util.ElementCreator(Tag.SERIES_DESCRIPTION, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSet, StringVR.LO, SeriesDescription));

            ec = new Util.ElementCreator(Tag.BODY_PART_EXAMINED, TransferSyntax);

            if (string.IsNullOrEmpty(BodyPartExamined))
            {
                ec.VR = VR.CS;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new CodeString(BodyPartExamined, true)));

            // SeriesInstanceUID has no empty case and is always wrapped in a UID; DIR also keys
            // its series map and image grouping on it.
            ec = new Util.ElementCreator(Tag.SERIES_INSTANCE_UID, TransferSyntax);
            result.Add(ec.Create(new UID(SeriesInstanceUID)));

            ec = new Util.ElementCreator(Tag.SERIES_NUMBER, TransferSyntax);

            if (string.IsNullOrEmpty(SeriesNumber))
            {
                ec.VR = VR.IS;
                result.Add(ec.Create());
            }
            else
                result.Add(ec.Create(new IntegerString(SeriesNumber)));

            return result;
        }

        public string SeriesNumber { get; set; }
        public string SeriesInstanceUID { get; set; }
        public string SeriesDate { get; set; }
        public string SeriesTime { get; set; }
        public string Modality { get; set; }
        public string SeriesDescription { get; set; }
        public string StudyInstanceUID { get; set; }
        public string BodyPartExamined { get; set; }
        public uint NumberOfSeriesRelatedInstances { get; set; }

        /// <summary>
        /// Leaves StudyInstanceUID null and uses the default character set.
        /// </summary>
        protected DIRSeries() : base()
        {
        }

        /// <summary>
        /// The study UID given here decides which study's child list the series joins in
        /// DIR.Series.
        /// </summary>
        public DIRSeries(string studyInstanceUID, params string[] specificCharacterSets) : base(specificCharacterSets)
        {
            StudyInstanceUID = studyInstanceUID;
        }
    }
}
