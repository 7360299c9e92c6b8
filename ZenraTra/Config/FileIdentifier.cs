/*
 * Describes the file extensions a program reads, writes or both, each with a storage kind, a
 * description and a default flag. The extensions are kept in an ExtensionSet keyed by lowercase
 * text, and FileIdentifier wraps that set. Find looks up a name or path for a mode. Filter joins
 * the matching entries into one '|'-separated string of description and pattern pairs.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace ZenraTra.Config
{
	public class FileIdentifier : IEnumerable<FileIdentifier.Extension>
	{
		public class Extension
		{
			/// <summary>
			/// Mode values are bit flags, so a bitwise AND of Both with either Input or Output is
			/// nonzero.
			/// </summary>
			public enum EMode { Input=1, Output=2, Both=(Input|Output) };
			public enum EStore { Unknown=0, Standard=1, XML=2, Compressed=3 };

			public string		Text { get; private set; }
			public EMode		Mode { get; private set; }
			public EStore		Store { get; private set; }
			public string		Description { get; private set; }
			public bool			IsDefault { get; private set; }

			public Extension(EMode md, EStore store, string sText, string sDescription, bool bDefault = false )
			{
				Mode = md;
				Store = store;
				// Text must be a dot followed by at least one character, so "." and "txt" both
				// throw. It is stored lowercased, which is the key ExtensionSet uses.
				if( string.IsNullOrEmpty(sText) || sText.Length<2 || sText[0]!='.' ) {
					throw new ApplicationException("FileIdentifier.Extension: invalid extension");
				}
				Text = sText.ToLower();
				if( string.IsNullOrEmpty(sDescription) ) {
					sDescription = string.Format("Extension {0}",Text);
				}
				Description = sDescription;
				IsDefault = bDefault;
			}

			public bool Compare( String sText )
			{
				return String.Compare( sText, Text, true )==0;
			}

			public override string ToString()
			{
				// For description "Text" and ".txt" this gives "Text (*.txt)|*.txt".
				return string.Format( "{0} (*{1})|*{1}", Description, Text );
			}
		}

		public class ExtensionSet : Dictionary<string,Extension>
		{
			public void Add( Extension ext )
			{
				// Indexer assignment rather than Dictionary.Add, so a second extension with the
				// same text replaces the first instead of throwing.
				this[ext.Text] = ext;
			}

			public void Add( Extension.EMode md, Extension.EStore store, string sText, string sDescription )
			{
				Add( new Extension(md,store,sText,sDescription,false) );
			}

			public Extension Find( Extension.EMode md, string sText )
			{
				if( string.IsNullOrEmpty(sText) ) {
					return null;
				}
				// Text without a leading dot is treated as a file name. "data/File.XML" becomes
				// ".XML" and is lowercased for the lookup, while a name with no extension gives an
				// empty string and returns null.
				if( sText[0]!='.' ) {
					sText = Path.GetExtension(sText);
				}
				if( string.IsNullOrEmpty(sText) || sText[0]!='.' ) {
					return null;
				}
				Extension ext;
				// Tested as bit flags, as in Filter, so a Both entry is found for either mode.
				if( TryGetValue(sText.ToLower(),out ext) && (ext.Mode & md)!=0 ) {
					return ext;
				}
				return null;
			}

			/// <summary>
			/// Returns the first default met while enumerating whose store equals efmt, or any
			/// default when efmt is Unknown, and null when there is none.
			/// </summary>
			public Extension GetDefault( Extension.EStore efmt = Extension.EStore.Unknown )
			{
				Extension rc = null;
				foreach( Extension ext in Values ) {
					if( ext.IsDefault ) {
						if( efmt==Extension.EStore.Unknown || efmt==ext.Store ) {
							rc = ext;
							break;
						}
					}
				}
				return rc;
			}
		}

		public ExtensionSet Extensions { get; private set; }

		public FileIdentifier()
		{
			Extensions = new ExtensionSet();
		}

		public FileIdentifier( IEnumerable<Extension> enumExt ) : this()
		{
			foreach( Extension ext in enumExt ) {
				Extensions.Add( ext );
			}
		}

		public string Filter( Extension.EMode md )
		{
			StringBuilder sb = new StringBuilder();
			foreach( Extension ext in Extensions.Values ) {
				// With md Input, both Input and Both entries are listed; if nothing matches, the
				// result is an empty string.
				if( (ext.Mode & md)!=0 ) {
					if( sb.Length>0 ) {
						sb.Append( '|' );
					}
					sb.Append( ext.ToString() );
				}
			}
			return sb.ToString();
		}

		public void Add( Extension ext )
		{
			Extensions.Add(ext);
		}

		public Extension Find( Extension.EMode md, string sText )
		{
			return Extensions.Find( md, sText );
		}

		IEnumerator<Extension> IEnumerable<Extension>.GetEnumerator()
		{
			return getEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return getEnumerator();
		}

		private IEnumerator<Extension> getEnumerator()
		{
			foreach( Extension ext in Extensions.Values ) {
				yield return ext;
			}
		}
	}
}
