/*
 * Stores launcher settings as values under one per-user registry key. On first construction it
 * creates that key, copies two settings over from an older key and then deletes the older key's
 * tree. Every getter and setter opens the key writable through GetReg, does one read or write, and
 * closes it again, so no handle is held between calls. Ints are stored as registry numbers and
 * bools through the registry's string conversion. The login and session strings are encrypted with
 * Windows DPAPI for the current user and saved as Base64 text.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace CyneNex.Sources
{
    class ConfigManager
    {
        const string Address = @"Software\Contoso\CyneNex";
        /// <summary>
        /// Passed as the extra entropy to both Protect and Unprotect; a value saved with one
        /// entropy cannot be read back with another.
        /// </summary>
        byte[] Secret = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// The constructor must run before any getter or setter, since GetReg only opens the key
        /// and never creates it. Migration runs only when the key did not yet exist, so it happens
        /// at most once per user.
        /// </summary>
        public ConfigManager()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(Address);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(Address);
                key.Close();
                Migrate();
            } else
            {
                key.Close();
            }
        }
        /// <summary>
        /// Opened writable so the same helper serves both setters and getters; every caller closes
        /// the returned key itself.
        /// </summary>
        private RegistryKey GetReg()
        {
            return Registry.CurrentUser.OpenSubKey(Address, true);
        }

        public void SetAllocatedMemory(int value) => SetIntValue("AllocatedMemory", value);
        public int GetAllocatedMemory(int defaultValue = 1536) => GetIntValue("AllocatedMemory", defaultValue);

        public void SetUsingPortableJava(bool value) => SetBoolValue("PortableJava", value);
        public bool IsUsingPortableJava(bool defaultValue = true) => GetBoolValue("PortableJava", defaultValue);

        public void SetUsingAlternativeAssetsServer(bool value) => SetBoolValue("AlternativeAssetsServer", value);
        public bool IsUsingAlternativeAssetsServer() => GetBoolValue("AlternativeAssetsServer");

        /// <summary>
        /// Reverses SaveEncryptedString: Base64 text to bytes, DPAPI unprotect with Secret for the
        /// current user, then decode with Encoding.Default. A missing value returns the default,
        /// and so does any failure in those steps, such as bad Base64 or data protected under
        /// another Windows account.
        /// </summary>
        private string GetEncryptedString(string address, string @default = "")
        {
            RegistryKey key = GetReg();
            object strValue = key.GetValue(address);
            if (strValue == null)
            {
                key.Close();
                return @default;
            } 
            string value = @default;
            try
            {
                byte[] bytes = Convert.FromBase64String((string) strValue);
                bytes = ProtectedData.Unprotect(bytes, Secret, DataProtectionScope.CurrentUser);
                value = Encoding.Default.GetString(bytes);
            }
            catch
            {
                value = @default;
            }
            key.Close();
            return value;            
        }

        /// <summary>
        /// On any encoding or protection failure an empty string is stored under the name instead
        /// of the encrypted text, so the name still exists afterwards.
        /// </summary>
        private void SaveEncryptedString(string name, string value)
        {            
            RegistryKey key = GetReg();

            try
            {
                byte[] bytes = Encoding.Default.GetBytes(value);
                bytes = ProtectedData.Protect(bytes, Secret, DataProtectionScope.CurrentUser);
                value = Convert.ToBase64String(bytes);
            }
            catch
            {
                value = string.Empty;
            }
            
            key.SetValue(name, value);
            key.Close();
        }

        public void SaveUserLogin(string userLogin) => SaveEncryptedString("UserLogin", userLogin);
        public string GetUserLogin() => GetEncryptedString("UserLogin");

        public void SaveSession(string session) => SaveEncryptedString("Session", session);
        public string GetSession() => GetEncryptedString("Session");

        public void SetCustomResolution(bool isCustomResolution) => SetBoolValue("CustomResolution", isCustomResolution);
        internal bool IsCustomResolution() => GetBoolValue("CustomResolution");
        internal void SetWindowWidth(int value) => SetIntValue("WindowWidth", value);
        /// <summary>
        /// Width and height come back as strings, with 854 and 480 used when nothing is stored.
        /// </summary>
        internal string GetWindowWidth() => GetIntValue("WindowWidth", 854).ToString();
        internal void SetWindowHeight(int value) => SetIntValue("WindowHeight", value);
        internal string GetWindowHeight() => GetIntValue("WindowHeight", 480).ToString();

        public void SetBoolValue(string address, bool value)
        {
            RegistryKey key = GetReg();
            // SetValue with a bool writes its string form, which GetBoolValue turns back into a
            // bool with Convert.ToBoolean.
            key.SetValue(address, value);
            key.Close();
        }

        public bool GetBoolValue(string address, bool defaultValue = false)
        {
            RegistryKey key = GetReg();
            bool result = Convert.ToBoolean(key.GetValue(address, defaultValue));
            key.Close();
            return result;
        }

        public void SetIntValue(string address, int value)
        {
            RegistryKey key = GetReg();
            key.SetValue(address, value);
            key.Close();
        }

        public int GetIntValue(string address, int defaultValue = 0)
        {
            RegistryKey key = GetReg();
            // The direct cast expects the stored value to be a registry number as written by
            // SetIntValue; a value of another kind under the same name makes the cast throw.
            int result = (int) key.GetValue(address, defaultValue);
            key.Close();
            return result;
        }

        public void SetStringValue(string address, string value)
        {
            RegistryKey key = GetReg();
            key.SetValue(address, value);
            key.Close();
        }

        public string GetStringValue(string address, string defaultValue = "")
        {
            RegistryKey key = GetReg();
            string result = (string) key.GetValue(address, defaultValue);
            key.Close();
            return result;
        }

        /// <summary>
        /// Copies only the old "ajp" and "m" values, renamed to PortableJava and AllocatedMemory;
        /// every other name is skipped. Afterwards the whole old parent folder is deleted, so there
        /// is nothing left to migrate on a later run.
        /// </summary>
        void Migrate()
        {
            string old = @"Software\MIVIZO\CyneNex";
            string oldFolder = @"Software\MIVIZO";
            RegistryKey oldKey = Registry.CurrentUser.OpenSubKey(old);
            if (oldKey == null) return;
            RegistryKey newKey = GetReg();
            foreach (string name in oldKey.GetValueNames())
            {
                switch (name)
                {
                    case "ajp":
                        newKey.SetValue("PortableJava", oldKey.GetValue(name));
                        break;
                    case "m":
                        newKey.SetValue("AllocatedMemory", oldKey.GetValue(name));
                        break;
                    default:
                        continue;
                }
            }
            oldKey.Close();
            newKey.Close();
            Registry.CurrentUser.DeleteSubKeyTree(oldFolder);
        }
    }
}
