/*
 * Keeps a settings document in a folder under ConfigurationPath named after the application and,
 * when ApplyVersionInfo is set, after its version too. The base Save and Load find the file
 * through CurrentDocumentFileNamePath, which uses DefaultDocumentFileNamePath here unless a path
 * is given or the document was already loaded. After deserializing, Load calls VerifyIdentity,
 * which rejects the document on any application, type or major.minor version mismatch.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace ZenraTra.Config
{
    public class XMLConfig : UtilitySerializer
    {
        public static string ConfigurationPath { get; set; }
        public static bool ApplyVersionInfo { get; set; }
        public static string SettingsFileNameDefault { get; set; }

        /// <summary>
        /// Initialize
        /// </summary>
        static XMLConfig()
        {
            ConfigurationPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            ApplyVersionInfo = true;
            SettingsFileNameDefault = "Settings.xml";
        }

        public static string FolderPathDefault()
        {
            string sPath = ConfigurationPath;
            sPath = Path.Combine(sPath, UtilitySerializer.DefaultApplicationName);

            if (!Directory.Exists(sPath))
            {
                Directory.CreateDirectory(sPath);
            }

            if (ApplyVersionInfo)
            {
                sPath = Path.Combine(sPath, UtilitySerializer.DefaultVersion);

                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }
            }
            return sPath;
        }

        /// <summary>
        /// The base constructor sets DocumentFileName to the type name plus extension; passing
        /// SettingsFileNameDefault replaces that with "Settings.xml" by default.
        /// </summary>
        public XMLConfig()
            : base(SettingsFileNameDefault)
        {
            SetCreationInfo();
        }

        public XMLConfig(string sSettingsFileName)
            : base(sSettingsFileName)
        {
        }

        public override string DefaultDocumentFileNamePath()
        {
            if (!string.IsNullOrEmpty(LoadedDocumentPath))
            {
                return LoadedDocumentPath;
            }

            return Path.Combine(FolderPathDefault(), DocumentFileName);
        }

        protected override bool IsCompatibleVersion()
        {
            if (string.IsNullOrEmpty(UtilitySerializer.DefaultVersion)) return false;
            if (string.IsNullOrEmpty(VersionInformation)) return false;

            string[] asOurVersion = UtilitySerializer.DefaultVersion.Split('.');
            string[] asDeclaredVersion = VersionInformation.Split('.');

            // Needs four dot-separated parts on both sides, so a string like "1.2.3" is always
            // incompatible.
            if (asDeclaredVersion.Length != 4 || asOurVersion.Length != 4)
            {
                return false;
            }

            return (asDeclaredVersion[0] == asOurVersion[0] && asDeclaredVersion[1] == asOurVersion[1]);
        }

        protected override void VerifyIdentity()
        {
            string sAppName = UtilitySerializer.DefaultApplicationName;

            // Each check throws on mismatch with no switch to relax it; Load catches the
            // exception, reports it in its message and returns false.
            if (string.Compare(ApplicationName, sAppName) != 0)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("XMLConfig: document from application {0} loaded into application {1}", sAppName, ApplicationName));
                throw new ApplicationException("XMLConfig: loaded document is not from this application ");
            }

            // DocumentTypeName is set to the runtime class name on creation, so a file saved by
            // one XMLConfig subclass fails to load as another.
            string sTypeName = GetType().Name;

            if (string.Compare(DocumentTypeName, sTypeName) != 0)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("XMLConfig: document type {0} loaded into document type {1}", DocumentTypeName, sTypeName));
                throw new ApplicationException("XMLConfig: loaded document is not of same type");
            }

            if (!IsCompatibleVersion())
            {
                System.Diagnostics.Trace.WriteLine(string.Format("XMLConfig: document from version {0} loaded into application version {1}", UtilitySerializer.DefaultVersion, VersionInformation));
                throw new ApplicationException(string.Format("XMLConfig: document version incompatibilty: file is {0}, application is {1}.", VersionInformation, UtilitySerializer.DefaultVersion));
            }
        }
    }
}
