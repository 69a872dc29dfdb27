/*
 * Stores DICOM elements in a two-level sorted map, group number then element number, so
 * enumeration always yields elements ordered by group and then by element. Every indexer, Remove
 * and Contains overload reduces its key to a 16-bit group and element pair and goes through the
 * nested dictionaries. Add replaces an element already held under the same tag, so each tag
 * appears at most once. Remove drops a group once its last element is gone, so GetGroupElements,
 * Count and Contains see no empty groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// 요소 집합 목록입니다.
    /// </summary>
    [Serializable]
    public class ElementSet : ICollection<Element>
    {
        private GroupDictionary GroupDictionary
        {
            get;
            set;
        }

        public ElementSet()
        {
            GroupDictionary = new GroupDictionary();
        }

        public Element this[Tag tag]
        {
            get
            {
                return this[(UInt32)tag];
            }
        }

        /// <summary>
        /// The upper 16 bits are the group and the lower 16 the element; 0x00100020 gives group
        /// 0x0010 and element 0x0020.
        /// </summary>
        public Element this[UInt32 tag]
        {
            get
            {
                UInt16 elementNumber = (UInt16)(tag & 0xFFFF);

                UInt16 groupNumber = (UInt16)((tag >> 16) & 0xFFFF);

                return this[groupNumber, elementNumber];
            }
        }

        public Element this[TagNumber tagNumber]
        {
            get
            {
                return this[(UInt32)tagNumber];
            }
        }

        /// <summary>
        /// A missing group or element throws ArgumentOutOfRangeException rather than returning
        /// null, so callers that are unsure should test Contains first.
        /// </summary>
        public Element this[UInt16 groupNumber, UInt16 elementNumber]
        {
            get
            {
                if (GroupDictionary.ContainsKey(groupNumber))
                {
                    if (GroupDictionary[groupNumber].ContainsKey(elementNumber))
                    {
                        return GroupDictionary[groupNumber][elementNumber];
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("elementNumber");
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException("groupNumber");
                }
            }
        }

        /// <summary>
        /// 주어진 그룹 번호와 일치하는 요소들을 검색합니다.
        /// </summary>
        /// <param name="groupNumber">일치 여부를 시험할 그룹 번호</param>
        /// <returns>주어진 그룹 번호와 일치하는 요소들</returns>
        public IEnumerable<Element> GetGroupElements(UInt16 groupNumber)
        {
            // An absent group yields an empty sequence, and because this is an iterator the
            // dictionary is only read when the result is enumerated.
            if (GroupDictionary.ContainsKey(groupNumber))
            {
                foreach (var element in GroupDictionary[groupNumber].Values)
                {
                    yield return element;
                }
            }
        }

        /// <summary>
        /// An element whose tag is already present overwrites the stored one instead of throwing.
        /// </summary>
        public void Add(Element item)
        {
            GroupDictionary.AddElement(item);
        }

        public void Clear()
        {
            GroupDictionary.Clear();
        }

        /// <summary>
        /// Sums the encoded size of every element in the group except element number 0, so a stored
        /// group length element never counts itself.
        /// </summary>
        public UInt32 GetGroupLength(UInt16 groupNumber)
        {
            UInt32 groupLength = 0;

            if (GroupDictionary.ContainsKey(groupNumber))
            {
                foreach (var element in GroupDictionary[groupNumber].Values)
                {
                    if (element.TagNumber.ElementNumber != 0)
                    {
                        // Each element adds its data length plus 4 tag bytes; with 10 data bytes,
                        // explicit VR gives 10+4+2+2 = 18, or 10+4+2+6 = 22 when HasReserved is
                        // true, and implicit VR gives 10+4+4 = 18.
                        groupLength += element.Data.Length;

                        groupLength += 4;

                        if (element.VREncoding == VREncoding.Explicit)
                        {
                            groupLength += 2;

                            if (element.VR.HasReserved())
                            {
                                groupLength += 6;
                            }
                            else
                            {
                                groupLength += 2;
                            }
                        }
                        else
                        {
                            groupLength += 4;
                        }
                    }
                }
            }

            return groupLength;
        }

        /// <summary>
        /// Recomputed on every call by adding up the size of each group's inner dictionary.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;

                foreach (ElementDictionary elementDictionary in GroupDictionary.Values)
                {
                    count += elementDictionary.Count;
                }

                return count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Walks groups in ascending order and elements in ascending order within each group;
        /// changing the set while enumerating makes SortedDictionary throw
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
        {
            foreach (KeyValuePair<UInt16, ElementDictionary> groupDictionary in GroupDictionary)
            {
                foreach (KeyValuePair<UInt16, Element> elementDictionary in groupDictionary.Value)
                {
                    yield return elementDictionary.Value;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool Remove(UInt32 tagNumber)
        {
            UInt16 groupNumber = (UInt16)((tagNumber >> 16) & 0xFFFF);

            UInt16 elementNumber = (UInt16)(tagNumber & 0xFFFF);

            return Remove(groupNumber, elementNumber);
        }

        /// <summary>
        /// Matches by tag only, so whatever element is stored under that tag is removed, even if it
        /// is a different instance from item.
        /// </summary>
        public bool Remove(Element item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            return Remove(item.TagNumberUInt32);
        }

        /// <summary>
        /// Rebuilds the 32-bit tag as group shifted left 16 plus element, the same layout the
        /// UInt32 overload splits apart.
        /// </summary>
        public bool Remove(TagNumber tagNumber)
        {
            UInt32 uint32 = tagNumber.GroupNumber;

            uint32 = uint32 << 16;

            uint32 += tagNumber.ElementNumber;

            return Remove(uint32);
        }

        public bool Remove(Tag tag)
        {
            return Remove((UInt32)tag);
        }

        public bool Remove(UInt16 groupNumber, UInt16 elementNumber)
        {
            if (GroupDictionary.ContainsKey(groupNumber))
            {
                ElementDictionary elementDictionary = GroupDictionary[groupNumber];

                if (elementDictionary.Remove(elementNumber))
                {
                    // Removing the emptied group keeps Count, Contains and GetGroupElements from
                    // seeing a group with no elements.
                    if (elementDictionary.Count == 0)
                    {
                        GroupDictionary.Remove(groupNumber);
                    }

                    return true;
                }
            }

            return false;
        }

        public bool Contains(Tag tag)
        {
            return Contains((UInt32)tag);
        }

        public bool Contains(TagNumber tagNumber)
        {
            return Contains(tagNumber.GroupNumber, tagNumber.ElementNumber);
        }

        public bool Contains(UInt32 tagNumber)
        {
            UInt16 elementNumber = (UInt16)(tagNumber & 0xFFFF);

            UInt16 groupNumber = (UInt16)((tagNumber >> 16) & 0xFFFF);

            return Contains(groupNumber, elementNumber);
        }

        public bool Contains(UInt16 groupNumber, UInt16 elementNumber)
        {
            return GroupDictionary.ContainsKey(groupNumber) && GroupDictionary[groupNumber].ContainsKey(elementNumber);
        }

        public bool Contains(Element item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            return Contains(item.TagNumberUInt32);
        }

        /// <summary>
        /// arrayIndex must be an existing index and the room left from it must hold Count elements;
        /// an array of 5 with index 3 and Count 3 fails since 5-3 &lt; 3, and a zero-length array
        /// always fails the first check.
        /// </summary>
        public void CopyTo(Element[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex > array.Length - 1 || arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            if (array.Length - arrayIndex < Count)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            int i = arrayIndex;

            foreach (Element element in this)
            {
                array[i] = element;

                i++;
            }
        }
    }
}
