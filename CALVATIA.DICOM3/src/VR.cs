using System;

namespace CALVATIA.DICOM3
{
	/// <summary>
	/// Each code holds the two VR letters as ASCII, first letter in the low byte, so it reads as
	/// the letter pair when stored little-endian. For example, AE = 0x4541 is 0x41 ('A') then 0x45
	/// ('E').
	/// </summary>
	public enum VR : ushort
	{
		/* Not Assigned */
		NA = 0x0000,    // NA

		/* String */
		AE = 0x4541,    // AE; 16 bytes
		AS = 0x5341,    // AS; 4 bytes
		AT = 0x5441,    // AT;
		CS = 0x5343,    // CS;

		DA = 0x4144,    // DA; 8 bytes
		DS = 0x5344,    // DS;
		DT = 0x5444,    // DT;

		FD = 0x4446,    // FD;
		FL = 0x4C46,    // FL;

		IS = 0x5349,    // IS; 12 bytes

		LO = 0x4F4C,    // LO; 64 bytes
		LT = 0x544C,    // LT;

		OB = 0x424F,    // OB;

		OF = 0x464F,    // OF;
		OD = 0x444F,    // OD; 64bit

		OW = 0x574F,    // OW;

		PN = 0x4E50,    // PN; 64 bytes per component group, < 192
		SH = 0x4853,    // SH; 16 bytes
		SL = 0x4C53,    // SL;

		SQ = 0x5153,    // SQ;

		SS = 0x5353,    // SS;
		ST = 0x5453,    // ST; 1024 bytes

		TM = 0x4D54,    // TM; 14 bytes

		UI = 0x4955,    // UI; 64 bytes
		UL = 0x4C55,    // UL;
		UN = 0x4E55,    // UN;
		RT = 0x5452,    // RT; 
		US = 0x5355,    // US; 
		UT = 0x5455,    // UT; 
		UK = 0x4B55,    // UK; Unknown VR
	}

	/// <summary>
	/// Values are copied from VR, so casting a TextVR to VR gives the same code.
	/// </summary>
	public enum TextVR : int
	{
		/* String */
		LT = (int)VR.LT,    // LT;
		RT = (int)VR.RT,    // RT; 
		ST = (int)VR.ST,    // ST; 1024 bytes
		UT = (int)VR.UT,    // UT; 

	}


	/// <summary>
	/// Each member equals its VR code, so casting between the two enums keeps the value.
	/// </summary>
	public enum WordsVR : int
	{
		OF = (int)VR.OF,    // OF;
		OD = (int)VR.OD,    // OD; 64bit
		OW = (int)VR.OW,    // OW;
	}

	public enum VREncoding : ushort
	{
		Implicit = 0x0000,
		Explicit = 0x0001,
	}
}
