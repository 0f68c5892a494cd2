using System;
using System.Linq;
using System.Xml.Linq;

namespace EPBatchLibrary
{
    /// <summary>
    /// Reads the batch facility file (EPBatchFacility.xml), which holds the database passwords of
    /// the batch programs as entries such as
    /// &lt;Entry key="ekb" login="ekb" password="ekb" /&gt;.
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// The one manager that the batch programs share.
        /// </summary>
        public static ConfigurationManager Instance { get; } = new ConfigurationManager();

        XDocument document;

        private ConfigurationManager()
        {
        }

        /// <summary>
        /// Reads the file at the path. A missing file, or one that is not XML, throws, so that the
        /// caller reports the reason instead of connecting without a password.
        /// </summary>
        public void Initialize(string path)
        {
            document = XDocument.Load(path);
        }

        /// <summary>
        /// The password that the file holds for the key and login; throws, naming the key, where
        /// it holds none.
        /// </summary>
        public string PasswordForKey(string key, string login)
        {
            XElement entry = document.Root.Elements("Entry").FirstOrDefault(
                e => (string)e.Attribute("key") == key && (string)e.Attribute("login") == login);
            string password = (string)entry?.Attribute("password");
            if (password == null)
            {
                throw new InvalidOperationException(string.Format(
                    "No password for key {0} and login {1} in the batch facility file", key, login));
            }
            return password;
        }
    }
}
