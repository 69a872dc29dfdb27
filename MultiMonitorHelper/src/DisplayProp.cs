namespace MultiMonitorHelper
{
    /// <summary>
    /// One connected screen as it is reported to the PACS (a JSON list of these is sent as value).
    /// </summary>
    public class DisplayProp
    {
        public int No { get; set; }
        public string Name { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public string IsPrimary { get; set; }
    }
}
