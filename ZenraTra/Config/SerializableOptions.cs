/*
 * Keeps options as string key/value pairs, converting ints, doubles and other objects to and from
 * text. Save with a null value removes the key. Get returns null for a missing key, and the
 * numeric getters return a MinValue sentinel when the text is missing or does not parse.
 */
using System;
using System.Globalization;

namespace ZenraTra.Config
{
	public class SerializableOptions : SerializableDictionary<string,string>
	{
		public void Save( string sKey, string sValue )
		{
			if( string.IsNullOrEmpty(sKey) ) {
				throw new ApplicationException("Invalid option storage in SerializableOptions" );
			}
			// After removal, a later Get returns null, the same as for a key that was never saved.
			if( sValue==null ) {
				if( ContainsKey(sKey) ) {
					Remove(sKey);
				}
			} else {
				this[sKey] = sValue;
			}
		}

		public void Save( string sKey, int iValue )
		{
			// Formatted with the current culture, which is also how GetInteger parses it.
			Save( sKey, iValue.ToString() );
		}

		public void Save( string sKey, object o )
		{
			// Non-null objects are written in the invariant culture, matching how GetDouble reads
			// them.
			Save( sKey, o==null ? null : Convert.ToString(o,CultureInfo.InvariantCulture) );
		}

		public string Get( string sKey )
		{
			if( string.IsNullOrEmpty(sKey) ) {
				throw new ApplicationException("Invalid option storage in SerializableOptions" );
			}
			if( ContainsKey(sKey) ) {
				return this[sKey];
			}
			return null;
		}

		public int GetInteger( string sKey )
		{
			string str = Get(sKey);
			if( string.IsNullOrEmpty(str) ) {
				// int.MinValue stands for missing, empty or unparseable text, so a stored
				// int.MinValue cannot be told apart from those cases.
				return int.MinValue;
			} else {
				int rc;
				if( int.TryParse(str,out rc) ) {
					return rc;
				} else {
					return int.MinValue;
				}
			}
		}

		/// <summary>
		/// Returns double.MinValue in the same cases. Values are read in the invariant culture,
		/// as the object overload of Save writes them, whatever the current culture.
		/// </summary>
		public double GetDouble( string sKey )
		{
			string str = Get(sKey);
			if( string.IsNullOrEmpty(str) ) {
				return double.MinValue;
			} else {
				double rc;
				if( double.TryParse(str,NumberStyles.Float,CultureInfo.InvariantCulture,out rc) ) {
					return rc;
				} else {
					return double.MinValue;
				}
			}
		}
	}

}
