using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Web;
using CALVATIA.ServiceModel;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DateTime = System.DateTime;
using AuthConfig = CALVATIA.DSP.AuthConfig;
using PasswordConfig = CALVATIA.DSP.PasswordConfig;
using Product = CALVATIA.DSP.Entities.Product;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Interface members for accounts, roles, settings, auth policy, service/product (issue model-accounts).
    /// </summary>
    public partial class Model
    {
        public Task<bool> AcceptHTTPConnection(string key)
        {
            throw new NotImplementedException();
        }

        public void Activate(string password)
        {
            throw new NotImplementedException();
        }

        public Task<bool> AliveHTTPConnection(string key)
        {
            throw new NotImplementedException();
        }

        public string GetImageFileFormat(string file)
        {
            throw new NotImplementedException();
        }

        public ServiceInfo GetServiceInfo()
        {
            throw new NotImplementedException();
        }

        public string GetStaticImageFilePath(string name)
        {
            throw new NotImplementedException();
        }

        public bool SetStaticImageFilePath(string file, string name)
        {
            throw new NotImplementedException();
        }

        public int AddRole(Role role)
        {
            throw new NotImplementedException();
        }

        public string[] AllReferringPhysicianNamesInAccounts()
        {
            throw new NotImplementedException();
        }

        public Role[] AllRoles(params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public bool DeleteRole(int no)
        {
            throw new NotImplementedException();
        }

        public Account[] FindAdminAccounts()
        {
            throw new NotImplementedException();
        }

        public AuthConfig FindAuthConfig()
        {
            throw new NotImplementedException();
        }

        public AuthLockItem FindAuthLock(string ip)
        {
            throw new NotImplementedException();
        }

        public PasswordConfig FindPasswordConfig()
        {
            throw new NotImplementedException();
        }

        public Role[] FindRolesByName(string name)
        {
            throw new NotImplementedException();
        }

        public Product GetProduct()
        {
            throw new NotImplementedException();
        }

        public string GetStartupPath()
        {
            throw new NotImplementedException();
        }

        public LoginError[] MonthLoginErrors()
        {
            throw new NotImplementedException();
        }

        public bool ResetSettings(string account)
        {
            throw new NotImplementedException();
        }

        public SearchedItems<Role> SearchRoles(int offset, int limit, QueryBase query, params OrderBy[] orderBys)
        {
            throw new NotImplementedException();
        }

        public bool UpdateAuthConfig(AuthConfig config)
        {
            throw new NotImplementedException();
        }

        public bool UpdateLicensedTo(string name)
        {
            throw new NotImplementedException();
        }

        public bool UpdatePasswordConfig(PasswordConfig config)
        {
            throw new NotImplementedException();
        }

        public bool UpdateRole(Role role)
        {
            throw new NotImplementedException();
        }
    }
}
