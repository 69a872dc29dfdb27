// Stand-in for the Stripe HTTPS API (api.stripe.com), which cannot be reached from here. It is handed to
// Stripe.net as its IHttpClient and answers in process, with no network call, as an account where nothing
// is paid: customers can be created, found and updated, but no customer has a card or a subscription, every
// card or charge is refused (402 card_declined) and unknown objects are missing (404). Only a test's own
// call (AddCard) may give a customer a card; charges are still refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Stripe;

namespace StripeBilling
{
    public class UnpaidStripeHttpClient : IHttpClient
    {
        private readonly object sync = new object();
        private readonly List<JObject> customers = new List<JObject>();
        private readonly Dictionary<string, List<JObject>> cards = new Dictionary<string, List<JObject>>();
        private int next;

        /// <summary>For tests only: gives a stored customer a card (its first card becomes its default source).</summary>
        public string AddCard(string customerId, string brand, string last4, int expMonth, int expYear)
        {
            lock (sync)
            {
                var customer = customers.First(c => (string)c["id"] == customerId);
                var card = new JObject { ["id"] = "card_" + (++next), ["object"] = "card", ["customer"] = customerId, ["brand"] = brand, ["last4"] = last4, ["exp_month"] = expMonth, ["exp_year"] = expYear, ["metadata"] = new JObject() };
                Cards(customerId).Add(card);
                if (customer["default_source"].Type == JTokenType.Null) customer["default_source"] = card["id"];
                return (string)card["id"];
            }
        }

        public async Task<StripeResponse> MakeRequestAsync(StripeRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            var form = Parse(request.Uri.Query.TrimStart('?'));
            if (request.Content != null)
            {
                foreach (var pair in Parse(await request.Content.ReadAsStringAsync().ConfigureAwait(false))) form[pair.Key] = pair.Value;
            }
            var path = request.Uri.AbsolutePath.Trim('/').Split('/');
            lock (sync)
            {
                return Answer(request.Method, path, form);
            }
        }

        public Task<StripeStreamedResponse> MakeStreamingRequestAsync(StripeRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotSupportedException("The billing stand-in serves no streamed requests.");
        }

        private StripeResponse Answer(HttpMethod method, string[] path, Dictionary<string, string> form)
        {
            if (path.Length < 2 || path[0] != "v1") return Missing("Unrecognized request URL.");
            var get = method == HttpMethod.Get;
            var post = method == HttpMethod.Post;
            switch (path[1])
            {
                case "tokens":
                    if (post && path.Length == 2) return Declined();
                    break;
                case "subscriptions":
                    // No subscription is ever created, so any subscription id is unknown; creating one is refused payment.
                    if (post && path.Length == 2) return Declined();
                    if (path.Length == 3) return Missing("No such subscription: '" + path[2] + "'");
                    break;
                case "customers":
                    if (path.Length == 2)
                    {
                        if (get) return List(customers.Where(c => !form.ContainsKey("email") || (string)c["email"] == form["email"]));
                        if (post) return Ok(UpdateCustomer(NewCustomer(), form));
                        break;
                    }
                    var customer = customers.FirstOrDefault(c => (string)c["id"] == path[2]);
                    if (customer == null) return Missing("No such customer: '" + path[2] + "'");
                    if (path.Length == 3)
                    {
                        if (get) return Ok(customer);
                        if (post)
                        {
                            if (form.ContainsKey("default_source") && !Cards(path[2]).Any(c => (string)c["id"] == form["default_source"])) return Missing("No such source: '" + form["default_source"] + "'");
                            return Ok(UpdateCustomer(customer, form));
                        }
                        break;
                    }
                    if (path[3] != "sources") break;
                    if (path.Length == 4)
                    {
                        if (get) return List(Cards(path[2]));
                        if (post) return Declined();
                        break;
                    }
                    var card = Cards(path[2]).FirstOrDefault(c => (string)c["id"] == path[4]);
                    if (card == null) return Missing("No such source: '" + path[4] + "'");
                    if (post)
                    {
                        // An empty value is stored here as an empty string, unlike Stripe, which
                        // removes that metadata key.
                        foreach (var pair in form.Where(p => p.Key.StartsWith("metadata["))) card["metadata"][pair.Key.Substring(9).TrimEnd(']')] = pair.Value;
                        return Ok(card);
                    }
                    if (method == HttpMethod.Delete)
                    {
                        Cards(path[2]).Remove(card);
                        if ((string)customer["default_source"] == path[4]) customer["default_source"] = Cards(path[2]).Select(c => c["id"]).FirstOrDefault() ?? JValue.CreateNull();
                        return Ok(new JObject { ["id"] = card["id"], ["object"] = "card", ["deleted"] = true });
                    }
                    break;
            }
            return Missing("Unrecognized request URL.");
        }

        private JObject NewCustomer()
        {
            var customer = new JObject { ["id"] = "cus_" + (++next), ["object"] = "customer", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["email"] = null, ["name"] = null, ["default_source"] = null, ["preferred_locales"] = new JArray() };
            customers.Add(customer);
            return customer;
        }

        private JObject UpdateCustomer(JObject customer, Dictionary<string, string> form)
        {
            // Form keys other than these and preferred_locales are ignored here, whereas Stripe
            // answers an unknown parameter with a 400 error.
            foreach (var key in new[] { "email", "name", "default_source" })
            {
                if (form.ContainsKey(key)) customer[key] = form[key];
            }
            var locales = form.Where(p => p.Key.StartsWith("preferred_locales[")).OrderBy(p => p.Key).Select(p => p.Value).ToArray();
            if (locales.Length > 0) customer["preferred_locales"] = new JArray(locales);
            return customer;
        }

        private List<JObject> Cards(string customerId)
        {
            if (!cards.TryGetValue(customerId, out var list)) cards[customerId] = list = new List<JObject>();
            return list;
        }

        private static Dictionary<string, string> Parse(string text)
        {
            var values = new Dictionary<string, string>();
            foreach (var part in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(new[] { '=' }, 2);
                values[Unescape(pair[0])] = pair.Length > 1 ? Unescape(pair[1]) : "";
            }
            return values;
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        private static StripeResponse List(IEnumerable<JObject> items)
        {
            // has_more is always false and any limit or starting_after is ignored, so every match
            // comes in one page; Stripe itself returns at most 10 items by default and pages the
            // rest.
            return Ok(new JObject { ["object"] = "list", ["data"] = new JArray(items), ["has_more"] = false });
        }

        private static StripeResponse Declined()
        {
            return Error((HttpStatusCode)402, "card_error", "card_declined", "Your card was declined.");
        }

        private static StripeResponse Missing(string message)
        {
            return Error(HttpStatusCode.NotFound, "invalid_request_error", "resource_missing", message);
        }

        private static StripeResponse Error(HttpStatusCode status, string type, string code, string message)
        {
            return new StripeResponse(status, null, new JObject { ["error"] = new JObject { ["type"] = type, ["code"] = code, ["message"] = message } }.ToString());
        }

        private static StripeResponse Ok(JObject body)
        {
            return new StripeResponse(HttpStatusCode.OK, null, body.ToString());
        }
    }
}
