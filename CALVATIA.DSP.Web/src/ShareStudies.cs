using CALVATIA.DSP.Entities;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using LightNode.Core;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class ShareStudies : SignedApiContract
    {
        [GetAttribute]
        public Task<ShareStudy[]> All(string[] orderby)
        {
            return Run(() =>
            {
                // Either share read permission passes this check.
                if (!HasPermission(PermissionNames.ReadStudyShareItems) && !HasPermission(PermissionNames.ReadAllShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var shares = ApiHandler.AllShareStudies(QueryCreator.CreateOrderBy(orderby));

                // Callers who can view everything get the full list; others only see shares whose
                // study they could see without a share.
                if (CanViewAll())
                    return shares;

                Account account = GetSignedAccount();

                return shares.Where(s => ApiHandler.CanSeeStudyWithOutShare(account, SignedRole, SignedInstitution, s.Study, GuestAccessKey)).ToArray();
            });
        }

        [GetAttribute]
        public Task<ShareStudy[]> FromStudy(string uid, string[] orderby)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadStudyShareItems) && !HasPermission(PermissionNames.ReadAllShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                var shares = ApiHandler.FindShareStudiesFromStudy(uid, QueryCreator.CreateOrderBy(orderby));

                if (CanViewAll())
                    return shares;

                Account account = GetSignedAccount();

                return shares.Where(s => ApiHandler.CanSeeStudyWithOutShare(account, SignedRole, SignedInstitution, s.Study, GuestAccessKey)).ToArray();
            });
        }

        [GetAttribute]
        public Task<ShareStudy> Find(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadStudyShareItems) && !HasPermission(PermissionNames.ReadAllShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var share = ApiHandler.FindShareStudy(no.Value);

                if (share == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (CanViewAll())
                    return share;

                Account account = GetSignedAccount();

                // Here an invisible study gives 401, while Create, Update and Delete report it as
                // 404.
                if (!ApiHandler.CanSeeStudyWithOutShare(account, SignedRole, SignedInstitution, share.Study, GuestAccessKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return share;
            });
        }
        
        [PostAttribute]
        public Task<ShareStudy> Create(string studyInstanceUID,
                                       string account,
                                       int? role,
                                       int? institution,
                                       string expiresat,
                                       string password,
                                       string name,
                                       string email)
        {
            return Run(() =>
            {
                // Creating requires ReadAllShareItems, while Update, Delete, Remove and
                // RemoveWithData need only ReadStudyShareItems.
                if (!HasPermission(PermissionNames.ReadAllShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(studyInstanceUID))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                
                ShareStudy share = new ShareStudy();

                var study = ApiHandler.FindStudy(studyInstanceUID);

                if (study == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var signedAccount = GetSignedAccount();

                // A study the caller cannot see without a share is reported as 404, the same as a
                // missing study.
                if (!CanViewAll() && !ApiHandler.CanSeeStudyWithOutShare(signedAccount, SignedRole, SignedInstitution, study, GuestAccessKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                share.StudyInstanceUID = study.StudyInstanceUID;

                if (account != null && account != "")
                {
                    var targetaccount = ApiHandler.FindAccount(account);

                    if (targetaccount == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    share.Account = targetaccount.Id;
                }

                // A role or institution of 0 or less is treated as not given.
                if (role != null && role.Value > 0)
                {
                    var targetrole = ApiHandler.FindRole(role.Value);

                    if (targetrole == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    share.Role = targetrole.No;
                }

                if (institution != null && institution.Value > 0)
                {
                    var targetinstitution = ApiHandler.FindInstitution(institution.Value);

                    if (targetinstitution == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    share.Institution = targetinstitution.No;
                }

                if (!string.IsNullOrEmpty(name))
                    share.Name = name;

                if (!string.IsNullOrEmpty(email))
                    share.Email = email;

                if (!string.IsNullOrEmpty(expiresat))
                {
                    DateTime exp;

                    // TryParse uses the current culture; text it cannot parse is 400.
                    if (DateTime.TryParse(expiresat, out exp))
                        share.ExpiresAt = exp.ToKindUtc();
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else
                    share.ExpiresAt = DateTime.Parse("9999/12/31 23:59:59").ToKindUtc();

                // Counts unset targets. 3 means no target, with a password of at least 6
                // characters if supplied; 2 means exactly one of account, role or institution;
                // fewer means several targets and is 400.
                int ct = 0;

                if (share.Account == null)
                    ct++;

                if (share.Role == null)
                    ct++;

                if (share.Institution == null)
                    ct++;

                if (ct == 3)
                {
                    // For a share with no target, an existing share found for this study with the
                    // same expiry is returned instead of creating a new one; the password, name
                    // and email given are not applied to it. With no expiry given, both carry the
                    // far-future date, so repeated calls reuse one share.
                    ShareStudy rtn = ApiHandler.FindEnableShareStudiesFromGuest(studyInstanceUID);

                    if (rtn != null && rtn.ExpiresAt == share.ExpiresAt)
                        return rtn;

                    if (!string.IsNullOrEmpty(password) && password.Length < 6)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (ct != 2)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                share.Writer = signedAccount.Id;

                int no = ApiHandler.AddShareStudy(share, password);

                // AddShareStudy yields the new number; below 1 means nothing was stored, so 500 is
                // returned, and the share is re-read for the response.
                if (no < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindShareStudy(no);
            });
        }

        [PatchAttribute]
        public Task<ShareStudy> Update(int? no,
                                        string studyInstanceUID,
                                        string expiresat,
                                        string account,
                                        string role,
                                        string institution,
                                        string password,
                                        string name,
                                        string email)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadStudyShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!no.HasValue)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                ShareStudy share = ApiHandler.FindShareStudy(no.Value);

                if (share == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // An expired share, including one removed by Delete or Remove, is treated as not
                // found.
                if (share.ExpiresAt < DateTime.UtcNow)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var study = ApiHandler.FindStudy(share.StudyInstanceUID);

                // A share whose study no longer exists is answered with 303.
                if (study == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.SeeOther);

                Account signedAccount = GetSignedAccount();

                if (!CanViewAll() && !ApiHandler.CanSeeStudyWithOutShare(signedAccount, SignedRole, SignedInstitution, study, GuestAccessKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // For account, role and institution, null keeps the value, an empty string clears
                // it, and anything else must resolve or gives 400.
                if (account != null)
                {
                    if (account == "")
                        share.Account = null;
                    else
                    {
                        var targetaccount = ApiHandler.FindAccount(account);

                        if (targetaccount == null)
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                        share.Account = targetaccount.Id;
                    }
                }

                if (role != null)
                {
                    if (role == "")
                        share.Role = null;
                    else
                    {
                        int targetroleno;

                        // The role must be a positive integer; any other text is 400.
                        if (int.TryParse(role, out targetroleno) && targetroleno > 0)
                        {
                            var targetrole = ApiHandler.FindRole(targetroleno);

                            if (targetrole == null)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                            share.Role = targetrole.No;
                        }
                        else
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }

                if (institution != null)
                {
                    if (institution == "")
                        share.Institution = null;
                    else
                    {
                        int targetinstitutionno;

                        if (int.TryParse(institution, out targetinstitutionno) && targetinstitutionno > 0)
                        {
                            var targetinstitution = ApiHandler.FindInstitution(targetinstitutionno);

                            if (targetinstitution == null)
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                            share.Institution = targetinstitution.No;
                        }
                        else
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }

                // Moving a share to another study requires the target study to exist and be
                // visible to the caller; otherwise 400.
                if (studyInstanceUID != null && share.StudyInstanceUID != studyInstanceUID)
                {
                    var targetstudy = ApiHandler.FindStudy(studyInstanceUID);

                    if (targetstudy == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    if (!CanViewAll() && !ApiHandler.CanSeeStudyWithOutShare(signedAccount, SignedRole, SignedInstitution, targetstudy, GuestAccessKey))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                    share.StudyInstanceUID = targetstudy.StudyInstanceUID;
                }

                if (!string.IsNullOrEmpty(name))
                    share.Name = name;

                if (!string.IsNullOrEmpty(email))
                    share.Email = email;

                int ct = 0;

                if (share.Account == null)
                    ct++;

                if (share.Role == null)
                    ct++;

                if (share.Institution == null)
                    ct++;

                // The target rule is checked on the merged values, so moving a share to another
                // target type requires clearing the old one with "" in the same request.
                if (ct == 3)
                {
                    if (!string.IsNullOrEmpty(password) && password.Length < 6)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (ct != 2)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    
                if (!string.IsNullOrEmpty(expiresat))
                {
                    DateTime exp;

                    if (DateTime.TryParse(expiresat, out exp))
                        share.ExpiresAt = exp.ToKindUtc();
                    else
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else
                {
                    // An empty string resets the expiry to the far-future date; null keeps the
                    // current one.
                    if (expiresat == "")
                        share.ExpiresAt = DateTime.Parse("9999/12/31 23:59:59").ToKindUtc();
                }

                // A failed update is reported as 400, not 500.
                if (!ApiHandler.UpdateShareStudy(share, password))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return ApiHandler.FindShareStudy(share.No);
            });
        }

        [DeleteAttribute]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadStudyShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                ShareStudy share = ApiHandler.FindShareStudy(no.Value);

                if (share == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var study = ApiHandler.FindStudy(share.StudyInstanceUID);

                // If the study is gone, the visibility check is skipped and the share is still
                // expired.
                if (study != null)
                {
                    Account signedAccount = GetSignedAccount();

                    if (!CanViewAll() && !ApiHandler.CanSeeStudyWithOutShare(signedAccount, SignedRole, SignedInstitution, study, GuestAccessKey))
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // Deleting sets the expiry one second in the past; the record stays and later
                // updates answer 404 for it.
                share.ExpiresAt = DateTime.UtcNow.AddSeconds(-1);

                if (!ApiHandler.UpdateShareStudy(share, ""))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        [DeleteAttribute]
        public Task Remove(string accessKey)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadStudyShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(accessKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                ShareStudy share = ApiHandler.FindShareStudyFromAccessKey(accessKey);

                if (share == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Uses the study loaded with the share instead of looking it up; a share without
                // one skips the visibility check.
                if (share.Study != null)
                {
                    Account signedAccount = GetSignedAccount();

                    if (!CanViewAll() && !ApiHandler.CanSeeStudyWithOutShare(signedAccount, SignedRole, SignedInstitution, share.Study, GuestAccessKey))
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                share.ExpiresAt = DateTime.UtcNow.AddSeconds(-1);

                if (!ApiHandler.UpdateShareStudy(share, ""))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        [DeleteAttribute]
        public Task RemoveWithData(string accessKey)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ReadStudyShareItems))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(accessKey))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                ShareStudy share = ApiHandler.FindShareStudyFromAccessKey(accessKey);

                if (share == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (share.Study != null)
                {
                    Account signedAccount = GetSignedAccount();

                    if (!CanViewAll() && !ApiHandler.CanSeeStudyWithOutShare(signedAccount, SignedRole, SignedInstitution, share.Study, GuestAccessKey))
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                share.ExpiresAt = DateTime.UtcNow.AddSeconds(-1);

                if (!ApiHandler.UpdateShareStudy(share, ""))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Also removes the study's data as the signed-in account; the share is already
                // expired when this runs.
                ApiHandler.Delete(GetSignedAccount().Id, null, null, new string[] { share.StudyInstanceUID }, null);
            });
        }
    }
}
