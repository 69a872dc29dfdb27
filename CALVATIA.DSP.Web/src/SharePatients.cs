using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class SharePatients : SignedApiContract
    {
        #region Read
        [GetAttribute]
        public Task<SharePatient[]> All(string[] orderby)
        {
            return Run(() =>
            {
                // Either read permission passes this check, but CanViewAll must also hold.
                if (!HasPermission(PermissionNames.ReadAllSharePatients)
                    && !HasPermission(PermissionNames.ReadMySharePatients))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!CanViewAll())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return ApiHandler.AllSharePatients(QueryCreator.CreateOrderBy(orderby));
            });
        }

        [GetAttribute]
        public Task<SharePatient[]> FromPatient(string id, string[] orderby)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadAllSharePatients)
                    && !HasPermission(PermissionNames.ReadMySharePatients))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var r = ApiHandler.FindSharePatientsFromPatient(id, QueryCreator.CreateOrderBy(orderby));

                if (!CanViewAll())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return r;
            });
        }
        [GetAttribute]
        public Task<SharePatient> Find(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadAllSharePatients)
                    && !HasPermission(PermissionNames.ReadMySharePatients))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (!CanViewAll())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var r = ApiHandler.FindSharePatient(no.Value);
                if (r == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return r;
            });
        }
        #endregion

        #region Create
        [PostAttribute]
        public Task<SharePatient> Create(string patientid, string account, int? role, int? institution, string expiresat, string[] modality, string password, string name, string email)
        {
            return Run(() =>
            {
                // Creating requires ReadMySharePatients, while Update and Delete require
                // ReadAllSharePatients.
                if (!HasPermission(PermissionNames.ReadMySharePatients))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!CanViewAll())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                #region Pre
                if (patientid == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var sp = new SharePatient();

                var pat = ApiHandler.FindPatient(patientid);
                if (pat == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                sp.PatientID = pat.PatientID;

                if (account != null && account != "")
                {
                    var acc = ApiHandler.FindAccount(account);
                    if (acc == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    sp.Account = acc.Id;
                }

                // A role or institution of 0 or less is treated as not given rather than rejected.
                if (role != null && role.Value > 0)
                {
                    var r = ApiHandler.FindRole(role.Value);
                    if (r == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    sp.Role = r.No;
                }

                if (institution != null && institution.Value > 0)
                {
                    var i = ApiHandler.FindInstitution(institution.Value);
                    if (i == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    sp.Institution = i.No;
                }

                if (modality != null && modality.Length > 0)
                {
                    // Blank entries are dropped, the rest trimmed and de-duplicated, then joined
                    // with single spaces. Example: [" CT", "MR ", "CT", " "] gives Modality ["CT",
                    // "MR"] and Modalities "CT MR"; if every entry is blank, Modality is empty and
                    // Modalities null.
                    sp.Modality = modality.Where(m => !string.IsNullOrEmpty(m) && !string.IsNullOrEmpty(m.Trim())).Select(m => m.Trim()).Distinct().ToArray();
                    sp.Modalities = sp.Modality.Length > 0 ? sp.Modality.Aggregate((c, n) => (c + " " + n).Trim()) : null;
                    if (string.IsNullOrEmpty(sp.Modalities))
                        sp.Modalities = null;
                }

                if (!string.IsNullOrEmpty(expiresat))
                {
                    DateTime ts;
                    // TryParse uses the current culture; text it cannot parse is 400.
                    if (DateTime.TryParse(expiresat, out ts))
                    {
                        sp.ExpiresAt = ts.ToKindUtc();
                    }
                    else
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }
                else
                {
                    // Without an expiry the share is given the far-future date, which acts as no
                    // expiry.
                    sp.ExpiresAt = DateTime.Parse("9999/12/31 23:59:59").ToKindUtc();
                }

                if (!string.IsNullOrEmpty(name))
                    sp.Name = name;

                if (!string.IsNullOrEmpty(email))
                    sp.Email = email;

                // Counts unset targets. 3 means no target, and a supplied password must then be at
                // least 6 characters; 2 means exactly one of account, role or institution; 1 or 0
                // means several targets and is 400. Example: account and role both set gives count
                // 1, so 400.
                int count = 0;
                if (sp.Account == null) count++;
                if (sp.Role == null) count++;
                if (sp.Institution == null) count++;
                if (count == 3)
                {
                    if (!string.IsNullOrEmpty(password) && password.Length < 6)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (count != 2)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var a = GetSignedAccount();
                sp.Writer = a.Id;
                #endregion
                #region Add
                // AddSharePatient yields the new number; below 1 means nothing was stored, so 500
                // is returned, and the share is re-read for the response.
                int r1 = ApiHandler.AddSharePatient(sp, password);
                if (r1 < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                #endregion
                #region Post
                return ApiHandler.FindSharePatient(r1);
                #endregion
            });
        }
        #endregion

        #region Update
        [PatchAttribute]
        public Task<SharePatient> Update(int? no, string patientID, string expiresat, string account, string role, string institution, string[] modality, string password, string name, string email)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadAllSharePatients))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!CanViewAll())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                #region Pre
                if (no == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var sp = ApiHandler.FindSharePatient(no.Value);
                if (sp == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // An expired share, including one removed by Delete, is reported as not found and
                // cannot be edited.
                if (sp.ExpiresAt < DateTime.UtcNow)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // For account, role and institution, null keeps the value, an empty string clears
                // it, and anything else must resolve to an existing record or gives 400.
                if (account != null)
                {
                    if (account == "")
                    {
                        sp.Account = null;
                    }
                    else
                    {
                        var t = ApiHandler.FindAccount(account);
                        if (t == null)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        sp.Account = t.Id;
                    }
                }

                if (role != null)
                {
                    if (role == "")
                    {
                        sp.Role = null;
                    }
                    else
                    {
                        int rt;
                        // The role must be a positive integer; any other text is 400.
                        if (int.TryParse(role, out rt) && rt > 0)
                        {
                            var t = ApiHandler.FindRole(rt);
                            if (t == null)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            sp.Role = t.No;
                        }
                        else
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }
                }

                if (institution != null)
                {
                    if (institution == "")
                    {
                        sp.Institution = null;
                    }
                    else
                    {
                        int itt;
                        if (int.TryParse(institution, out itt) && itt > 0)
                        {
                            var i = ApiHandler.FindInstitution(itt);
                            if (i == null)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            sp.Institution = i.No;
                        }
                        else
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }
                }

                if (modality != null)
                {
                    sp.Modality = modality.Where(m => !string.IsNullOrEmpty(m) && !string.IsNullOrEmpty(m.Trim())).Select(m => m.Trim()).Distinct().ToArray();
                    sp.Modalities = sp.Modality.Length > 0 ? sp.Modality.Aggregate((c, n) => (c + " " + n).Trim()) : null;
                    if (string.IsNullOrEmpty(sp.Modalities))
                        sp.Modalities = null;
                }
                else if (string.IsNullOrEmpty(sp.Modalities))
                {
                    sp.Modality = null;
                    sp.Modalities = null;
                }

                if (patientID != null)
                {
                    var pat = ApiHandler.FindPatient(patientID);
                    if (pat == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    sp.PatientID = pat.PatientID;
                }

                if (!string.IsNullOrEmpty(expiresat))
                {
                    DateTime ts;
                    if (DateTime.TryParse(expiresat, out ts))
                    {
                        sp.ExpiresAt = ts.ToKindUtc();
                    }
                    else
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }
                else if (expiresat == "")
                {
                    sp.ExpiresAt = DateTime.Parse("9999/12/31 23:59:59").ToKindUtc();
                }

                if (!string.IsNullOrEmpty(name))
                    sp.Name = name;

                if (!string.IsNullOrEmpty(email))
                    sp.Email = email;

                // The target rule is checked on the merged result, so switching from an account to
                // a role needs the account cleared with "" in the same request.
                int count = 0;
                if (sp.Account == null) count++;
                if (sp.Role == null) count++;
                if (sp.Institution == null) count++;
                if (count == 3)
                {
                    if (!string.IsNullOrEmpty(password) && password.Length < 6)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (count != 2)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                #endregion
                #region Update
                // A failed update is reported as 400, not 500.
                if (!ApiHandler.UpdateSharePatient(sp, password))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                #endregion
                #region Post
                return ApiHandler.FindSharePatient(sp.No);
                #endregion
            });
        }
        #endregion

        #region Delete
        [DeleteAttribute]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadAllSharePatients))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!CanViewAll())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                #region Pre
                if (no == null || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var sp = ApiHandler.FindSharePatient(no.Value);
                if (sp == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Deleting is done by setting the expiry one second in the past; the record stays,
                // and Update then answers 404 for it.
                sp.ExpiresAt = DateTime.UtcNow.AddSeconds(-1);
                #endregion
                #region Delete
                if (!ApiHandler.UpdateSharePatient(sp, ""))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                #endregion
            });
        }
        #endregion
    }
}
