/*
 * Exception with an optional message and nothing more. The parameterless form uses the default
 * message.
 */
using System;

namespace CALVATIA.DSP
{
    public class StripeException : Exception
    {
        public StripeException()
            : base()
        {
            
        }
        public StripeException(string message) : base(message)
        {

        }
    }
}
