/*
 * Backs ElementSet with a sorted map from group number to a sorted map from element number to
 * element.
 */
using System;
using System.Collections.Generic;

namespace CALVATIA.DICOM3
{
    internal class GroupDictionary : SortedDictionary<UInt16, ElementDictionary>
    {
        /// <summary>
        /// Creates a group's inner map on first use, then stores the element, replacing any element
        /// already held under the same group and element numbers; a null element throws
        /// NullReferenceException before anything is added.
        /// </summary>
        public void AddElement(Element element)
        {
            if (element == null)
            {
                throw new NullReferenceException("element");
            }

            UInt16 groupNumber = element.TagNumber.GroupNumber;

            UInt16 elementNumber = element.TagNumber.ElementNumber;

            if (!ContainsKey(groupNumber))
            {
                Add(groupNumber, new ElementDictionary());
            }

            if (this[groupNumber].ContainsKey(elementNumber))
            {
                this[groupNumber][elementNumber] = element;
            }
            else
            {
                this[groupNumber].Add(elementNumber, element);
            }
        }
    }

    internal class ElementDictionary : SortedDictionary<UInt16, Element>
    {

    }
}
