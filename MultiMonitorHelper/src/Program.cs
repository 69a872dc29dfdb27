namespace MultiMonitorHelper
{
    static class Program
    {
        /// <summary>
        /// Starts the tray program with its main form.
        /// </summary>
        [System.STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new main());
        }
    }
}
