using Stripe;
using StripeBilling;
using Xunit;

namespace StripeTests
{
    public class StripeServiceTests
    {
        [Fact]
        public void NewCustomerIsRefusedACardAndGetsNoSubscription()
        {
            CALVATIA.DSP.Stripe.StripeService.SetApiKey("sk_test_standin");
            // Calls through StripeConfiguration reach UnpaidStripeHttpClient, never the network.
            StripeConfiguration.StripeClient = new StripeClient("sk_test_standin", httpClient: new UnpaidStripeHttpClient());
            var service = new CALVATIA.DSP.Stripe.StripeService();
            var customer = service.CreateCustomer("owner@example.org", "Owner");

            Assert.Equal(customer.Id, service.GetCustomer("owner@example.org").Id);
            // The fake client declines every card.
            var error = Assert.Throws<StripeException>(() => service.CreateCard(customer.Id, "Clinic", "Owner", "4000000000000002", 2030, 12, "123"));
            Assert.Equal("card_declined", error.StripeError.Code);
            Assert.Empty(service.GetCards(customer.Id));
            // With no card stored, Subscribe returns null rather than throwing.
            Assert.Null(service.Subscribe(customer.Id, "card_1", new[] { "BasicPlan" }, "usd", "month"));
        }
    }
}
