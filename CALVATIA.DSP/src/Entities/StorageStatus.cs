/*
 * Mutable progress record for one storage job, with success and failure counts, Target, and the
 * list of anonymized studies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CALVATIA.DSP.Entities
{
    public class StorageStatus
    {
        /// <summary>
        /// The protected constructor leaves Id null, since the get-only Id is set only by the
        /// public constructor.
        /// </summary>
        protected StorageStatus() { }

        public StorageStatus(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Description { get; set; }

        public int Status { get; set; }

        public string Account { get; set; }

        public int SuccessCount { get; set; }

        public int FailedCount { get; set; }

        public Progress Progress { get; set; }

        public string Processing { get; set; }

        public bool Running { get; set; }

        public string Target { get; set; }

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// No constructor creates this list, so it is null until a caller assigns one.
        /// </summary>
        public System.Collections.Generic.List<AnonymizedStudy> AnonymizedStudies { get; set; }
    }
}
