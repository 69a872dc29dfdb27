/*
 * Logging contract for web server work: every entry carries a string id plus class and member
 * names, and Stop also reports whether the run was interrupted and the elapsed time.
 */
using System;

namespace CALVATIA.DSP.Web
{
    public interface IWebServerLogger
    {
        void Start(string id, string className, string memberName);
        void Stop(string id, string className, string memberName, bool interrupted, double elapsed);
        void Info(string id, string className, string memberName, string message);
        void Warning(string id, string className, string memberName, string message);
        void Error(string id, string className, string memberName, string message, Exception ex);
    }
}
