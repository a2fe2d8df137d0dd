/*
 * Configuration text service over LandaliaDbWrapper. GetConfigString throws ArgumentException only
 * when the native lookup fails and ignorUnkownKey is false. SetConfigString and RefreshConfDB
 * raise ConfigChanged only when the native call succeeds.
 */
namespace BelneVel.KRCModel.Language
{

	public class UserTextImpl : ModelElementImpl, IUserText
	{
		private ConfigChangedEventHandler configChangedEvent;

		public UserTextImpl (ModelElementImpl Parent):
			base (Parent)
		{
		}

        #region IText Implementierung

		event ConfigChangedEventHandler IUserText.ConfigChanged
		{
			add    { configChangedEvent += value; }
			remove { configChangedEvent -= value; }
		}

		string IUserText.GetConfigString (string module, string key)
		{
			// Passing true means this overload never throws for an unknown key.
			return ((IUserText)this).GetConfigString (true, module, key);
		}

		string IUserText.GetConfigString (bool ignorUnkownKey, string module, string key)
		{
			string text;
			
			bool bResult = LandaliaDbWrapper.GetConfigString (out text, module, key);
			
			// Unlike LanguageImpl, the returned text is not compared with the key.
			if( bResult || ignorUnkownKey )
			{
				return text;
			}
			else
			{
				throw new System.ArgumentException ();
			}
		}

		bool IUserText.SetConfigString (string text, string module, string key)
		{
			bool ok = LandaliaDbWrapper.SetConfigString (text, module, key);

			if (ok && configChangedEvent != null)
			{
				configChangedEvent (this, System.EventArgs.Empty);
			}

			return ok;
		}

		bool IUserText.RefreshConfDB()
		{
			bool ok = LandaliaDbWrapper.RefreshConfDB ();

			if (ok && configChangedEvent != null)
			{
				configChangedEvent (this, System.EventArgs.Empty);
			}

			return ok;
		}
		#endregion
	}
}
