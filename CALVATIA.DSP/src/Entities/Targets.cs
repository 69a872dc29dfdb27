/*
 * Filter lists with an All switch, where HasValue, which is not serialized, reports whether any
 * filter applies. HasValue is true when All is set or when any list is non-null and non-empty. For
 * example, Modality {"CT"} gives true, and all lists empty with All false gives false.
 */
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Targets
    {
        /// <summary>
        /// Zero-length defaults hold no elements, so one shared instance serves every Targets
        /// object.
        /// </summary>
        private static readonly string[] EmptyArray = new string[0];
        private static readonly int[] EmptyArray2 = new int[0];

        public bool All { get; set; }

        [IgnoreDataMember]
        public bool HasValue
        {
            get { return this.All || Modality.HasValue() || InstitutionName.HasValue() || AETitle.HasValue() || BodyPartExamined.HasValue() || Institution.HasValue(); }
        }

        public string[] Modality { get; set; } = EmptyArray;

        public string[] InstitutionName { get; set; } = EmptyArray;

        public string[] AETitle { get; set; } = EmptyArray;

        public string[] BodyPartExamined { get; set; } = EmptyArray;

        public int[] Institution { get; set; } = EmptyArray2;
    }

    internal static class ArrayExtensions
    {
        public static bool HasValue<T>(this T[] array)
        {
            return array != null && array.Length > 0;
        }
    }
}
