/*
 * 기관에 관한 기능을 제공하는 API
 * 
 * 작성 : 2018-06-30
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;


namespace CALVATIA.DSP.Web
{
    public class Institutions : SignedApiContract
    {
        // 한개 기관 정보 읽기
        [GetAttribute]
        public Task<Institution> Find(int no)
        {
            return Run(() =>
            {
                if (no == 0 && IsGuest) return EmptyInstitution; // 게스트가 0번 기관 요청시 비어있는 데이터 리턴
                
                if (no < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // no가 0 이하면 BadRequest(400) 에러 리턴
                
                Institution item = ApiHandler.FindInstitution(no);
                if (item == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 기관이 없으면 NotFound(404) 에러 리턴

                return item;
            });
        }

        // 문서 아이디로 기관이름 읽기
        [GetAttribute]
        
        public Task<string> NameFromDocument(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 아이디 없으면 BadRequest(400) 에러 리턴
                
                Guid gid = Guid.Empty;

                if (!Guid.TryParse(id, out gid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 아이디 형식이 맞지 않으면 BadRequest(400) 에러 리턴

                Document d = ApiHandler.FindDocument(gid);
                if (d == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 해당 아이디에 해당하는 정보 없으면 BadRequest(400) 에러 리턴

                string aid = d.Account;
                Account a = ApiHandler.FindAccount(aid);

                if (a == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 사용자 아이디에 해당하는 정보 없으면 BadRequest(400) 에러 리턴

                Role r = ApiHandler.FindRole(a.Authority);

                if (r == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 권한에 해당하는 정보 없으면 BadRequest(400) 에러 리턴

                Institution i = ApiHandler.FindInstitution(r.Institution);
                if (i == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 기관에 해당하는 정보 없으면 BadRequest(400) 에러 리턴

                return i.Name;
            });
        }

        // 검색
        [GetAttribute]
        public Task<CALVATIA.ServiceModel.SearchedItems<Institution>> Search(int offset, int limit, string logo, string mail, int? no, string tel, string fax, string address, string url, string name, string[] orderby)
        {
            return Run(() =>
            {
                System.Collections.Generic.List<ServiceModel.QueryBase> query = new System.Collections.Generic.List<ServiceModel.QueryBase>();

                query.AddIfNotNull(QueryCreator.Create("No", no));
                query.AddIfNotNull(QueryCreator.Create("Name", name));
                query.AddIfNotNull(QueryCreator.Create("Phone", tel));
                query.AddIfNotNull(QueryCreator.Create("Fax", fax));
                query.AddIfNotNull(QueryCreator.Create("Email", mail));
                query.AddIfNotNull(QueryCreator.Create("Website", url));
                query.AddIfNotNull(QueryCreator.Create("Logo", logo));
                query.AddIfNotNull(QueryCreator.Create("Address", address));

                return ApiHandler.SearchInstitutions(offset, limit, new ServiceModel.AndQuery(query.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        // 전체 기관 정보 읽기
        [GetAttribute]
        public Task<Institution[]> All(string[] orderby)
        {
            return Run(() =>
            {
                return IsGuest ? new Institution[] { EmptyInstitution } : ApiHandler.AllInstitutions(QueryCreator.CreateOrderBy(orderby));
            }, true);
        }

        // 새 기관 추가
        [PostAttribute]
        public Task<Institution> Create(string email, string phone, string fax, string address, string website, string name, string targets)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.System)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized); // 권한이 없으면 Unauthorized(401) 에러 리턴

                if (string.IsNullOrEmpty(name)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 이름 정보 없으면 BadRequest(400) 에러 리턴

                if (ApiHandler.FindInstitutionByName(name) != null) throw new ReturnStatusCodeException(HttpStatusCode.Conflict); // 이름 정보 중복되면 Confilct(409) 에러 리턴

                Institution item = new Institution();

                item.Name = name;
                if (email != null) item.Email = email;
                if (phone != null) item.Phone = phone;
                if (fax != null) item.Fax = fax;
                if (address != null) item.Address = address;
                if (website != null) item.Website = website;

                if (targets != null)
                {
                    if (targets == "")
                        item.Targets = new Targets();
                    else
                        item.Targets = Jil.JSON.Deserialize<Targets>(targets);
                }

                int newNo = ApiHandler.AddInstitution(item);

                // 기관이 생성되지 않았으면 InternalServerError(500) 에러 리턴
                if (newNo < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindInstitution(newNo);
            });
        }

        // 기관 정보 수정
        [PatchAttribute]
        public Task Update(int? no, string email, string phone, string fax, string address, string website, string name, string targets)
        {
            return Run(() =>
            {

                if (!HasPermission(PermissionNames.System)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized); // 권한이 없으면 Unauthorized(401) 에러 리턴

                if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // no 정보 없으면 BadRequest(400) 에러 리턴

                Institution item = ApiHandler.FindInstitution(no.Value);
                if (item == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 기관 정보 없으면 NotFound(404) 에러 리턴


                if (name != null)
                {
                    if (name == "")
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 빈 이름 증보 입력시 BadRequest(400) 에러 리턴

                    item.Name = name;

                    Institution duplicationName = ApiHandler.FindInstitutionByName(name);
                    if (duplicationName != null && duplicationName.No != item.No)
                        throw new ReturnStatusCodeException(HttpStatusCode.Conflict); // 이름 중복되면 Conflict(409) 에러 리턴
                }
                if (email != null) item.Email = email;
                if (phone != null) item.Phone = phone;
                if (fax != null) item.Fax = fax;
                if (address != null) item.Address = address;
                if (website != null) item.Website = website;

                // 1번 기관은 대상 정보 변경 불가
                if (targets != null && no.Value != 1)
                {
                    if (targets == "")
                        item.Targets = new Targets();
                    else
                        item.Targets = Jil.JSON.Deserialize<Targets>(targets);
                }

                if (!ApiHandler.UpdateInstitution(item))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 업데이트 실패 가능성은 여러가지가 있으므로 BadRequest(400) 에러 리턴
                                
            });
        }

        // 기관 삭제
        [DeleteAttribute]
        public Task Delete(int? no)
        {
            return Run(() =>
            {

                if (!HasPermission(PermissionNames.System)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized); // 권한이 없으면 Unauthorized(401) 에러 리턴

                if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // no 정보 없으면 BadRequest(400) 에러 리턴

                Institution item = ApiHandler.FindInstitution(no.Value);
                if (item == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound); // 정보 없으면 NotFound(404) 에러 리턴

                if (!ApiHandler.DeleteInstitution(no.Value))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 삭제 실패 가능성은 여러가지가 있으므로 BadRequest(400) 에러 리턴

            });
        }

        // 이미지 업로드
        [PostAttribute]
        public Task UploadImageFile()
        {
            return Run(async () =>
            {
                if (!HasPermission(PermissionNames.System)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized); // 권한이 없으면 Unauthorized(401) 에러 리턴

                System.Collections.Generic.IDictionary<string, string[]> Headers = Environment["owin.RequestHeaders"] as System.Collections.Generic.IDictionary<string, string[]>;

                if (Headers["Content-Type"] == null ||
                    Headers["Content-Type"].Length == 0 ||
                    !Headers["Content-Type"][0].ToLower().Contains("multipart/form-data")
                    )
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // multipart/form-data형식이 아니면 BadRequest(400) 에러 리턴

                Stream BodyStream = Environment["owin.RequestBody"] as Stream;
                if (BodyStream == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 데이터가 없으면 BadRequest(400) 에러 리턴

                if (BodyStream.CanSeek)
                    BodyStream.Position = 0;

                StreamContent StreamContent = new StreamContent(BodyStream);
                string TempFolder = Path.Combine(ApiHandler.GetAccountTempFolder(SignedId), "Logo");
                TempFolder.CreateDirectoryIfNotExists();

                StreamContent.Headers.Add("Content-Type", Headers["Content-Type"][0]);
                MultipartFormDataStreamProvider StreamProvider = new MultipartFormDataStreamProvider(TempFolder);
                StreamProvider = await StreamContent.ReadAsMultipartAsync(StreamProvider);
                
                string InstitutionAsString = StreamProvider.FormData["Institution"];
                if (string.IsNullOrEmpty(InstitutionAsString))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 유형이 없으면 BadRequest(400) 에러 리턴

                int Institution;
                if (!int.TryParse(InstitutionAsString, out Institution) || Institution < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 유형이 1보다 작으면 BadRequest(400) 에러 리턴

                if (ApiHandler.FindInstitution(Institution) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 없는 기관이면 BadRequest(400) 에러 리턴

                string Name = StreamProvider.FormData["Name"];
                
                if (string.IsNullOrEmpty(Name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 이름이 없으면 BadRequest(400) 에러 리턴

                if (!IsPlainFileName(Name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 이름에 경로 문자가 있으면 BadRequest(400) 에러 리턴

                if (StreamProvider.FileData.Count != 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 파일 수가 1개가 아니면 BadRequest(400) 에러 리턴

                string TempFilePath = StreamProvider.FileData[0].LocalFileName;
                string FileFormat = ApiHandler.GetImageFileFormat(TempFilePath);

                if (string.IsNullOrEmpty(FileFormat))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 파일 형식을 알 수 없으면 BadRequest(400) 에러 리턴

                Name = "i_" + Institution + "_" + Name + "." + FileFormat;

                if (!ApiHandler.SetStaticImageFilePath(TempFilePath, Name))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);  // 파일 정보 저장에 실패하면 InternalServerError(500) 에러 리턴
                
            });
        }

        // 이미지 다운로드
        [GetAttribute]
        public Task DownloadImageFile(int? institution, string name)
        {
            return Run(async () =>
            {   
                if (!institution.HasValue || institution < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);  // 기관 정보 없거나 1보다 작으면 BadRequest(400) 에러 리턴

                if (ApiHandler.FindInstitution(institution.Value) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 없는 기관이면 BadRequest(400) 에러 리턴

                if (!IsPlainFileName(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 이름에 경로 문자가 있으면 BadRequest(400) 에러 리턴

                string FileName = "i_" + institution.Value + "_" + name;

                string FilePath = ApiHandler.GetStaticImageFilePath(FileName);
                if (string.IsNullOrEmpty(FilePath))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);  // 파일이 없으면 NotFound(404) 에러 리턴

                string Type = Path.GetExtension(FilePath).TrimStart(new char[] { '.' }).ToLower().Replace("jpg", "jpeg").Replace("tif", "tiff");
                MemoryStream Stream = new MemoryStream(File.ReadAllBytes(FilePath));

                await WriteStreamToOwin(Stream, "image/" + Type);
            }, false, true);
        }

        // 이미지 삭제
        [DeleteAttribute]
        public Task DeleteImageFile(int? institution, string name)
        {
            return Run(() =>
            {
                if (!HasPermission(PermissionNames.System)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized); // 권한이 없으면 Unauthorized(401) 에러 리턴

                if (!institution.HasValue || institution < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);  // 기관 정보 없거나 1보다 작으면 BadRequest(400) 에러 리턴

                if (ApiHandler.FindInstitution(institution.Value) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 없는 기관이면 BadRequest(400) 에러 리턴

                if (!IsPlainFileName(name))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest); // 이름에 경로 문자가 있으면 BadRequest(400) 에러 리턴

                string FileName = "i_" + institution.Value + "_" + name;

                string FilePath = ApiHandler.GetStaticImageFilePath(FileName);
                if (string.IsNullOrEmpty(FilePath))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);  // 파일이 없으면 NotFound(404) 에러 리턴

                try
                {
                    File.Delete(FilePath);
                }
                catch(Exception e)
                {
                    Error("Failed to delete image file. " + FilePath, e);
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);  // 파일 삭제에 실패하면 InternalServerError(500) 에러 리턴
                }
            });
        }

        // 파일 이름에 경로 구분자나 사용할 수 없는 문자가 없는지 확인
        private static bool IsPlainFileName(string name)
        {
            return name == null || name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
