using System;

// registry services
using Microsoft.Win32;
// file services
using System.IO;
// app services
using System.Windows.Forms;

namespace ZenraTra.Forms
{
    /// <summary>
    /// Static methods to simplify handling registry entries for registration and unregistration tasks
    /// typically used in installer software to create document and application data based associations
    /// </summary>
    public static class RegHandler
    {
        /// <summary>
        /// Use this to get the default application associated with a given document type
        /// </summary>
        /// <param name="sAppName"></param>
        /// <returns></returns>
        public static string GetShellOpenCommandApplication(string sAppName)
        {
            // Looks under Applications\<exe name>, so sAppName is an executable file name, not an
            // extension.
            string sSubKey = string.Format(@"Applications\{0}", sAppName);
            return GetShellOpenCommand(sSubKey);
        }

        /// <summary>
        /// Local registry utility to return the "open/Command" item from file association
        /// </summary>
        /// <param name="sSubKey">key of the file type we are interested in finding the software for</param>
        /// <returns>subkey value of command to open with or null if not exist</returns>
        public static string GetShellOpenCommand(string sSubKey)
        {
            string sOpenCmd = null;
            try
            {
                string sKey = string.Format(@"{0}\shell\open\command", sSubKey);
                // A missing key returns null, and the GetValue call below then throws. The catch
                // turns that into a null result.
                RegistryKey rkCmd = Registry.ClassesRoot.OpenSubKey(sKey);
                // Passing null as the name reads the key's default value.
                sOpenCmd = (string)rkCmd.GetValue(null, null);
                rkCmd.Close();
            }
            catch (Exception ex)
            {
                string sExcep = ex.Message;
            }
            return sOpenCmd;
        }

        /// <summary>
        /// Local Registry utility to determine if a given extension has "open with..." available
        /// </summary>
        /// <param name="sExt"></param>
        /// <returns></returns>
        private static bool OpenWithAvailableHelper(string sExt, bool bExplorer, bool bProgIds)
        {
            RegistryKey rkOpenWith = null;
            string sKeyName = null;
            bool bAvailable = false;
            bool bValues = true;

            // produce the mask in accordance with "explorer" and "other"
            //  as well as the "progids" vs "list" category types
            if (bExplorer)
            {
                // The per-user Explorer FileExts key is checked in both of its forms.
                sKeyName = DocType.ExplorerFileExtKeyDocOpenWith(sExt, bProgIds);
                rkOpenWith = Registry.CurrentUser.OpenSubKey(sKeyName);
            }
            else
            {
                sKeyName = DocType.KeyNameOpenWith(sExt, bProgIds);
                rkOpenWith = Registry.ClassesRoot.OpenSubKey(sKeyName);
                // For HKCR, OpenWithList keeps its entries as subkeys while OpenWithProgids keeps
                // them as values. The Explorer keys are always counted by values.
                bValues = bProgIds;  // "list" contains subkeys vs "progids" contains values
            }

            // A key that exists but is empty does not count as available.
            bAvailable = (rkOpenWith != null) && ((bValues ? rkOpenWith.ValueCount : rkOpenWith.SubKeyCount) > 0);
            if (rkOpenWith != null)
                rkOpenWith.Close();

            return bAvailable;
        }

        /// <summary>
        /// External appliance to determine if the provided extension has 
        ///   any known "open with" applicances available for it
        /// </summary>
        /// <param name="sExtension">File extension, eg ".txt", to check for association</param>
        /// <returns>true if any alternative applicances are available for opening of this file type</returns>
        public static bool OpenWithAvailable(string sExtension)
        {
            bool bAvailable = false;

            try
            {
                // Short-circuits on the first location that has entries. Any registry exception
                // makes the whole check return false.
                bAvailable = OpenWithAvailableHelper(sExtension, true, true) ||
                    OpenWithAvailableHelper(sExtension, true, false) ||
                    OpenWithAvailableHelper(sExtension, false, true) ||
                    OpenWithAvailableHelper(sExtension, false, false);
            }
            catch (Exception ex)
            {
                string sex = ex.Message;
            }

            return bAvailable;
        }

