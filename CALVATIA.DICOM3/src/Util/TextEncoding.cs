using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALVATIA.DICOM3.Util
{
	/// <summary>
	/// Maps Specific Character Set values to .NET encodings and works around how the ISO-2022
	/// Japanese and Korean code pages write and read escape sequences.
	/// </summary>
	public static class TextEncoding
	{
		/// <summary>
		/// Rules for Use of Code Extension Techniques in DICOM Information Objects 
		/// Section 1.2 Conformance
		/// </summary>
		public static Encoding GetEncoding(params string[] specificCharacterSets)
		{
			if (specificCharacterSets == null || specificCharacterSets.Length == 0)
			{
				//宣言無し
				return DefaultEncoding;
			}

			//最も文字数が多いものを返す
			//ISO-2022で同時に変換できなくても、ひとまずはそのまま変換する
			return specificCharacterSets.Select(s => GetEncoding(s)).OrderByDescending(m => m.CodePage).First();
		}

		/// <summary>
		/// 無効な場合や、不明なコードの場合はDefaultEncodingを返す
		/// 複数混在する場合はここでは判断しない
		/// 
		/// specificCharacterSet
		/// CharacterSets.All Defined Terms
		/// </summary>
		private static Encoding GetEncoding(string specificCharacterSet)
		{
			if (string.IsNullOrEmpty(specificCharacterSet))
			{
				//宣言無し
				return DefaultEncoding;
			}
			// Values may be padded with spaces or NULs, which must be stripped before lookup.
			var parsedSpecificCharacterSet = specificCharacterSet.Trim(' ', '\0');

			//不正な宣言
			if (EncodingMap.ContainsKey(parsedSpecificCharacterSet) == false)
			{
				return DefaultEncoding;
			}
			return Encoding.GetEncoding(EncodingMap[parsedSpecificCharacterSet]);
		}

		/// <summary>
		/// Both the ISO_IR, ISO 2022 IR and space-separated ISO IR spellings are accepted and map
		/// to the same code pages.
		/// </summary>
		private static Dictionary<string, int> EncodingMap = new Dictionary<string, int>
		{
			{ "ISO_IR 100", 28591 }, //*ISO_IR 100 = Latin-1/North America
			{ "ISO_IR 101", 28592 }, //ISO_IR 101 = Latin-2/Eastern Europe
			{ "ISO_IR 109", 28593 }, //ISO_IR 109 = Latin-3/South Europe
			{ "ISO_IR 110", 28594 }, //ISO_IR 110 = Latin-4/North Europe
			{ "ISO_IR 144", 28595 }, //ISO_IR 144 = Cyrillic
			{ "ISO_IR 127", 28596 }, //*ISO_IR 127 = Arabic
			{ "ISO_IR 126", 28597 }, //*ISO_IR 126 = Greek
			{ "ISO_IR 138", 28598 }, //ISO_IR 138 = Hebrew
			{ "ISO_IR 148", 28599 }, //ISO_IR 148 = Latin-5
			{ "ISO_IR 13", 50221 }, //*ISO_IR 13 = Japanese
			{ "ISO_IR 14", 50221 }, //*ISO_IR 14 = ASCII/JIS-Roman + JIS X 0201-1976
			{ "ISO_IR 87", 50220 }, //ISO_IR 87 = JIS X 0208 Kanji
			{ "ISO_IR 159", 50220 }, //ISO_IR 159 = JIS X 0212 Kanji
			{ "ISO_IR 166", 874 }, //*ISO_IR 166 = Thai
			{ "ISO_IR 192", 65001 }, //*ISO_IR 192 = Unicode in UTF-8
			{ "ISO_IR 6", 20127 }, //*ISO_IR 6 = ASCII/US
			{ "ISO 2022 IR 6", 20127 }, //*ISO 2022 IR 6 = ASCII/US (ESC 2/8 4/2) => ASCII
			{ "ISO 2022 IR 100", 28591 }, //*ISO_IR 100 = Latin-1/North America => ISO-8859-1
			{ "ISO 2022 IR 101", 28592 }, //ISO_IR 101 = Latin-2/Eastern Europe => ISO-8859-2
			{ "ISO 2022 IR 109", 28593 }, //ISO_IR 109 = Latin-3/South Europe => ISO-8859-3
			{ "ISO 2022 IR 110", 28594 }, //ISO_IR 110 = Latin-4/North Europe => ISO-8859-4
			{ "ISO 2022 IR 144", 28595 }, //ISO_IR 144 = Cyrillic => ISO-8859-5
			{ "ISO 2022 IR 127", 28596 }, //*ISO_IR 127 = Arabic => ISO-8859-6
			{ "ISO 2022 IR 126", 28597 }, //*ISO_IR 126 = Greek => ISO-8859-7
			{ "ISO 2022 IR 138", 28598 }, //ISO_IR 138 = Hebrew => ISO-8859-8
			{ "ISO 2022 IR 148", 28599 }, //ISO_IR 148 = Latin-5 => ISO-8859-9
			{ "ISO 2022 IR 13", 50221 }, //*ISO_IR 13 = Japanese => ISO-2022-JP?
			{ "ISO 2022 IR 14", 50221 }, //*ISO_IR 14 = ASCII/JIS-Roman + JIS X 0201-1976 => ISO-2022-JP?
			{ "ISO 2022 IR 166", 874 }, //*ISO_IR 166 = Thai => TIS-620/ISO-8859-11
			{ "ISO 2022 IR 87", 50220 }, //ISO_IR 87 = JIS X 0208 Kanji
			{ "ISO 2022 IR 159", 50220 }, //ISO_IR 159 = JIS X 0212 Kanji
			{ "ISO 2022 IR 149", 20949 },
			{ "GB18030", 54936 },
			{ "ISO IR 100", 28591 }, //*ISO_IR 100 = Latin-1/North America
			{ "ISO IR 101", 28592 }, //ISO_IR 101 = Latin-2/Eastern Europe
			{ "ISO IR 109", 28593 }, //ISO_IR 109 = Latin-3/South Europe
			{ "ISO IR 110", 28594 }, //ISO_IR 110 = Latin-4/North Europe
			{ "ISO IR 144", 28595 }, //ISO_IR 144 = Cyrillic
			{ "ISO IR 127", 28596 }, //*ISO_IR 127 = Arabic
			{ "ISO IR 126", 28597 }, //*ISO_IR 126 = Greek
			{ "ISO IR 138", 28598 }, //ISO_IR 138 = Hebrew
			{ "ISO IR 148", 28599 }, //ISO_IR 148 = Latin-5
			{ "ISO IR 13", 50221 }, //*ISO_IR 13 = Japanese
			{ "ISO IR 14", 50221 }, //*ISO_IR 14 = ASCII/JIS-Roman + JIS X 0201-1976
			{ "ISO IR 87", 50220 }, //ISO_IR 87 = JIS X 0208 Kanji
			{ "ISO IR 159", 50220 }, //ISO_IR 159 = JIS X 0212 Kanji
			{ "ISO IR 166", 874 }, //*ISO_IR 166 = Thai
			{ "ISO IR 192", 65001 }, //*ISO_IR 192 = Unicode in UTF-8
			{ "ISO IR 6", 20127 }, //*ISO_IR 6 = ASCII/US
		};

		public static readonly Encoding DefaultEncoding = Encoding.ASCII;

		/**************************************************
		 * Encoder
		 **************************************************/
		public static byte[] GetBytes(Encoding encoding, string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return new byte[0];
			}

			// Text that fits in single bytes under code page 932 is written as Shift JIS bytes
			// instead of ISO-2022 with escapes.
			if (encoding.CodePage == 50220 || encoding.CodePage == 50221 || encoding.CodePage == 50222) //ISO-2022-JP? ISO-2022-JP2? * octet 0x5C should not be interpreted as YEN. It should be either KANJI codes or little-l.
			{
				if (AllHankaku(value))
				{
					return ConvertToShiftJIS(value);
				}
			}
			var bytes = encoding.GetBytes(value);
			switch (encoding.CodePage)
			{
				case 50220: //ESC 2/8 4/0 [Revert]
					// Code page 50220 writes ESC ( B for the Roman set, which is rewritten to ESC
					// ( J.
					return Convert42To4A(bytes);
				case 50221:
				case 50222:
					//JIS X 0201-1976 Roman set: ASCII changed (ESC 2/8 4/0)
					//JIS X 0201-1976 Katakana set: ASCII with Latin changed (ESC 2/8 4/2)
					//Undefined on ISO-IR by Microsoft .NET
					//https://tools.ietf.org/html/rfc1345
					bytes = Convert42To4A(bytes); //ISO-IR 14 ESC 2/8 4/0 [Revert]
					return ConvertJIS8(bytes);
				default:
					break;
			}
			return bytes;
		}

		/// <summary>
		/// OS依存
		/// </summary>
		private static bool AllHankaku(string value)
		{
			// Every character is one byte under code page 932 exactly when the byte count equals
			// the character count.
			return Encoding.GetEncoding(932).GetByteCount(value) == value.Length;
		}

		/// <summary>
		/// Shift JISに変換
		/// ASCIIの網羅セットを前提としているため、OS依存
		/// </summary>
		private static byte[] ConvertToShiftJIS(string value)
		{
			return Encoding.GetEncoding(932).GetBytes(value);
		}

		/// <summary>
		/// [JIS X 0201-1976 Roman] => ASCII
		/// </summary>
		private static byte[] Convert42To4A(byte[] src)
		{
			var converted = src;
			bool isESC = false;
			bool is2822 = false;
			for (int i = 0; i < converted.Length; i++)
			{
				if (is2822)
				{
					if (converted[i] == 0x42) //Convert ASCII
					{
						converted[i] = 0x4A;
					}
					is2822 = false;
				}

				if (isESC)
				{
					is2822 = converted[i] == 0x28;
				}

				isESC = converted[i] == 0x1B;
			}
			return converted;
		}

		/// <summary>
		/// [JIS X 0201-1976 Katakana] => JIS X 0201-1976 Roman
		/// Microsoft .NET cannot handle ISO-IR13
		/// </summary>
		private static byte[] ConvertJIS8(byte[] src)
		{
			var converted = src;
			for (int i = 0; i < src.Length; i++)
			{
				if (src.Length >= i + 3)
				{
					if (src[i] == 0x1B && src[i + 1] == 0x28 && src[i + 2] == 0x49)
					{
						int pos = i + 3;

						for (int j = i + 3; j < src.Length; j++)
						{
							if (src[j] == 0x1B)
							{
								// Reads src[j + 1] and src[j + 2] without a bounds check, so an
								// escape in the last two bytes throws.
								pos += (src[j + 1] == 0x28 && src[j + 2] == 0x4A) ? 3 : 0; //Change Mode
								break;
							}
							pos++;
						}
						byte[] hankaku = new byte[pos - i]; //ESC 2/8 4/9 ... ESC 2/8 4/0
						Buffer.BlockCopy(src, i, hankaku, 0, hankaku.Length);
						byte[] zenkaku = Encoding.Convert(Encoding.GetEncoding(50221), Encoding.GetEncoding(932), hankaku);

						byte[] mode = new byte[zenkaku.Length + 3];
						mode[0] = 0x1B;
						mode[1] = 0x28;
						mode[2] = 0x4A;
						Buffer.BlockCopy(zenkaku, 0, mode, 3, zenkaku.Length);

						// New length is the source length minus the run plus ESC ( J and the
						// converted bytes.
						converted = new byte[src.Length - (hankaku.Length - mode.Length)];
						Buffer.BlockCopy(src, 0, converted, 0, i);
						Buffer.BlockCopy(mode, 0, converted, i, mode.Length);

						if (src.Length - pos != 0)
						{
							int remainPos = i + mode.Length;
							Buffer.BlockCopy(src, pos, converted, remainPos, src.Length - pos);
							converted = ConvertJIS8(converted);
							break;
						}
					}
				}
			}
			return converted;
		}


		/**************************************************
		 * Decoder
		 **************************************************/
		public static string GetString(Encoding encoding, byte[] bytes)
		{
			string value = "";
			if (bytes.Length != 0)
			{
				if (encoding.CodePage == 50220 || encoding.CodePage == 50221 || encoding.CodePage == 50222)
				{
					// Bytes with no control codes and a lead byte above 0x80 followed by one at
					// 0x40 or above are decoded as Shift JIS.
					if (IsShiftJIS(bytes))
					{
						value = Encoding.GetEncoding(932).GetString(bytes);
					}
					else
					{
						//Microsoft Rules
						var microsoftBytes = ToMicrosftJIS8(bytes);
						value = encoding.GetString(microsoftBytes, 0, microsoftBytes.Length);
					}
				}
				else if (encoding.CodePage == 20949)
				{
					//ISO-IR 149 is KS X 1001:2014
					var microsoftBytes = ToMicrosftKS(bytes);
					value = encoding.GetString(microsoftBytes, 0, microsoftBytes.Length);
				}
				else
				{
					value = encoding.GetString(bytes, 0, bytes.Length);
				}
			}
			return value;
		}

		private static bool IsShiftJIS(byte[] value)
		{
			bool isDoubleByte = false;

			foreach (byte c in value)
			{
				// Any control byte other than NUL, including ESC, rules out Shift JIS.
				if (c < 0x20 && c != 0x00)
				{
					return false;
				}
			}

			foreach (byte c in value)
			{
				if (isDoubleByte == false)
				{
					isDoubleByte = (c > 0x80);
				}
				else
				{
					if (c < 0x40)
					{
						return false;
					}
					return true; //for Shift JIS
				}
			}
			return false;
		}

		private static byte[] ToMicrosftJIS8(byte[] src)
		{
			var converted = new byte[src.Length];
			Buffer.BlockCopy(src, 0, converted, 0, src.Length);

			bool isESC = false;
			bool is2822 = false;
			bool isSI = false;
			bool is2428 = false;

			for (int i = 0; i < converted.Length; i++)
			{
				if (is2822)
				{
					if (converted[i] == 0x4A) //Revert ASCII
					{
						converted[i] = 0x42;
					}
					is2822 = false;
				}

				if (isSI)
				{
					if (converted[i] == 0x49) //Revert Katakana
					{
						converted[i] = 0x42;
						converted[i - 1] = 0x28;
						isSI = false;
					}
				}

				if (isESC)
				{
					is2822 = converted[i] == 0x28;
					isSI = converted[i] == 0x29; //SI
					is2428 = converted[i] == 0x24; //MB
				}

				isESC = converted[i] == 0x1B;

				if (is2428 && !isESC)
				{
					// A byte outside 0x21 to 0x7E inside a ESC $ run is treated as a single-byte
					// run; it and identical following bytes are wrapped in ESC ( B and ESC $ B,
					// then the result is scanned again.
					if (converted[i] < 0x21 || converted[i] > 0x7E)
					{
						byte seiko = converted[i];

						var list = new List<byte>();
						list.AddRange(converted);

						list.Insert(i, 0x42);
						list.Insert(i, 0x28);
						list.Insert(i, 0x1B);

						if (i + 1 == converted.Length)
						{
							//最後
							return list.ToArray();
						}
						int pos = i + 4;
						for (int j = i + 1; j < converted.Length; j++)
						{
							if (converted[j] != seiko)
							{
								break;
							}
							pos++;
						}
						list.Insert(pos, 0x42);
						list.Insert(pos, 0x24);
						list.Insert(pos, 0x1B);

						return ToMicrosftJIS8(list.ToArray());
					}
				}
			}
			return converted;
		}

		/// <summary>
		/// Strips ESC $ ) C designations in a first pass and ESC ( B in a second, so code page
		/// 20949 receives bare bytes; other escapes are kept.
		/// </summary>
		private static byte[] ToMicrosftKS(byte[] src)
		{
			var converted = new List<byte>();

			bool isESC = false;
			bool is242429 = false;
			bool is24242943 = false;
			for (int i = 0; i < src.Length; i++)
			{
				if (is24242943)
				{
					//Remove ESC 2/4 2/9 4/3
					is24242943 = false;
					is242429 = false;
					isESC = false;
					if (src[i] == 0x43)
					{
						continue;
					}

					converted.Add(0x1B);
					converted.Add(0x24);
					converted.Add(0x29);
				}

				if (is242429)
				{
					is24242943 = src[i] == 0x29;
					if (is24242943)
					{
						continue;
					}
					is242429 = false;
					isESC = false;

					converted.Add(0x1B);
					converted.Add(0x24);
				}

				if (isESC)
				{
					is242429 = src[i] == 0x24;
					if (is242429)
					{
						continue;
					}

					converted.Add(0x1B);
				}

				isESC = src[i] == 0x1B;
				if (isESC == false)
				{
					converted.Add(src[i]);
				}
			}

			var rowBytes = converted.ToArray();

			converted = new List<byte>();
			isESC = false;
			bool is2428 = false;
			for (int i = 0; i < rowBytes.Length; i++)
			{
				//Remove ESC 2/8 4/2
				if (is2428)
				{
					is2428 = false;
					isESC = false;
					if (rowBytes[i] == 0x42)
					{
						continue;
					}

					converted.Add(0x1B);
					converted.Add(0x28);
				}

				if (isESC)
				{
					is2428 = rowBytes[i] == 0x28;
					if (is2428)
					{
						continue;
					}

					converted.Add(0x1B);
				}

				isESC = rowBytes[i] == 0x1B;
				if (isESC == false)
				{
					converted.Add(rowBytes[i]);
				}
			}
			return converted.ToArray();
		}
	}
}
