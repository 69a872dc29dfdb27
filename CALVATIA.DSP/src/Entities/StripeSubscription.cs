/*
 * Plain holder of three subscription dates, the billing anchor and the current period start and
 * end, with no key or behavior.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
	public class StripeSubscription
	{
		public DateTime BillingCycleAnchor { get; set; }
		public DateTime CurrentPeriodStart { get; set; }
		public DateTime CurrentPeriodEnd { get; set; }

		public StripeSubscription() { }
	}
}
