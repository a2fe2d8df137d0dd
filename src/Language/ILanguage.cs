/*
 * Declares lookups of language-dependent texts by module and key, switching the language by
 * numeric ID or by culture, and a LanguageChanged event whose arguments carry the new ID and
 * charset code.
 */
namespace BelneVel.KRCModel.Language
{
	using System.Globalization;

	/// <summary>
	/// Sprachabhängige Texte aus der Sprachdatenbank und die eingestellte Sprache.
	/// </summary>
	public interface ILanguage
	{
		event LanguageChangedEventHandler LanguageChanged;

		CultureInfo[] GetAvailableCultures();
		CultureInfo[] GetAvailableCultures(bool includeCurrent);

		/// <summary>
		/// langID is an unsigned 16-bit value, the same type as LanguageChangedEventArgs.LCID; the
		/// example passes 1033.
		/// </summary>
		bool SetLanguage(ushort langID, bool user);
		bool SetLanguage(CultureInfo ci);

		string GetLanguageString(string module, string key);
		string GetLanguageString(string module, string key, string[] parameter);
		string GetLanguageString(string module, string key, string[] parameter, bool[] areParameterDB);
		string GetLanguageString(bool ignorUnkownKey, string module, string key);
		string GetLanguageString(bool ignorUnkownKey, string module, string key, string[] parameter);
		string GetLanguageString(bool ignorUnkownKey, string module, string key, string[] parameters, bool[] areParameterDB);

		short GetCurCharsetCode();
		bool RefreshLangDB();
		bool RefreshConfDB();
	}

	public delegate void LanguageChangedEventHandler(object sender, LanguageChangedEventArgs e);

	/// <summary>
	/// Both values are set once in the constructor and exposed read-only.
	/// </summary>
	public class LanguageChangedEventArgs : System.EventArgs
	{
		private ushort lcid;
		private short charsetCode;

		public LanguageChangedEventArgs(ushort lcid, short charsetCode)
		{
			this.lcid = lcid;
			this.charsetCode = charsetCode;
		}

		public ushort LCID
		{
			get { return lcid; }
		}

		public short CharsetCode
		{
			get { return charsetCode; }
		}
	}
}
