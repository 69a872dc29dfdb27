/*
 * Mutable progress record for one edit job, carrying the Study being edited alongside the running
 * state.
 */
using System;
using System.Collections.Concurrent;

namespace CALVATIA.DSP.Entities
{
    public class EditStatus
    {
        /// <summary>
        /// The protected constructor leaves Id null. The get-only Id is assigned only by the public
        /// constructor.
        /// </summary>
        protected EditStatus() { }

        public EditStatus(string id)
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

        public Study Study { get; set; }
    }
}
