/*
 * Declares user settings read and written as text by module and key; SetConfigString takes the
 * text before module and key, and ConfigChanged carries plain EventArgs.
 */
namespace BelneVel.KRCModel.Language
{
	/// <summary>
	/// Einstellungen des Benutzers aus der Datenbank.
	/// </summary>
	public interface IUserText
	{
		event ConfigChangedEventHandler ConfigChanged;

		string GetConfigString(string module, string key);
		string GetConfigString(bool ignorUnkownKey, string module, string key);
		bool SetConfigString(string text, string module, string key);
		bool RefreshConfDB();
	}

	public delegate void ConfigChangedEventHandler(object sender, System.EventArgs e);
}
