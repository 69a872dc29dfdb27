/*
 * Plain settings object with three integer values that default to 30, 5 and 60.
 */
using Newtonsoft.Json;

namespace CALVATIA.DSP
{
    public class AuthConfig
    {
        public int Interval { get; set; } = 30;

        public int Threshold { get; set; } = 5;

        public int LockTime { get; set; } = 60;
    }
}
