/*
 * Mutable progress record for one print job, with a nullable Result that stays null until a
 * PrintResult is assigned.
 */
using System;
using System.Collections.Concurrent;

namespace CALVATIA.DSP.Entities 
{
    public class PrintStatus
    {
        /// <summary>
        /// The protected constructor leaves Id null. The get-only Id is settable only in the public
        /// constructor.
        /// </summary>
        protected PrintStatus() { }

        public PrintStatus(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Description { get; set; }

        public int Status { get; set; }

        public string Account { get; set; }

        public PrintResult? Result { get; set; }

        public Progress Progress { get; set; }

        public string Processing { get; set; }

        public bool Running { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
