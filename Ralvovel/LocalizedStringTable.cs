/*
 * Looks up localized strings in a StringTable, falling back to the lookup key itself, with an
 * overload that passes the looked-up text to String.Format.
 */
using System;

using Ralvovel.Utilities;

namespace Ralvovel
{
    [System.Xml.Serialization.XmlRoot("root")]
    public class LocalizedStringTable : StringTable
    {
        public LocalizedStringTable()
            : base()
        {
        }
        
		// ローカライズされた文字列を取得
		public string Get(string value)
        {
          return this.GetLocalizedString(value);
        }

		// ローカライズされた文字列をString.Formatメソッドに従って置き換える
		public string Get(string value, params object[] strs)
		{
			return String.Format(this.Get(value), strs);
		}

        /// <summary>
        /// Missing or empty entries return the key unchanged, so Get("Cancel") yields "Cancel" when
        /// the table has no translation.
        /// </summary>
        protected virtual string GetLocalizedString(string value)
        {
            string s;
            this.TryGetValue(value, out s);
            if (String.IsNullOrEmpty(s))
                return value;
            else
                return s;
        }
    }
}
