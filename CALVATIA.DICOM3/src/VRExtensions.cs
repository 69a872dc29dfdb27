using System;

namespace CALVATIA.DICOM3
{
    public static class VRExtensions
    {
        /// <summary>
        /// True for a two-letter code of the VR enum, read as it lies on disk; NA (0) is no VR.
        /// </summary>
        public static bool IsVR(ushort code)
        {
            return code != 0 && Enum.IsDefined(typeof(VR), code);
        }

        public static bool IsVR(this VR vr)
        {
            return IsVR((ushort)vr);
        }

        /// <summary>
        /// VRs written in explicit VR with two reserved bytes and a 32-bit length.
        /// </summary>
        public static bool HasReserved(this VR vr)
        {
            switch (vr)
            {
                case VR.OB:
                case VR.OW:
                case VR.OF:
                case VR.OD:
                case VR.SQ:
                case VR.UT:
                case VR.UN:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The two VR letters in the order they are written.
        /// </summary>
        public static byte[] ToBinary(this VR vr)
        {
            return new[] { (byte)((ushort)vr & 0xFF), (byte)((ushort)vr >> 8) };
        }

        /// <summary>
        /// VRs whose text is encoded by the Specific Character Set.
        /// </summary>
        public static bool NeedTextEncoder(this VR vr)
        {
            switch (vr)
            {
                case VR.SH:
                case VR.LO:
                case VR.ST:
                case VR.LT:
                case VR.RT:
                case VR.PN:
                case VR.UT:
                    return true;
                default:
                    return false;
            }
        }
    }
}
