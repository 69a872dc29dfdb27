/*
 * Generates UIDs by appending a category and the decimal values of a new random GUID's bytes to a
 * base UID, capped at 64 characters.
 */
using System;

namespace CALVATIA.DICOM3.Util
{
	public class UIDCreator
	{
		/// <summary>
		/// category=9999, baseUID=1.2.392.123456789
		/// </summary>
		public UIDCreator()
		{
			Category = 9999;
			BaseUID = new UID("1.2.392.123456789");
		}
		public UIDCreator(UID baseUID)
		{
			BaseUID = baseUID;
		}
		/// <summary>
		/// BaseUID stays null here, so Create throws until BaseUID is set.
		/// </summary>
		public UIDCreator(uint category)
		{
			Category = category;
		}
		public UIDCreator(UID baseUID, uint category)
		{
			BaseUID = baseUID;
			Category = category;
		}

		public UID BaseUID { get; set; }
		public uint Category { get; set; }

		public UID Create()
		{
			return Create(BaseUID, Category);
		}

		public UID Create(uint category)
		{
			return Create(BaseUID, category);
		}

		public static UID Create(UID baseUID, uint category)
		{
			if (baseUID == null)
			{
				throw new NullReferenceException("BaseUID");
			}

			// With base "1.2.3." and category 5, the prefix is "1.2.3.5.", and the bytes 12, 0,
			// 255 append as "120255" with no separators.
			string code = baseUID.ToString().TrimEnd('.') + "." + category + ".";
			byte[] bytes = Guid.NewGuid().ToByteArray();
			foreach (byte b in bytes)
			{
				code += b;
				if (code.Length > 64)
				{
					break;
				}
			}
			if (code.Length > 64)
			{
				code = code.Substring(0, 64);
			}
			return new UID(code);
		}
	}
}
