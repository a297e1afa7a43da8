/*
 * Reads and writes per-account settings kept in the local machine registry, under a key built from
 * the application's company and product names. The shared key holds the account count, and each
 * account has its own subkey whose number is padded to five digits. Every accessor opens its key,
 * reads or writes one value and closes the key in finally. Any failure, including a missing key,
 * is swallowed, and the getters return 0, an empty string or false instead.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DocabDbControl.Common
{
    public static class Config
    {
        /// <summary>
        /// Formatted with the company and product names, e.g. software\Company\Product, and opened
        /// under HKEY_LOCAL_MACHINE.
        /// </summary>
        private static string SETTING_STRING = @"software\{0}\{1}";
        /// <summary>
        /// The third argument is padded by D5, so counter 3 gives the subkey Account00003 below the
        /// shared key.
        /// </summary>
        private static string ACCOUNT_STRING = @"software\{0}\{1}\Account{2:D5}";


        // ユーザ数
        public static int AccountNumber
        {
            get
            {
                RegistryKey registryKey = null;
                try
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName));
                    // A missing key makes OpenSubKey return null and this call throw, which the
                    // catch turns into 0.
                    return Convert.ToInt32(registryKey.GetValue("AccountNumber", 0));
                }
                catch (Exception)
                {
                    return 0;
                }
                finally
                {
                    if (registryKey != null) registryKey.Close();
                }
            }
            set
            {
                RegistryKey registryKey = null;
                try
                {
                    // Opened writable; if the key is missing or cannot be opened for writing, the
                    // value is dropped without any report.
                    registryKey = Registry.LocalMachine.OpenSubKey(string.Format(SETTING_STRING, Application.CompanyName, Application.ProductName), true);
                    registryKey.SetValue("AccountNumber", value);
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (registryKey != null) registryKey.Close();
                }
            }
        }

        /// <summary>
        /// Counter selects the account subkey; an absent subkey or value gives an empty string.
        /// </summary>
        public static string GetAccountID(int counter)
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                return Convert.ToString(registryKey.GetValue("AccountID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (registryKey != null) registryKey.Close();
            }
        }

        public static string GetSID(int counter)
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                return Convert.ToString(registryKey.GetValue("SID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (registryKey != null) registryKey.Close();
            }
        }

        public static string GetAccountGUID(int counter)
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                return Convert.ToString(registryKey.GetValue("GUID", ""));
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (registryKey != null) registryKey.Close();
            }
        }

        public static bool GetAccountDeleted(int counter)
        {
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(string.Format(ACCOUNT_STRING, Application.CompanyName, Application.ProductName, counter));
                // A missing value yields the string "0", which Convert.ToBoolean cannot parse, so
                // the catch returns false; a stored number converts to true when nonzero.
                return Convert.ToBoolean(registryKey.GetValue("Delete", "0"));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (registryKey != null) registryKey.Close();
            }
        }
    }
}
