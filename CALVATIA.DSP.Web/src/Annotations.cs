using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Net;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// 사용자 그림 서비스
    /// </summary>
    public class Annotations : SignedApiContract
    {   
        /// <summary>
        /// 의료영상 뷰 그림을 찾습니다.
        /// </summary>
        /// <param name="no">의료영상 뷰 그림 Identity</param>
        /// <param name="orderby">정렬기준</param>
        /// <returns>의료영상 뷰 그림</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Annotation> Find(int no, string[] orderby)
        {
            // Identities start at 1, so zero or a negative number answers 404 without a lookup.
            return Run(() =>
            {
                if (no < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                var annotation = ApiHandler.FindAnnotation(no);

                if (annotation == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                return annotation;
            });
        }

        /// <summary>
        /// StudyInstanceUID를 이용해 해당 사용자의 의료영상 뷰 그림을 찾습니다.
        /// </summary>
        /// <param name="uid">StudyInstanceUID</param>
        /// <returns>의료영상 뷰 그림 배열</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Annotation[]> FromStudy(string uid, string[] orderby)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                return ApiHandler.FindAnnotationsFromStudy(uid, QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// SeriesInstanceUID를 이용해 해당 사용자의 의료영상 뷰 그림을 찾습니다.
        /// </summary>
        /// <param name="uid">SeriesInstanceUID</param>
        /// <returns>의료영상 뷰 그림 배열</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Annotation[]> FromSeries(string uid, string[] orderby)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                return ApiHandler.FindAnnotationsFromSeries(uid, QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// SOPInstanceUID를 이용해 해당 사용자의 의료영상 뷰 그림을 찾습니다.
        /// </summary>
        /// <param name="uid">SOPInstanceUID</param>
        /// <returns>의료영상 뷰 그림 배열</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Annotation[]> FromInstance(string uid, string[] orderby)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                return ApiHandler.FindAnnotationsFromInstance(uid, QueryCreator.CreateOrderBy(orderby));
            });
        }
        
        /// <summary>
        /// 환자번호(PatientID)를 이용해 환자의 의료영상 뷰 그림을 찾습니다.
        /// </summary>
        /// <param name="id">환자번호(PatientID)</param>
        /// <returns>의료영상 뷰 그림 배열</returns>
        [GetAttribute]
        public System.Threading.Tasks.Task<Annotation[]> FromPatient(string id, string[] orderby)
        {
            return Run(() =>
            {
                // Only null is rejected here, not empty, which matches Create accepting an empty
                // patient ID.
                if (id == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                return ApiHandler.FindAnnotationsFromPatient(id, QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// 의료영상 뷰 그림을 생성합니다.
        /// </summary>
        /// <param name="viewid">뷰 ID</param>
        /// <param name="patientid">Study의 PatientID</param>
        /// <param name="studyinstanceuid">StudyInstanceUID</param>
        /// <param name="seriesinstanceuid">SeriesInstanceUID</param>
        /// <param name="sopinstanceuid">SOPInstanceUID</param>
        /// <param name="data">화면 데이터</param>
        /// <returns>생성된 의료영상 뷰 그림</returns>
        [PostAttribute]
        public System.Threading.Tasks.Task<Annotation> Create(string viewid, string patientid, string studyinstanceuid, string seriesinstanceuid, string sopinstanceuid, string data)
        {
            return Run(() =>
            {
                // Permission is checked before any argument, so a caller without ViewMedicalImages
                // gets 401 whatever it sends.
                if (!HasPermission(PermissionNames.ViewMedicalImages))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                else if (patientid == null || string.IsNullOrEmpty(viewid) || string.IsNullOrEmpty(studyinstanceuid) || string.IsNullOrEmpty(seriesinstanceuid) || string.IsNullOrEmpty(sopinstanceuid) || string.IsNullOrEmpty(data))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var annotation = new Annotation();
                annotation.Data = data;
                annotation.ViewID = viewid;
                annotation.PatientID = patientid;
                annotation.StudyInstanceUID = studyinstanceuid;
                annotation.SeriesInstanceUID = seriesinstanceuid;
                annotation.SOPInstanceUID = sopinstanceuid;

                // The writer always comes from the signed account, never from the request, and
                // later ownership checks compare against it.
                var account = GetSignedAccount();
                annotation.Writer = account.Id;

                var no = ApiHandler.AddAnnotation(annotation);

                // AddAnnotation reports the new identity, and anything below 1 is taken as a
                // failed insert.
                if (no < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }

                // The stored record is read back so the response carries what was saved.
                return ApiHandler.FindAnnotation(no);
            });
        }

        /// <summary>
        /// 의료영상 뷰 그림을 재생성합니다.
        /// </summary>
        /// <param name="no">최초 생성된 의료영상 뷰 그림</param>
        /// <param name="viewid">뷰 ID</param>
        /// <param name="data">화면 데이터</param>
        /// <returns>재생성된 의료영상 뷰 그림</returns>
        [PutAttribute]
        public System.Threading.Tasks.Task<Annotation> Edit(int? no, string viewid, string data)
        {
            // Unlike Update and Delete, this checks neither the writer nor the view ID, and the
            // caller becomes the writer of the result.
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ViewMedicalImages))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                else if (no == null || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (string.IsNullOrEmpty(data))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (string.IsNullOrEmpty(viewid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var annotation = ApiHandler.FindAnnotation(no.Value);

                if (annotation == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }

                annotation.Data = data;
                annotation.ViewID = viewid;
                var account = GetSignedAccount();
                annotation.Writer = account.Id;

                // The identity returned here can differ from the one passed in, and the response
                // is read from that returned identity, not from no.
                var nid = ApiHandler.EditAnnotation(annotation);

                if (nid < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                }

                return ApiHandler.FindAnnotation(nid);
            });
        }

        /// <summary>
        /// 의료영상 뷰 그림을 업데이트합니다.
        /// </summary>
        /// <param name="no">의료영상 뷰 그림 Identity</param>
        /// <param name="viewid">뷰 ID</param>
        /// <param name="data">화면 데이터</param>
        [PatchAttribute]
        public System.Threading.Tasks.Task Update(int? no, string viewid, string data)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ViewMedicalImages))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                else if (no == null || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (string.IsNullOrEmpty(data))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (string.IsNullOrEmpty(viewid))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var annotation = ApiHandler.FindAnnotation(no.Value);

                if (annotation == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                else if (annotation.ViewID.ToLower() != viewid.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                else if (annotation.Writer.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // Only Data changes; the view ID was required to match and the writer is kept.
                annotation.Data = data;

                if (!ApiHandler.UpdateAnnotation(annotation))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }

        /// <summary>
        /// 의료영상 뷰 그림을 삭제합니다.
        /// </summary>
        /// <param name="no">화면 그림 Identity</param>
        [DeleteAttribute]
        public System.Threading.Tasks.Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.ViewMedicalImages))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                else if (no == null || no.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                var annotation = ApiHandler.FindAnnotation(no.Value);

                if (annotation == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                else if (annotation.DeletedAt.HasValue)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                }
                else if (annotation.Writer.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                if (!ApiHandler.DeleteAnnotation(no.Value))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
    }
}
