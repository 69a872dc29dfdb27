namespace MultiMonitorHelper
{
    /// <summary>
    /// The contents of mw-settings.json. The names match ConnectorNetwork.Info.Cert, which reads
    /// the same file.
    /// </summary>
    public class Settings
    {
        public string url { get; set; }
        public bool isClientCert { get; set; }
        public string certps { get; set; }
    }
}