        /// <summary>
        /// Open a registry subkey 
        /// </summary>
        /// <param name="rkBase">Base Key to open subkey from</param>
        /// <param name="sSubKey">Subkey name to open</param>
        /// <param name="bWritable">set write permissions</param>
        /// <returns>Registry key reference if it is opened, null otherwise</returns>
        public static RegistryKey RegKeyOpenSafely(RegistryKey rkBase, string sSubKey, bool bWritable)
        {
            RegistryKey regKey = null;
            try
            {
                // OpenSubKey returns null when the key does not exist, and may throw on access or
                // security errors. Both cases end as null.
                regKey = rkBase.OpenSubKey(sSubKey, bWritable);
            }
            catch
            {
                if (regKey != null)
                    regKey.Close();
                regKey = null;
            }
            return regKey;
        }

        /// <summary>
        /// Add an item in the given subkey under the provided base level key tree
        /// </summary>
        /// <param name="rkBase">Base registry key to use</param>
        /// <param name="sSubKey">subkey of the rkBase to open or create as needed</param>
        /// <returns>open registry key reference</returns>
        public static RegistryKey RegKeyCreateSafely(RegistryKey rkBase, string sSubKey)
        {
            RegistryKey regKey = null;

            try
            {
                // Opens an existing key for writing first, and creates it only when it is absent.
                regKey = RegKeyOpenSafely(rkBase, sSubKey, true);
                if (regKey == null)
                {
                    regKey = rkBase.CreateSubKey(sSubKey);
                }
            }
            catch
            {
                if (regKey != null)
                    regKey.Close();
                regKey = null;
            }
            return regKey;
        }

        /// <summary>
        /// For use after reading from the registry to delete the read key
        /// </summary>
        /// <param name="rkBase">base key holding the subkey</param>
        /// <param name="sSubKey">subkey to delete</param>
        public static void RegKeyDeleteSubTree(RegistryKey rkBase, string sSubKey)
        {
            try
            {
                // Any failure, including a missing subkey, is swallowed.
                rkBase.DeleteSubKeyTree(sSubKey);
            }
            catch { }
        }

        /// <summary>
        /// Describes one file type: its extension, the ProgID name it maps to, a description, and
        /// an icon file with an index.
        /// </summary>
        public struct DocType
        {
            private const string sOpenWithProgids = "OpenWithProgids";
            private const string sOpenWithList = "OpenWithList";

            public string sDocExt;
            public string sDocName;
            public string sDocComment;
            public int iDocIconIndex;
            public string sIconFile;

            // ctor
            public DocType(string sExt, string sName, string sComment, int iIndex, string sIconFile)
            {
                sDocExt = sExt;
                sDocName = sName;
                sDocComment = sComment;
                iDocIconIndex = iIndex;
                this.sIconFile = sIconFile;
            }

            public string IconPath(string sPathBase)
            {
                return Path.Combine(sPathBase, this.sIconFile);
            }

            public string IconPathIndex(string sPathBase)
            {
                string sPath = IconPath(sPathBase);
                // Shell icon format is path,index, for example C:\App\doc.ico,0.
                return string.Format(@"{0},{1}", sPath, this.iDocIconIndex);
            }

            public bool AlreadyRegistered()
            {
                // Registration is judged only by whether the ProgID key exists under HKCR. The
                // extension key is not checked.
                RegistryKey rkReg = RegKeyOpenSafely(Registry.ClassesRoot, this.sDocName, false);
                bool bOk = (rkReg != null);
                if (bOk) rkReg.Close();
                return bOk;
            }

            public static string KeyNameOpenWith(string sExt, bool bProgIds)
            {
                // Example: .txt with bProgIds gives .txt\OpenWithProgids.
                return string.Format(@"{0}\{1}", sExt, bProgIds ? sOpenWithProgids : sOpenWithList);
            }

