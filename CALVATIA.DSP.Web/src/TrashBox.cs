/*
 * Serves the trash box of trashed imaging instances over HTTP. It supports lookup, listing as a
 * flat list, a study tree, studies, series or instances, restoring (either queued as a request or
 * done instance by instance), permanent deletion and a JPEG thumbnail. Every endpoint first
 * requires the CompanyDataManager permission. Most then parse ids of the form "kind-key", where
 * the numeric key goes to ApiHandler.FindTrashInstance and the found instance is widened to its
 * series or study. Callers without CanViewAll are limited to what ApiHandler.CanSeeStudy allows
 * for a Study filled from the instance through CopyTo, and teleradiology callers get PatientName
 * blanked in Find, All and Instances.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Drawing.Imaging;
using System.Net;
using LightNode.Server;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Each public method is a LightNode endpoint whose HTTP verb comes from its Get, Post or
    /// Delete attribute, and its body runs inside Run. Failures are signalled by throwing
    /// ReturnStatusCodeException with an HTTP status. The permission check at the top of each body
    /// comes before any parsing or lookup, so a caller without CompanyDataManager gets Unauthorized
    /// even for a malformed id.
    /// </summary>
    public class TrashBox : SignedApiContract
    {
        #region Find
        /// <summary>
        /// Returns one trashed instance by an id such as "instance-42". Only the part after the
        /// dash is used; the text before it is not checked, so "x-42" finds the same instance.
        /// Unlike the other single-item lookups, this one does not test RemovedAt.
        /// </summary>
        [GetAttribute]
        public Task<TrashInstance> Find(string id)
        {
            return Run<TrashInstance>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // RemoveEmptyEntries drops empty pieces, so "instance--42" still gives
                // ["instance","42"], while "a-b-42" gives three pieces and is rejected as
                // BadRequest.
                string[] deco = id.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (deco.Length != 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // The key is parsed as long, as Series and Instances parse the same kind of key.
                long sopInstanceUidKey;
                // A key that is not a valid long, such as "instance-abc" or one past
                // long.MaxValue, falls through to the else branch and yields BadRequest.
                if (long.TryParse(deco[1], out sopInstanceUidKey))
                {
                    TrashInstance result = ApiHandler.FindTrashInstance(sopInstanceUidKey);
                    if (result == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }

                    // A Study is filled from the instance only so that CanSeeStudy can judge it.
                    // An instance the caller may not see is reported as NotFound rather than
                    // Unauthorized, so it looks the same as an instance that does not exist.
                    if (!CanViewAll())
                    {
                        Study study = new Study();
                        result.CopyTo(study);

                        Account account = GetSignedAccount();

                        if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                        }

                        // Teleradiology callers receive the record with PatientName emptied. This
                        // is done in both the restricted branch and the CanViewAll branch below,
                        // so no return path skips it.
                        if (IsTeleradiologyCompany || IsTeleradiologyRadiologist)
                        {
                            result.PatientName = "";
                        }
                        return result;
                    }

                    if (IsTeleradiologyCompany || IsTeleradiologyRadiologist)
                    {
                        result.PatientName = "";
                    }
                    return result;
                }
                else
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }

        /// <summary>
        /// Builds one TrashSeries from an id "series-key". The key names a trashed instance, and
        /// that instance's series is rebuilt from the trash of its study.
        /// </summary>
        [GetAttribute]
        public Task<TrashSeries> FindSeries(string id)
        {
            return Run<TrashSeries>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                Account signed = GetSignedAccount();

                // The prefix test is case-insensitive because the id is lowered first, so
                // "SERIES-7" and "series-7" are both accepted. This null or empty test repeats the
                // one above, so an empty id has already been rejected by that point.
                if (string.IsNullOrEmpty(id) || !id.ToLower().StartsWith("series-"))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                string[] deco = id.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (deco.Length != 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                long sopInstanceUidKey;
                if (long.TryParse(deco[1], out sopInstanceUidKey))
                {
                    // A missing sample instance gives BadRequest here, whereas Find answers
                    // NotFound for the same case.
                    TrashInstance sampleInstance = ApiHandler.FindTrashInstance(sopInstanceUidKey);
                    if (sampleInstance == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    // Only a sample instance whose RemovedAt year equals 1800 is served, and any
                    // other year yields NotFound. RemovedAt.Value is read directly, so the code
                    // expects RemovedAt to hold a value for any instance found.
                    if (sampleInstance.RemovedAt.Value.Year != 1800)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }

                    // When the caller may not see the study, this path answers BadRequest, unlike
                    // the NotFound used by Find, Series and Instances.
                    if (!CanViewAll())
                    {
                        Study study = new Study();
                        sampleInstance.CopyTo(study);

                        if (!ApiHandler.CanSeeStudy(signed, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }

                    // The series list is built from the trashed instances in the sample
                    // instance's study that share its series. The series is not looked up directly.
                    TrashInstance[] instances = ApiHandler.FindTrashInstancesFromStudy(sampleInstance.StudyInstanceUID);
                    if (instances == null || instances.Length == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }

                    // Keeps only the trashed instances of the sample's series. For example, if the
                    // study holds trashed instances from series S1 and S2 and the sample is in S1,
                    // only the S1 instances reach CreateTrashSeries.
                    instances = instances.Where(x => x.SeriesInstanceUID == sampleInstance.SeriesInstanceUID).ToArray();
                    TrashSeries[] series = ApiHandler.CreateTrashSeries(instances);
                    if (series == null || series.Length == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }

                    // CreateTrashSeries is given instances of a single series, so the first
                    // element of its result is returned as that series.
                    return series[0];
                }
                else
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
        #endregion

        #region All
        /// <summary>
        /// Lists every trashed instance the caller may see, ordered by the orderby strings. For
        /// callers without CanViewAll, the list is cut down study by study.
        /// </summary>
        [GetAttribute]
        public Task<TrashInstance[]> All(string[] orderby)
        {
            return Run<TrashInstance[]>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // QueryCreator turns the raw orderby strings into OrderBy values, and
                // AllTrashInstances applies that ordering. The filter below keeps the order of the
                // items it retains.
                OrderBy[] orders = QueryCreator.CreateOrderBy(orderby);
                TrashInstance[] result = ApiHandler.AllTrashInstances(orders);
                // An empty result returns at once, which skips the blanking and the visibility
                // pass and avoids fetching the signed account for nothing.
                if (result.Length == 0)
                {
                    return result;
                }

                // Names are blanked on the whole result before filtering. Items that the filter
                // later drops are blanked as well, which does not change what is returned.
                if (IsTeleradiologyCompany || IsTeleradiologyRadiologist)
                {
                    foreach (TrashInstance item in result)
                    {
                        item.PatientName = "";
                    }
                }

                // Study-level filter: an instance is kept when CanSeeStudy allows its study. For
                // example, with A1 and A2 in visible study A and B1 in hidden study B, CanSeeStudy
                // runs for A1, is skipped for A2 through the set, and runs for B1, so [A1, A2] is
                // returned.
                if (!CanViewAll())
                {
                    List<TrashInstance> instances = new List<TrashInstance>();
                    HashSet<string> studyInstanceUIDs = new HashSet<string>();

                    Account account = GetSignedAccount();

                    foreach (TrashInstance item in result)
                    {
                        // Only studies that passed are cached, so once a study is allowed, its
                        // later instances skip CanSeeStudy. Instances of a study that failed are
                        // checked again one by one.
                        if (studyInstanceUIDs.Contains(item.StudyInstanceUID))
                        {
                            instances.Add(item);
                            continue;
                        }

                        Study study = new Study();
                        item.CopyTo(study);

                        if (ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            instances.Add(item);
                            studyInstanceUIDs.Add(item.StudyInstanceUID);
                        }
                    }

                    return instances.ToArray();
                }
                return result;
            });
        }
        #endregion

        #region Tree
        /// <summary>
        /// Same fetch and study-level filter as All, but the surviving instances are handed to
        /// CreateTrashStudiesTree to be grouped into a nested tree. Patient names are not blanked
        /// in this path.
        /// </summary>
        [GetAttribute]
        public Task<StudyTrashItem[]> Tree(string[] orderby)
        {
            return Run<StudyTrashItem[]>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                OrderBy[] orders = QueryCreator.CreateOrderBy(orderby);
                TrashInstance[] all = ApiHandler.AllTrashInstances(orders);
                if (all.Length == 0)
                {
                    // With no trashed instances, an empty array is returned directly instead of
                    // calling CreateTrashStudiesTree with an empty input.
                    return new StudyTrashItem[0];
                }

                if (!CanViewAll())
                {
                    List<TrashInstance> instances = new List<TrashInstance>();
                    HashSet<string> studyInstanceUIDs = new HashSet<string>();

                    Account account = GetSignedAccount();

                    foreach (TrashInstance item in all)
                    {
                        if (studyInstanceUIDs.Contains(item.StudyInstanceUID))
                        {
                            instances.Add(item);
                            continue;
                        }

                        Study study = new Study();
                        item.CopyTo(study);

                        if (ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            instances.Add(item);
                            studyInstanceUIDs.Add(item.StudyInstanceUID);
                        }
                    }

                    // Only the filtered instances reach the tree builder, so studies the caller
                    // cannot see do not appear in it at all.
                    return ApiHandler.CreateTrashStudiesTree(instances.ToArray());
                }

                return ApiHandler.CreateTrashStudiesTree(all);
            });
        }
        #endregion

        #region Studies
        /// <summary>
        /// Same fetch and filter as All and Tree, with the surviving instances grouped into
        /// TrashStudy records by CreateTrashStudies.
        /// </summary>
        [GetAttribute]
        public Task<TrashStudy[]> Studies(string[] orderby)
        {
            return Run<TrashStudy[]>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                OrderBy[] orders = QueryCreator.CreateOrderBy(orderby);
                TrashInstance[] all = ApiHandler.AllTrashInstances(orders);
                if (all.Length == 0)
                {
                    return new TrashStudy[0];
                }

                if (!CanViewAll())
                {
                    List<TrashInstance> instances = new List<TrashInstance>();
                    HashSet<string> studyInstanceUIDs = new HashSet<string>();

                    Account account = GetSignedAccount();

                    foreach (TrashInstance item in all)
                    {
                        if (studyInstanceUIDs.Contains(item.StudyInstanceUID))
                        {
                            instances.Add(item);
                            continue;
                        }

                        Study study = new Study();
                        item.CopyTo(study);

                        if (ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            instances.Add(item);
                            studyInstanceUIDs.Add(item.StudyInstanceUID);
                        }
                    }

                    return ApiHandler.CreateTrashStudies(instances.ToArray());
                }


                // Callers with CanViewAll have the whole unfiltered trash grouped into studies.
                return ApiHandler.CreateTrashStudies(all);
            });
        }
        #endregion

        #region Series
        /// <summary>
        /// Lists the trashed series of one study. The studyId has the form "study-key", where the
        /// key names any trashed instance in that study.
        /// </summary>
        [GetAttribute]
        public Task<TrashSeries[]> Series(string studyId, string[] orderby)
        {
            return Run<TrashSeries[]>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(studyId) || !studyId.ToLower().StartsWith("study-"))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // "study-" is six characters long, so for "Study-42" the remainder is "42". An id
                // of exactly "study-" leaves an empty remainder and is rejected on the next line.
                string rawId = studyId.Substring(6);
                if (string.IsNullOrEmpty(rawId))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                long key;
                if (!long.TryParse(rawId, out key))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // The parsed number is an instance key, not a study key. The study is reached
                // through the StudyInstanceUID of the instance it returns.
                TrashInstance instance = ApiHandler.FindTrashInstance(key);
                if (instance == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                Study study = new Study();
                instance.CopyTo(study);

                // A study the caller may not see is reported as NotFound, which matches the case
                // where the instance does not exist.
                if (!CanViewAll())
                {
                    Account account = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                TrashInstance[] instances = ApiHandler.FindTrashInstancesFromStudy(instance.StudyInstanceUID);
                if (instances == null || instances.Length == 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                // Every trashed instance of the study is passed on, so CreateTrashSeries can
                // return several series here. FindSeries, by contrast, narrows to one series
                // first.
                return ApiHandler.CreateTrashSeries(instances);
            });
        }
        #endregion

        #region Instances
        /// <summary>
        /// Lists the trashed instances of one series. The seriesId has the form "series-key", where
        /// the key names any trashed instance in that series.
        /// </summary>
        [GetAttribute]
        public Task<TrashInstance[]> Instances(string seriesId, string[] orderby)
        {
            return Run<TrashInstance[]>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(seriesId) || !seriesId.ToLower().StartsWith("series-"))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // "series-" is seven characters long, so "series-15" leaves "15". Unlike the split
                // used elsewhere, a value such as "series-1-2" keeps "1-2", which then fails
                // TryParse.
                string rawId = seriesId.Substring(7);
                if (string.IsNullOrEmpty(rawId))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                long key;
                if (!long.TryParse(rawId, out key))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                TrashInstance instance = ApiHandler.FindTrashInstance(key);
                if (instance == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                if (!CanViewAll())
                {
                    Study study = new Study();
                    instance.CopyTo(study);

                    Account account = GetSignedAccount();

                    if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                }

                // The series is fetched by the SeriesInstanceUID of the instance found from the
                // key, so the result contains that instance's whole trashed series.
                TrashInstance[] result = ApiHandler.FindTrashInstancesFromSeries(instance.SeriesInstanceUID);

                if (IsTeleradiologyCompany || IsTeleradiologyRadiologist)
                {
                    foreach (TrashInstance item in result)
                    {
                        item.PatientName = "";
                    }
                }

                return result;
            });
        }
        #endregion

        #region RestoreRequest
        /// <summary>
        /// Queues a restore and returns its status object instead of restoring inline; Restore
        /// below is the inline form. The id array holds either "all" in its first slot or entries
        /// such as "instance-5", "series-5" or "study-5".
        /// </summary>
        [PostAttribute]
        public Task<RestoreStatus> RestoreRequest(string[] id)
        {
            return Run<RestoreStatus>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // Only the first entry is tested for emptiness. Later empty entries split into
                // zero pieces and are rejected as BadRequest in the loop.
                if (id == null || string.IsNullOrEmpty(id[0]))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                Account account = GetSignedAccount();

                string[] deco;

                // "all" is matched case-insensitively, and only in the first slot. When it
                // matches, any other entries in the array are ignored.
                if (id[0].ToLower() == "all")
                {
                    TrashInstance[] all = ApiHandler.AllTrashInstances();
                    if (all.Length == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }

                    List<TrashInstance> instances = new List<TrashInstance>();

                    if (!CanViewAll())
                    {
                        HashSet<string> studyInstanceUIDs = new HashSet<string>();

                        foreach (TrashInstance item in all)
                        {
                            if (studyInstanceUIDs.Contains(item.StudyInstanceUID))
                            {
                                instances.Add(item);
                                continue;
                            }

                            Study study = new Study();
                            item.CopyTo(study);

                            if (ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                            {
                                instances.Add(item);
                                studyInstanceUIDs.Add(item.StudyInstanceUID);
                            }
                        }
                    }
                    else
                    {
                        instances.AddRange(all);
                    }

                    if (instances.Count == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }

                    // The request carries the instances and the signed id of the caller.
                    // ApiHandler.Restore produces the RestoreStatus that is returned to the
                    // client.
                    RestoreRequest request = new RestoreRequest();
                    request.Instances = instances.ToArray();
                    request.Account = SignedId;

                    return ApiHandler.Restore(request);
                }

                List<TrashInstance> restores = new List<TrashInstance>();

                // Ids are processed in order, and the first malformed or unknown entry aborts the
                // whole call with BadRequest before anything is handed to ApiHandler.Restore.
                for (int i = 0; i < id.Length; ++i)
                {
                    deco = id[i].Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                    if (deco.Length != 2)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    long sopInstanceUIDKey;
                    if (long.TryParse(deco[1], out sopInstanceUIDKey))
                    {
                        TrashInstance instance = ApiHandler.FindTrashInstance(sopInstanceUIDKey);
                        if (instance == null)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                        // An instance whose RemovedAt year is not 1800 is skipped without error.
                        // Its entry adds nothing to the request, and the loop moves on to the next
                        // id.
                        if (instance.RemovedAt.Value.Year == 1800)
                        {
                            if (!CanViewAll())
                            {
                                Study study = new Study();
                                instance.CopyTo(study);

                                if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                                {
                                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                                }
                            }

                            // The part before the dash picks the scope: the instance alone, every
                            // trashed instance of its series, or every trashed instance of its
                            // study. Any other word yields BadRequest.
                            switch (deco[0].ToLower())
                            {
                                case "instance":
                                    restores.Add(instance);
                                    break;
                                case "series":
                                    restores.AddRange(ApiHandler.FindTrashInstancesFromSeries(instance.SeriesInstanceUID));
                                    break;
                                case "study":
                                    restores.AddRange(ApiHandler.FindTrashInstancesFromStudy(instance.StudyInstanceUID));
                                    break;
                                default:
                                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            }
                        }
                    }
                    else
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }

                // This request may hold an empty instance list, for example when every id was
                // skipped by the year test. It is still passed to ApiHandler.Restore.
                RestoreRequest restore = new RestoreRequest();
                restore.Instances = restores.ToArray();
                restore.Account = SignedId;
                return ApiHandler.Restore(restore);
            });
        }
        #endregion

        #region FindRestoring
        /// <summary>
        /// Looks up a restore status by id. The id is lowered before lookup, so ids differing only
        /// in letter case map to the same status.
        /// </summary>
        [GetAttribute]
        public Task<RestoreStatus> FindRestoring(string id)
        {
            return Run<RestoreStatus>(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                RestoreStatus status = ApiHandler.FindRestoreStatus(id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return status;
            });
        }
        #endregion

        #region Restore
        /// <summary>
        /// Restores trashed instances inline, one ApiHandler.ReturnTrashInstance call at a time. It
        /// accepts the same "all" or "kind-key" ids as RestoreRequest and returns no body.
        /// </summary>
        [PostAttribute]
        public Task Restore(string[] id)
        {
            return Run(async delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (id == null || string.IsNullOrEmpty(id[0]))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                Account signed = GetSignedAccount();

                if (id[0].ToLower() == "all")
                {
                    TrashInstance[] all = ApiHandler.AllTrashInstances();
                    if (all.Length == 0)
                    {
                        // Finding nothing in the trash returns silently here rather than answering
                        // NotFound.
                        return;
                    }

                    List<TrashInstance> instances = new List<TrashInstance>();

                    if (!CanViewAll())
                    {
                        HashSet<string> studyInstanceUIDs = new HashSet<string>();

                        foreach (TrashInstance item in all)
                        {
                            if (studyInstanceUIDs.Contains(item.StudyInstanceUID))
                            {
                                instances.Add(item);
                                continue;
                            }

                            Study study = new Study();
                            item.CopyTo(study);

                            if (ApiHandler.CanSeeStudy(signed, SignedRole, SignedInstitution, study, GuestAccessKey))
                            {
                                instances.Add(item);
                                studyInstanceUIDs.Add(item.StudyInstanceUID);
                            }
                        }
                    }
                    else
                    {
                        instances.AddRange(all);
                    }

                    if (instances.Count == 0)
                    {
                        return;
                    }

                    // The instances are awaited one after another. The first call that reports
                    // false ends the request with InternalServerError, and the instances after it
                    // are not attempted.
                    foreach (TrashInstance instance in instances)
                    {
                        if (!await ApiHandler.ReturnTrashInstance(instance, SignedId))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                        }
                    }
                }
                else
                {
                    string[] deco;
                    for (int i = 0; i < id.Length; ++i)
                    {
                        deco = id[i].Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                        if (deco.Length != 2)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }

                        long sopInstanceUIDKey;
                        if (long.TryParse(deco[1], out sopInstanceUIDKey))
                        {
                            TrashInstance instance = ApiHandler.FindTrashInstance(sopInstanceUIDKey);
                            if (instance == null)
                            {
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            }
                            // As in RestoreRequest, only instances whose RemovedAt year equals
                            // 1800 are acted on; any other entry is skipped. Each id is expanded
                            // and restored before the next id is parsed, so a bad later id fails
                            // only after earlier ids were already processed.
                            if (instance.RemovedAt.Value.Year == 1800)
                            {
                                if (!CanViewAll())
                                {
                                    Study study = new Study();
                                    instance.CopyTo(study);

                                    if (!ApiHandler.CanSeeStudy(signed, SignedRole, SignedInstitution, study, GuestAccessKey))
                                    {
                                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                                    }
                                }

                                List<TrashInstance> instances = new List<TrashInstance>();

                                switch (deco[0].ToLower())
                                {
                                    case "instance":
                                        instances.Add(instance);
                                        break;
                                    case "series":
                                        instances.AddRange(ApiHandler.FindTrashInstancesFromSeries(instance.SeriesInstanceUID));
                                        break;
                                    case "study":
                                        instances.AddRange(ApiHandler.FindTrashInstancesFromStudy(instance.StudyInstanceUID));
                                        break;
                                    default:
                                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                                }

                                // An expansion that found no instances moves on to the next id
                                // instead of failing.
                                if (instances.Count == 0)
                                {
                                    continue;
                                }

                                foreach (TrashInstance item in instances)
                                {
                                    if (!await ApiHandler.ReturnTrashInstance(item, SignedId))
                                    {
                                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }
                }
            });
        }
        #endregion

        #region Delete
        /// <summary>
        /// Permanently removes trashed instances through ApiHandler.EmptyTrashBox. It uses the same
        /// id forms, the same "all" handling and the same visibility rules as Restore.
        /// </summary>
        [DeleteAttribute]
        public Task Delete(string[] id)
        {
            return Run(delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (id == null || string.IsNullOrEmpty(id[0]))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                Account account = GetSignedAccount();

                if (id[0].ToLower() == "all")
                {
                    TrashInstance[] all = ApiHandler.AllTrashInstances();
                    if (all.Length == 0)
                    {
                        return;
                    }

                    List<TrashInstance> instances = new List<TrashInstance>();

                    if (!CanViewAll())
                    {
                        HashSet<string> studyInstanceUIDs = new HashSet<string>();

                        foreach (TrashInstance item in all)
                        {
                            if (studyInstanceUIDs.Contains(item.StudyInstanceUID))
                            {
                                instances.Add(item);
                                continue;
                            }

                            Study study = new Study();
                            item.CopyTo(study);

                            if (ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                            {
                                instances.Add(item);
                                studyInstanceUIDs.Add(item.StudyInstanceUID);
                            }
                        }
                    }
                    else
                    {
                        instances.AddRange(all);
                    }

                    if (instances.Count == 0)
                    {
                        return;
                    }

                    // For "all", the visible instances are passed as a single batch along with the
                    // signed id, and a false result becomes InternalServerError.
                    if (!ApiHandler.EmptyTrashBox(instances.ToArray(), SignedId))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    }
                }
                else
                {
                    string[] deco;
                    for (int i = 0; i < id.Length; ++i)
                    {
                        deco = id[i].Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                        if (deco.Length != 2)
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }

                        long sopInstanceUIDKey;
                        if (long.TryParse(deco[1], out sopInstanceUIDKey))
                        {
                            TrashInstance instance = ApiHandler.FindTrashInstance(sopInstanceUIDKey);
                            if (instance == null)
                            {
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            }
                            if (instance.RemovedAt.Value.Year == 1800)
                            {
                                if (!CanViewAll())
                                {
                                    Study study = new Study();
                                    instance.CopyTo(study);

                                    if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                                    {
                                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                                    }
                                }

                                List<TrashInstance> instances = new List<TrashInstance>();

                                switch (deco[0].ToLower())
                                {
                                    case "instance":
                                        instances.Add(instance);
                                        break;
                                    case "series":
                                        instances.AddRange(ApiHandler.FindTrashInstancesFromSeries(instance.SeriesInstanceUID));
                                        break;
                                    case "study":
                                        instances.AddRange(ApiHandler.FindTrashInstancesFromStudy(instance.StudyInstanceUID));
                                        break;
                                    default:
                                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                                }

                                if (instances.Count == 0)
                                {
                                    continue;
                                }

                                // For listed ids, each id's expansion is emptied as its own batch.
                                // A failure partway through the loop leaves the batches of earlier
                                // ids already processed.
                                if (!ApiHandler.EmptyTrashBox(instances.ToArray(), SignedId))
                                {
                                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                                }
                            }
                        }
                        else
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }
                }
            });
        }
        #endregion

        #region Thumbnail
        /// <summary>
        /// Streams a JPEG thumbnail for one trashed instance, given an id such as "instance-42".
        /// Only the part after the dash is used to find it.
        /// </summary>
        [GetAttribute]
        public Task Thumbnail(string id)
        {
            return Run(async delegate ()
            {
                if (!HasPermission(PermissionNames.CompanyDataManager))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                string[] deco = id.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (deco.Length != 2)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                long sopInstanceUidKey;
                if (long.TryParse(deco[1], out sopInstanceUidKey))
                {
                    TrashInstance ins = ApiHandler.FindTrashInstance(sopInstanceUidKey);
                    if (ins == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    // An instance whose RemovedAt year is not 1800 is refused with BadRequest, as
                    // are missing or invisible instances.
                    if (ins.RemovedAt.Value.Year != 1800)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }

                    if (!CanViewAll())
                    {
                        Study study = new Study();
                        ins.CopyTo(study);

                        Account account = GetSignedAccount();

                        if (!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, study, GuestAccessKey))
                        {
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        }
                    }

                    // The image is rendered into this buffer by GetTrashInstanceImage. The buffer
                    // is disposed on failure, and on success it is handed to WriteStreamToOwin.
                    MemoryStream memory = new MemoryStream();

                    // StartNewSta is given a delegate returning Task<Exception> and yields a task
                    // that wraps it. The first await unwraps the outer task and the second obtains
                    // the inner result, so exception holds whatever the rendering raised, or null.
                    Exception exception = await await ParallelExtensions.StartNewSta<Task<Exception>>(Task.Factory, async delegate ()
                    {
                        Exception ex = null;
                        try
                        {
                            if (!await ApiHandler.GetTrashInstanceImage(SignedId, ins, memory))
                            {
                                throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions are caught inside the delegate and returned as a value,
                            // so failures on that task come back through the awaited result and
                            // are decided on below.
                            ex = e;
                        }
                        return ex;
                    });

                    // A nonzero Position is taken as a sign that bytes were written. The stream is
                    // rewound to 0 so WriteStreamToOwin sends the image from its start.
                    if (memory.Position != 0 && exception == null)
                    {
                        memory.Position = 0;
                        await WriteStreamToOwin(memory, "image/jpeg", "");
                    }
                    else
                    {
                        // When nothing was written or an error was captured, the buffer is
                        // released first. The captured exception is then rethrown, or
                        // InternalServerError is raised if the image was simply empty.
                        memory.Dispose();
                        memory = null;
                        if (exception != null)
                        {
                            throw exception;
                        }
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    }
                }
                else
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
        #endregion
    }
}
