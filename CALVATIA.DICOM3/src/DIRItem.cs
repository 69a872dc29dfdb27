/*
 * Base for directory records: InitElements emits the shared elements in a fixed order, subclasses
 * append their own, and ToItem wraps the list in a sequence item. DIR reads and patches the two
 * offsets at fixed byte positions, so the first three elements must keep their order and sizes.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DICOM3
{
    public abstract class DIRItem
    {
        protected abstract CodeString DirectoryRecodeType { get; }

        protected virtual IList<Element> InitElements()
        {
            var result = new List<Element>(20);

            var ec = new Util.ElementCreator(Tag.OFFSET_NEXT_DIRECTORY, TransferSyntax);
            result.Add(ec.Create(OffsetNextDirectory));

            ec = new Util.ElementCreator(Tag.RECORD_IN_USE_FLAG, TransferSyntax);
            // The in-use flag has a fixed 2-byte value, which keeps the child offset at byte 30 of
            // the item data.
            result.Add(ec.Create(false, ushort.MaxValue));

            ec = new Util.ElementCreator(Tag.OFFSET_CHILD_DIRECTORY, TransferSyntax);
            result.Add(ec.Create(OffsetChildDirectory));

            ec = new Util.ElementCreator(Tag.DIRECTORY_RECORD_TYPE, TransferSyntax);
            result.Add(ec.Create(DirectoryRecodeType));

            ec = new Util.ElementCreator(Tag.SPECIFIC_CHARACTER_SET, TransferSyntax);
            result.Add(ec.Create(SpecificCharacterSets.Select(s => new CodeString(s, true)).ToArray()));

            return result;
        }

        /// <summary>
        /// Each argument may hold several sets separated by backslashes, so "A\B" and "C" give A, B
        /// and C. When nothing remains, including after a null or empty call, a single default set
        /// is used.
        /// </summary>
        protected DIRItem(params string[] specificCharacterSets)
        {
            if (specificCharacterSets != null && specificCharacterSets.Length > 0)
            {
                var sets = new List<string>();

                foreach (var item in specificCharacterSets)
                {
                    sets.AddRange(item.Split(new[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries));
                }

                SpecificCharacterSets = sets.ToArray();
            }
            if (SpecificCharacterSets == null || SpecificCharacterSets.Length == 0)
            {
                SpecificCharacterSets = new string[] { "ISO 2022 IR 6" };
            }
        }

        public uint OffsetNextDirectory { get; set; }
        public uint OffsetChildDirectory { get; set; }

        protected string TransferSyntax
        {
            get => CALVATIA.DICOM3.TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN;
        }

        protected string[] SpecificCharacterSets { get; set; }
        /// <summary>
        /// Joins the sets back with backslashes for the string-valued elements that subclasses
        /// write.
        /// </summary>
        public string SpecificCharacterSet { get => string.Join(@"\", SpecificCharacterSets); }

        public Item ToItem()
        {
            var elements = InitElements();

            var ec = new Util.ElementCreator(Tag.ITEM, TransferSyntax);
            return ec.Create(false, elements.ToArray());
        }
    }
}
