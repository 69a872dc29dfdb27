using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Monitors
    /// </summary>
    public class Monitors : ApiContractBase
    {
        /// <summary>
        /// 연결시 사용할 Key
        /// </summary>
        protected override string GetConnectionKey() { return ""; }

        /// <summary>
        /// Monitor를 찾음
        /// </summary>
        [GetAttribute]
        public Task<Monitor> Find(string id)
        {
            // An empty or null ID is rejected with 400. An ID with no stored monitor gives 404.
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                Monitor mon = ApiHandler.FindMonitor(id);
                if (mon != null)
                    return mon;

                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        /// <summary>
        /// Monitor를 갱신함
        /// </summary>
        /// <param name="id">검색할 값</param>
        /// <param name="value">갱신할 값</param>
        /// <param name="name">모니터의 이름</param>
        [PutAttribute]
        public Task Update(string id, string value, string name)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // This behaves as an upsert: an unknown ID creates a new monitor instead of
                // failing.
                Monitor newmon = ApiHandler.FindMonitor(id);
                // If the value matches and the name is absent or unchanged, nothing is written and
                // the call succeeds.
                if (newmon == null)
                    newmon = new Monitor(id);
                else if (newmon.Value == value && (name == null || newmon.Name == name))
                    return;

                // A null value or name keeps the stored field as it is.
                if (value != null)
                    newmon.Value = value;
                if (name != null)
                    newmon.Name = name;
                if (!ApiHandler.UpsertMonitor(newmon))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }
    }
}
