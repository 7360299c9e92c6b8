using System;
using System.Windows.Forms;
using System.Resources;
using System.Reflection;
using System.IO;
using System.Text;

namespace ZenraTra.Forms
{
    /// <summary>
    /// This class has methods to provide the assembly and namespace to resources within an assembly, to read
    /// form (*.resx) string resources and binary resources.
    /// </summary>
    /// <remarks>Binary resources can be referenced as source files in a or *.resx or added through the VisualStudio 
    /// Properties tab for the assembly.</remarks>
    public class ResHelper
    {
        string sNamespace;              //!< Namespace where embedded resources are to be fetched.
        ResourceManager rm;             //!< Resource Manager to load string resources.
        Assembly asm;                   //!< The assembly where string resource is embedded.

        /// <summary>
        /// Constructor. Mainly provides the assembly and its namespace to be referenced. Primes the resource
        /// manager.
        /// </summary>
        /// <param name="asm">Assembly from which resources need to be fetched.</param>
        /// <param name="sNamespace">Namespace of the assembly.</param>
        public ResHelper(Assembly asm, string sNamespace)
        {
            this.sNamespace = sNamespace;
            this.asm = asm;
            // The manager resolves "<sNamespace>.resources" in asm lazily, so a wrong namespace
            // only fails at the first lookup, not here.
            this.rm = new ResourceManager(sNamespace, asm);
        }

        /// <summary>
        /// Constructor. Mainly provides the namespace to be referenced. Primes the resource manager.
        /// </summary>
        /// <param name="sNamespace">Namespace of the assembly.</param>
        public ResHelper(string sNamespace) : this(Assembly.GetEntryAssembly(), sNamespace)
        {
        }

        /// <summary>
        /// Default constructor. This works if the VisualStudio project was not renamed unless there are multiple
        /// resource files like blah.resx and blah.fr.resx.  
        /// </summary>
        public ResHelper() : this(DefaultNamespace()) 
        {
        }

        /// <summary>
        /// Uses the namespace of any of the open GUI forms as the default namespace.
        /// </summary>
        /// <remarks>This works if the VisualStudio project was not renamed unless there are multiple
        /// resource files like blah.resx and blah.fr.resx.  </remarks>
        /// <returns>Namespace of the first open form.</returns>
        public static string DefaultNamespace()
        {
            // Stays null when no form is open yet, for example before Application.Run, and the
            // default constructor then passes null on as the namespace.
            string s=null;
            foreach( Form form in Application.OpenForms )
            {
                s = form.GetType().Namespace;
                // Only the first open form counts; later forms from other namespaces are ignored.
                break;
            }
            return s;
        }

        /// <summary>
        /// Fully qualified resource includes namespace, so turn the resource/filename without its namespace into 
        /// a fuller form (restive) that includes the namespace.
        /// </summary>
        string ResourceName( string sRes )
        {
            // For example namespace "App" and "Strings" give "App.Strings"; the names are joined
            // as given, with no trimming of dots.
            StringBuilder sb = new StringBuilder( this.sNamespace );
            sb.Append( '.' );
            sb.Append( sRes );
            return sb.ToString();
        }

        /// <summary>
        /// Each form can have its own resources with arbitrary names.  Fetchs the string if the form's resources 
        /// contain them.
        /// </summary>
        public  string StringResource( string sRes, string sKey )
        {
            string sn = ResourceName( sRes );
            // A fresh manager is built for every call, so nothing is cached across lookups of the
            // same resource.
            return StringResource(new ResourceManager(sn, this.asm), sKey);
        }

        /// <summary>
        /// Normally, string resources are in a *.resx per form or user control.  This API fetches a
        /// string resource.
        /// </summary>
        /// <param name="skey">Unique name.</param>
        /// <returns>Matching string resource.</returns>
        public  string StringResource( string skey )
        {
            return StringResource(rm, skey);
        }

        /// <summary>
        /// Fetch string resources. 
        /// </summary>
        /// <param name="rmx">Resource manager usually created's and maintained by the constuctor of a control or form.</param>
        /// <param name="skey">Unique name of the resource string.</param>
        /// <returns>Matching string resource.</returns>
        /// <exception cref="ApplicationException">Thrown when the string resource fails to load.</exception>
        public static string StringResource(  ResourceManager rmx, string skey )
        {
            try
            {
                // GetString returns null for a missing key rather than throwing, so callers must
                // handle null as well as the wrapped exception.
                return rmx.GetString( skey );
            }
            catch( Exception exc )
            {
                string scrisis = String.Format( "Failed to load string named '{0}'({1})", skey, exc.Message );

                // The original exception is kept as the inner exception so its type and stack stay
                // visible.
                throw new ApplicationException( scrisis, exc );
            }                
        }

        /// <summary>
        /// A form's namespace can also have binary resources as defined in a *.resx or as added to the project's 
        /// resources in the "Resources" tab of the project's properties menu.
        /// </summary>
        /// <param name="sRes">Name of the resource, without the namespace.</param>
        public Stream GetResourceStream(string sRes)
        {
            string sn = ResourceName(sRes);
            // Returns null when no manifest resource has that exact, case-sensitive name.
            return this.asm.GetManifestResourceStream(sn);
        }

        /// <summary>
        /// A form's namespace can also have binary resources as defined in a *.resx or as added to the project's 
        /// resources in the "Resources" tab of the project's properties menu.
        /// </summary>
        /// <param name="sResName">Name of the embedded binary resource in a form's (sub-)namespace.</param>
        public Stream GetResourceStream(string sResName, string sDirName)
        {
            // The directory comes first, so "Icons" and "a.png" become "Icons.a.png", which
            // ResourceName then prefixes with the namespace.
            StringBuilder sb = new StringBuilder(sDirName);
            sb.Append(".");
            sb.Append(sResName);
            return this.GetResourceStream(sb.ToString());
        }

        /// <summary>
        /// Fetch a binary resource as a single string.
        /// </summary>
        /// <param name="sResName">Name of the embedded resource.</param>
        public string GetResourceString(string sResName)
        {
            string sret = null;
            // A missing resource makes stm null, and the StreamReader constructor then throws
            // ArgumentNullException instead of returning null.
            using( Stream stm = this.GetResourceStream(sResName) )
            {
                // The reader detects a byte order mark and falls back to UTF-8 without one.
                using (StreamReader sr = new StreamReader(stm) )
                {
                    sret = sr.ReadToEnd();
                }
            }
            return sret;
        }

    }


}
