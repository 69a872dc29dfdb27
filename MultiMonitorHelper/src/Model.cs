namespace MultiMonitorHelper
{
    /// <summary>
    /// State of the monitoring process, its daily log files and the device id sent with each report.
    /// </summary>
    public class Model
    {
        public string LogPath { get; set; }

        public bool Running { get; private set; }

        public void Start()
        {
            Running = true;
        }

        public void Stop()
        {
            Running = false;
        }

        /// <summary>
        /// Appends a line to LogPath/yyyyMMdd.log, the file main.logload reads for each day.
        /// </summary>
        public void WriteLog(string msg, bool error, bool write)
        {
            string line = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + (error ? " [ERR] " : " [INF] ") + msg;
            System.Diagnostics.Debug.WriteLine(line);
            if (write)
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(LogPath, System.DateTime.Now.ToString("yyyyMMdd") + ".log"), line + System.Environment.NewLine);
            }
        }

        /// <summary>
        /// The connector id of this machine, or "Unknown" when it cannot be derived.
        /// </summary>
        public static string Getid()
        {
            return new ConnectorNetwork.ConnectorNetwork().GetconnectorID();
        }
    }
}
