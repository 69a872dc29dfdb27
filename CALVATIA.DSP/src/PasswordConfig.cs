/*
 * Password rule settings: four required character classes, all off by default, and a minimum
 * length that defaults to 4.
 */
using Newtonsoft.Json;

namespace CALVATIA.DSP
{
    public class PasswordConfig
    {
        
        public bool ContainsNumber { get; set; }

        
        public bool ContainsLowercaseLetter { get; set; }

        
        public bool ContainsUppercaseLetter { get; set; }

        
        public bool ContainsSymbol { get; set; }

        
        public int MinimumPasswordLength { get; set; } = 4;
    }
}
