/*
 * Builds the element list of an IMAGE directory record from string properties that the caller sets
 * beforehand. InitElements takes the base class list and drops its last entry. It then appends, in
 * this order: the referenced file ID, the referenced SOP class, instance and transfer syntax UIDs,
 * the specific character set, the image type, the SOP instance UID and the instance number. Each
 * property is read only when InitElements builds the list, so values must be in place by then.
 */
using CALVATIA.DICOM3.Util;

using System;
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DICOM3
{
    public class DIRImage : DIRItem
    {
        /// <summary>
        /// Marks this record with the IMAGE directory record type.
        /// </summary>
        protected override CodeString DirectoryRecodeType { get => CALVATIA.DICOM3.DirectoryRecodeType.IMAGE; }

        /// <summary>
        /// Parameterless form for derived types; SeriesInstanceUID is left unset.
        /// </summary>
        protected DIRImage() : base()
        {

        }
        public DIRImage(string seriesInstanceUID, params string[] specificCharacterSets) : base(specificCharacterSets)
        {
            SeriesInstanceUID = seriesInstanceUID;
        }
        protected override IList<Element> InitElements()
        {
            IList<Element> result = base.InitElements();
            // The base list's final element is removed before the image fields are added after it.
            result.RemoveAt(result.Count - 1);
            ElementCreator creator = new ElementCreator(Tag.REFERENCED_FILE_ID, TransferSyntax);
            // With no file ID, the VR is set on the creator directly and the element is created
            // without a value. Otherwise the ID is wrapped unchecked, so its length and characters
            // are not tested.
            if (string.IsNullOrEmpty(ReferencedFileID))
            {
                creator.VR = VR.CS;
                result.Add(creator.Create());
            }
            else
                result.Add(creator.Create(new CodeString(ReferencedFileID,true)));

            creator = new ElementCreator(Tag.REFERENCED_SOP_CLASS_UID_IN_FILE,TransferSyntax);
            // Each UID is built from its property text as it stands.
            result.Add(creator.Create(new UID(ReferencedSOPClassUIDInFile)));
            creator = new ElementCreator(Tag.REFERENCED_SOP_INSTANCE_UID_IN_FILE, TransferSyntax);
            result.Add(creator.Create(new UID(ReferencedSOPInstanceUIDInFile)));
            creator = new ElementCreator(Tag.REFERENCED_TRANSFER_SYNTAX_UID_IN_FILE, TransferSyntax);
            result.Add(creator.Create(new UID(ReferencedTransferSyntaxUIDInFile)));

            creator = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, TransferSyntax);
            // One unchecked CodeString is made per entry in SpecificCharacterSets, so the element
            // holds several values when several sets are given.
            result.Add(creator.Create(SpecificCharacterSets.Select(s => new CodeString(s,true)).ToArray()));

            creator = new ElementCreator(Tag.IMAGE_TYPE, TransferSyntax);
            if (string.IsNullOrEmpty(ImageType))
            {
                creator.VR = VR.CS;
                result.Add(creator.Create());
            }
            else
            {
                // Parts joined by backslashes become one value each, and empty parts from doubled
                // or trailing backslashes are dropped.
                string[] split = ImageType.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                result.Add(creator.Create(split.Select(s => new CodeString(s, true)).ToArray()));
            }
                
            creator = new ElementCreator(Tag.SOP_INSTANCE_UID, TransferSyntax);
            result.Add(creator.Create(new UID(SOPInstanceUID)));
            creator = new ElementCreator(Tag.INSTANCE_NUMBER, TransferSyntax);
            // An empty instance number gives an IS element with no value, the same way the empty
            // file ID is handled.
            if (string.IsNullOrEmpty(InstanceNumber))
            {
                creator.VR = VR.IS;
                result.Add(creator.Create());
            }
            else
                result.Add(creator.Create(new IntegerString(InstanceNumber)));


            // SPECIFIC_CHARACTER_SET -> IMAGE_TYPE -> SOP_INSTANCE_UID -> INSTANCE_NUMBER
            return result;
        }
        
        public string SOPInstanceUID { get; set; }

        public string ReferencedSOPInstanceUIDInFile { get; set; }
        public string ReferencedSOPClassUIDInFile { get; set; }
        public string ReferencedTransferSyntaxUIDInFile { get; set; }

        public string InstanceNumber { get; set; }

        public string ImageType { get; set; }

        public string ReferencedFileID { get; set; }

        public string SeriesInstanceUID { get; set; }
        public string StudyInstanceUID { get; set; }

        public long FileSize { get; set; }

        public int NumberOfFrames { get; set; }
    }
}
