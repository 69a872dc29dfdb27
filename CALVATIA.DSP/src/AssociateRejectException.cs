/*
 * Exception for a rejected association. The message joins the result, the source and the reason
 * byte, with the reason as two uppercase hex digits, so reason 3 reads "Reason:03".
 */
using CALVATIA.DICOM3.Net.Entities;
using System;

namespace CALVATIA.DSP
{
    public class AssociateRejectException : Exception
    {
        protected AssociateRejectException() : base()
        {

        }
        public AssociateRejectException(AssociateRejectResult result, AssociateRejectSource source, byte reason)
            : base("Result:" + result.ToString() + ", Source:" + source.ToString() + ", Reason:" + reason.ToString("X2"))
        {

        }
    }
    
}
