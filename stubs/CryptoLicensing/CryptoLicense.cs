// Stand-in for LogicNP.CryptoLicensing (not the real library): licence codes are really stored in
// isolated storage, but the maker's validation can't be had, so every code is refused (BadCode).
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;

namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        Valid,
        Expired,
        FeatureNotPresent,
        BadCode
    }

    public enum LicenseStorageMode
    {
        IsolatedStorage
    }

    public class CryptoLicense
    {
        public string ValidationKey { get; set; }
        public LicenseStorageMode StorageMode { get; set; }
        public string LicenseCode { get; set; }

        //<- No code is accepted, so there is no feature, expiry, usage count or user data.
        public LicenseStatus Status => LicenseStatus.BadCode;
        public DateTime DateExpires => DateTime.MinValue;
        public bool HasDateExpires => false;
        public bool HasMaxUniqueUsageDays => false;
        public int RemainingUniqueUsageDays => 0;
        public bool HasMaxUsageDays => false;
        public int RemainingUsageDays => 0;

        public bool IsFeaturePresentEx(int feature)
        {
            return false;
        }

        public string GetUserDataFieldValue(string fieldName, string separator)
        {
            return null;
        }

        public bool Load()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                if (!store.FileExists(FileName))
                {
                    return false;
                }
                using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
                {
                    LicenseCode = reader.ReadToEnd();
                }
                return true;
            }
        }

        public bool Save()
        {
            try
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (LicenseCode == null)
                    {
                        if (store.FileExists(FileName))
                        {
                            store.DeleteFile(FileName);
                        }
                        return true;
                    }
                    using (StreamWriter writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create, FileAccess.Write)))
                    {
                        writer.Write(LicenseCode);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Remove()
        {
            LicenseCode = null;
            Save();
        }

        //<- The stand-in keeps no evaluation or activation data: nothing to reset or deactivate.
        public void ResetEvaluationInfo()
        {
        }

        public void Deactivate()
        {
        }

        //<- One stored code per validation key.
        string FileName
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ValidationKey ?? ""));
                    return "license-" + BitConverter.ToString(hash).Replace("-", "").Substring(0, 16) + ".txt";
                }
            }
        }
    }
}
