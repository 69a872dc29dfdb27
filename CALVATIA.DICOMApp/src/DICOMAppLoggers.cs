/*
 * Defines the logging contracts for the app's components. One logger tags each event with a
 * DICOMAppServiceName. The other two loggers carry no service tag, and the last of them also has
 * no product name or version. Every call names an id, the class and the member, so a Start, its
 * events and its Stop can be tied together. The Error calls also take the exception.
 */
using System;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Identifies which component produced a log event. None is the zero default and is described
    /// as Unknown, so an unset value reads as unknown.
    /// </summary>
    public enum DICOMAppServiceName
    {
        [System.ComponentModel.Description("Unknown")]
        None = 0,
        [System.ComponentModel.Description("DICOM Server")]
        DICOMServer = 1,
        [System.ComponentModel.Description("Web Server")]
        WebServer = 2,
        [System.ComponentModel.Description("Manager")]
        Manager = 3,
        [System.ComponentModel.Description("Service")]
        Service = 4
    }

    public interface IDICOMAppLogger
    {
        /// <summary>
        /// Product name and version are set on the logger itself; none of the log methods take them
        /// as arguments.
        /// </summary>
        string ProductName { get; set; }
        string ProductVersion { get; set; }
        void Start(string id, DICOMAppServiceName service, string className, string memberName);
        /// <summary>
        /// Stop pairs with a Start of the same id and reports whether the work was interrupted and
        /// how long it took.
        /// </summary>
        void Stop(string id, DICOMAppServiceName service, string className, string memberName, bool interrupted, double elapsed);
        void Info(string id, DICOMAppServiceName service, string className, string memberName, string message);
        void Warning(string id, DICOMAppServiceName service, string className, string memberName, string message);
        void Error(string id, DICOMAppServiceName service, string className, string memberName, string message, Exception ex);
    }

    public interface IManagerLogger
    {
        string ProductName { get; set; }
        string ProductVersion { get; set; }
        void Start(string id, string className, string memberName);
        void Stop(string id, string className, string memberName, bool interrupted, double elapsed);
        void Info(string id, string className, string memberName, string message);
        void Warning(string id, string className, string memberName, string message);
        void Error(string id, string className, string memberName, string message, Exception ex);
    }

    /// <summary>
    /// Unlike the other two contracts, this one has no product name or version properties.
    /// </summary>
    public interface IServiceLogger
    {
        void Start(string id, string className, string memberName);
        void Stop(string id, string className, string memberName, bool interrupted, double elapsed);
        void Info(string id, string className, string memberName, string message);
        void Warning(string id, string className, string memberName, string message);
        void Error(string id, string className, string memberName, string message, Exception ex);
    }
}
