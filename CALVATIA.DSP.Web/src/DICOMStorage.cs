/*
 * Exposes HTTP GET, POST and DELETE actions, via the LightNode attributes, for looking up,
 * starting and cancelling the sending of stored DICOM instances to a remote application entity.
 * Each action runs inside Run and checks the DataBaseQueryRetrieve permission first, then its
 * input. Every failure is reported by throwing ReturnStatusCodeException with an HTTP status code.
 * Request checks the destination, turns study, series and instance identifiers into Instance
 * objects through ApiHandler, and removes duplicates with InstanceCompare. It then passes them to
 * ApiHandler.Storage with a SendSetting and a list of column names.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class DICOMStorage : SignedApiContract
    {
        /// <summary>
        /// Maps lowercase request keys to the column names passed to ApiHandler.Storage. Caller
        /// values are lowercased before lookup, so "PatientName" and "patientname" both select
        /// "PatientName".
        /// </summary>
        private static readonly Dictionary<string, string> AnonymizeColumns = new Dictionary<string, string>()
        {
            { "patientid","PatientID" },
            { "patientname","PatientName" },
            { "patientbirthdate","PatientBirthDate" },
            { "patientage","PatientAge" },
            { "patientsex","PatientSex" },
            { "accessionnumber","AccessionNumber" },
            { "studyid","StudyID" },
            { "studydescription","StudyDescription" },
            { "overlay","Overlay" },
        };

        [GetAttribute]
        public Task<StorageStatus> Find(string id)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.DataBaseQueryRetrieve))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The id is lowercased before the lookup, so callers may send it in any case.
                var status = ApiHandler.FindStorageStatus(id.ToLower());

                if (status == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return status;
            });
        }

        [PostAttribute]
        public Task<StorageStatus> Request(
            string[] studies, string[] series, string[] instances,
            string calledAETitle, string ipAddress, string callingAETitle, int? port,
            string[] column, bool? anonymize)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.DataBaseQueryRetrieve))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // At least one of the three arrays must be given. Any that are null become empty
                // so the three loops below can run without null checks.
                if (studies == null && series == null && instances == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                studies = studies ?? new string[0];
                series = series ?? new string[0];
                instances = instances ?? new string[0];

                if (string.IsNullOrEmpty(calledAETitle) || string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(callingAETitle))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // CompareTo(0) returns less than 1 for zero and negatives: port 0 gives 0 and is
                // rejected, port 104 gives 1 and passes. No upper bound is checked.
                if (!port.HasValue || port.Value.CompareTo(0) < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // ae is only an out target. Both titles must parse, but the parsed values are
                // discarded.
                ApplicationEntity ae;
                if (!ApplicationEntity.TryParse(calledAETitle, out ae))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (!ApplicationEntity.TryParse(callingAETitle, out ae))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var ips = ipAddress.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (ips.Length != 4)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                uint num = 0;
                foreach (var item in ips)
                {
                    if (item.Length > 3)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (!uint.TryParse(item, out num))
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    if (num.CompareTo(255) > 0)
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var instanceList = new List<Instance>();

                // Any single identifier that resolves to nothing fails the whole request with
                // NotFound, even if the others resolve.
                foreach (var item in studies)
                {
                    var instls = ApiHandler.FindInstancesFromStudy(item);
                    if (instls.Length == 0)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    instanceList.AddRange(instls);
                }
                foreach (var item in series)
                {
                    var instls = ApiHandler.FindInstancesFromSeries(item);
                    if (instls.Length == 0)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    instanceList.AddRange(instls);
                }
                foreach (var item in instances)
                {
                    var ins = ApiHandler.FindInstance(item);
                    if (ins == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    instanceList.Add(ins);
                }

                // Reached when every supplied array is empty, for example studies given as an
                // empty array and the others null.
                if (instanceList.Count == 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // One instance can arrive through its study, its series and its own id. Distinct
                // with InstanceCompare keeps the first occurrence per SOPInstanceUID.
                var insArr = instanceList.Distinct(new InstanceCompare()).ToArray();
                var set = new SendSetting();
                set.Account = SignedId;
                set.CalledAETitle = calledAETitle;
                set.CallingAETitle = callingAETitle;
                set.Port = port.Value;
                set.IPAddress = ipAddress;
                var columns = new List<string>();
                // When anonymize is true, all nine columns are used and column is ignored.
                // Otherwise only recognised names from column are kept; unknown names are skipped
                // silently, and repeated names are added again.
                if (anonymize.HasValue && anonymize.Value)
                    columns.AddRange(AnonymizeColumns.Values.ToArray());
                else if (column != null && column.Length != 0)
                {
                    foreach (var item in column)
                    {
                        if (!string.IsNullOrEmpty(item) && AnonymizeColumns.ContainsKey(item.ToLower()))
                            columns.Add(AnonymizeColumns[item.ToLower()]);
                    }
                }

                return ApiHandler.Storage(insArr, set, columns.ToArray());
            });
        }

        [DeleteAttribute]
        public Task Cancel(string id)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.DataBaseQueryRetrieve))
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Existence is checked with the lowercased id, but CancelStorage receives the id
                // as given. A false result from it becomes BadRequest.
                if (ApiHandler.FindStorageStatus(id.ToLower()) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                if (!ApiHandler.CancelStorage(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }

    /// <summary>
    /// Treats instances as equal when their SOPInstanceUID strings match, whatever else differs.
    /// Two nulls are equal, and null hashes to 0.
    /// </summary>
    internal class InstanceCompare : IEqualityComparer<Instance>
    {
        public bool Equals(Instance x, Instance y)
        {
            if (x == null && y == null) return true;
            else if (x == null || y == null) return false;
            return x.SOPInstanceUID == y.SOPInstanceUID;
        }
        public int GetHashCode(Instance obj)
        {
            if (obj == null)
                return 0;
            else
                return obj.SOPInstanceUID.GetHashCode();
        }
    }
}
