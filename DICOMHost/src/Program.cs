using System;
using System.IO;
using System.Threading;
using CALVATIA.DICOM3.IO;
using Microsoft.Owin.Hosting;

namespace DICOMHost
{
    /// <summary>
    /// The start of the read-only media viewer: reads the DICOMDIR of
    /// the media folder, gives it to Model and serves the viewer and its API until Ctrl+C.
    /// Usage: DICOMHost.exe [media folder (default: the program's own folder, as on a disc)] [port (default 80)]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            var startupPath = AppDomain.CurrentDomain.BaseDirectory;
            var folder = args.Length > 0 ? args[0] : startupPath;
            var port = args.Length > 1 ? int.Parse(args[1]) : 80;

            var model = new Model(startupPath);
            model.DIR = DIRReader.Read(Path.Combine(folder, "DICOMDIR"));
            if (model.DIR == null)
            {
                Console.Error.WriteLine("No DICOMDIR in " + folder);
                return 1;
            }

            Startup.Model = model;

            var url = "http://localhost:" + port + "/";
            using (WebApp.Start<Startup>(url))
            {
                Console.WriteLine("DICOMHost serves " + folder + " at " + url);

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }

            return 0;
        }
    }
}
