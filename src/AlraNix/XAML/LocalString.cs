/*
 * Holds a default text plus per-language variants and returns one of them based on the current
 * thread's culture. LocalStringConverter lets a plain string be read back as a LocalString that
 * has only Default set.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace AlraNix.XAML
{

	[Serializable]
	[TypeConverter(typeof(LocalStringConverter))]
	public class LocalString : Welvilor.Utilities.ICeliumLocalized
	{
		/// <summary>
		/// Always gives Default, whatever the current culture is.
		/// </summary>
		string Welvilor.Utilities.ICeliumLocalized.StringValue
		{
			get
			{
				return Default;
			}
		}

		public string Default = null;
		[ContainsType(typeof(LangEntry))]
		public LangEntry[] Entries = new LangEntry[0];

		public LocalString()
		{
		}

		public LocalString(string defaultText)
		{
			this.Default = defaultText;
		}

		public LocalString(string defaultText, LangEntry[] langEntries)
		{
			this.Default = defaultText;
			this.Entries = langEntries;
		}

		/// <summary>
		/// Each call copies every entry into an array one slot longer. A duplicate language is not
		/// checked, and ToString returns the first entry that matches.
		/// </summary>
		public void Add(string lang, string val)
		{
			LangEntry[] newEntries = new LangEntry[this.Entries.Length + 1];
			Array.Copy(Entries, newEntries, this.Entries.Length);
			newEntries[this.Entries.Length] = new LangEntry(lang, val);
			this.Entries = newEntries;
		}

		/// <summary>
		/// With culture "fr-FR" the name becomes "FR-FR" and is compared to LangCode ignoring case.
		/// An entry "fr-fr" matches, but a bare "fr" does not, and DialectCode is never consulted.
		/// Culture "en-US" skips the entries and returns Default.
		/// </summary>
		public override string ToString()
		{
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			string s = culture.Name.ToUpper();
			if (s == "EN-US")
				return Default;

			foreach (LangEntry le in this.Entries)
				if (String.Equals(le.LangCode, s, StringComparison.CurrentCultureIgnoreCase))
				{
					// An entry with null Text falls back to Default instead of returning null.
					if (le.Text == null)
						return Default;
					return le.Text;
				}
			return Default;
		}

		public static explicit operator string(LocalString ls)
		{
			// Gives the culture-dependent text; a null LocalString throws here.
			return ls.ToString();
		}

		[Serializable]
		public class LangEntry
		{
			public string LangCode = null;
			public string DialectCode = null;
			public string Text = null;

			public LangEntry()
			{
			}

			public LangEntry(string langCode, string text)
			{
				this.LangCode = langCode;
				this.Text = text;
			}

			public LangEntry(string langCode, string dialect, string text)
			{
				this.LangCode = langCode;
				this.DialectCode = dialect;
				this.Text = text;
			}
		}
	}

	/// <summary>
	/// Reads a LocalString that was written as one string back as a LocalString with that Default.
	/// </summary>
	public class LocalStringConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		/// <summary>
		/// Non-string values go to the base converter.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string)
				return new LocalString((string)value);
			return base.ConvertFrom(context, culture, value);
		}
	}
}
