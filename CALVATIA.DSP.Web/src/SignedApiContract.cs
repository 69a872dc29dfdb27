/*
 * Resolves the signed-in caller into an account, role and institution through the handler, caching
 * role and institution per instance, and answers permission and teleradiology questions from them.
 * Guest callers are marked by a leading '%' in SignedId and get a fixed guest role without any
 * account lookup.
 */
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Web
{
	public abstract class SignedApiContract : ApiContractBase
	{
		/// <summary>
		/// Shared by every instance, so these objects must not be changed per request.
		/// </summary>
		protected static readonly Role GuestRole = new Role(0) { Targets = new Targets {  }, Permissions = "{\"all\":false,\"list\":true,\"viewer\":true,\"report\":true}" };
		protected static readonly Role EmptyRole = new Role(0) {Targets = new Targets ()};
		protected static readonly Institution EmptyInstitution = new Institution(0) {Targets = new Targets ()};
		Institution _institution;
		Role _role;

    protected Account GetSignedAccount()
    {
      return ApiHandler.FindAccount(SignedId);
    }
    protected bool IsGuest
    {
      get
      {
        // "%" alone is not a guest; "%abc" is, with access key "abc".
        return SignedId.Length > 1 && SignedId[0] == '%';
      }
    }
    protected string GuestAccessKey
    {
      get
      {
        return IsGuest ? SignedId.Substring(1) : "";
      }
    }

    protected override string GetConnectionKey()
    {
      // The base class's admission and keep-alive checks use this per-request key.
      return Environment["ConnectionKey"].ToString();
    }

    protected Institution SignedInstitution
    {
      get
      {
        if (this._institution != null) return this._institution;

        // Institution 0 means none, which leaves the empty institution in place.
        if (SignedRole.Institution != 0)
          _institution = ApiHandler.FindInstitution(SignedRole.Institution);

        if (this._institution == null)
          this._institution = EmptyInstitution;

        return this._institution;
      }
    }
    protected bool HasPermission(PermissionNames permission)
    {
      return SignedRole.HasPermission(permission);
    }
    protected bool IsAllPermission()
    {
      return SignedRole.IsAllPermission();
    }
    protected bool CanViewAll()
    {
        // One fixed account id may view everything before any other check. After that, authority 0
        // denies, authority 1 allows, and any other authority needs both the institution and the
        // role to target all.
        if (SignedId == "sonicdicom_media_guest")
            return true;
      if (IsGuest)
      {
        return false;
      }
      var a = GetSignedAccount();
      if (a == null)
        return false;
      if (a.Authority == 0)
      {
        return false;
      }
      if(a.Authority == 1)
      {
        return true;
      }


      return SignedInstitution.Targets.All && SignedRole.Targets.All;
    }
    protected Role SignedRole
    {
      get
      {
        if (_role != null) return _role;
        // The guest role is returned without being cached in _role.
        if (IsGuest)
        {
          return GuestRole;
        }
        _role = EmptyRole;

        var a = GetSignedAccount();
        if (a == null)
          return _role;

        if (a.Authority != 0)
        {
          // The authority value doubles as the role id. If FindRole returns null, EmptyRole is
          // cached and returned.
          _role = ApiHandler.FindRole(a.Authority) ?? EmptyRole;
        }
        return _role;
      }
    }

		public override bool IsTeleradiologyInstitution
		{
			get {
				var res = ApiHandler.IsTeleradiology && SignedRole != null;
				// The comparison ignores case, and a null Teleradiology value counts as no match.
				return res ? (SignedRole.Teleradiology ?? "").ToLower () == "institution" : false;
			}
		}
		public override bool IsTeleradiologyCompany
		{
			get {
				var res = ApiHandler.IsTeleradiology && SignedRole != null;
				return res ? (SignedRole.Teleradiology ?? "").ToLower () == "company" : false;
			}
		}
		public override bool IsTeleradiologyRadiologist
		{
			get {
				var res = ApiHandler.IsTeleradiology && SignedRole != null;
				return res ? (SignedRole.Teleradiology ?? "").ToLower () == "radiologist" : false;
			}
		}
  }
}
