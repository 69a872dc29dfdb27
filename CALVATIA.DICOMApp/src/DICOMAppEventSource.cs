/*
 * Publishes structured log events through .NET EventSource under the name "DICOMApp", and one
 * instance serves as the logger behind the app-wide, DICOM server, web server, service and manager
 * logger interfaces. Each component interface fixes a service name and forwards to the
 * IDICOMAppLogger methods. Those methods fill in defaults for null arguments and add product,
 * serial code and registration status. Except for Start and Stop, they also prefix the message
 * with the service description, then write the event on a thread-pool task. The five [Event]
 * methods define the event schema, and their ids and parameter order must match their WriteEvent
 * calls.
 */
using System.Diagnostics.Tracing;
using CALVATIA.Diagnostics;
using CALVATIA.DSP;
using CALVATIA.DSP.Web;
using System;
using System.Threading.Tasks;

namespace CALVATIA.DICOMApp
{
	[EventSource(Name = "DICOMApp")]
	public sealed class DICOMAppEventSource : EventSource, ILogger, IManagerLogger, IServiceLogger, IDICOMAppLogger, IDICOMServerLogger, IWebServerLogger
	{
		/// <summary>
		/// Every static accessor returns the same private instance, so all logger interfaces share
		/// ProductName and ProductVersion.
		/// </summary>
		public static EventSource Source => Instance;
		public static IDICOMAppLogger Logger => Instance;
		public static IDICOMServerLogger DICOMServerLogger => Instance;
		public static IWebServerLogger WebServerLogger => Instance;
		public static IServiceLogger ServiceLogger => Instance;
		public static IManagerLogger ManagerLogger => Instance;

		/// <summary>
		/// The accessors above are expression-bodied, so they read this field when called rather
		/// than during type initialization.
		/// </summary>
		private static readonly DICOMAppEventSource Instance = new DICOMAppEventSource();

		public class Keywords
		{
			/// <summary>
			/// The one keyword bit carried by all five events, so a listener that enables keyword 1
			/// receives every event.
			/// </summary>
			public const EventKeywords Logging = (EventKeywords)1;
		}

		/// <summary>
		/// Null unless the host sets them; the logging paths write an empty string in that case.
		/// </summary>
		public string ProductName { get; set; }
		public string ProductVersion { get; set; }
		private DICOMAppEventSource()
		{
		}
		
		/// <summary>
		/// EventSource requires each attribute's event id to equal the first WriteEvent argument
		/// and the payload to follow the parameter order; Start and Stop use the Start and Stop
		/// opcodes to mark the beginning and end of an operation.
		/// </summary>
		[Event(1, Message = "Stop", Level = EventLevel.Verbose, Version = 1, Keywords = Keywords.Logging, Opcode = EventOpcode.Stop)]
		public void Stop(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, bool Interrupted, double Elapsed)
		{
			WriteEvent(1, Id, ServiceName, ProductName, ProductVersion, SerialCode, Registered, ClassName, MemberName, Interrupted, Elapsed);
		}

		[Event(2, Message = "Start", Level = EventLevel.Verbose, Version = 1, Keywords = Keywords.Logging, Opcode = EventOpcode.Start)]
		public void Start(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName)
		{
			WriteEvent(2, Id, ServiceName, ProductName, ProductVersion, SerialCode, Registered, ClassName, MemberName);
		}

		[Event(3, Message = "Info", Level = EventLevel.Informational, Version = 1, Keywords = Keywords.Logging, Opcode = EventOpcode.Info)]
		public void Info(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, string Message)
		{
			WriteEvent(3, Id, ServiceName, ProductName, ProductVersion, SerialCode, Registered, ClassName, MemberName, Message);
		}

		[Event(4, Message = "Warning", Level = EventLevel.Warning, Version = 1, Keywords = Keywords.Logging, Opcode = EventOpcode.Info)]
		public void Warning(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, string Message)
		{
			WriteEvent(4, Id, ServiceName, ProductName, ProductVersion, SerialCode, Registered, ClassName, MemberName, Message);
		}

