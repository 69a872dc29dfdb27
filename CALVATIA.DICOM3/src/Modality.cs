/*
 * Lists the modality codes as string constants and enumerates them through All. Each constant's
 * value equals its own name. All yields every one of the 80 constants exactly once, in the same
 * alphabetical order as the declarations.
 */
using System.Collections.Generic;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// The class is not static, but it has no instance members; everything is reached through the
    /// type name.
    /// </summary>
    public class Modality
    {
        /// <summary>
        /// These are const strings, so their values are copied into any code that refers to them
        /// when that code is compiled.
        /// </summary>
        public const string AR = "AR";
        public const string AS = "AS";
        public const string ASMT = "ASMT";
        public const string AU = "AU";
        public const string BDUS = "BDUS";
        public const string BI = "BI";
        public const string BMD = "BMD";
        public const string CD = "CD";
        public const string CF = "CF";
        public const string CP = "CP";
        public const string CR = "CR";
        /// <summary>
        /// This CS is the modality code "CS", a plain string, and has no link to the VR.CS used
        /// elsewhere.
        /// </summary>
        public const string CS = "CS";
        public const string CT = "CT";
        public const string DD = "DD";
        public const string DF = "DF";
        public const string DG = "DG";
        public const string DM = "DM";
        public const string DOC = "DOC";
        public const string DS = "DS";
        public const string DX = "DX";
        public const string EC = "EC";
        public const string ECG = "ECG";
        public const string EPS = "EPS";
        public const string ES = "ES";
        public const string FA = "FA";
        public const string FID = "FID";
        public const string FS = "FS";
        public const string GM = "GM";
        public const string HC = "HC";
        public const string HD = "HD";
        public const string IO = "IO";
        public const string IOL = "IOL";
        public const string IVOCT = "IVOCT";
        public const string IVUS = "IVUS";
        public const string KER = "KER";
        public const string KO = "KO";
        public const string LEN = "LEN";
        public const string LP = "LP";
        public const string LS = "LS";
        public const string MA = "MA";
        public const string MG = "MG";
        public const string MR = "MR";
        public const string MS = "MS";
        public const string NM = "NM";
        public const string OAM = "OAM";
        public const string OCT = "OCT";
        public const string OP = "OP";
        public const string OPM = "OPM";
        public const string OPR = "OPR";
        public const string OPT = "OPT";
        public const string OPV = "OPV";
        public const string OSS = "OSS";
        public const string OT = "OT";
        public const string PLAN = "PLAN";
        public const string PR = "PR";
        public const string PT = "PT";
        public const string PX = "PX";
        public const string REG = "REG";
        public const string RESP = "RESP";
        public const string RF = "RF";
        public const string RG = "RG";
        public const string RTDOSE = "RTDOSE";
        public const string RTIMAGE = "RTIMAGE";
        public const string RTPLAN = "RTPLAN";
        /// <summary>
        /// RTRECORD and RTSTRUCT are the longest codes, at eight characters, which is within
        /// CodeString's 16-character limit.
        /// </summary>
        public const string RTRECORD = "RTRECORD";
        public const string RTSTRUCT = "RTSTRUCT";
        public const string RWV = "RWV";
        public const string SEG = "SEG";
        public const string SM = "SM";
        public const string SMR = "SMR";
        public const string SR = "SR";
        public const string SRF = "SRF";
        public const string ST = "ST";
        public const string STAIN = "STAIN";
        public const string TG = "TG";
        public const string US = "US";
        public const string VA = "VA";
        public const string VF = "VF";
        public const string XA = "XA";
        public const string XC = "XC";

        /// <summary>
        /// As an iterator, each enumeration restarts from AR and produces the codes lazily with
        /// nothing cached. A membership test such as Contains therefore walks the sequence every
        /// time.
        /// </summary>
        public static IEnumerable<string> All()
        {
            // The order here follows the declarations; a new constant also needs its own yield
            // line, or All will not return it.
            yield return AR;
            yield return AS;
            yield return ASMT;
            yield return AU;
            yield return BDUS;
            yield return BI;
            yield return BMD;
            yield return CD;
            yield return CF;
            yield return CP;
            yield return CR;
            yield return CS;
            yield return CT;
            yield return DD;
            yield return DF;
            yield return DG;
            yield return DM;
            yield return DOC;
            yield return DS;
            yield return DX;
            yield return EC;
            yield return ECG;
            yield return EPS;
            yield return ES;
            yield return FA;
            yield return FID;
            yield return FS;
            yield return GM;
            yield return HC;
            yield return HD;
            yield return IO;
            yield return IOL;
            yield return IVOCT;
            yield return IVUS;
            yield return KER;
            yield return KO;
            yield return LEN;
            yield return LP;
            yield return LS;
            yield return MA;
            yield return MG;
            yield return MR;
            yield return MS;
            yield return NM;
            yield return OAM;
            yield return OCT;
            yield return OP;
            yield return OPM;
            yield return OPR;
            yield return OPT;
            yield return OPV;
            yield return OSS;
            yield return OT;
            yield return PLAN;
            yield return PR;
            yield return PT;
            yield return PX;
            yield return REG;
            yield return RESP;
            yield return RF;
            yield return RG;
            yield return RTDOSE;
            yield return RTIMAGE;
            yield return RTPLAN;
            yield return RTRECORD;
            yield return RTSTRUCT;
            yield return RWV;
            yield return SEG;
            yield return SM;
            yield return SMR;
            yield return SR;
            yield return SRF;
            yield return ST;
            yield return STAIN;
            yield return TG;
            yield return US;
            yield return VA;
            yield return VF;
            yield return XA;
            // XC is the last code, so each full enumeration ends here after 80 values.
            yield return XC;
        }
    }
}
