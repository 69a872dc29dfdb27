/*
 * Builds a new ValueSyntax for an element, or for a tag number and VR pair, on every call. VRs
 * whose syntax takes a multiplicity get it from GetVM on the tag's uint value. The other listed
 * VRs use parameterless constructors and ignore the tag. A VR with no case yields null.
 */
using System;
using CALVATIA.DICOM3.Syntax;

namespace CALVATIA.DICOM3.Util
{
    public static class ValueSyntaxCreator
    {
        public static ValueSyntax Create(Element element)
        {
            // Reads TagNumber and VR from the element, so a null element throws
            // NullReferenceException before any lookup.
            return Create(element.TagNumber, element.VR);
        }

        /// <summary>
        /// 테그넘버와 VR을 이용해 ValueSyntax 오브젝트를 생성하는 Method
        /// </summary>
        /// <param name="tagNumber">tag number</param>
        /// <param name="vr">Value representation</param>
        /// <returns>ValueSyntax Object</returns>
        public static ValueSyntax Create(TagNumber tagNumber, VR vr)
        {
            // For cases that accept a multiplicity, the tag sets it. An AE tag, for example,
            // yields an AESyntax with that tag's multiplicity instead of the protected (1, 1)
            // default.
            switch (vr)
            {
                case VR.AE:
                    return new AESyntax(((uint)tagNumber).GetVM());
                case VR.AS:
                    return new ASSyntax(((uint)tagNumber).GetVM());
                case VR.AT:
                    return new ATSyntax(((uint)tagNumber).GetVM());
                case VR.CS:
                    return new CSSyntax(((uint)tagNumber).GetVM());
                case VR.DA:
                    return new DASyntax(((uint)tagNumber).GetVM());
                case VR.DS:
                    return new DSSyntax(((uint)tagNumber).GetVM());
                case VR.DT:
                    return new DTSyntax(((uint)tagNumber).GetVM());
                case VR.FD:
                    return new FDSyntax(((uint)tagNumber).GetVM());
                case VR.FL:
                    return new FLSyntax(((uint)tagNumber).GetVM());
                case VR.IS:
                    return new ISSyntax(((uint)tagNumber).GetVM());
                case VR.LO:
                    return new LOSyntax(((uint)tagNumber).GetVM());
                case VR.LT:
                    // This constructor takes no tag input, so the tag has no effect. The same
                    // holds for RT, UK, OB, OF, OD, OW, SQ, ST, UN, UT and NA below.
                    return new LTSyntax();
                case VR.RT:
                    return new RTSyntax();
                case VR.UK:
                    return new UKSyntax();
                case VR.OB:
                    return new OBSyntax();
                case VR.OF:
                    return new OFSyntax();
                case VR.OD:
                    return new ODSyntax();
                case VR.OW:
                    return new OWSyntax();
                case VR.PN:
                    return new PNSyntax(((uint)tagNumber).GetVM());
                case VR.SH:
                    return new SHSyntax(((uint)tagNumber).GetVM());
                case VR.SL:
                    return new SLSyntax(((uint)tagNumber).GetVM());
                case VR.SQ:
                    return new SQSyntax();
                case VR.SS:
                    return new SSSyntax(((uint)tagNumber).GetVM());
                case VR.ST:
                    return new STSyntax();
                case VR.TM:
                    return new TMSyntax(((uint)tagNumber).GetVM());
                case VR.UI:
                    return new UISyntax(((uint)tagNumber).GetVM());
                case VR.UL:
                    return new ULSyntax(((uint)tagNumber).GetVM());
                case VR.UN:
                    return new UNSyntax();
                case VR.US:
                    return new USSyntax(((uint)tagNumber).GetVM());
                case VR.UT:
                    return new UTSyntax();
                case VR.NA:
                    return new NASyntax();
                // Callers must handle null when the VR matches none of the cases above.
                default:
                    return null;
            }
        }
    }
}
