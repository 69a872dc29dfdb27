/*
 * Serves the teleradiology assignment endpoints: reading one assignment, the active one for an
 * order, or all of an order's assignments, plus creating one, appending comments and unassigning.
 * Each action passes its body to Run and raises a ReturnStatusCodeException carrying the HTTP
 * status for every failure. Every action first answers 404 when teleradiology is off. It then
 * compares the caller role's Teleradiology value, lowercased, with "company" or "radiologist" and
 * answers 401 on a mismatch. An assignment counts as active while UnassignedAt is unset, a rule
 * Create, Update, Delete and FromOrder all check.
 */
namespace CALVATIA.DSP.Web
{
    using LightNode.Server;
    using CALVATIA.DSP.Entities;
    using CALVATIA.ServiceModel;
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;

    /// <summary>
    /// All data access goes through ApiHandler, and the caller's identity comes from SignedId and
    /// SignedRole of the base contract.
    /// </summary>
    public class Assignments : SignedApiContract
    {
        /// <summary>
        /// Company and radiologist callers may both read an assignment. A radiologist whose id does
        /// not match AssignedTo gets 404, the same answer as for a missing assignment.
        /// </summary>
        [GetAttribute]
        public Task<Assignment> Find(int no)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                // Both sides are lowercased, so a role value of "Company" or "RADIOLOGIST" passes.
                // An institution role gets 401 here.
                if (teleradiology.ToLower() != "company" && teleradiology.ToLower() != "radiologist") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 파라미터 체크
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 데이터 가져오기
                Assignment assignment = ApiHandler.FindAssignment(no);
                // Unassigned assignments are still returned here; only the radiologist ownership
                // check below can hide one.
                if (assignment == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 권한에 대한 검증
                if (teleradiology.ToLower() == "radiologist" && assignment.AssignedTo.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 결과
                return assignment;
            });
        }

