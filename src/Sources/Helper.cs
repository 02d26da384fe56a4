/*
 * Static utilities: two file hash functions that return uppercase hex digests, and a
 * reflection-based copier that builds a new WPF element and copies its writable public properties
 * onto it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;

namespace CyneNex.Sources
{
    class Helper
    {
        public static string GetMD5HashFile(string FilePath)
        {
            try
            {
                // Hashes the whole file read into memory and formats the digest with BitConverter:
                // bytes 0x0A 0x1B become "0A-1B", then "0A1B" once the dashes are removed. Any
                // failure, including a missing file, yields an empty string, which never matches a
                // real digest.
                using (MD5 md5 = new MD5CryptoServiceProvider())
                {
                    return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(FilePath))).Replace("-", "");
                }
            }
            catch (Exception) { return string.Empty; }
        }

        public static string GetSha1HashFile(string FilePath)
        {
            try
            {
                using (SHA1 sha = new SHA1CryptoServiceProvider())
                {
                    return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(FilePath))).Replace("-", "");
                }
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Clone a control
        /// </summary>
        /// <typeparam name="T">The type of control to clone</typeparam>
        /// <param name="controlToClone">The control reference to clone</param>
        /// <returns>The cloned control</returns>
        public static T Clone<T>(T controlToClone) where T : UIElement
        {
            // T needs a public parameterless constructor, or CreateInstance throws. Properties are
            // taken from the runtime type of the source, and only those with a setter are copied,
            // skipping the two excluded names.
            T instance = Activator.CreateInstance<T>();
            Type ctltype = controlToClone.GetType();
            PropertyInfo[] controlProperties = ctltype.GetProperties();

            ctltype.InvokeMember(String.Empty, BindingFlags.CreateInstance, null, controlToClone, null);

            // Check each property that can be copied and then set that property
            foreach (PropertyInfo propertyInfo in controlProperties)
            {
                if (propertyInfo.CanWrite && propertyInfo.Name != "WindowTarget" && propertyInfo.Name != "Capture")
                    propertyInfo.SetValue(instance, propertyInfo.GetValue(controlToClone, null), null);
            }
            return instance;
        }
    }
}
