/*
 * Exception whose message is "Reason:" plus the reason's ToString text. The reason itself is not
 * stored.
 */
using System;

namespace CALVATIA.DSP
{
    public class NotDICOMFileException : Exception
    {
        protected NotDICOMFileException() : base()
        {

        }
        public NotDICOMFileException(NotDICOMFileReason reason)
            : base("Reason:" + reason.ToString())
        {

        }
    }
}
