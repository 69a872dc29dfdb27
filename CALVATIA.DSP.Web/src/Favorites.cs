using CALVATIA.DSP.Entities;
using LightNode.Server;
using System.Net;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// 사용자 북마크 서비스
    /// </summary>
    public class Favorites : SignedApiContract
    {
        /// <summary>
        /// 의료영상 뷰 북마크를 찾습니다.
        /// </summary>
        /// <param name="no">의료영상 뷰 북마크 Identity</param>
        /// <param name="orderby">정렬기준</param>
        /// <returns>의료영상 뷰 북마크</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Favorite> Find(int no, string[] orderby)
        {
            return Run(() =>
            {
                if (no < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var favorite = ApiHandler.FindFavorite(no);

                if (favorite == null || favorite.Account.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return favorite;
            });
        }
    }
}
