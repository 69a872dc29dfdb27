using System;
using System.Collections.Generic;

namespace CALVATIA.DSP.Entities
{
	/// <summary>
	/// Readable tree of one scan header element and its nested items.
	/// </summary>
	public class ElementItem
	{
		/// <summary>
		/// Protected so outside code must build from an element.
		/// </summary>
		protected ElementItem() { }
		
		public ElementItem(CALVATIA.DICOM3.Element element, CALVATIA.DICOM3.IO.ElementReader reader,  params string[] specificCharacterSets)
		{
			this.GroupNumber = element.TagNumber.GroupNumber;
			this.ElementNumber = element.TagNumber.ElementNumber;
			// An unknown VR becomes an empty string, not its enum name.
			this.VR = element.VR == CALVATIA.DICOM3.VR.UK ? "" : element.VR.ToString();
			this.Length = element.Length;
			// Underscores in the tag name become spaces.
			this.TagName = element.Tag.ToString().Replace('_', ' ');

			if(!element.HasItems)
			{
				// Value stays null when the reader returns null.
				var data = CALVATIA.DICOM3.Util.DataReader.Read(element, specificCharacterSets);
				if (data != null)
					this.Value = data.ToString();
			}
			else
			{
				// Pixel data is skipped so its contents are not read into the tree.
				if (element.Tag == CALVATIA.DICOM3.Tag.PIXEL_DATA)
					return;

				var elements = new List<ElementItem>();
				foreach (var item in reader.Read(element))
					elements.Add(new ElementItem(item, reader, specificCharacterSets));
				// Elements stays null, never empty, when there are no children.
				if (elements.Count > 0)
					this.Elements = elements.ToArray();
			}
		}

		/// <summary>
		/// Copies a leaf element with a new value; refuses elements with children.
		/// </summary>
		public ElementItem(ElementItem element, string value)
		{
			this.GroupNumber = element.GroupNumber;
			this.ElementNumber = element.ElementNumber;
			this.VR = element.VR;
			this.Length = element.Length;
			this.TagName = element.TagName;
			this.Value = value;

			if (element.Elements != null)
				throw new NotSupportedException("element.Elements");
		}

		public string TagName { get; }
		public UInt16 GroupNumber { get; }
		public UInt16 ElementNumber { get; }
		public string VR { get; }
		public UInt32 Length { get; }
		public string Value { get; }
		/// <summary>
		/// Packs GroupNumber and ElementNumber into one tag number.
		/// </summary>
		public UInt32 GetTagNumber() { return (UInt32)new CALVATIA.DICOM3.TagNumber(GroupNumber, ElementNumber); }
		public CALVATIA.DICOM3.TagNumber GetNumber() { return new CALVATIA.DICOM3.TagNumber(GroupNumber, ElementNumber); }
		public ElementItem[] Elements { get; }
	}
}
