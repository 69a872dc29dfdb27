/*
 * Mutable progress record for one create job, keyed by an immutable Id, with the per-file results
 * attached.
 */
using System;
using System.Collections.Concurrent;

namespace CALVATIA.DSP.Entities
{
    public class CreateStatus
    {
        /// <summary>
        /// The protected constructor leaves Id null. Id is get-only, so only the public constructor
        /// can give it a value.
        /// </summary>
        protected CreateStatus() { }

        public CreateStatus(string id)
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

        public DateTime UpdatedAt { get; set; }

        public CreateResult[] Results { get; set; }
    }
}
