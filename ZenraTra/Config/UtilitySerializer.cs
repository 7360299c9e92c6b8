using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace ZenraTra.Config
{
    public abstract class UtilitySerializer
    {
        /// <summary>
        /// The depth counter is per thread, so serialization on one thread does not make
        /// IsSerializationActiveOnThisThread true on another.
        /// </summary>
        [ThreadStatic]
        protected static int cSerializationDepth = 0;

        internal static void enterSerialization() { cSerializationDepth++; }
        /// <summary>
        /// The counter is clamped at zero, so an unmatched leave, such as a failure before enter in
        /// Save or Load, cannot drive it negative.
        /// </summary>
        internal static void leaveSerialization() { if (--cSerializationDepth < 0)cSerializationDepth = 0; }
        public abstract string DefaultDocumentFileNamePath();
        public static bool IsSerializationActiveOnThisThread { get { return cSerializationDepth > 0; } }

        /// <summary>
        /// Open a file stream for writing an output document.
        /// </summary>
        /// <param name="sFile">The path of the file.</param>
        /// <returns>The opened stream to the file.</returns>
        protected static FileStream OutputFileStream(string sFile)
        {
            // OpenOrCreate does not truncate an existing file, so the caller has to trim it to the
            // written length; Save does this with SetLength once the document is written.
            return new FileStream(sFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Get the entry assembly for this application, or this library's assembly when there is
        /// no managed entry point (for example under some test hosts).
        /// </summary>
        public static Assembly ApplicationAssembly { get { return Assembly.GetEntryAssembly() ?? typeof(UtilitySerializer).Assembly; } }

        /// <summary>
        /// The default name; the default name may be null. We need to suppport
        /// the use case where we get data from an ad hoc network conversation,
        /// from a different application though.
        /// </summary>
        public static string DefaultApplicationName { get; protected set; }

        /// <summary>
        /// The default version; the default name may be null. We need to suppport
        /// the use case where we get data from an ad hoc network conversation,
        /// from a different application though.
        /// </summary>
        public static Version DefaultApplicationVersion { get; protected set; }

        /// <summary>
        /// The default path for serialized objects to use for this application, presuming
        /// the application wants to let the object router select a location.
        /// </summary>
        public static string DefaultPath { get; set; }

        /// <summary>
        /// The default version for serialized objects. By default this is the
        /// entry assembly's version.
        /// </summary>
        public static string DefaultVersion { get; set; }

        /// <summary>
        /// By default, XML documents interpreted by this code use this extension.
        /// </summary>
        public static string DefaultDocumentExtension { get; set; }

        /// <summary>
        /// By default, compressed XML documents interpreted by this code use this extension.
        /// </summary>
        public static string DefaultDocumentExtensionCompressed { get; set; }

        protected static FileIdentifier DefaultFileIdentities { get; private set; }

        /// <summary>
        /// Some sub types will register extension strings upon static contructor instantiation. Because the 
        /// app support members are static, we can get away with it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public static Dictionary<string, FileIdentifier> ExtensionDictionary { get; private set; }

        /// <summary>
        /// Static constructor: use reflection to get some information for later use.
        /// </summary>
        static UtilitySerializer()
        {
            DefaultApplicationName = ApplicationAssembly.GetName().Name;
            DefaultApplicationVersion = ApplicationAssembly.GetName().Version;
            DefaultVersion = DefaultApplicationVersion.ToString();
            string sFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            DefaultPath = Path.Combine(sFolder, DefaultApplicationName);
            DefaultDocumentExtension = ".xml";
            DefaultDocumentExtensionCompressed = ".zxml";

            ExtensionDictionary = new Dictionary<string, FileIdentifier>();
            FileIdentifier fidBase = new FileIdentifier();

            // Every type registered without its own identifier falls back to these two entries,
            // ".xml" for plain and ".zxml" for compressed documents.
            fidBase.Add(new FileIdentifier.Extension(FileIdentifier.Extension.EMode.Both, FileIdentifier.Extension.EStore.XML, ".xml", "XML Document", true));
            fidBase.Add(new FileIdentifier.Extension(FileIdentifier.Extension.EMode.Both, FileIdentifier.Extension.EStore.Compressed, ".zxml", "Compressed XML Document", true));

            DefaultFileIdentities = fidBase;
        }

        /// <summary>
        /// Allow subclasses to register their types for future use. 
        /// </summary>
        public static void RegisterExtensions(string sTypeName, FileIdentifier fid)
        {
            // A later registration for the same type name replaces the earlier one.
            ExtensionDictionary[sTypeName] = fid;           
        }

        public static bool GetFileIdentifier(Type typ, out FileIdentifier fid)
        {
            // Lookup is by the short type name only, so two types with the same name in different
            // namespaces share one entry.
            return ExtensionDictionary.TryGetValue(typ.Name, out fid);
        }

        /// <summary>
        /// Default implementation depends on assembly and folder. Implement the virtual default name
        /// if this does not work for you. The implementation supports the idea where configuration
        /// information exists wihin an application that does not present a user interface.
        /// </summary>
        public static string ResourceName(string sName, string sFolder = null) 
        {
            return ResourceName(DefaultApplicationName, sName, sFolder); 
        }

        public static string ResourceName(string sAssembly, string sName, string sFolder = null)
        {
            if (sFolder != null)
            {
                // With assembly "App", folder "Images" and name "logo.png" this gives
                // "App.Images.logo.png", the dotted form used for manifest resource names.
                return string.Format("{0}.{1}.{2}", sAssembly, sFolder, sName);
            }
            else
            {
                return string.Format("{0}.{1}", sAssembly, sName);
            }
        }

        /// <summary>
        /// Retrieve an image from the resources of a designated assembly.
        /// </summary>
        public static Image GetImageByName(Assembly asm, string sFolder, string imgName, bool bDisposeStream = true)
        {
            string sResName = ResourceName(imgName, sFolder);
            Stream strm = asm.GetManifestResourceStream(sResName);

            // A missing resource gives null instead of an exception.
            if (strm == null)
            {
                return null;
            }
            // GDI+ images loaded from a stream need it to stay open for the image's lifetime, so
            // when this stream is to be disposed the image is loaded from a copy in memory.
            Stream strmImage = strm;
            if (bDisposeStream)
            {
                strmImage = new MemoryStream();
                strm.CopyTo(strmImage);
                strmImage.Position = 0;
            }
            Image img = Image.FromStream(strmImage);

            // When bDisposeStream is false the caller owns the stream.
            if (bDisposeStream)
            {
                strm.Close();
                strm.Dispose();
            }
            return img;
        }

        /// <summary>
        /// Retrieve an image from the resources of a designated assembly.
        /// </summary>
        public static Image GetImageByName(Type typeBase, string sFolder, string imgName, bool bDisposeStream = true)
        {
            return GetImageByName(typeBase.Assembly, sFolder, imgName, bDisposeStream);
        }

        /// <summary>
        /// Retrieve an image from the resources of the application assembly.
        /// </summary>
        public static Image GetImageByName(string sFolder, string imgName, bool bDisposeStream = true)
        {
            return GetImageByName(UtilitySerializer.ApplicationAssembly, sFolder, imgName, bDisposeStream);
        }

        /// <summary>
        /// Get the entire resource stream for a resource from an assembly.
        /// Note: default resource name is given by AssemblyName.ResourceName. Make sure before you use
        /// this method that the names in the escaped assembly name appear to be in the same 
        /// namespace hierarchy as the application. The experience was not very nice when the 
        /// application came from an assembly which was linked from another file.
        /// </summary>
        public static Stream GetResourceStream(Assembly asm, string sRes)
        {
            // The resource name is always built with DefaultApplicationName, not with the name of
            // asm, so the resource must sit under the entry assembly's name prefix even when
            // another assembly is searched.
            return asm.GetManifestResourceStream(ResourceName(sRes));
        }

        /// <summary>
        /// Get the entire resource stream for a resource from an assembly.
        /// Note: default resource name is given by AssemblyName.ResourceName.
        /// Make sure before you use
        /// this method that the names in the escaped assembly name appear to be in the same 
        /// namespace hierarchy as the application. The experience was not very nice when the 
        /// application came from an assembly which was linked from another file.
        /// </summary>
        public static Stream GetResourceStream(Type typeBase, string sRes)
        {
            // As in the overload above, the prefix comes from the entry assembly's name, not from
            // typeBase.Assembly.
            return typeBase.Assembly.GetManifestResourceStream(ResourceName(sRes));
        }

        /// <summary>
        /// Get all text from a named resource.
        /// </summary>
        public static string GetResourceString(Assembly asm, string sResName)
        {
            string result = null;
            
            try
            {
                using (Stream strm = GetResourceStream(asm, sResName))
                {
                    using (StreamReader strmread = new StreamReader(strm))
                    {
                        result = strmread.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Get the text string stored in an embedded resource.
        /// </summary>
        public static string GetResourceString(Type typeBase, string sResName)
        {
            return GetResourceString(typeBase.Assembly, sResName);
        }

        /// <summary>
        /// Get the text string stored in an embedded resource.
        /// </summary>
        public static string GetResourceString(string sResName)
        {
            return GetResourceString(UtilitySerializer.ApplicationAssembly, sResName);
        }

        #region Configurable Properties

        /// <summary>
        /// Some various configurable settings to help out when serializing and more particularly, deserializing
        /// from portable sources, external documents, or independent creation points.
        /// </summary>
        public SerializableOptions Options { get; set; }

        /// <summary>
        /// Get/set the last saving time. 
        /// Most document types should use this at some point in order to figure out 
        /// how up to date they are when interacting with other processes.
        /// </summary>
        public DateTime LastUpdateTimeStamp { get; set; }

        /// <summary>
        /// Get/set a document type for distinction. Defaults to class name.
        /// </summary>
        public string DocumentTypeName { get; set; }

        /// <summary>
        /// Get/set the version information responsible for writing this document. The setter
        /// is only present for serialization support. Defaults to the version of the 
        /// entry assembly. Clients may not agree on the version value.
        /// </summary>
        public string VersionInformation { get; set; }

        /// <summary>
        /// The user specifies an application name, which can be different from an
        /// assembly name. Accessor included only for serialization support.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// A filename that we are loaded with, if we were loaded from a file.
        /// </summary>
        [XmlIgnore]
        public string LoadedDocumentPath { get; set; }

        /// <summary>
        /// Extension to use for XML output or input.
        /// </summary>
        [XmlIgnore]
        public string DefaultExtension { get; set; }

        /// <summary>
        /// Extension to use for Compressed XML output or input.
        /// </summary>
        [XmlIgnore]
        public string DefaultExtensionCompressed { get; set; }

        /// <summary>
        /// Optional: Document file name.
        /// </summary>
        [XmlIgnore]
        public string DocumentFileName { get; set; }

        /// <summary>
        /// Optional: Document file name of a compressed file format representation.
        /// </summary>
        [XmlIgnore]
        public string DocumentFileNameCompressed { get; set; }

        /// <summary>
        /// Establish extension parameters for the document type.
        /// </summary>
        protected void HandleExtensions(string sTypeName, FileIdentifier fidOverride, bool bForce = false)
        {
            FileIdentifier fid;

            // With bForce set, the override replaces any registered identifier; otherwise a
            // registered one wins and fidOverride is ignored.
            if (!ExtensionDictionary.TryGetValue(sTypeName, out fid) || bForce)
            {
                ExtensionDictionary[sTypeName] = fid = fidOverride;
            }
            else if (bForce)
            {
                fid = fidOverride;
            }

            FileIdentifier.Extension extXml = fid.Extensions.GetDefault(FileIdentifier.Extension.EStore.XML);
            FileIdentifier.Extension extComp = fid.Extensions.GetDefault(FileIdentifier.Extension.EStore.Compressed);

            // A missing default for a store kind leaves the extension already set by the
            // constructor.
            if (extXml != null) DefaultExtension = extXml.Text;
            if (extComp != null) DefaultExtensionCompressed = extComp.Text;

            // With DocumentTypeName "Settings" and extension ".xml" this gives "Settings.xml". It
            // overwrites any file name set earlier, so constructors that take a file name assign
            // it after this call.
            DocumentFileName = string.Format("{0}{1}", DocumentTypeName, DefaultExtension);
            DocumentFileNameCompressed = string.Format("{0}{1}", DocumentTypeName, DefaultExtensionCompressed);
        }
        #endregion

        #region Declaration
        public UtilitySerializer()
        {
            Options = new SerializableOptions();
            DefaultExtension = DefaultDocumentExtension;
            DefaultExtensionCompressed = DefaultDocumentExtensionCompressed;
            SetCreationInfo();
            // DocumentTypeName has to be set before HandleExtensions, because it is both the
            // registry key and the base of the default file names.
            DocumentTypeName = GetType().Name;
            HandleExtensions(DocumentTypeName, DefaultFileIdentities);
        }

        public UtilitySerializer(string sDocumentFileName) : this()
        {
            // This runs after the base constructor's HandleExtensions, so the given name replaces
            // the derived default name.
            DocumentFileName = sDocumentFileName;
        }

        #endregion

        public void AdoptIdentity(Type typ, string sAppName = null)
        {
            DocumentTypeName = typ.Name;
            VersionInformation = typ.Assembly.GetName().Version.ToString();

            if ( !string.IsNullOrEmpty(sAppName) ) ApplicationName = sAppName;
        }
           
        protected void SetCreationInfo()
        {
            ApplicationName = DefaultApplicationName;
            // Called on every save, so the timestamp and identity always describe the writing
            // application, not the one that first created the document.
            LastUpdateTimeStamp = DateTime.Now;
            VersionInformation = DefaultVersion;
            ApplicationName = UtilitySerializer.DefaultApplicationName;
        }

        public static string FolderPathDefault()
        {
            string sPath = UtilitySerializer.DefaultPath;

            if (!Directory.Exists(sPath))
            {
                Directory.CreateDirectory(sPath);
            }
            return sPath;
        }

        #region Overridables
        protected virtual void OnBeforeSaving() { }

        protected virtual void OnAfterSaving() { }

        protected virtual void OnAfterLoading() { }

        protected virtual void VerifyIdentity() { }

        protected virtual bool IsCompatibleVersion()
        {
            if (string.IsNullOrEmpty(UtilitySerializer.DefaultVersion)) return false;
            if (string.IsNullOrEmpty(VersionInformation)) return false;

            return 0 == string.Compare(UtilitySerializer.DefaultVersion, VersionInformation);
        }

        public string CurrentDocumentFileNamePath(bool bCompressed)
        {
            // A document that has been loaded or saved keeps its path, so the bCompressed
            // extension is used only before that.
            if (!string.IsNullOrEmpty(LoadedDocumentPath))
            {
                return LoadedDocumentPath;
            }

            return Path.ChangeExtension(DefaultDocumentFileNamePath(), bCompressed ? DefaultExtensionCompressed : DefaultExtension);
        }

        #endregion


        #region Document Serialization

        /// <summary>
        /// Serialize current app state into a file
        /// </summary>
        public virtual bool Save(out string sMsg)
        {
            return Save(null, null, out sMsg);
        }

        /// <summary>
        /// Serialize current app state into a file
        /// </summary>
        public virtual bool Save(string sPath, string sPassword, out string sMsg)
        {
            sMsg = null;

            FileStream fsOutput = null;
            bool bCrypt = !string.IsNullOrEmpty(sPassword);

            try
            {
                TextWriter textwriter = null;
                MemoryStream memory = null;

                // Identity has to be refreshed before serializing, because the written XML carries
                // these values and Load checks them.
                LastUpdateTimeStamp = DateTime.Now;
                SetCreationInfo();
                OnBeforeSaving();

                if (string.IsNullOrEmpty(sPath)) sPath = CurrentDocumentFileNamePath(false);

                fsOutput = OutputFileStream(sPath);
                if (fsOutput == null)
                {
                    throw new ApplicationException("SerializedDocument: Unable to open output XML document file.");
                }

                // The XML is buffered in memory, so it can be encrypted as a whole and no bytes
                // reach the file before the whole document is serialized.
                memory = new MemoryStream();
                textwriter = new StreamWriter(memory);

                enterSerialization();

                XmlSerializer serializer = new XmlSerializer(GetType());
                serializer.Serialize(textwriter, this);
                // The path is recorded before encryption and OnAfterSaving, so a later failure
                // still leaves it set.
                LoadedDocumentPath = sPath;

                byte[] final = memory.ToArray();
                if (bCrypt)
                {
                    final = ZenraTra.Encryption.RijndaelStream.EncryptOnce(final, sPassword);
                }
                fsOutput.Write(final, 0, final.Length);
                // This cuts off leftover bytes from a longer earlier file.
                fsOutput.SetLength(fsOutput.Position);
                memory.Dispose();

                OnAfterSaving();
            }
            catch (Exception x)
            {
                sMsg = ZenraTra.General.FormatableException.ExtractMessages(x);
            }

            finally
            {
                if (fsOutput != null)
                {
                    fsOutput.Close();
                    fsOutput.Dispose();
                }
                // This runs even when the failure came before enterSerialization; the clamp in
                // leaveSerialization absorbs that.
                leaveSerialization();
            }

            return sMsg == null;
        }
        #endregion

        #region Document Serialization


        /// <summary>
        /// Deserialize current app state from a known filepath.
        /// </summary>
        public static bool Load<TXML>(out TXML txout, out string sMsg) where TXML : UtilitySerializer, new()
        {
            return Load(null, null, out txout, out sMsg);
        }

        /// <summary>
        /// Deserialize current app state from a known filepath, with an optional password.
        /// </summary>
        public static bool Load<TXML>(string sPath, string sPassword, out TXML txout, out string sErrorMessage) where TXML : UtilitySerializer, new()
        {
            sErrorMessage = null;
            txout = default(TXML);
            TextReader textreader = null;
            bool bCrypt = !string.IsNullOrEmpty(sPassword);

            try
            {
                MemoryStream msDecrypted = null;

                if (string.IsNullOrEmpty(sPath))
                {
                    // A throwaway instance supplies the default path, so a subclass constructor
                    // runs even when no document is loaded yet.
                    sPath = new TXML().CurrentDocumentFileNamePath(false);
                }

                if (!File.Exists(sPath))
                {
                    throw new ApplicationException(string.Format("UtilitySerializer: Configuration file does not exist: '{0}'", sPath));
                }

                if (bCrypt)
                {
                    FileStream fsCrypt = new FileStream(sPath, FileMode.Open);
                    byte[] abEnc = new byte[fsCrypt.Length];
                    fsCrypt.Read(abEnc, 0, (int)fsCrypt.Length);
                    fsCrypt.Close();
                    fsCrypt.Dispose();
                    fsCrypt = null;

                    byte[] decrypted = ZenraTra.Encryption.RijndaelStream.DecryptOnce(abEnc, sPassword);
                    msDecrypted = new MemoryStream(decrypted);
                    textreader = new StreamReader(msDecrypted);
                    string sText = textreader.ReadToEnd();

                    // A wrong password usually yields bytes that do not start with the XML
                    // declaration, so it is reported as a decryption failure instead of a parse
                    // error. This relies on the serializer writing that declaration first.
                    if (string.Compare(sText, 0, "<?xml version=\"1.0\"", 0, "<?xml version=\"1.0\"".Length) != 0)
                    {
                        throw new ApplicationException("UtilitySerializer: decryption failed.");
                    }

                    // Rewinding is needed because ReadToEnd consumed the stream during the check.
                    msDecrypted.Seek(0, SeekOrigin.Begin);
                    textreader = new StreamReader(msDecrypted);
                }
                else
                {
                    textreader = new StreamReader(sPath);
                }

                XmlSerializer serializer = new XmlSerializer(typeof(TXML));

                enterSerialization();

                txout = (TXML)serializer.Deserialize(textreader);

                // The path is set before VerifyIdentity, so an identity failure still records
                // where the document came from, but the result is then discarded at the end.
                txout.LoadedDocumentPath = sPath;
                txout.VerifyIdentity();
                txout.OnAfterLoading();
                textreader.Close();
                if (msDecrypted != null) msDecrypted.Dispose();
            }
            catch (Exception x)
            {
                sErrorMessage = string.Format("Error: {0}", ZenraTra.General.FormatableException.ExtractMessages(x));
            }
            finally
            {
                if (textreader != null)
                {
                    textreader.Close();
                    textreader.Dispose();
                }
                leaveSerialization();          
            }

            // On any failure the caller gets null, never a partly checked document.
            if ( sErrorMessage != null ) txout = default(TXML);

            return (txout != null);
        }

        /// <summary>
        /// Deserialize current app state from a zipped XML archive, possibly protected by an encryption password.
        /// </summary>
        public static bool LoadCompressed<TXML>(string sPath, string sPassword, out TXML txout, out string sErrorMessage) where TXML : UtilitySerializer, new()
        {
            sErrorMessage = null;
            txout = default(TXML);
            TextReader textreader = null;
            bool bCrypt = !string.IsNullOrEmpty(sPassword);

            try
            {
                // Unlike Load, the depth count rises here before the path and existence checks, so
                // those run as part of serialization.
                enterSerialization();
                if (string.IsNullOrEmpty(sPath))
                {
                    sPath = new TXML().CurrentDocumentFileNamePath(true);
                }

                if (!File.Exists(sPath))
                {
                    throw new ApplicationException(string.Format("UtilitySerializer: Configuration file does not exist: '{0}'", sPath));
                }

                if (bCrypt)
                {
                    FileStream fsCrypt = new FileStream(sPath, FileMode.Open);
                    byte[] abEnc = new byte[fsCrypt.Length];
                    fsCrypt.Read(abEnc, 0, (int)fsCrypt.Length);
                    fsCrypt.Close();
                    fsCrypt.Dispose();
                    fsCrypt = null;

                    byte[] decrypted = ZenraTra.Encryption.RijndaelStream.DecryptOnce(abEnc, sPassword);
                    txout = ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZStreamer<TXML>.LoadBinaryCompressed(decrypted);
                }
                else
                {
                    txout = ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZStreamer<TXML>.Load(sPath, true);
                }

                // If the ZStreamer load returns null without throwing, this line raises
                // NullReferenceException and the caller gets only its message.
                txout.LoadedDocumentPath = sPath;
                txout.VerifyIdentity();
                txout.OnAfterLoading();
            }
            catch (Exception x)
            {
                // Only the top exception's message is reported here, unlike Load, which gathers
                // nested messages.
                sErrorMessage = string.Format("Error: {0}", x.Message);
            }
            finally
            {
                if (textreader != null)
                {
                    textreader.Close();
                    textreader.Dispose();
                }
                leaveSerialization();
            }
            
            if (sErrorMessage != null) txout = default(TXML);

            return (txout != null);
        }

        public static bool SaveCompressed<TXML>(string sPath, string sPassword, TXML tx, out string sMsg) where TXML : UtilitySerializer, new()
        {
            sMsg = null;
            bool bCrypt = !string.IsNullOrEmpty(sPassword);

            try 
            {
                tx.LastUpdateTimeStamp = DateTime.Now;
                tx.SetCreationInfo();
                tx.OnBeforeSaving();

                if (string.IsNullOrEmpty(sPath)) sPath = tx.CurrentDocumentFileNamePath(true);

                enterSerialization();

                if (bCrypt)
                {
                    // The compressed payload is encoded as Unicode before encryption, so
                    // LoadCompressed has to decode it the same way. The file is created only once
                    // the bytes are ready, so a failure before leaves an earlier file as it was.
                    byte[] abCompressed = ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZStreamer<TXML>.SaveBinaryCompresssed(tx, Encoding.Unicode);
                    byte[] abEnc = ZenraTra.Encryption.RijndaelStream.EncryptOnce(abCompressed, sPassword);
                    using (FileStream fsOutput = new FileStream(sPath, FileMode.Create, FileAccess.Write))
                    {
                        if (fsOutput == null)
                        {
                            throw new ApplicationException("UtilitySerializer: unable to create encrypted and compressed output file");
                        }

                        fsOutput.Write(abEnc, 0, abEnc.Length);
                        fsOutput.Flush();
                        fsOutput.Close();
                    }
                }
                else
                {
                    ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZStreamer<TXML>.Save(tx, sPath, true);
                }               
            }
            catch (Exception x)
            {
                sMsg = x.Message;
            }
            finally
            {
                leaveSerialization();
            }

            return sMsg == null;
        }
        #endregion
    }

    /// <summary>
    /// A document that is serializable via XML.
    /// </summary>
    public class SerializedDocument : UtilitySerializer
    {
        /// <summary>
        /// If true, then loading a document from a mismatched application throws an exception.
        /// </summary>
        public static bool ThrowApplicationMismatch { get; set; }

        /// <summary>
        /// If true, then loading a document from a mismatched version throws an exception.
        /// </summary>
        public static bool ThrowVersionMismatch { get; set; }

        /// <summary>
        /// If true, then loading a document from a mismatched type throws an exception.
        /// </summary>
        public static bool ThrowDocumentTypeMismatch { get; set; }

        /// <summary>
        /// If true, then the serializable document self-identifies with the assembly that
        /// defined it's serialization. If false, it self-identifies with the application which
        /// called it.
        /// </summary>
        public static bool UseAssemblyIdentity { get; set; }

        /// <summary>
        /// By default, mismatches throw exceptions, because the client app must coordinate with the
        /// assembly defining the document.
        /// </summary>
        static SerializedDocument() 
        {
            // Strict by default: any application, version or type mismatch stops the load.
            ThrowApplicationMismatch = ThrowVersionMismatch = ThrowDocumentTypeMismatch = true;
            UseAssemblyIdentity = false;
        }

        /// <summary>
        /// Get the identity assembly that should interpret this document.
        /// </summary>
        public virtual Assembly IdentityAssembly
        {
            get
            {
                if (!UseAssemblyIdentity)
                {
                    return UtilitySerializer.ApplicationAssembly;
                }
                else
                {
                    return GetType().Assembly;
                }
            }
        }

        #region Declaration
        public SerializedDocument()
            : base()
        {
            // This replaces the class name set by the base constructor with the identity
            // assembly's name, which VerifyIdentity later compares against. The file names derived
            // from the class name are not rebuilt.
            DocumentTypeName = IdentityAssembly.GetName().Name;
        }

        public SerializedDocument(string sDocumentFileName)
            : base(sDocumentFileName)
        {
            DocumentTypeName = IdentityAssembly.GetName().Name;
        }

        #endregion

        /// <summary>
        /// On a version mismatch, the document type self-identifies, allowing us to
        /// notify maintenance effort about WHICH documents are versioning.
        /// </summary>
        public virtual string GetDocumentTypeInternalName()
        {
            return IdentityAssembly.GetName().Name;
        }

        /// <summary>
        /// The default serialization happens against the default folder path.
        /// </summary>
        public override string DefaultDocumentFileNamePath()
        {
            if (!string.IsNullOrEmpty(LoadedDocumentPath))
            {
                return LoadedDocumentPath;
            }

            return Path.Combine(FolderPathDefault(), DocumentFileName);
        }

        protected override void VerifyIdentity()
        {
            string sAppName = UtilitySerializer.DefaultApplicationName;

            // The comparison is case sensitive. The trace message below prints the current
            // application as the document's and the reverse.
            if (string.Compare(ApplicationName, sAppName) != 0)
            {
                if (ThrowApplicationMismatch)
                {
                    throw new ApplicationException("SerializedDocument: loaded document is not from this application ");
                }
                else
                {
                    Trace.WriteLine(string.Format("SerializedDocument: document from application {0} loaded into application {1}", sAppName, ApplicationName));
                }
            }

            if (!IsCompatibleVersion())
            {
                if (ThrowVersionMismatch)
                {
                    throw new ApplicationException("SerializedDocument: loaded document from different version of this application ");
                }
                else
                {
                    Trace.WriteLine(string.Format("SerializedDocument: document from version {0} loaded into application version {1}", VersionInformation, UtilitySerializer.DefaultVersion));
                }
            }
        
            string sTypeName = GetDocumentTypeInternalName();

            // A document saved by the same class under a different UseAssemblyIdentity setting has
            // a different type name and fails here.
            if (string.Compare(DocumentTypeName, sTypeName) != 0)
            {
                if (ThrowDocumentTypeMismatch)
                {
                    throw new ApplicationException("SerializedDocument: loaded document is not of same type");
                }
                else
                {
                    Trace.WriteLine(string.Format("SerializedDocument: document type {0} loaded into document type {1}", DocumentTypeName, sTypeName));
                }
            }
        }
    }

    /// <summary>
    /// A full-featured serializable dictionary for use by configured documents.
    /// When serializing, the dictionary is formatted by keys and values. Therefore,
    /// the key and value types themselves must be serializable.
    /// It turns out that both &lt;string, string&gt; and &lt;string, any type&gt; are okay
    /// for using with XML serialization.
    /// </summary>
    [XmlRoot("Dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary() : base() { }
        public SerializableDictionary(IEqualityComparer<TKey> eqcomp) : base(eqcomp) { }

        #region Xml Serialization
        public System.Xml.Schema.XmlSchema GetSchema() { return null; }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("Item");
                
                reader.ReadStartElement("Key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("Value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                this.Add(key, value);

                reader.ReadEndElement();
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("Item");

                writer.WriteStartElement("Key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("Value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
        #endregion
    }


    /// <summary>
    /// A StringKeySerializableDictionary is specialized to use string keys, which
    /// is a very common use case.
    /// </summary>
    public class StringKeySerializableDictionary<TValue> : SerializableDictionary<string, TValue>
    {
        /// <summary>
        /// The cliend of this class chooses comparer semantics.
        /// </summary>
        public StringKeySerializableDictionary(ZenraTra.General.StringInsensitiveComparer cmp)
            : base(cmp)
        {
        }

        public StringKeySerializableDictionary()
            : base()
        {
        }
    }

    /// <summary>
    /// A case insensitive string serializable dictionary
    /// </summary>
    public class CaseInsensitiveStringKeySerializableDictionary<TValue> : StringKeySerializableDictionary<TValue>
    {
        public CaseInsensitiveStringKeySerializableDictionary()
            : base(new ZenraTra.General.StringInsensitiveComparer())
        {
        }
    }
}
