using Stripe;
using StripeBilling;
using Xunit;

namespace StripeTests
{
    public class StripeServiceTests
    {
        private readonly UnpaidStripeHttpClient billing = new UnpaidStripeHttpClient();
        private readonly CALVATIA.DSP.Stripe.StripeService service;

        public StripeServiceTests()
        {
            CALVATIA.DSP.Stripe.StripeService.SetApiKey("sk_test_standin");
            StripeConfiguration.StripeClient = new StripeClient("sk_test_standin", httpClient: billing);
            service = new CALVATIA.DSP.Stripe.StripeService();
        }

        [Fact]
        public void NewCustomerIsRefusedACardAndGetsNoSubscription()
        {
            var customer = service.CreateCustomer("owner@example.org", "Owner");

            Assert.Equal(customer.Id, service.GetCustomer("owner@example.org").Id);
            var error = Assert.Throws<StripeException>(() => service.CreateCard(customer.Id, "Clinic", "Owner", "4000000000000002", 2030, 12, "123"));
            Assert.Equal("card_declined", error.StripeError.Code);
            Assert.Empty(service.GetCards(customer.Id));
            Assert.Null(service.Subscribe(customer.Id, "card_1", new[] { "BasicPlan" }, "usd", "month"));
        }

        [Fact]
        public void RefusedChargeReachesTheCallerOfSubscribe()
        {
            var customer = service.CreateCustomer("owner@example.org", "Owner");
            var cardId = billing.AddCard(customer.Id, "Visa", "4242", 12, 2030);

            var error = Assert.Throws<StripeException>(() => service.Subscribe(customer.Id, cardId, new[] { "BasicPlan", "WebOption" }, "jpy", "month"));
            Assert.Equal(System.Net.HttpStatusCode.PaymentRequired, error.HttpStatusCode);
        }
    }
}
