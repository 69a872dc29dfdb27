/*
 * Manages customers, saved cards and subscriptions through the Stripe .NET client, and turns the
 * library objects into the application's own Customer, CreditCard and Subscription entities. A
 * static flag set by SetApiKey chooses which of two price ids every price property returns, so
 * SetApiKey has to run before Subscribe or UpdateSubscribe for the matching price set to be used.
 * Both subscription methods follow the same path. They confirm the customer and card, set the
 * customer's preferred locale from the currency, and point the default source at the card. They
 * then turn item names into price ids, folding repeated add-on options into one line each with a
 * quantity.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Stripe;
using Stripe.Checkout;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Stripe
{
    /// <summary>
    /// Holds one instance of each Stripe service it uses. Every method goes through
    /// StripeConfiguration.ApiKey, which SetApiKey sets for the whole process, so each instance
    /// shares the same account and test/live choice.
    /// </summary>
    public class StripeService
    {
        /// <summary>
        /// Static, so it is shared by every instance. It is read each time a price property is
        /// evaluated, not captured at construction, so a later SetApiKey call changes the prices
        /// used by objects that already exist.
        /// </summary>
        private static bool IsTest = false;
        /// <summary>
        /// Sets the global Stripe key and derives IsTest from it. A null or empty key counts as
        /// test. Because IsNullOrEmpty short-circuits, StartsWith is never called on null. For
        /// example, a key beginning "sk_test_" gives true and any other non-empty key gives false.
        /// </summary>
        public static void SetApiKey(string key)
        {
            StripeConfiguration.ApiKey = key;
            IsTest = (String.IsNullOrEmpty(key) || key.StartsWith("sk_test_"));
        }
        /// <summary>
        /// Creates the four Stripe service clients once per instance. They pick up the global key
        /// when each request is made, not here.
        /// </summary>
        public StripeService()
        {
            CustomerService = new CustomerService();
            CardService = new CardService();
            TokenService = new TokenService();
            SubscriptionService = new SubscriptionService();
        }
        public String DefaultForCurrency { get; private set; }
        private CustomerService CustomerService { get; set; }

        private CardService CardService { get; set; }
        private TokenService TokenService { get; set; }
        private SubscriptionService SubscriptionService { get; set; }
        /// <summary>
        /// Looks up customers by exact email and returns the one with the latest Created time, or
        /// null when the list is empty, because FirstOrDefault yields null and ToEntity maps null
        /// to null. Other members rely on this newest-wins rule when one email has several
        /// customers.
        /// </summary>
        public Entities.Customer GetCustomer(String email)
        {
            CustomerListOptions listOptions = new CustomerListOptions()
            {
                Email = email
            };
            var customers = CustomerService.List(listOptions);
            // OrderByDescending on Created puts the most recent customer first, so among duplicate
            // records for one email the newest is treated as the current one.
            return ToEntity(customers.OrderByDescending(r => r.Created).FirstOrDefault());
        }
        /// <summary>
        /// Same email lookup as GetCustomer, but it returns every match, newest first. An empty
        /// result becomes an empty array, not null, through ToEntities.
        /// </summary>
        public Entities.Customer[] GetCustomers(String email)
        {
            CustomerListOptions listOptions = new CustomerListOptions()
            {
                Email = email
            };
            var customers = CustomerService.List(listOptions);
            return ToEntities(customers.OrderByDescending(r => r.Created).ToArray());
        }
        /// <summary>
        /// Works as get-or-create by email. If any customer already has this email, that newest
        /// record is returned unchanged and the name argument is ignored. Only when the lookup
        /// finds nothing is a new customer created with both email and name.
        /// </summary>
        public Entities.Customer CreateCustomer(String email, String name)
        {
            var customer = GetCustomer(email);
            if(customer == null)
            {
                CustomerCreateOptions options = new CustomerCreateOptions()
                {
                    Email = email,
                    Name = name
                };
                return ToEntity(CustomerService.Create(options));
            }
            return customer;
        }
        /// <summary>
        /// Finds the target by the entity's Email, not its Id, so the newest customer with that
        /// email is the one changed. Only Name is sent. It returns false when no customer has the
        /// email, and otherwise true if the update call returns an object.
        /// </summary>
        public Boolean UpdateCustomer(Entities.Customer customer)
        {
            var existingCustomer = GetCustomer(customer.Email);
            if(existingCustomer != null)
            {
                CustomerUpdateOptions options = new CustomerUpdateOptions()
                {
                    Name = customer.Name
                };
                return CustomerService.Update(existingCustomer.Id, options) != null;
            }
            return false;
        }
        /// <summary>
        /// Returns the customer's cards as entities, with IsDefault computed against the customer's
        /// DefaultSourceId. A customer lookup that yields null gives an empty array, so callers
        /// such as Subscribe can test Length instead of null.
        /// </summary>
        public CreditCard[] GetCards(String customerId)
        {
            var customer = CustomerService.Get(customerId);
            if(customer == null)
            {
                return new CreditCard[0];
            }
            // The customer object is passed along so each card can be flagged as default without
            // another request per card.
            return ToEntities(CardService.List(customerId).Data.ToArray(), customer);
        }
        /// <summary>
        /// Makes a card the customer's default source and, if a subscription id is given, also
        /// makes it that subscription's default payment method. It returns false only when the
        /// customer update does not echo back the requested card. Once that succeeds it returns
        /// true, whether the subscription was found and updated or not.
        /// </summary>
        public bool SetDefault(String customerId, String cardId, String subscriptionId)
        {
            var result = CustomerService.Update(customerId, new CustomerUpdateOptions()
            {
                DefaultSource = cardId
            });
            // Checks the response and does not trust the request. If the service did not adopt the
            // card as default, the subscription is left alone.
            if(result.DefaultSourceId != cardId)
            {
                return false;
            }
            // An empty or null subscription id skips the subscription step entirely, so this
            // method can also be used just to change the customer's default.
            if (!String.IsNullOrEmpty(subscriptionId))
            {
                var exsitingSubscription = SubscriptionService.Get(subscriptionId);
                if (exsitingSubscription != null)
                {
                    // Clears DefaultSource on the subscription so DefaultPaymentMethod is the one
                    // that applies. "always_invoice" asks the service to invoice any proration
                    // from the update right away.
                    var subscriptionOption = new SubscriptionUpdateOptions()
                    {
                        ProrationBehavior = "always_invoice",
                        DefaultPaymentMethod = cardId,
                        DefaultSource = null
                    };
                    SubscriptionService.Update(subscriptionId, subscriptionOption);
                }
            }
            return true;
        }
        /// <summary>
        /// Stores a free-text label under the "Subject" metadata key of one card. It returns true
        /// only when the updated card echoes back the same value. CreateCard writes the same key,
        /// and the card ToEntity reads it back into CreditCard.Subject.
        /// </summary>
        public bool SetSubject(String customerId, String cardId, String subject)
        {
            var cardOption = new CardUpdateOptions();
            cardOption.Metadata = new Dictionary<string, string>();
            cardOption.Metadata.Add("Subject", subject);
            return CardService.Update(customerId, cardId, cardOption).Metadata["Subject"] == subject;
        }
        /// <summary>
        /// Removes the card from the customer. A non-null response is taken as success. Exceptions
        /// from the client are not caught here.
        /// </summary>
        public bool DeleteCard(String customerId, String cardId)
        {
            return CardService.Delete(customerId, cardId) != null;
        }
        /// <summary>
        /// Adds a card to an existing customer in two steps. The raw card details are first turned
        /// into a token, and the token id is then attached to the customer as a card source
        /// carrying the Subject metadata. It returns null when the customer lookup yields null. The
        /// entity built at the end gets IsDefault from the customer fetched before the card was
        /// added.
        /// </summary>
        public CALVATIA.DSP.Entities.CreditCard CreateCard(String customerId, String subject, String name, String number, UInt32 year, UInt32 month, String cvc)
        {
            var customer = CustomerService.Get(customerId);
            if(customer == null)
            {
                return null;
            }

            // Month and year are sent as strings, so 3 and 2030 go out as "3" and "2030". No range
            // check is made here, and the service validates them when the token is created.
            var tokenOption = new TokenCardOptions()
            {
                Cvc = cvc,
                ExpMonth = month.ToString(),
                ExpYear = year.ToString(),
                Name = name,
                Number = number
            };
            // The token must exist before CardCreateOptions can be built, because the card is
            // attached by token id, not by number.
            var token = TokenService.Create(new TokenCreateOptions()
            {
                Card = tokenOption
            });
            var cardOption = new CardCreateOptions()
            {
                Source = token.Id
            };
            cardOption.Metadata = new Dictionary<string, string>();
            cardOption.Metadata.Add("Subject", subject);
            // customer.Id comes from the fetched customer, so the card is attached to whatever
            // record the lookup returned for customerId.
            var card = CardService.Create(customer.Id, cardOption);
            return ToEntity(card, customer);
        }

        /// <summary>
        /// Each price property returns one of two fixed price ids, the first when IsTest is true
        /// and the second otherwise. Properties ending in "Y" are the ones the subscription methods
        /// pick when interval is anything other than "month".
        /// </summary>
        private string PersonalJPPlanY
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE3ApF2GWXIu4YYUgKFEGgm";
                }
                else
                {
                    return "price_1NuUoHF2GWXIu4YYloficJSA";
                }
            }
        }
        private string LightJPPlanY
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE3BkF2GWXIu4YYviG4nGmu";
                }
                else
                {
                    return "price_1NE3M7F2GWXIu4YYkpz736lr";
                }
            }
        }
        private string StandardJPPlanY
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE3CcF2GWXIu4YYvnfETRsl";
                }
                else
                {
                    return "price_1NuWpoF2GWXIu4YYUemUjart";
                }
            }
        }
        private string PremiumJPPlanY
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE3DRF2GWXIu4YYW2u2PeVy";
                }
                else
                {
                    return "price_1NuWoVF2GWXIu4YY6t725laa";
                }
            }
        }

        private string StorageJPOptionY
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE3FCF2GWXIu4YY4GFq26vd";
                }
                else
                {
                    return "price_1NuWrOF2GWXIu4YYxkjifQrC";
                }
            }
        }
        private string WebJPOptionY
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE3FyF2GWXIu4YYzk8doBLk";
                }
                else
                {
                    return "price_1NuWroF2GWXIu4YYQYApASjo";
                }
            }
        }
        private string ShareJPOptionY
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE3GnF2GWXIu4YYLPnSCXoY";
                }
                else
                {
                    return "price_1NuWs9F2GWXIu4YYxTyu4mgj";
                }
            }
        }


        /// <summary>
        /// Monthly counterparts of the "Y" properties above. Subscribe and UpdateSubscribe choose
        /// these when interval equals "month". For the add-on options, the currency must also be
        /// "jpy".
        /// </summary>
        private string PersonalJPPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE2wvF2GWXIu4YYECKph3VP";
                }
                else
                {
                    return "price_1NE3KbF2GWXIu4YYvraK8Q2j";
                }
            }
        }
        private string LightJPPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE30sF2GWXIu4YYUxy0MKkn";
                }
                else
                {
                    return "price_1NE3LNF2GWXIu4YYHzRMaiwr";
                }
            }
        }
        private string StandardJPPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE31dF2GWXIu4YYmQdtdM8u";
                }
                else
                {
                    return "price_1NE3LVF2GWXIu4YY339otz0s";
                }
            }
        }
        private string PremiumJPPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE329F2GWXIu4YYaQgZoGP0";
                }
                else
                {
                    return "price_1NE3LdF2GWXIu4YYlYECSIL8";
                }
            }
        }

        private string StorageJPOption
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE35JF2GWXIu4YYk6WUAYbu";
                }
                else
                {
                    return "price_1NE3LiF2GWXIu4YYXYlqxBTZ";
                }
            }
        }
        private string WebJPOption
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE368F2GWXIu4YYC85MwXbO";
                }
                else
                {
                    return "price_1NE3LpF2GWXIu4YYjyKSDOJY";
                }
            }
        }
        private string ShareJPOption
        {
            get
            {
                if (IsTest)
                {
                    return "price_1NE36iF2GWXIu4YYctWsg8NV";
                }
                else
                {
                    return "price_1NE3LuF2GWXIu4YYbJFdAUBp";
                }
            }
        }

        private string PersonalPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmDz2F2GWXIu4YYza0miV8j";
                }
                else
                {
                    return "price_1LpIALF2GWXIu4YYbkps1D96";
                }
            }
        }
        private string LightPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmE5JF2GWXIu4YYgmTZb6s8";
                }
                else
                {
                    return "price_1LpI9vF2GWXIu4YYqKA8Xv56";
                }
            }
        }
        private string StandardPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmE6SF2GWXIu4YYn6xSymST";
                }
                else
                {
                    return "price_1LpI9BF2GWXIu4YYyUlA7Pjz";
                }
            }
        }
        private string PremiumPlan3
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmE7aF2GWXIu4YYKFh0C92P";
                }
                else
                {
                    return "price_1LpI8hF2GWXIu4YYED6VZZcs";
                }
            }
        }

        private string StorageOption3
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmEB9F2GWXIu4YY2sEp8azm";
                }
                else
                {
                    return "price_1LpI8GF2GWXIu4YY1KHLxVQo";
                }
            }
        }
        private string WebOption3
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmEChF2GWXIu4YYnXSHcYbJ";
                }
                else
                {
                    return "price_1LpI7WF2GWXIu4YYPa4NrYqH";
                }
            }
        }
        private string ShareOption3
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmEENF2GWXIu4YYeJl3P8Bn";
                }
                else
                {
                    return "price_1LpI6rF2GWXIu4YYvIvlfy4t";
                }
            }
        }

        /// <summary>
        /// ShareOption, StorageOption and WebOption are the monthly add-on prices used when
        /// currency is not "jpy". Their non-monthly counterparts are the properties ending in "2".
        /// </summary>
        private string ShareOption
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LZg4YF2GWXIu4YY0UqAvd2z";
                }
                else
                {
                    return "price_1LpIFUF2GWXIu4YYhRsvIGJU";
                }
            }
        }
        private string StorageOption
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LZg3RF2GWXIu4YYRENpQDUR";
                }
                else
                {
                    return "price_1LpIFsF2GWXIu4YYsLCoSURs";
                }
            }
        }

        private string WebOption
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LhJ3BF2GWXIu4YYhTpKyGzr";
                }
                else
                {
                    return "price_1LpIExF2GWXIu4YYuI1Y2lYA";
                }
            }
        }
        /// <summary>
        /// BasicPlan, SharePlan, ArchivePlan and PremiumPlan are the monthly prices for those item
        /// names. The same names with a "2" suffix are used for any other interval, and the choice
        /// does not depend on currency.
        /// </summary>
        private string BasicPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LZg2GF2GWXIu4YYa4tOU9vA";
                }
                else
                {
                    return "price_1LpIHHF2GWXIu4YYzXDk04jt";
                }
            }
        }
        private string SharePlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LZg0EF2GWXIu4YYKpmWxL9w";
                }
                else
                {
                    return "price_1LpIIbF2GWXIu4YYU5308hft";
                }
            }
        }
        private string ArchivePlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LZg11F2GWXIu4YYfDOpsi5w";
                }
                else
                {
                    return "price_1LpII9F2GWXIu4YYBPnORkVt";
                }
            }
        }
        private string PremiumPlan
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LZg1ZF2GWXIu4YYTLMcIWVx";
                }
                else
                {
                    return "price_1LpIHhF2GWXIu4YYVFod7aSs";
                }
            }
        }




        /// <summary>
        /// Sale variants. Only Subscribe maps the "BasicPlanSale" and "SharingPlanSale" item names
        /// to these, choosing the "2Sale" form when interval is not "month".
        /// </summary>
        private string SharePlanSale
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lmar3F2GWXIu4YYITxI5uPp";
                }
                else
                {
                    return "price_1LpHwTF2GWXIu4YYTblS6mh2";
                }
            }
        }
        private string ArchivePlanSale
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmaqNF2GWXIu4YYTAhjooic";
                }
                else
                {
                    return "price_1LpI1PF2GWXIu4YYvhRSeYWi";
                }
            }
        }
        private string BasicPlanSale
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lmap4F2GWXIu4YY9IYCQ1jL";
                }
                else
                {
                    return "price_1LpI2IF2GWXIu4YYJ4rOCafy";
                }
            }
        }

        /// <summary>
        /// Non-monthly add-on and plan prices for currencies other than "jpy", picked whenever
        /// interval is not exactly "month".
        /// </summary>
        private string ShareOption2
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lm17CF2GWXIu4YYFBWX5vYY";
                }
                else
                {
                    return "price_1LpIB2F2GWXIu4YYkHCu4Cs8";
                }
            }
        }
        private string WebOption2
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lm16QF2GWXIu4YYgW2Q6zsM";
                }
                else
                {
                    return "price_1LpIBWF2GWXIu4YYhz9ci4cs";
                }
            }
        }
        private string StorageOption2
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lm15CF2GWXIu4YY0xHdNip6";
                }
                else
                {
                    return "price_1LpIC7F2GWXIu4YYvvfE5a4I";
                }
            }
        }
        private string BasicPlan2
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lm12eF2GWXIu4YY5P28ePlc";
                }
                else
                {
                    return "price_1LpICfF2GWXIu4YYLcsbQozM";
                }
            }
        }
        private string SharePlan2
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lm0vgF2GWXIu4YYkQyCPtQa";
                }
                else
                {
                    return "price_1LpIETF2GWXIu4YYRHz5j5Fa";
                }
            }
        }
        private string ArchivePlan2
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lm0xVF2GWXIu4YYxRnHzIEn";
                }
                else
                {
                    return "price_1LpIE0F2GWXIu4YYURF5W2Q3";
                }
            }
        }
        private string PremiumPlan2
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lm0yZF2GWXIu4YY6dKC4xn2";
                }
                else
                {
                    return "price_1LpIDUF2GWXIu4YYhnyq4OoJ";
                }
            }
        }




        /// <summary>
        /// Non-monthly sale prices that pair with the monthly "Sale" properties above.
        /// </summary>
        private string BasicPlan2Sale
        {
            get
            {
                if (IsTest)
                {
                    return "price_1Lmaj0F2GWXIu4YYCvxCPFMy";
                }
                else
                {
                    return "price_1LpI6OF2GWXIu4YYC9hBGQm8";
                }
            }
        }
        private string SharePlan2Sale
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmaoAF2GWXIu4YY27P3RE6i";
                }
                else
                {
                    return "price_1LpI2rF2GWXIu4YYtqDWqsnu";
                }
            }
        }
        private string ArchivePlan2Sale
        {
            get
            {
                if (IsTest)
                {
                    return "price_1LmamaF2GWXIu4YYAKuXDu5t";
                }
                else
                {
                    return "price_1LpI3SF2GWXIu4YYWoFyIvT4";
                }
            }
        }
        /// <summary>
        /// Reads period timestamps from the first subscription item and the billing anchor from the
        /// subscription itself. It returns null when the lookup yields null. Data[0] is read
        /// without a guard, so the subscription is expected to have at least one item.
        /// </summary>
        public StripeSubscription GetSubscription(String subscriptionId)
        {
            global::Stripe.Subscription subscription = SubscriptionService.Get(subscriptionId);
            if(subscription != null)
            {
                return new StripeSubscription()
                {
                    CurrentPeriodStart = subscription.Items.Data[0].CurrentPeriodStart,
                    CurrentPeriodEnd = subscription.Items.Data[0].CurrentPeriodEnd,
                    BillingCycleAnchor = subscription.BillingCycleAnchor
                };
            }
            return null;
        }
        /// <summary>
        /// Returns the library's ToString() of the subscription, or null when the lookup yields
        /// null. The format is whatever the Stripe object produces.
        /// </summary>
        public String GetSubscriptionString(String subscriptionId)
        {
            global::Stripe.Subscription subscription = SubscriptionService.Get(subscriptionId);
            if(subscription != null)
            {
                return subscription.ToString();
            }
            return null;
        }
        /// <summary>
        /// Replaces every item on an existing subscription with the items named in items, charging
        /// the given card. It returns null at the first failed check: an empty subscription id, a
        /// missing customer, no cards, a cardId not among them, a locale or default-source update
        /// that is not confirmed, a subscription that is not found, or an update that fails or does
        /// not end "active". Here only the non-sale plan names are mapped, so "BasicPlanSale" and
        /// "SharingPlanSale" reach the default case and are dropped.
        /// </summary>
        public Entities.Subscription UpdateSubscribe(String customerId, String cardId, String subscriptionId, String[] items, String currency, String interval)
        {
            if(String.IsNullOrEmpty(subscriptionId))
            {
                return null;
            }
            var customer = CustomerService.Get(customerId);
            if (customer == null)
            {
                return null;
            }
            // GetCards returns an empty array instead of null for a missing customer, so the
            // Length check is the one that matters. The null check stays harmless.
            var cards = GetCards(customerId);
            if (cards == null || cards.Length == 0)
            {
                return null;
            }
            // Starts unset and is filled only if some card's Id equals cardId. The loop does not
            // break, so with equal ids the last match would win. That makes no difference to the
            // null test below.
            CreditCard card = default(CreditCard);
            foreach (var item in cards)
            {
                if (item.Id == cardId)
                {
                    card = item;
                }
            }
            if (card == null)
            {
                return null;
            }
            // The preferred locale follows the currency: "jpy" sets "ja", and any other value,
            // including null, sets "en". The update is sent only when the first preferred locale
            // differs, and the response must show the new locale first or the whole method returns
            // null.
            if (currency == "jpy")
            {
                if (customer.PreferredLocales == null || customer.PreferredLocales.Count == 0 || customer.PreferredLocales[0] != "ja")
                {
                    var result = CustomerService.Update(customerId, new CustomerUpdateOptions()
                    {
                        PreferredLocales = new List<String>() { "ja" }
                    });
                    if (result.PreferredLocales == null || result.PreferredLocales.Count == 0 || result.PreferredLocales[0] != "ja")
                    {
                        return null;
                    }
                }
            }
            else
            {
                if (customer.PreferredLocales == null || customer.PreferredLocales.Count == 0 || customer.PreferredLocales[0] != "en")
                {
                    var result = CustomerService.Update(customerId, new CustomerUpdateOptions()
                    {
                        PreferredLocales = new List<String>() { "en" }
                    });
                    if (result.PreferredLocales == null || result.PreferredLocales.Count == 0 || result.PreferredLocales[0] != "en")
                    {
                        return null;
                    }
                }
            }
            // The default source is changed only when the customer already has a non-empty default
            // that differs from cardId. A customer with no default source skips this step, and the
            // card is still set as the subscription's default payment method below.
            if (!string.IsNullOrEmpty(customer.DefaultSourceId) && customer.DefaultSourceId != cardId)
            {
                var cardResult = CustomerService.Update(customerId, new CustomerUpdateOptions()
                {
                    DefaultSource = cardId
                });
                if (cardResult.DefaultSourceId != cardId)
                {
                    return null;
                }
            }
            var exsitingSubscription = SubscriptionService.Get(subscriptionId);
            if (exsitingSubscription == null)
            {
                return null;
            }
            // The update both removes and adds. Deleted entries for every current item and new
            // entries for the requested items go in the same request, so the subscription's
            // contents are replaced and not merged.
            var subscriptionOption = new SubscriptionUpdateOptions()
            {
                ProrationBehavior = "always_invoice",
                DefaultPaymentMethod = cardId,
                DefaultSource = null,
                Items = new List<SubscriptionItemOptions>()
            };
            // Each current item is marked Deleted by its item id. Without these entries, the new
            // prices would be added alongside the old ones.
            foreach (var subscribedItem in exsitingSubscription.Items)
            {
                var item = new SubscriptionItemOptions()
                {
                    Id = subscribedItem.Id,
                    Deleted = true
                };
                subscriptionOption.Items.Add(item);
            }
            // Add-on names are counted, not added one per occurrence, so each add-on becomes a
            // single line with a quantity. Items
            // ["StandardPlan","ShareOption","ShareOption","WebOption"] with currency "usd" and
            // interval "year" give StandardJPPlanY, ShareOption2 with quantity 2, and WebOption2
            // with quantity 1.
            int shareOption = 0, storageOption = 0, webOption = 0;
            foreach (var item in items)
            {
                var newItem = new SubscriptionItemOptions();
                // The "continue" cases skip the Add at the bottom of the loop. Add-ons are only
                // counted here, and unknown names fall to default and are ignored without an
                // error. The "break" cases fall through to the Add with the chosen price.
                switch (item)
                {
                    case "ShareOption":
                        shareOption++;
                        continue;
                    case "StorageOption":
                        storageOption++;
                        continue;
                    case "WebOption":
                        webOption++;
                        continue;
                    case "PersonalPlan":
                        // Any interval other than exactly "month", including "year" or null,
                        // selects the "Y" price. The plan prices chosen in this switch do not look
                        // at currency.
                        if(interval == "month")
                        {
                            newItem.Plan = this.PersonalJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.PersonalJPPlanY;
                        }
                        break;
                    case "LightPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = this.LightJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.LightJPPlanY;
                        }
                        break;
                    case "StandardPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = this.StandardJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.StandardJPPlanY;
                        }
                        break;
                    case "PremiumPlanJP":
                        if (interval == "month")
                        {
                            newItem.Plan = this.PremiumJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.PremiumJPPlanY;
                        }
                        break;
                    case "BasicPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = BasicPlan;
                        }
                        else
                        {
                            newItem.Plan = BasicPlan2;
                        }
                        break;
                    case "SharingPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = SharePlan;
                        }
                        else
                        {
                            newItem.Plan = SharePlan2;
                        }
                        break;
                    case "ArchivingPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = ArchivePlan;
                        }
                        else
                        {
                            newItem.Plan = ArchivePlan2;
                        }
                        break;
                    case "PremiumPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = PremiumPlan;
                        }
                        else
                        {
                            newItem.Plan = PremiumPlan2;
                        }
                        break;
                    default:
                        continue;
                }
                subscriptionOption.Items.Add(newItem);
            }
            // One line per add-on type, added after the plans. The price depends on both currency
            // ("jpy" or not) and interval ("month" or not), and the quantity is the count from the
            // loop.
            if(shareOption > 0)
            {
                var newItem = new SubscriptionItemOptions();
                if(currency == "jpy")
                {
                    if(interval == "month")
                    {
                        newItem.Plan = ShareJPOption;
                    }
                    else
                    {
                        newItem.Plan = ShareJPOptionY;
                    }
                }
                else
                {
                    if(interval == "month")
                    {
                        newItem.Plan = ShareOption;
                    }
                    else
                    {
                        newItem.Plan = ShareOption2;
                    }
                }
                newItem.Quantity = shareOption;
                subscriptionOption.Items.Add(newItem);
            }
            if (storageOption > 0)
            {
                var newItem = new SubscriptionItemOptions();
                if (currency == "jpy")
                {
                    if(interval == "month")
                    {
                        newItem.Plan = StorageJPOption;
                    }
                    else
                    {
                        newItem.Plan = StorageJPOptionY;
                    }
                }
                else
                {
                    if(interval == "month")
                    {
                        newItem.Plan = StorageOption;
                    }
                    else
                    {
                        newItem.Plan = StorageOption2;
                    }
                }
                newItem.Quantity = storageOption;
                subscriptionOption.Items.Add(newItem);
            }
            if (webOption > 0)
            {
                var newItem = new SubscriptionItemOptions();
                if (currency == "jpy")
                {
                    if(interval == "month")
                    {
                        newItem.Plan = WebJPOption;
                    }
                    else
                    {
                        newItem.Plan = WebJPOptionY;
                    }
                }
                else
                {
                    if(interval == "month")
                    {
                        newItem.Plan = WebOption;
                    }
                    else
                    {
                        newItem.Plan = WebOption2;
                    }
                }
                newItem.Quantity = webOption;
                subscriptionOption.Items.Add(newItem);
            }
            // With "error_if_incomplete" the update is rejected when payment cannot complete, and
            // the library reports that by throwing. That exception is caught below and turned into
            // null.
            subscriptionOption.PaymentBehavior = "error_if_incomplete";
            try
            {
                // A result that is not "active" also gives null, even though the update was
                // accepted, so callers see only fully active subscriptions as success.
                var result = SubscriptionService.Update(subscriptionId, subscriptionOption);
                if (result == null || result.Status != "active")
                {
                    return null;
                }
                return ToEntity(result);
            }
            catch (Exception error)
            {
                // The error goes only to the console, so a caller sees null with no reason given.
                Console.WriteLine(error.ToString());
                return null;
            }
        }
        /// <summary>
        /// Creates a new subscription for the customer with the same checks and locale and
        /// default-source steps as UpdateSubscribe. Here the currency is set on the subscription
        /// and the sale plan names are recognised. No payment behaviour is set and no try/catch
        /// surrounds the create call, so exceptions from the client reach the caller. A created
        /// subscription that is not "active" gives null.
        /// </summary>
        public Entities.Subscription Subscribe(String customerId, String cardId, String[] items, String currency, String interval)
        {
            var customer = CustomerService.Get(customerId);
            if (customer == null)
            {
                return null;
            }
            var cards = GetCards(customerId);
            if (cards == null || cards.Length == 0)
            {
                return null;
            }
            CreditCard card = default(CreditCard);
            foreach (var item in cards)
            {
                if (item.Id == cardId)
                {
                    card = item;
                }
            }
            if (card == null)
            {
                return null;
            }
            // "jpy" sets the customer's preferred locale to "ja", and every other currency sets
            // "en". The change is skipped when that locale is already first, and the method stops
            // with null if the response does not confirm it.
            if (currency == "jpy")
            {
                if (customer.PreferredLocales == null || customer.PreferredLocales.Count == 0 || customer.PreferredLocales[0] != "ja")
                {
                    var result = CustomerService.Update(customerId, new CustomerUpdateOptions()
                    {
                        PreferredLocales = new List<String>() { "ja" }
                    });
                    if (result.PreferredLocales == null || result.PreferredLocales.Count == 0 || result.PreferredLocales[0] != "ja")
                    {
                        return null;
                    }
                }
            }
            else
            {
                if (customer.PreferredLocales == null || customer.PreferredLocales.Count == 0 || customer.PreferredLocales[0] != "en")
                {
                    var result = CustomerService.Update(customerId, new CustomerUpdateOptions()
                    {
                        PreferredLocales = new List<String>() { "en" }
                    });
                    if (result.PreferredLocales == null || result.PreferredLocales.Count == 0 || result.PreferredLocales[0] != "en")
                    {
                        return null;
                    }
                }
            }
            // As in UpdateSubscribe, the default source is switched to cardId only when a
            // different non-empty default already exists.
            if (!string.IsNullOrEmpty(customer.DefaultSourceId) && customer.DefaultSourceId != cardId)
            {
                var result = CustomerService.Update(customerId, new CustomerUpdateOptions()
                {
                    DefaultSource = cardId
                });
                if (result.DefaultSourceId != cardId)
                {
                    return null;
                }
            }
            // DefaultSource is left null and DefaultPaymentMethod names the card, so the card is
            // the payment method recorded on the subscription. Currency is passed through as
            // given.
            var subscriptionOption = new SubscriptionCreateOptions()
            {
                Customer = customer.Id,
                DefaultPaymentMethod = cardId,
                DefaultSource = null,
                Currency = currency,
                Items = new List<SubscriptionItemOptions>()
            };
            // Counting works as in UpdateSubscribe. Plan names each add one item, add-on names
            // only raise their counter, and unknown names are skipped by the default case.
            int shareOption = 0, storageOption = 0, webOption = 0;
            foreach (var item in items)
            {
                var newItem = new SubscriptionItemOptions();
                switch (item)
                {
                    case "ShareOption":
                        shareOption++;
                        continue;
                    case "StorageOption":
                        storageOption++;
                        continue;
                    case "WebOption":
                        webOption++;
                        continue;
                    case "PersonalPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = this.PersonalJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.PersonalJPPlanY;
                        }
                        break;
                    case "LightPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = this.LightJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.LightJPPlanY;
                        }
                        break;
                    case "StandardPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = this.StandardJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.StandardJPPlanY;
                        }
                        break;
                    case "PremiumPlanJP":
                        if (interval == "month")
                        {
                            newItem.Plan = this.PremiumJPPlan;
                        }
                        else
                        {
                            newItem.Plan = this.PremiumJPPlanY;
                        }
                        break;
                    case "BasicPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = BasicPlan;
                        }
                        else
                        {
                            newItem.Plan = BasicPlan2;
                        }
                        break;
                    // The sale names exist only in this switch. They choose the "Sale" price for
                    // "month" and the "2Sale" price for any other interval.
                    case "BasicPlanSale":
                        if (interval == "month")
                        {
                            newItem.Plan = BasicPlanSale;
                        }
                        else
                        {
                            newItem.Plan = BasicPlan2Sale;
                        }
                        break;
                    case "SharingPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = SharePlan;
                        }
                        else
                        {
                            newItem.Plan = SharePlan2;
                        }
                        break;
                    case "SharingPlanSale":
                        if (interval == "month")
                        {
                            newItem.Plan = SharePlanSale;
                        }
                        else
                        {
                            newItem.Plan = SharePlan2Sale;
                        }
                        break;
                    case "ArchivingPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = ArchivePlan;
                        }
                        else
                        {
                            newItem.Plan = ArchivePlan2;
                        }
                        break;
                    case "PremiumPlan":
                        if (interval == "month")
                        {
                            newItem.Plan = PremiumPlan;
                        }
                        else
                        {
                            newItem.Plan = PremiumPlan2;
                        }
                        break;
                    default:
                        continue;
                }
                subscriptionOption.Items.Add(newItem);
            }
            // Add-on lines are appended after all plan lines, one per type with its counted
            // quantity. The price is picked by currency and interval.
            if (shareOption > 0)
            {
                var newItem = new SubscriptionItemOptions();
                if (currency == "jpy")
                {
                    if (interval == "month")
                    {
                        newItem.Plan = ShareJPOption;
                    }
                    else
                    {
                        newItem.Plan = ShareJPOptionY;
                    }
                }
                else
                {
                    if (interval == "month")
                    {
                        newItem.Plan = ShareOption;
                    }
                    else
                    {
                        newItem.Plan = ShareOption2;
                    }
                }
                newItem.Quantity = shareOption;
                subscriptionOption.Items.Add(newItem);
            }
            if (storageOption > 0)
            {
                var newItem = new SubscriptionItemOptions();
                if (currency == "jpy")
                {
                    if (interval == "month")
                    {
                        newItem.Plan = StorageJPOption;
                    }
                    else
                    {
                        newItem.Plan = StorageJPOptionY;
                    }
                }
                else
                {
                    if (interval == "month")
                    {
                        newItem.Plan = StorageOption;
                    }
                    else
                    {
                        newItem.Plan = StorageOption2;
                    }
                }
                newItem.Quantity = storageOption;
                subscriptionOption.Items.Add(newItem);
            }
            if (webOption > 0)
            {
                var newItem = new SubscriptionItemOptions();
                if (currency == "jpy")
                {
                    if (interval == "month")
                    {
                        newItem.Plan = WebJPOption;
                    }
                    else
                    {
                        newItem.Plan = WebJPOptionY;
                    }
                }
                else
                {
                    if (interval == "month")
                    {
                        newItem.Plan = WebOption;
                    }
                    else
                    {
                        newItem.Plan = WebOption2;
                    }
                }
                newItem.Quantity = webOption;
                subscriptionOption.Items.Add(newItem);
            }
            // The create request carries every item at once. Whether it ends "active" decides
            // between the entity and null.
            var subscription = SubscriptionService.Create(subscriptionOption);
            if (subscription == null || subscription.Status != "active")
            {
                return null;
            }
            return ToEntity(subscription);
        }
        /// <summary>
        /// Cancels the subscription and reports success as a non-null response. The response is
        /// also written to the console. Exceptions from the client are not caught.
        /// </summary>
        public bool Cancel(String subscriptionId)
        {
            var subscription = SubscriptionService.Cancel(subscriptionId);
            Console.WriteLine(subscription);
            return subscription != null;
        }
        /// <summary>
        /// Returns null for null input, so GetCustomer can pass the FirstOrDefault result straight
        /// through. The id goes both to the constructor and to the Id property.
        /// </summary>
        private Entities.Customer ToEntity(global::Stripe.Customer customer)
        {
            if(customer == null)
            {
                return null;
            }
            return new Entities.Customer(customer.Id)
            {
                Email = customer.Email,
                Name = customer.Name,
                Id = customer.Id
            };
        }
        /// <summary>
        /// Null or empty input gives an empty array. Otherwise the order is kept, so GetCustomers
        /// stays newest first.
        /// </summary>
        private Entities.Customer[] ToEntities(global::Stripe.Customer[] customers)
        {
            if(customers == null || customers.Length < 1)
            {
                return new Entities.Customer[0];
            }
            var entities = new Entities.Customer[customers.Length];
            for (int index = 0; index < customers.Length; index++)
            {
                entities[index] = ToEntity(customers[index]);
            }
            return entities;
        }
        /// <summary>
        /// Only the Id is copied. The input is not checked for null, and both subscribe methods
        /// test for null before they call this.
        /// </summary>
        private Entities.Subscription ToEntity(global::Stripe.Subscription subscription)
        {
            return new Entities.Subscription()
            {
                Id = subscription.Id
            };
        }
        /// <summary>
        /// Builds the display form of a card. IsDefault compares the card with the customer's
        /// DefaultSourceId, and Subject comes from metadata only when the key is present, otherwise
        /// it keeps its default.
        /// </summary>
        private Entities.CreditCard ToEntity(global::Stripe.Card card, global::Stripe.Customer customer)
        {
            CreditCard target = new CreditCard();
            target.Id = card.Id;
            target.IsDefault = customer.DefaultSourceId == card.Id;
            if (card.Metadata != null && card.Metadata.ContainsKey("Subject"))
            {
                target.Subject = card.Metadata["Subject"];
            }
            // The mask follows the card layout. The brand "American Express" gets 4-6-5 grouping,
            // so Last4 "1005" shows as "**** ****** *1005", and every other brand gets 4-4-4-4, as
            // in "**** **** **** 4242".
            if (card.Brand == "American Express")
            {
                target.Number = "**** ****** *" + card.Last4;
            }
            else
            {
                target.Number = "**** **** **** " + card.Last4;
            }
            // The expiry values are narrowed to Int32 by an explicit cast. Calendar years and
            // months fit easily.
            target.Year = (Int32)card.ExpYear;
            target.Month = (Int32)card.ExpMonth;
            target.Name = card.Name;
            target.Brand = card.Brand;
            target.CvcCheck = card.CvcCheck;

            return target;
        }
        /// <summary>
        /// Null or empty input gives an empty array, and each card is mapped against the same
        /// customer so IsDefault is consistent across the list.
        /// </summary>
        private Entities.CreditCard[] ToEntities(global::Stripe.Card[] cards, global::Stripe.Customer customer)
        {
            if(cards == null || cards.Length < 1)
            {
                return new Entities.CreditCard[0];
            }
            var entities = new Entities.CreditCard[cards.Length];
            for (int index = 0; index < cards.Length; index++)
            {
                entities[index] = ToEntity(cards[index], customer);
            }
            return entities;
        }
    }
}
