using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CALVATIA.DCMApp;
using CALVATIA.DSP.Entities;
using Microsoft.Win32;

namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// Works out the licence status from the key stored in the registry and an id derived from this
    /// machine's product id values.
    /// </summary>
    public class License
    {
        /// <summary>
        /// The one shared instance; the constructor is protected, so the server id is read once per
        /// process.
        /// </summary>
        public static readonly CALVATIA.DICOMApp.License Instance = new CALVATIA.DICOMApp.License();

        private string _serverId;
        private string _password;
        private SystemDateTimeRange _range;
        private uint _uint;
        private ushort _ushort;
        private bool _registered;
        private Tuple<string, LicenseStatus> _license = null;

        protected License()
        {
            this.InitServerId();
        }

        private void InitServerId()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        // DigitalProductId4 goes first, then DigitalProductId; changing this order
                        // changes the hash and so every server id. Either value may be absent, and
                        // the hash covers whatever was found.
                        List<byte> temp = new List<byte>();
                        object value4 = key.GetValue("DigitalProductId4", null);
                        if (value4 != null)
                        {
                            temp.AddRange((byte[])value4);
                        }

                        object value = key.GetValue("DigitalProductId", null);
                        if (value != null)
                        {
                            temp.AddRange((byte[])value);
                        }

                        if (temp.Count > 0)
                        {
                            using (SHA512CryptoServiceProvider sha = new SHA512CryptoServiceProvider())
                            {
                                byte[] buf = sha.ComputeHash(temp.ToArray());
                                // The SHA-512 hex string has 128 characters; this keeps 12 of them
                                // from index 3, lower case. For a hex string starting
                                // "0123456789abcdef" the id is "3456789abcde".
                                _serverId = BitConverter.ToString(buf).ToLower().Replace("-", "").Substring(3, 12);
                                return;
                            }
                        }
                    }

                    // Reached when the key is missing or neither value exists.
                    _serverId = "Unknown";
                }
            }
            catch
            {
                // Any failure, such as a denied read or a value that is not a byte array, also
                // gives "Unknown", and InitPassword then applies the unregistered defaults.
                _serverId = "Unknown";
            }
        }

        public string ServerId
        {
            get { return _serverId; }
        }

        public string GetPassword()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\CALVATIA\DICOMApp"))
            {
                if (key != null)
                {
                    return key.GetValue("Password", "").ToString();
                }

                return "";
            }
        }

        public void SetPassword(string password)
        {
            // CreateSubKey makes the key when it is absent. Writing under LocalMachine needs write
            // access to that hive, and without it the call throws.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\CALVATIA\DICOMApp"))
            {
                key.SetValue("Password", password, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Drops the status worked out today, so the next read evaluates the stored key again.
        /// </summary>
        public void Reset()
        {
            _license = null;
        }

        /// <summary>
        /// The status is cached for one local calendar day, so a period that ends takes effect on
        /// the first read of the next day.
        /// </summary>
        public LicenseStatus GetLicenseStatus()
        {
            if (_license != null)
            {
                if (_license.Item1 != DateTime.Now.ToString("yyyyMMdd"))
                {
                    _license = null;
                    // The cache was just cleared, so this call evaluates the key and does not
                    // recurse again.
                    return GetLicenseStatus();
                }

                return _license.Item2;
            }

            // InitPassword always sets the range, both limits and the registered flag, either from
            // the key or from the defaults, before they are read below.
            InitPassword();

            LicenseStatus result = new LicenseStatus();
            result.LimitNumberOfStudies = _uint;
            result.LimitNumberOfAccounts = _ushort;
            result.Period = _range.ToString();
            result.Registered = _registered;
            result.EnableReportFunction = false;
            result.Enable3DFunction = false;

            _license = Tuple.Create(DateTime.Now.ToString("yyyyMMdd"), result);

            return result;
        }

        /// <summary>
        /// Key layout: the stored key must be longer than 29 characters. The characters at 1, 7, 12
        /// and 19 form a decimal checksum that must equal the sum of the UTF-8 bytes of the rest.
        /// For example, if the remaining bytes sum to 1234, those four characters read "1234".
        /// </summary>
        private void InitPassword()
        {
            if (_serverId != "Unknown")
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\CALVATIA\DICOMApp"))
                {
                    if (key != null)
                    {
                        _password = key.GetValue("Password", "").ToString();
                    }

                    if (string.IsNullOrEmpty(_password) == false && _password.Length > 29)
                    {
                        try
                        {
                            string checkSum = new string(new char[] { _password[1], _password[7], _password[12], _password[19] });
                            // Removal goes from the highest index down, because removing index 1
                            // first would shift 7, 12 and 19 one place left.
                            _password = _password.Remove(19, 1);
                            _password = _password.Remove(12, 1);
                            _password = _password.Remove(7, 1);
                            _password = _password.Remove(1, 1);

                            // Non-digit checksum characters make Parse throw, which ends in the
                            // catch below.
                            int checkSum2 = Int32.Parse(checkSum);
                            int total = 0;
                            foreach (byte c in Encoding.UTF8.GetBytes(_password))
                            {
                                total += c;
                            }

                            if (checkSum2 != total)
                            {
                                // An empty key fails the length check below, so a bad checksum
                                // leads to the defaults.
                                _password = "";
                            }

                            // The decoders drop one more character, and they read up to index 24,
                            // so they need the 26 characters required here.
                            if (string.IsNullOrEmpty(_password) == false && _password.Length > 25)
                            {
                                _range = GetPeriod();
                                DateTime now = DateTime.Now;
                                // Both bounds are exclusive and compared in local time.
                                if (now > _range.DateTime1 && now < _range.DateTime2)
                                {
                                    _uint = GetUInt32();
                                    _ushort = GetUInt16();
                                    _registered = true;
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any parse failure ends here: a non-hex field, an impossible month,
                            // or an account limit over 65535. The defaults below then apply.
                            Console.WriteLine(ex.ToString());
                        }
                    }
                }
            }

            // Unregistered defaults: an unlimited period, 30 studies and 5 accounts.
            _range = new SystemDateTimeRange(DateTime.MinValue, DateTime.MaxValue);
            _uint = 30;
            _ushort = 5;
            _registered = false;
        }

        /// <summary>
        /// The hex digit at index 8 picks the field layout, and temp is the key without that digit.
        /// All 16 values have a case, so year and month are always set. In case 0, expiration 20
        /// and type 2503 give year "2025" and month "03".
        /// </summary>
        private SystemDateTimeRange GetPeriod()
        {
            UInt16 type = 0, expiration = 0;
            string yearPeriod = "", year = "", month = "";

            int pos = Convert.ToUInt16(_password.Substring(8, 1), 16);
            string temp = _password.Remove(8, 1);
            switch (pos)
            {
                case 0:
                    yearPeriod = temp.Substring(21, 4) + temp.Substring(10, 1);
                    expiration = Convert.ToUInt16(temp.Substring(11, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(2, 4), 16);
                    year = expiration.ToString("00").Substring(0, 2) + type.ToString("0000").Substring(0, 2);
                    month = type.ToString("0000").Substring(2, 2);
                    break;
                case 1:
                case 15:
                    yearPeriod = temp.Substring(23, 2) + temp.Substring(11, 3);
                    expiration = Convert.ToUInt16(temp.Substring(14, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(3, 4), 16);
                    year = expiration.ToString("00").Substring(0, 2) + type.ToString("0000").Substring(0, 2);
                    month = type.ToString("0000").Substring(2, 2);
                    break;
                case 2:
                    yearPeriod = temp.Substring(10, 2) + temp.Substring(22, 3);
                    expiration = Convert.ToUInt16(temp.Substring(12, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(2, 4), 16);
                    year = type.ToString("0000").Substring(0, 2) + expiration.ToString("00").Substring(0, 2);
                    month = type.ToString("0000").Substring(2, 2);
                    break;
                case 3:
                    yearPeriod = temp.Substring(10, 4) + temp.Substring(24, 1);
                    expiration = Convert.ToUInt16(temp.Substring(14, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(2, 4), 16);
                    year = type.ToString("000").Substring(0, 1) + expiration.ToString("000").Substring(0, 3);
                    month = type.ToString("000").Substring(1, 2);
                    break;
                case 4:
                case 13:
                case 14:
                    yearPeriod = temp.Substring(21, 4) + temp.Substring(9, 1);
                    expiration = Convert.ToUInt16(temp.Substring(10, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(3, 4), 16);
                    year = type.ToString("000").Substring(0, 1) + expiration.ToString("000").Substring(0, 3);
                    month = type.ToString("000").Substring(1, 2);
                    break;
                case 5:
                    yearPeriod = temp.Substring(15, 1) + temp.Substring(21, 4);
                    expiration = Convert.ToUInt16(temp.Substring(16, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(4, 4), 16);
                    year = type.ToString("0000").Substring(0, 2) + expiration.ToString("00").Substring(0, 2);
                    month = type.ToString("0000").Substring(2, 2);
                    break;
                case 6:
                    yearPeriod = temp.Substring(9, 2) + temp.Substring(22, 3);
                    expiration = Convert.ToUInt16(temp.Substring(11, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(1, 4), 16);
                    year = type.ToString("000").Substring(0, 1) + expiration.ToString("000").Substring(0, 3);
                    month = type.ToString("000").Substring(1, 2);
                    break;
                case 7:
                    yearPeriod = temp.Substring(10, 1) + temp.Substring(21, 4);
                    expiration = Convert.ToUInt16(temp.Substring(11, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(3, 4), 16);
                    year = expiration.ToString("0").Substring(0, 1) + type.ToString("00000").Substring(0, 3);
                    month = type.ToString("00000").Substring(3, 2);
                    break;
                case 8:
                    yearPeriod = temp.Substring(13, 2) + temp.Substring(22, 3);
                    expiration = Convert.ToUInt16(temp.Substring(15, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(4, 4), 16);
                    year = expiration.ToString("000").Substring(0, 3) + type.ToString("000").Substring(0, 1);
                    month = type.ToString("000").Substring(1, 2);
                    break;
                case 9:
                    yearPeriod = temp.Substring(15, 2) + temp.Substring(22, 3);
                    expiration = Convert.ToUInt16(temp.Substring(17, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(4, 4), 16);
                    year = expiration.ToString("00").Substring(0, 2) + type.ToString("0000").Substring(0, 2);
                    month = type.ToString("0000").Substring(2, 2);
                    break;
                case 10:
                    yearPeriod = temp.Substring(13, 3) + temp.Substring(23, 2);
                    expiration = Convert.ToUInt16(temp.Substring(16, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(3, 4), 16);
                    year = expiration.ToString("00").Substring(0, 2) + type.ToString("0000").Substring(0, 2);
                    month = type.ToString("0000").Substring(2, 2);
                    break;
                case 11:
                case 12:
                    yearPeriod = temp.Substring(12, 4) + temp.Substring(24, 1);
                    expiration = Convert.ToUInt16(temp.Substring(16, 2), 16);
                    type = Convert.ToUInt16(temp.Substring(4, 4), 16);
                    year = type.ToString("000").Substring(0, 1) + expiration.ToString("000").Substring(0, 3);
                    month = type.ToString("000").Substring(1, 2);
                    break;
            }

            // A month outside 1 to 12 throws, and InitPassword catches it.
            DateTime policyDay = new DateTime(Int32.Parse(year), Int32.Parse(month), 1);
            // The period lasts a hex number of days from the first of that month; for example,
            // "0016D" gives 365 days.
            return new SystemDateTimeRange(policyDay, policyDay.AddDays(Convert.ToUInt32(yearPeriod, 16)));
        }


        /// <summary>
        /// Every layout joins two fields into nine hex digits. Convert only accepts them when the
        /// value fits in 32 bits and throws otherwise.
        /// </summary>
        private uint GetUInt32()
        {
            int pos = Convert.ToUInt16(_password.Substring(8, 1), 16);
            // The salt comes from server id characters 1 to 4, so a key only yields these limits
            // on the machine it was made for.
            uint salt = Convert.ToUInt32(_serverId.Substring(1, 4), 16);
            uint result = 0;
            string temp = _password.Remove(8, 1);
            switch (pos)
            {
                case 0:
                    result = Convert.ToUInt32(temp.Substring(6, 4) + temp.Substring(16, 5), 16) - salt;
                    break;
                case 1:
                case 15:
                    result = Convert.ToUInt32(temp.Substring(18, 5) + temp.Substring(7, 4), 16) - salt;
                    break;
                case 2:
                    result = Convert.ToUInt32(temp.Substring(6, 4) + temp.Substring(17, 5), 16) - salt;
                    break;
                case 3:
                    result = Convert.ToUInt32(temp.Substring(6, 4) + temp.Substring(19, 5), 16) - salt;
                    break;
                case 4:
                case 13:
                case 14:
                    result = Convert.ToUInt32(temp.Substring(7, 2) + temp.Substring(14, 7), 16) - salt;
                    break;
                case 5:
                    result = Convert.ToUInt32(temp.Substring(8, 7) + temp.Substring(19, 2), 16) - salt;
                    break;
                case 6:
                    result = Convert.ToUInt32(temp.Substring(5, 4) + temp.Substring(17, 5), 16) - salt;
                    break;
                case 7:
                    result = Convert.ToUInt32(temp.Substring(7, 3) + temp.Substring(15, 6), 16) - salt;
                    break;
                case 8:
                    result = Convert.ToUInt32(temp.Substring(8, 5) + temp.Substring(18, 4), 16) - salt;
                    break;
                case 9:
                    result = Convert.ToUInt32(temp.Substring(8, 7) + temp.Substring(20, 2), 16) - salt;
                    break;
                case 10:
                    result = Convert.ToUInt32(temp.Substring(7, 6) + temp.Substring(20, 3), 16) - salt;
                    break;
                case 11:
                case 12:
                    result = Convert.ToUInt32(temp.Substring(8, 4) + temp.Substring(19, 5), 16) - salt;
                    break;
            }

            return result;
        }

        private ushort GetUInt16()
        {
            int pos = Convert.ToUInt16(_password.Substring(8, 1), 16);
            // The salt comes from server id characters 7 to 9.
            ushort salt = Convert.ToUInt16(_serverId.Substring(7, 3), 16);
            long result = 0;
            string temp = _password.Remove(8, 1);
            switch (pos)
            {
                case 0:
                    result = Convert.ToUInt32(temp.Substring(13, 3) + temp.Substring(0, 2), 16) - salt;
                    break;
                case 1:
                case 15:
                    result = Convert.ToUInt32(temp.Substring(16, 2) + temp.Substring(0, 3), 16) - salt;
                    break;
                case 2:
                    result = Convert.ToUInt32(temp.Substring(14, 3) + temp.Substring(0, 2), 16) - salt;
                    break;
                case 3:
                    result = Convert.ToUInt32(temp.Substring(16, 3) + temp.Substring(0, 2), 16) - salt;
                    break;
                case 4:
                case 13:
                case 14:
                    result = Convert.ToUInt32(temp.Substring(12, 2) + temp.Substring(0, 3), 16) - salt;
                    break;
                case 5:
                    result = Convert.ToUInt32(temp.Substring(18, 1) + temp.Substring(0, 4), 16) - salt;
                    break;
                case 6:
                    result = Convert.ToUInt32(temp.Substring(13, 4) + temp.Substring(0, 1), 16) - salt;
                    break;
                case 7:
                    result = Convert.ToUInt32(temp.Substring(13, 2) + temp.Substring(0, 3), 16) - salt;
                    break;
                case 8:
                    result = Convert.ToUInt32(temp.Substring(17, 1) + temp.Substring(0, 4), 16) - salt;
                    break;
                case 9:
                    result = Convert.ToUInt32(temp.Substring(19, 1) + temp.Substring(0, 4), 16) - salt;
                    break;
                case 10:
                    result = Convert.ToUInt32(temp.Substring(18, 2) + temp.Substring(0, 3), 16) - salt;
                    break;
                case 11:
                case 12:
                    result = Convert.ToUInt32(temp.Substring(18, 1) + temp.Substring(0, 4), 16) - salt;
                    break;
            }

            // A result above UInt16.MaxValue throws, and InitPassword then falls back to the
            // defaults.
            if (result < 0 || result > UInt16.MaxValue)
            {
                throw new Exception("tmp");
            }

            return (ushort)result;
        }
    }
}
