/*
 * Tracks one viewing session for an account: a timestamp, the PACS it uses, and a thread-safe map
 * of loaded images keyed by string.
 */
using System;
using System.Collections.Concurrent;
using CALVATIA.DICOM3.Imaging;

namespace CALVATIA.DSP.Entities
{
    public class ViewStatus
    {
        protected ViewStatus() { }

        public ViewStatus(string id)
        {
            Id = id;
            // Only the public constructor creates the image map. The protected constructor leaves
            // Images null, and the get-only property means the map can be filled but never
            // replaced.
            Images = new ConcurrentDictionary<string, CALVATIA.DICOM3.Imaging.Image>();
        }

        public string Id { get; }

        public string Account { get; set; }

        public DateTime Timestamp { get; set; }

        public ConcurrentDictionary<string, CALVATIA.DICOM3.Imaging.Image> Images { get; }

        public string PACS { get; set; }
    }
}