		/// <summary>
		/// The exception is flattened into three strings because EventSource payloads carry
		/// primitive values such as strings, not Exception objects.
		/// </summary>
		[Event(5, Message = "Error", Level = EventLevel.Error, Version = 1, Keywords = Keywords.Logging, Opcode = EventOpcode.Info)]
		public void Error(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, string Message, string ExTypeName, string ExMessage, string ExStackTrace)
		{
			WriteEvent(5, Id, ServiceName, ProductName, ProductVersion, SerialCode, Registered, ClassName, MemberName, Message, ExTypeName, ExMessage, ExStackTrace);
		}


		/// <summary>
		/// Queued with Task.Run so the caller does not wait on listeners, which also means events
		/// from back-to-back calls are not guaranteed to reach listeners in call order. A null id
		/// becomes Guid.Empty as text, and a null exception yields empty type, message and stack
		/// trace fields.
		/// </summary>
		void IDICOMAppLogger.Error(string id, DICOMAppServiceName service, string className, string memberName, string message, Exception ex)
		{
			Task.Run(() => 
				Error(id ?? Guid.Empty.ToString(), service.ToString(), ProductName ?? "", ProductVersion ?? "", GetSerialCode(), GetRegistered(),className ?? "", memberName ?? "", GetMessage( service, message), ex == null ? "" : ex.GetType().FullName, ex == null ? "" : ex.Message, ex == null ? "": ex.StackTrace.ToMultiLineTrim()));
		}

		/// <summary>
		/// Start carries no message, so the service is recorded only in the ServiceName field, with
		/// no bracketed prefix.
		/// </summary>
		void IDICOMAppLogger.Start(string id, DICOMAppServiceName service, string className, string memberName)
		{
			Task.Run(() => 
				Start(id ?? Guid.Empty.ToString(), service.ToString(), ProductName ?? "", ProductVersion ?? "",GetSerialCode(), GetRegistered(), className ?? "", memberName ?? ""));
		}

		/// <summary>
		/// Like Start, Stop adds no message text; interrupted and elapsed pass through unchanged.
		/// </summary>
		void IDICOMAppLogger.Stop(string id, DICOMAppServiceName service, string className, string memberName, bool interrupted, double elapsed)
		{
			Task.Run(()=>
				Stop(id ?? Guid.Empty.ToString(), service.ToString(), ProductName ?? "", ProductVersion ?? "", GetSerialCode(), GetRegistered(), className ?? "", memberName ?? "", interrupted, elapsed));
		}

		void IDICOMAppLogger.Info(string id, DICOMAppServiceName service, string className, string memberName, string message)
		{
			Task.Run(() =>
				Info(id ?? Guid.Empty.ToString(), service.ToString(), ProductName ?? "", ProductVersion ?? "", GetSerialCode(), GetRegistered(), className ?? "", memberName ?? "", GetMessage(service, message)));
		}

		void IDICOMAppLogger.Warning(string id, DICOMAppServiceName service, string className, string memberName, string message)
		{
			Task.Run(()=>
				Warning(id ?? Guid.Empty.ToString(), service.ToString(), ProductName ?? "", ProductVersion ?? "", GetSerialCode(), GetRegistered(), className ?? "", memberName ?? "", GetMessage(service, message)));
		}

		/// <summary>
		/// Called inside the queued task, so serial code and registration status are read when the
		/// event is written, not when the logging call was made.
		/// </summary>
		private string GetSerialCode()
		{
			return License.Instance.ServerId;
		}

		private bool GetRegistered()
		{
			return License.Instance.GetLicenseStatus().Registered;
		}

		/// <summary>
		/// Builds "[" + description + "] " + message, with a null message treated as empty; if
		/// ToDescription throws, only the message is returned, so a bad service value cannot stop
		/// the event from being logged.
		/// </summary>
		private string GetMessage(DICOMAppServiceName name, string message)
		{
			try
			{
				return $"[{name.ToDescription()}] {message ?? ""}";
			}
			catch
			{
				return message ?? "";
			}
		}

