/*
 * Mutable progress record for one export job, adding the Target and Name of the export output to
 * the common status fields.
 */
using System;
using System.Collections.Concurrent;

namespace CALVATIA.DSP.Entities
{
    public class ExportStatus
    {
        /// <summary>
        /// The protected constructor leaves Id null. Id is get-only, so only the public constructor
        /// sets it.
        /// </summary>
        protected ExportStatus() { }

        public ExportStatus(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Description { get; set; }

        public int Status { get; set; }

        public string Account { get; set; }

        public Progress Progress { get; set; }

        public string Processing { get; set; }

        public bool Running { get; set; }

        public string Target { get; set; }

        public string Name { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