        /// <summary>
        /// Looks up the active assignment of the order with the given number. Restricted to
        /// company callers.
        /// </summary>
        [GetAttribute]
        public Task<Assignment> FromOrder(int no)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (teleradiology.ToLower() != "company") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 파라미터 체크
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 데이터 가져오기
                Assignment assignment = ApiHandler.FindAssignmentsFromOrder(no).FirstOrDefault(a => !a.UnassignedAt.HasValue);
                // FirstOrDefault takes the first assignment whose UnassignedAt is unset. If an
                // order has only unassigned assignments, or none, the result is null and 404
                // follows.
                if (assignment == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 결과
                return assignment;
            });
        }

        /// <summary>
        /// Returns every assignment of the order, active and unassigned alike, to company callers.
        /// An order number below 1 gives 400 here, where Find and FromOrder give 404.
        /// </summary>
        [GetAttribute]
        public Task<Assignment[]> All(int order)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (teleradiology.ToLower() != "company") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 파라미터 체크
                if (order < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 결과
                return ApiHandler.FindAssignmentsFromOrder(order);
            });
        }

        /// <summary>
        /// Checks run in this order: company role, UpdateAssignment permission, a non-empty
        /// assignee, an existing order, an assignee whose role is radiologist, and no active
        /// assignment on the order. Only then is the record built and stored.
        /// </summary>
        [PostAttribute]
        public Task<Assignment> Create(string comments, int? order, string expiresat, string assign)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (teleradiology.ToLower() != "company") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 해당 기관에 대한 읽기소견 생성 확인
                if (!HasPermission(PermissionNames.UpdateAssignment)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 검사에 대한 필수 확인
                if (string.IsNullOrEmpty(assign)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 파라미터 확인
                if (!order.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // A missing order number is a 400. A number that names no order is a 404.
                Order orderInfo = ApiHandler.FindOrder(order.Value);
                if (orderInfo == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 할당될 계정에 대한 확인
                Account assignAccount = ApiHandler.FindAccount(assign);
                if (assignAccount == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // The assignee's role is reached through the account's Authority. Any assignee
                // whose role is not radiologist, such as a company or institution account, is
                // rejected with 400.
                Role assignRole = ApiHandler.FindRole(assignAccount.Authority);
                if (assignRole == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (string.IsNullOrEmpty(assignRole.Teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (assignRole.Teleradiology.ToLower() != "radiologist") throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 할당에 대한 확인. 할당이 활성화 되어있는 상태에서는 새로운 할당을 생성할 수 없음
                foreach (Assignment assignmentInfo in ApiHandler.FindAssignmentsFromOrder(order.Value).ToArray())
                {
                    // One still-active assignment is enough for 409. The current assignee has to
                    // be unassigned through Delete before a new one can be created.
                    if (!assignmentInfo.UnassignedAt.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                }

                // 준비
                Assignment assignment = new Entities.Assignment();
                // The number is copied from the loaded order rather than from the parameter, after
                // the existence check above.
                assignment.Order = orderInfo.No;

                // 관리 정보
                if (comments != null) assignment.Comments = comments;

                // 대상 계정
                assignment.AssignedTo = assign;

                // 마감시간 확인
                if (!string.IsNullOrEmpty(expiresat))
                {
                    DateTime expiresAtForSql;
                    // DateTime.TryParse uses the current culture, and the parsed value is then
                    // passed through ToKindUtc. Text that does not parse ends the request with 400
                    // and stores nothing.
                    if (DateTime.TryParse(expiresat, out expiresAtForSql))
                    {
                        assignment.ExpiresAt = expiresAtForSql.ToKindUtc();
                    }
                    else
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }
                else if (expiresat == "")
                {
                    assignment.ExpiresAt = DateTime.Parse("9999/12/31 23:59:59").ToKindUtc();
                }

                // 할당한 사람
                assignment.Account = SignedId;

                // 할당
                int no = ApiHandler.AddAssignment(assignment);
                // AddAssignment's returned number is treated as the new key; anything below 1
                // becomes 500. The result is read back with FindAssignment, so the response shows
                // the stored record.
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // 결과
                return ApiHandler.FindAssignment(no);
            });
        }

        /// <summary>
        /// Only Comments can change, and only by appending: existing "first" plus new "second"
        /// becomes "first", a newline, then "second". Existence and the active state are checked
        /// before the permission. An empty comment gives 400, and so does a false result from
        /// UpdateAssignment.
        /// </summary>
        [PatchAttribute]
        public Task Update(int? no, string comments)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (teleradiology.ToLower() != "company") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 파라미터 체크
                if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 해당 정보 불러오기
                Assignment assignment = ApiHandler.FindAssignment(no.Value);
                // An unassigned assignment gives 400 below, while the same state in Delete gives
                // 409.
                if (assignment == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 할당 취소된 할당은 수정할 수 없음
                if (assignment.UnassignedAt.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 해당 기관에 대한 읽기소견 관리 정보 확인 확인
                if (!HasPermission(PermissionNames.UpdateAssignment)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 값 체크
                if (string.IsNullOrEmpty(comments)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 기존 값 추가
                assignment.Comments = assignment.Comments + System.Environment.NewLine + comments;

                // 실행
                if (!ApiHandler.UpdateAssignment(assignment)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }

        /// <summary>
        /// Unassigns rather than removing: the record gets UnassignedBy set to the caller and is
        /// handed to DeleteAssignment. A radiologist may unassign only their own assignment. A
        /// company caller needs UpdateAssignment.
        /// </summary>
        [DeleteAttribute]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (teleradiology.ToLower() != "company" && teleradiology.ToLower() != "radiologist") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 파라미터 체크
                if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 해당 정보 불러오기
                Assignment assignment = ApiHandler.FindAssignment(no.Value);
                // Repeating an unassign on the same assignment gives 409 below, not a second
                // update.
                if (assignment == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 이미 할당 취소된 할당은 중복 실행 불가
                if (assignment.UnassignedAt.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.Conflict);

                // 해당 정보에 대한 할당 확인 부분
                if (teleradiology.ToLower() == "radiologist")
                {
                    // A radiologist targeting someone else's assignment sees 404, matching Find,
                    // and the permission check is skipped for this role.
                    if (assignment.AssignedTo.ToLower() != SignedId.ToLower()) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                else
                {
                    // 해당 기관에 대한 읽기소견 할당 취소 확인
                    if (!HasPermission(PermissionNames.UpdateAssignment)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }

                // 할당자
                assignment.UnassignedBy = SignedId;

                // 할당
                if (!ApiHandler.DeleteAssignment(assignment)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
