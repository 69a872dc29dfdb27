/*
 * Mutable progress record for one restore job, counting successes and failures and naming its
 * Target.
 */
using System;
using System.Collections.Concurrent;

namespace CALVATIA.DSP.Entities
{
    public class RestoreStatus
    {
        /// <summary>
        /// The protected constructor leaves Id null. Id is get-only and assigned only in the public
        /// constructor.
        /// </summary>
        protected RestoreStatus() { }

        public RestoreStatus(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Description { get; set; }

        public int Status { get; set; }

        public string Account { get; set; }

        /// <summary>
        /// These counters are plain settable ints with no check that they add up to any total.
        /// </summary>
        public int SuccessCount { get; set; }

        public int FailedCount { get; set; }

        public Progress Progress { get; set; }

        public string Processing { get; set; }

        public bool Running { get; set; }

        public string Target { get; set; }

        public DateTime UpdatedAt { get; set; }
    }
}