            public static string ExplorerFileExtKey
            {
                get { return @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts"; }
            }

            public string ExplorerFileExtKeyDocOpenWith(bool bProgIds)
            {
                return ExplorerFileExtKeyDocOpenWith(this.sDocExt, bProgIds);
            }

            public static string ExplorerFileExtKeyDocOpenWith(string sExt, bool bProgIds)
            {
                return string.Format(@"{0}\{1}", ExplorerFileExtKey, KeyNameOpenWith(sExt, bProgIds));
            }


            /// <summary>
            /// Create the registry settings neccessary for the given file type
            /// </summary>
            /// <param name="sExePathFile"></param>
            public bool RegisterDocumentClass(string sExePathFile)
            {
                RegistryKey rkExt = null;
                RegistryKey rkDocType = null;
                RegistryKey rkDocIcon = null;
                RegistryKey rkCommand = null;
                RegistryKey rkOpenOption = null;
                bool bOk = false;

                try
                {
                    string sPath = Path.GetDirectoryName(sExePathFile);
                    string sIconPathFile = this.IconPath(sPath);
                    // Fails before any registry write, so a missing icon leaves the registry
                    // untouched.
                    if (!File.Exists(sIconPathFile)) throw new ApplicationException("invalid document type icon path or missing file");
                    string sIconPath = this.IconPathIndex(sPath);

                    rkExt = RegKeyCreateSafely(Registry.ClassesRoot, this.sDocExt);
                    if (rkExt == null) throw new Exception("Registry access denied during create key");
                    // The extension's default value names the ProgID, and the ProgID key holds the
                    // description, icon and open command.
                    rkExt.SetValue(null, this.sDocName);
                    rkDocType = RegKeyCreateSafely(Registry.ClassesRoot, this.sDocName);
                    rkDocType.SetValue(null, sDocComment);
                    rkDocIcon = RegKeyCreateSafely(rkDocType, @"DefaultIcon");
                    rkCommand = RegKeyCreateSafely(rkDocType, @"shell\open\command");
                    rkDocIcon.SetValue(null, sIconPath);
                    // Builds "exe path" "%1". Both parts are quoted so paths containing spaces
                    // survive.
                    string sCommand = string.Format(@"""{0}"" ""%1""", sExePathFile);
                    rkCommand.SetValue(null, sCommand);

                    // add an "Open With" option to Explorer context for this file type
                    string sOpenWithKey = this.ExplorerFileExtKeyDocOpenWith(true); // OpenWithProgids";
                    rkOpenOption = RegKeyCreateSafely(Registry.CurrentUser, sOpenWithKey);
                    // Under OpenWithProgids only the value name matters, so the zero DWORD serves
                    // as a placeholder.
                    rkOpenOption.SetValue(this.sDocName, 0, RegistryValueKind.DWord);

                    bOk = true;
                }
                catch (Exception)
                {
                    // Rethrows after the finally block runs, so every key opened so far is closed
                    // whether the method succeeds or fails.
                    throw;
                }
                finally
                {
                    if (rkExt != null) rkExt.Close();
                    if (rkDocType != null) rkDocType.Close();
                    if (rkDocIcon != null) rkDocIcon.Close();
                    if (rkCommand != null) rkCommand.Close();
                    if (rkOpenOption != null) rkOpenOption.Close();
                }
                return bOk;
            }

            /// <summary>
            /// Remove registry settings 
            /// </summary>
            public bool UnregisterDocumentClass()
            {
                bool bOk = false;

                try
                {
                    // Deletes both HKCR trees before touching the per-user Explorer entry.
                    RegHandler.RegKeyDeleteSubTree(Registry.ClassesRoot, this.sDocExt);
                    RegHandler.RegKeyDeleteSubTree(Registry.ClassesRoot, this.sDocName);
                    // remove from Explorer context menu "open with" options the value that
                    // RegisterDocumentClass added, leaving the user's other settings for the extension
                    using (RegistryKey rkOpenOption = RegHandler.RegKeyOpenSafely(Registry.CurrentUser, this.ExplorerFileExtKeyDocOpenWith(true), true))
                    {
                        if (rkOpenOption != null) rkOpenOption.DeleteValue(this.sDocName, false);
                    }
                    bOk = true;
                }
                catch
                {
                    bOk = false;
                }
                return bOk;
            }
        }

        /// <summary>
        /// OOP-based registration helper for registry, this registers a Windows 
        ///   Application with document handling
        /// </summary>
        public class DocumentApplication
        {
            /// <summary>
            /// Full path of the executable. Its file name becomes the Applications\&lt;exe&gt; key.
            /// </summary>
            protected string sExePathFile;
            protected DocType[] aDocTypes;
            protected string sArgs;

            // ctor
            public DocumentApplication(string sExePathFile, DocType[] aDocTypes, string sArgs)
            {
                this.sArgs = sArgs;
                this.aDocTypes = aDocTypes;
                this.sExePathFile = sExePathFile;
            }

            // convenience override
            public DocumentApplication(DocType[] aDocTypes, string sArgs)
                : this(Application.ExecutablePath, aDocTypes, sArgs)
            {
            }

