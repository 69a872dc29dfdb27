/*
 * Exposes billing operations, one subscription and its stored credit cards, as LightNode HTTP
 * actions. Each action body runs inside Run, inherited from SignedApiContract. Most actions first
 * require the Manager permission, then validate arguments, then confirm a customer exists via
 * ApiHandler.GetCustomer, and only then call the matching ApiHandler operation. A failed check
 * throws ReturnStatusCodeException with the HTTP status to return. Subscription creation and
 * update normalize currency and interval and map StripeException to 402 Payment Required, while
 * ExecuteStatus is a plain data holder that these actions never use.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Acts on the subscription of the current caller, which ApiHandler resolves itself, since no
    /// action here takes a subscription id.
    /// </summary>
    public class Subscriptions : SignedApiContract
    {
        /// <summary>
        /// Unlike every other action in this class, Find has no permission check, and it returns
        /// whatever FindSubscription yields, null included.
        /// </summary>
        [Get]
        public Task<Subscription> Find()
        {
            return Run(() =>
            {
                return ApiHandler.FindSubscription();
            }, true);
        }

        [Get]
        public Task<Subscription[]> All()
        {
            return Run(() =>
            {
                // Listing every subscription is limited to Manager callers; others get 401 before
                // ApiHandler is touched.
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized); return ApiHandler.AllSubscriptions();
            }, true);
        }

        [Post]
        public Task<Subscription> Create(string plan, string cardId, ushort? web, ushort? storage, ushort? share, string currency, string interval, bool? sale)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Plan and card id are both mandatory; null or empty gives 400.
                if(string.IsNullOrEmpty(plan)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if(string.IsNullOrEmpty(cardId)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // A customer record must exist before any subscription work, otherwise 404.
                if(ApiHandler.GetCustomer() == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var s = ApiHandler.FindSubscription();
                // A found subscription whose No is 0 counts as absent, so creation proceeds; only
                // a nonzero No yields 409 Conflict.
                if(s != null && s.No != 0) throw new ReturnStatusCodeException(HttpStatusCode.Conflict);

                // Case-insensitive match: "JPY" becomes "jpy", while anything else, including null
                // or "eur", becomes "usd".
                var cc = currency;
                if(!string.IsNullOrEmpty(cc) && cc.ToLower() == "jpy") cc = "jpy";
                else cc = "usd";
                // "Year" or "YEAR" becomes "year"; null, empty or any other value falls back to
                // "month".
                var ix = interval;
                if(!string.IsNullOrEmpty(ix) && ix.ToLower() == "year") ix = "year";
                else ix = "month";

                // An omitted sale flag means false.
                var s_ = sale.HasValue ? sale.Value : false;

                try
                {
                    // Omitted web, storage and share counts are sent as 0.
                    var o = ApiHandler.CreateSubscription(cardId, plan, web.HasValue ? web.Value : 0, storage.HasValue ? storage.Value : 0, share.HasValue ? share.Value : 0, cc, ix, s_);
                    // A null result from ApiHandler is reported as 500 rather than returned to the
                    // client.
                    if(o == null) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                    return o;
                }
                catch(StripeException exp)
                {
                    Error("Faild Stripe", exp);
                    throw new ReturnStatusCodeException(HttpStatusCode.PaymentRequired);
                }
                catch(Exception)
                {
                    throw;
                }
            });
        }

        [Put]
        public Task<Subscription> Update(string plan, string cardId, ushort? web, ushort? storage, ushort? share, string currency, string interval)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if(string.IsNullOrEmpty(plan)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if(string.IsNullOrEmpty(cardId)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if(ApiHandler.GetCustomer() == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var s = ApiHandler.FindSubscription();
                // Mirror of Create's check: update needs an existing subscription with nonzero No,
                // otherwise 404.
                if(s == null || s.No == 0) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var cc = currency;
                if(!string.IsNullOrEmpty(cc) && cc.ToLower() == "jpy") cc = "jpy";
                else cc = "usd";
                var ix = interval;
                if(!string.IsNullOrEmpty(ix) && ix.ToLower() == "year") ix = "year";
                else ix = "month";

                try
                {
                    // Same normalization and defaults as Create, but no sale flag is passed.
                    var o = ApiHandler.UpdateSubscription(cardId, plan, web.HasValue ? web.Value : 0, storage.HasValue ? storage.Value : 0, share.HasValue ? share.Value : 0, cc, ix);
                    if(o == null) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                    return o;
                }
                catch(StripeException exp)
                {
                    Error("Faild Stripe", exp);
                    throw new ReturnStatusCodeException(HttpStatusCode.PaymentRequired);
                }
                catch(Exception)
                {
                    throw;
                }
            });
        }

        [Delete]
        public Task Delete()
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if(ApiHandler.GetCustomer() == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var s = ApiHandler.FindSubscription();
                // Only a null subscription gives 404 here; No is not inspected, so a record with
                // No 0 still reaches CancelSubscription, whose false result becomes 500.
                if(s == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if(!ApiHandler.CancelSubscription()) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }
    }

    /// <summary>
    /// Manages the current customer's stored credit cards; every action requires the Manager
    /// permission.
    /// </summary>
    public class Cards : SignedApiContract
    {
        [Get]
        public Task<CreditCard[]> All()
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // No customer existence check precedes the listing.
                return ApiHandler.GetCreditCards();
            }, true);
        }

        [Post]
        public Task<CreditCard> Create(string name, string subject, string number, uint? year, uint? month, string cvc)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Every text field is mandatory; null or empty gives 400.
                if(string.IsNullOrEmpty(subject)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if(string.IsNullOrEmpty(name)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if(string.IsNullOrEmpty(cvc)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if(string.IsNullOrEmpty(number)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if(!year.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Accepts years from the current UTC year up to 3000 inclusive; a year before the
                // current one gives 400.
                if(year.Value < System.DateTime.UtcNow.Year || year.Value > 3000) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if(!month.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Month is checked only for the range 1 to 12, independently of the year.
                if(month.Value < 1 || month.Value > 12) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Create does not call GetCustomer first; note ApiHandler takes subject before
                // name, the reverse of this action's parameter order.
                var cc = ApiHandler.AddCreditCard(subject, name, number, year.Value, month.Value, cvc);
                if(cc == null) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return cc;
            });
        }

        [Patch]
        public Task Update(string id, string subject)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Both the card id and the new subject are required.
                if(string.IsNullOrEmpty(id) || string.IsNullOrEmpty(subject)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if(ApiHandler.GetCustomer() == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // A false result from ApiHandler is the only failure signal and becomes 500.
                if(!ApiHandler.SetSubjectCreditCard(id, subject)) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }

        [Post]
        public Task Default(string id)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if(string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if(ApiHandler.GetCustomer() == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Same pattern as Update: id required, customer must exist, false from ApiHandler
                // becomes 500.
                if(!ApiHandler.SetDefaultCreditCard(id)) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }

        [Delete]
        public Task Delete(string id)
        {
            return Run(() =>
            {
                if(!HasPermission(PermissionNames.Manager)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if(string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if(ApiHandler.GetCustomer() == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // A false result from DeleteCreditCard becomes 500.
                if(!ApiHandler.DeleteCreditCard(id)) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }
    }

    /// <summary>
    /// Holds four settable values with no logic of its own.
    /// </summary>
    public class ExecuteStatus
    {
        public int Code { get; set; }
        public string ErrorMessage { get; set; }
        public int ExitCode { get; set; }
        public bool WaitExit { get; set; }
    }
}
