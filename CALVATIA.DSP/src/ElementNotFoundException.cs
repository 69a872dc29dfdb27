/*
 * Exception for a missing Tag. The tag is stored, and its ToString text follows "Tag:" in the
 * message.
 */
using CALVATIA.DICOM3;
using System;

namespace CALVATIA.DSP
{
    public class ElementNotFoundException : Exception
    {
        protected ElementNotFoundException() : base()
        {

        }
        public ElementNotFoundException(Tag tag)
            : base("Tag:" + tag.ToString())
        {
            this.Tag = tag;
        }

        public Tag Tag { get; }
    }
}