            // convenience override, project variables don't allow quotes, too bad
            public DocumentApplication(DocType[] aDocTypes)
                : this(Application.ExecutablePath, aDocTypes, @"""%1""")
            {
            }

            protected string ApplicationKeyName()
            {
                return string.Format(@"Applications\{0}", Path.GetFileName(this.sExePathFile));
            }

            protected string ApplicationCommandKeyName()
            {
                return string.Format(@"{0}\shell\open\command", ApplicationKeyName());
            }

            // Register the application in the "Applications" section with shell commands
            //   in addition to all the documents as well; only register the documents
            //   once, and if both are installed the app will be registered twice in teh registry section
            //   "Applications"
            public bool Register()
            {
                // An existing Applications command key short-circuits everything, so documents are
                // not re-registered in that case.
                if (ApplicationRegistered()) return true;

                bool bOk = false;
                try
                {
                    // document registration once it's all covered
                    bOk = RegisterDocuments();

                    // application registration only if not already registered
                    //   and only if the documents register correctly
                    if (bOk)
                    {
                        string sKeyPath = this.ApplicationCommandKeyName();
                        // The exe path is quoted but sArgs goes in as given, so callers quote the
                        // arguments themselves.
                        string sCommand = string.Format(@"""{0}"" {1}", sExePathFile, sArgs);
                        RegistryKey rkApp = RegKeyCreateSafely(Registry.ClassesRoot, sKeyPath);
                        rkApp.SetValue(null, sCommand, RegistryValueKind.String);
                        rkApp.Close();
                        bOk = true;
                    }
                }
                catch (Exception ex)
                {
                    string sExcep = ex.Message;
                    // An exception removes the document classes that were registered, but leaves
                    // any application key already written.
                    UnregisterDocuments();
                }
                return bOk;
            }

            public bool Unregister()
            {
                bool bOk = false;
                try
                {
                    // Only the first document type is checked, so a partial registration can leave
                    // others behind.
                    if (DocumentsRegistered()) UnregisterDocuments();
                    string sKeyPath = this.ApplicationKeyName();
                    RegistryKey rkApp = RegHandler.RegKeyOpenSafely(Registry.ClassesRoot, sKeyPath, false);
                    if (rkApp != null)
                    {
                        rkApp.Close();
                        // Deletes the whole Applications\<exe> tree, not just the command key.
                        Registry.ClassesRoot.DeleteSubKeyTree(sKeyPath);
                    }
                    bOk = true;
                }
                catch (Exception)
                {
                    bOk = false;
                }
                return bOk;
            }

            protected bool RegisterDocuments()
            {
                bool bOk = true;
                try
                {
                    string sPath = Path.GetDirectoryName(sExePathFile);
                    // Throws into the catch below, so a missing folder returns false without
                    // writing anything.
                    if (!Directory.Exists(sPath)) throw new Exception("Register Documents: EXE path does not exist");
                    foreach (DocType dt in this.aDocTypes)
                    {
                        // Types whose ProgID already exists are skipped, and their settings are
                        // not refreshed.
                        if (!dt.AlreadyRegistered())
                        {
                            if (!dt.RegisterDocumentClass(this.sExePathFile))
                                bOk = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    string sExcep = ex.Message;
                    bOk = false;
                }
                return bOk;
            }

            /// <summary>
            /// Checks the command subkey, not only Applications\&lt;exe&gt;, so an entry without a
            /// command counts as unregistered.
            /// </summary>
            public bool ApplicationRegistered()
            {
                string sKeyPath = this.ApplicationCommandKeyName();
                RegistryKey rkApp = RegHandler.RegKeyOpenSafely(Registry.ClassesRoot, sKeyPath, false);
                bool bOk = (rkApp != null);
                if (rkApp != null) rkApp.Close();
                return bOk;
            }

            public bool DocumentsRegistered()
            {
                // first one represents all for our lazy purposes
                if (this.aDocTypes.Length == 0) return true;
                return this.aDocTypes[0].AlreadyRegistered();
            }

            protected void UnregisterDocuments()
            {
                foreach (DocType dt in this.aDocTypes)
                {
                    if (dt.AlreadyRegistered())
                    {
                        dt.UnregisterDocumentClass();
                    }
                }
            }
        }
    }
}
