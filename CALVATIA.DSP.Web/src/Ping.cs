/*
 * Handles a signed API request that pings an IP address. The count is validated and clamped before
 * the work is handed to ApiHandler.SendPing inside Run.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class Ping : SignedApiContract
    {
        /// <summary>
        /// 핑을 실행합니다.
        /// </summary>
        /// <param name="ipAddress">IP 주소</param>
        /// <param name="count">실행 횟수 (요청하지 않는 경우 기본 1회)</param>
        /// <returns></returns>
        [Post]
        public Task<PingResult> Send(string ipAddress, int? count) => Run(() =>
        {
            if (string.IsNullOrEmpty(ipAddress)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            if (count.HasValue && count.Value < 0) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            // Together with the previous check, this limits an explicit count to the range 0 to
            // 10.
            if (count.HasValue && count.Value > 10) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            // A missing count or a count of 0 becomes 1, so at least one ping is always sent. For
            // example, count null gives Max(0, 1) = 1, and count 5 gives 5.
            return ApiHandler.SendPing(ipAddress, Math.Max(count ?? 0, 1));
        });
    }
}