		/// <summary>
		/// The explicit IDICOMAppLogger methods cannot be called on the class directly, so each
		/// forwarder goes through the Logger property; this group fixes the service to DICOMServer.
		/// </summary>
		void IDICOMServerLogger.Start(string id, string className, string memberName)
		{
			Logger.Start(id, DICOMAppServiceName.DICOMServer, className, memberName);
		}

		void IDICOMServerLogger.Stop(string id, string className, string memberName, bool interrupted, double elapsed)
		{
			Logger.Stop(id, DICOMAppServiceName.DICOMServer, className, memberName, interrupted, elapsed);
		}

		void IDICOMServerLogger.Info(string id, string className, string memberName, string message)
		{
			Logger.Info(id, DICOMAppServiceName.DICOMServer, className, memberName, message);
		}

		void IDICOMServerLogger.Warning(string id, string className, string memberName, string message)
		{
			Logger.Warning(id, DICOMAppServiceName.DICOMServer, className, memberName, message);
		}

		void IDICOMServerLogger.Error(string id, string className, string memberName, string message, Exception ex)
		{
			Logger.Error(id, DICOMAppServiceName.DICOMServer, className, memberName, message, ex);
		}

		/// <summary>
		/// Same forwarding as the DICOM server group, with the service fixed to WebServer.
		/// </summary>
		void IWebServerLogger.Start(string id, string className, string memberName)
		{
			Logger.Start(id, DICOMAppServiceName.WebServer, className, memberName);
		}

		void IWebServerLogger.Stop(string id, string className, string memberName, bool interrupted, double elapsed)
		{
			Logger.Stop(id, DICOMAppServiceName.WebServer, className, memberName, interrupted, elapsed);
		}

		void IWebServerLogger.Info(string id, string className, string memberName, string message)
		{
			Logger.Info(id, DICOMAppServiceName.WebServer, className, memberName, message);
		}

		void IWebServerLogger.Warning(string id, string className, string memberName, string message)
		{
			Logger.Warning(id, DICOMAppServiceName.WebServer, className, memberName, message);
		}

		void IWebServerLogger.Error(string id, string className, string memberName, string message, Exception ex)
		{
			Logger.Error(id, DICOMAppServiceName.WebServer, className, memberName, message, ex);
		}

		/// <summary>
		/// Same forwarding, with the service fixed to Service.
		/// </summary>
		void IServiceLogger.Start(string id, string className, string memberName)
		{
			Logger.Start(id, DICOMAppServiceName.Service, className, memberName);
		}

		void IServiceLogger.Stop(string id, string className, string memberName, bool interrupted, double elapsed)
		{
			Logger.Stop(id, DICOMAppServiceName.Service, className, memberName, interrupted, elapsed);
		}

		void IServiceLogger.Info(string id, string className, string memberName, string message)
		{
			Logger.Info(id, DICOMAppServiceName.Service, className, memberName, message);
		}

		void IServiceLogger.Warning(string id, string className, string memberName, string message)
		{
			Logger.Warning(id, DICOMAppServiceName.Service, className, memberName, message);
		}

		void IServiceLogger.Error(string id, string className, string memberName, string message, Exception ex)
		{
			Logger.Error(id, DICOMAppServiceName.Service, className, memberName, message, ex);
		}

		/// <summary>
		/// Same forwarding, with the service fixed to Manager.
		/// </summary>
		void IManagerLogger.Start(string id, string className, string memberName)
		{
			Logger.Start(id, DICOMAppServiceName.Manager, className, memberName);
		}

		void IManagerLogger.Stop(string id, string className, string memberName, bool interrupted, double elapsed)
		{
			Logger.Stop(id, DICOMAppServiceName.Manager, className, memberName, interrupted, elapsed);
		}

		void IManagerLogger.Info(string id, string className, string memberName, string message)
		{
			Logger.Info(id, DICOMAppServiceName.Manager, className, memberName, message);
		}

		void IManagerLogger.Warning(string id, string className, string memberName, string message)
		{
			Logger.Warning(id, DICOMAppServiceName.Manager, className, memberName, message);
		}

		void IManagerLogger.Error(string id, string className, string memberName, string message, Exception ex)
		{
			Logger.Error(id, DICOMAppServiceName.Manager, className, memberName, message, ex);
		}
	}
}
