/*
 * Logging contract that takes an id, a class name and a member name with every entry.
 */
using CALVATIA.DSP.Entities;
using System;

namespace CALVATIA.DSP
{
    public interface IDICOMServerLogger
    {
        void Start(string id, string className, string memberName);
        /// <summary>
        /// Stop also carries whether the work was interrupted and how long it ran.
        /// </summary>
        void Stop(string id, string className, string memberName, bool interrupted, double elapsed);
        void Info(string id, string className, string memberName, string message);
        void Warning(string id, string className, string memberName, string message);
        void Error(string id, string className, string memberName, string message, Exception ex);
    }
}
