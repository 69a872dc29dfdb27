/*
 * Serves teleradiology orders: reading one, creating one for a study, and cancelling one. Only
 * institution callers create and cancel orders. Find decides visibility per caller. A company sees
 * every order, and an institution sees orders placed by accounts whose role belongs to its own
 * institution. A radiologist sees an order only while actively assigned to it. Ownership is
 * resolved by following order.Account to FindAccount, then Authority to FindRole, and comparing
 * the role's Institution with SignedInstitution.No.
 */
namespace CALVATIA.DSP.Web
{
    using LightNode.Server;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using CALVATIA.DSP.Entities;

    public class Orders : SignedApiContract
    {
        /// <summary>
        /// There is no role-string check up front here. The role flags are tried in turn, and any
        /// caller none of them admits, including one without a teleradiology role, ends at the
        /// final 404.
        /// </summary>
        [GetAttribute]
        public Task<Order> Find(int no)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Check Param
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Get Order
                Order order = ApiHandler.FindOrder(no);
                if (order == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Check Role
                if (IsTeleradiologyCompany) return order;
                // If the placing account or its role no longer resolves, the answer is 404 at
                // once, without falling through to the radiologist branch.
                if (IsTeleradiologyInstitution)
                {
                    Account orderAccount = ApiHandler.FindAccount(order.Account);
                    if (orderAccount == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                    Role orderRole = ApiHandler.FindRole(orderAccount.Authority);
                    if (orderRole == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                    if (SignedInstitution.No == orderRole.Institution) return order;
                }
                if (IsTeleradiologyRadiologist)
                {
                    // Account is cleared before the order can be returned to a radiologist, so the
                    // response carries no requester id.
                    order.Account = "";

                    // Check Assignment
                    foreach (Assignment assignment in ApiHandler.FindAssignmentsFromOrder(order.No))
                    {
                        // Unassigned entries are skipped, and AssignedTo is compared
                        // case-insensitively, so an earlier, cancelled assignment to this
                        // radiologist grants no access.
                        if (assignment.UnassignedAt.HasValue) continue;
                        if (!string.IsNullOrEmpty(assignment.AssignedTo) && assignment.AssignedTo.ToLower() == SignedId.ToLower()) return order;
                    }
                }

                // 값이 없을 때는 그냥 404 표시함
                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
            });
        }

        /// <summary>
        /// Needs an institution role with AddAssignment and a study that FindStudy can resolve. A
        /// missing study id gives 400, and an unknown one gives 404.
        /// </summary>
        [PostAttribute]
        public Task<Order> Create(string priority, string patientInformation, string studyInformation, string[] bodyPart, string study)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (teleradiology.ToLower() != "institution") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 해당 기관에 대한 읽기소견 신청 확인
                if (!HasPermission(PermissionNames.AddAssignment)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 검사에 대한 필수 확인
                if (string.IsNullOrEmpty(study)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (ApiHandler.FindStudy(study) == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 판독 순위
                TeleradiologyPriority priorityValue = TeleradiologyPriority.Normal;
                // Priority defaults to Normal when omitted or empty. Otherwise it is parsed by
                // enum name, ignoring case, so "normal" maps to Normal. Text that does not parse
                // gives 400.
                if (!string.IsNullOrEmpty(priority) && !Enum.TryParse(priority, true, out priorityValue))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }

                // 준비
                Order order = new Order();
                order.Study = study;
                // New orders start as Ordered, the only status Delete will cancel.
                order.Status = TeleradiologyStatus.Ordered;
                order.Priority = priorityValue;
                if (patientInformation != null) order.PatientInformation = patientInformation;
                if (studyInformation != null) order.StudyInformation = studyInformation;

                // 판독 부위
                if (bodyPart != null && bodyPart.Length > 0)
                {
                    // Body parts are trimmed, empties skipped and exact duplicates dropped, then
                    // joined with spaces. For example, "chest", " chest ", "" and "abdomen" become
                    // "chest abdomen". The check is case-sensitive, so "Chest" and "chest" are
                    // both kept.
                    List<string> bodyParts = new List<string>();
                    foreach (string part in bodyPart)
                    {
                        if (!string.IsNullOrEmpty(part))
                        {
                            string newPart = part.Trim();
                            if (!bodyParts.Contains(newPart)) bodyParts.Add(newPart);
                        }
                    }
                    if (bodyParts.Count > 0) order.BodyParts = string.Join(" ", bodyParts).Trim();
                }

                // 결과 데이터
                order.Account = SignedId;

                // 요청
                int no = ApiHandler.AddOrder(order);
                // A result of -1 from AddOrder is reported as 409, and any other value below 1 as
                // 500.
                if (no == -1) throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                if (no < 1) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                // 결과
                return ApiHandler.FindOrder(no);
            });
        }

        /// <summary>
        /// Cancels an order placed from the caller's institution. This needs the same AddAssignment
        /// permission that Create uses.
        /// </summary>
        [DeleteAttribute]
        public Task Delete(int? no)
        {
            return Run(() =>
            {
                if (!ApiHandler.IsTeleradiology) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                string teleradiology = SignedRole.Teleradiology;
                if (string.IsNullOrEmpty(teleradiology)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (teleradiology.ToLower() != "institution") throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 해당 기관에 대한 읽기소견 확인
                if (!HasPermission(PermissionNames.AddAssignment)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // 파라미터 확인
                if (!no.HasValue || no.Value < 1) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // order 확인
                Order order = ApiHandler.FindOrder(no.Value);
                if (order == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 해당 기관의 판독 의뢰인지 확인
                Account orderAccount = ApiHandler.FindAccount(order.Account);
                if (orderAccount == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                Role orderRole = ApiHandler.FindRole(orderAccount.Authority);
                if (orderRole == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // An order from another institution answers 404, the same as a missing one.
                if (SignedInstitution.No != orderRole.Institution) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // 판독 의뢰에 대한 상태 검증
                if (order.Status == TeleradiologyStatus.Deleted || order.DeletedAt.HasValue) throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
                // A deleted order gives 409. Any status other than Ordered gives 400, so only
                // orders still waiting can be cancelled.
                if (order.Status != TeleradiologyStatus.Ordered) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // 취소에 대한 실행
                if (!ApiHandler.DeleteOrder(no.Value)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
