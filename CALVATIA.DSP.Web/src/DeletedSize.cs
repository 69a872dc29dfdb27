/*
 * Serves one GET endpoint that returns statistics on deleted size for a date range, for callers
 * with the WatchStatistics permission. The unit and sum options are optional and are parsed
 * case-insensitively into ChronoUnit and SumOption, defaulting to each enum's zero value. At least
 * one of the two dates is required. A 10-character date is reduced to 8 characters, and a missing
 * side is passed to ApiHandler as an empty string.
 */
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Threading.Tasks;
using System.Net;

namespace CALVATIA.DSP.Web {
  public class DeletedSize : SignedApiContract {
    #region REST
    [Get]
    public async Task<StatisticalData[]> Statistics(string startDate, string endDate, string unit, string sum) => await Run(() => {
      if(!this.HasPermission(Entities.PermissionNames.WatchStatistics)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
      // Enum.TryParse also accepts numeric strings, so a value like "1" is taken as the member
      // with that number.
      ChronoUnit u = 0;
      if(!String.IsNullOrEmpty(unit)) {
        ChronoUnit tu;
        if(Enum.TryParse(unit, true, out tu)) u = tu;
        else throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      SumOption s = 0;
      if(!String.IsNullOrEmpty(sum)) {
        SumOption ts;
        if(Enum.TryParse(sum, true, out ts)) s = ts;
        else throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      }
      if(!String.IsNullOrEmpty(startDate) && String.IsNullOrEmpty(endDate)) {
        string sd = startDate;
        // Any 10-character input is sliced at positions 0–3, 5–6 and 8–9, so "YYYY-MM-DD" becomes
        // "YYYYMMDD"; the separators themselves are not checked.
        if(startDate.Length == 10) {
          sd = sd.Substring(0, 4) + sd.Substring(5, 2) + sd.Substring(8, 2);
        }
        // An 8-character date passes through unchanged, and any other length is rejected.
        if(sd.Length != 8) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        var res = ApiHandler.GetStatisticalDeletedSize(sd, "", u, s);
        // A null result from the handler is reported as BadRequest rather than as an empty list.
        if(res == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        return res;
      } else if(String.IsNullOrEmpty(startDate) && !String.IsNullOrEmpty(endDate)) {
        string ed = endDate;
        if(endDate.Length == 10) {
          ed = ed.Substring(0, 4) + ed.Substring(5, 2) + ed.Substring(8, 2);
        }
        if(ed.Length != 8) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        var res = ApiHandler.GetStatisticalDeletedSize("", ed, u, s);
        if(res == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        return res;
      } else if(!String.IsNullOrEmpty(startDate) && !String.IsNullOrEmpty(endDate)) {
        string ed = endDate;
        if(endDate.Length == 10) {
          ed = ed.Substring(0, 4) + ed.Substring(5, 2) + ed.Substring(8, 2);
        }
        string sd = startDate;
        if(startDate.Length == 10) {
          sd = sd.Substring(0, 4) + sd.Substring(5, 2) + sd.Substring(8, 2);
        }
        if(sd.Length != 8 || ed.Length != 8) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        var res = ApiHandler.GetStatisticalDeletedSize(sd, ed, u, s);
        if(res == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
        return res;
      } else throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
    });
    #endregion
  }
}
