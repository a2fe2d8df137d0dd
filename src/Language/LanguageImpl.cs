/*
 * Language service of the model. On construction it chooses a culture from the registry, or else
 * the current UI culture, and applies it to the calling thread. SetLanguage switches the native
 * database first. Only on success does it update the thread cultures, write the LCID to the
 * registry and raise LanguageChanged. Text lookups forward to LandaliaDbWrapper, and parameterized
 * lookups translate flagged parameters and join them with pipes. The selectable cultures come from
 * a Jet database whose path is read from the registry.
 */
namespace BelneVel.KRCModel.Language
{
	using System.Data;
	using System.Data.OleDb;
	using System.Threading;
	using System.Globalization;
	using System.Collections;
	using System.Runtime.CompilerServices;
    using System.Text;

	using Microsoft.Win32;

	public class LanguageImpl : ModelElementImpl, ILanguage
	{
        private LanguageChangedEventHandler languageChangedEvent;
		
        public LanguageImpl(ModelElementImpl Parent):
			base(Parent)
		{
			SetDefaultLanguage ();
		}

		#region Event Behandlung

		event LanguageChangedEventHandler ILanguage.LanguageChanged
		{
			add    { languageChangedEvent += value;     }
			remove { languageChangedEvent -= value; }
		}

		/// <summary>
		/// The event args are built only when handlers exist. The LCID comes from the calling
		/// thread's CurrentCulture, which SetCultureInfo has just set, and the charset is queried
		/// from the native side at raise time.
		/// </summary>
		private void RaiseLanguageChanged ()
		{
			if( languageChangedEvent != null )
			{
                LanguageChangedEventArgs e = new LanguageChangedEventArgs((ushort)Thread.CurrentThread.CurrentCulture.LCID, LandaliaDbWrapper.GetCurCharsetCode());
				languageChangedEvent (this, e);
			}
		}
		#endregion

		#region ILanguage Implementierung

		CultureInfo[] ILanguage.GetAvailableCultures ()
		{
			return GetAvailableCultures (false);
		}

		CultureInfo[] ILanguage.GetAvailableCultures (bool includeCurrent)
		{
			return GetAvailableCultures (includeCurrent);
		}

		/// <summary>
		/// A false native result leaves the thread cultures and the registry untouched and raises
		/// no event. Example: langID 0x0407 becomes CultureInfo(1031).
		/// </summary>
		bool ILanguage.SetLanguage (ushort langID, bool user)
		{
            if (LandaliaDbWrapper.SetLanguage((short)langID, user))
			{
				SetCultureInfo (langID);
				RaiseLanguageChanged ();
				return true;
			}

			return false;
		}

		bool ILanguage.SetLanguage (CultureInfo ci)
		{
            if (LandaliaDbWrapper.SetLanguage((short)ci.LCID, false))
			{
				SetCultureInfo (ci);
				RaiseLanguageChanged ();
				return true;
			}

			return false;
		}

		/// <summary>
		/// The overloads without the flag pass ignorUnkownKey as true, so they never throw for an
		/// unknown key.
		/// </summary>
		string ILanguage.GetLanguageString (string module, string key)
		{
            return ((ILanguage)this).GetLanguageString(true, module, key);
		}

		string ILanguage.GetLanguageString (string module, string key, string[] parameter)
		{
            return ((ILanguage)this).GetLanguageString(true, module, key, parameter);
		}

        string ILanguage.GetLanguageString(string module, string key, string[] parameter, bool[] areParameterDB)
		{
            return ((ILanguage)this).GetLanguageString(true, module, key, parameter, areParameterDB);
		}

		string ILanguage.GetLanguageString (bool ignorUnkownKey, string module, string key)
		{
			string sText;

			bool bResult = LandaliaDbWrapper.GetLanguageString (out sText, module, key);

            // ArgumentException is thrown only when the native call returned false, ignorUnkownKey
            // is false and the returned text equals the key. With a false result and text "" for
            // key "X", "" is returned.
            if (bResult | ignorUnkownKey | (sText != key))
            {
                return sText;
            }
            throw new System.ArgumentException();
        }

        string ILanguage.GetLanguageString(bool ignorUnkownKey, string module, string key, string[] parameter)
		{
            // An all-false flag array means no parameter is translated; each one is passed as
            // literal text.
            bool[] areParameterDB = new bool[parameter.Length];
            return ((ILanguage)this).GetLanguageString(ignorUnkownKey, module, key, parameter, areParameterDB);
		}

        string ILanguage.GetLanguageString(bool ignorUnkownKey, string module, string key, string[] parameters, bool[] areParameterDB)
        {
            string sText = string.Empty;
            // An empty array falls back to the plain lookup. areParameterDB must be at least as
            // long as parameters, since it is indexed by each parameter's position.
            if (parameters.Length == 0)
            {
                return ((ILanguage)this).GetLanguageString(ignorUnkownKey, module, key);
            }
            else
            {
                bool bResult = LandaliaDbWrapper.GetLanguageStringParams(out sText, module, key, CreateParameterString(module, parameters, areParameterDB));

                if (bResult | ignorUnkownKey | (sText != key))
                {
                    return sText;
                }
                throw new System.ArgumentException();
            }
		}

        /// <summary>
        /// Joins the translated parameters with '|'. Example: parameters {"10", "Mod#Unit"} with
        /// flags {false, true} give "10|" followed by the text for key Unit in module Mod.
        /// </summary>
        private string CreateParameterString(string module, string[] parameters, bool[] areParameterDB)
        {
            StringBuilder parameterString = new StringBuilder();
            string parameterTranslation;
            for (int i = 0; i < parameters.Length; i++)
			{
                parameterTranslation = GetParameterTranslation(module, parameters[i], areParameterDB[i]);
                if (i > 0)
                {
                    parameterString.AppendFormat("|{0}", parameterTranslation);
                }
                else
                {
                    parameterString.Append(parameterTranslation);
                }
            }
            return parameterString.ToString();
        }

        private string GetParameterTranslation(string module, string parameterKey, bool isParameterDB)
        {
            string parameterTranslation = parameterKey;

            if (isParameterDB)
            {
                // Exactly two parts means module#key. Anything else, such as a plain key or
                // "a#b#c", is looked up whole in the caller's module.
                string[] moduleKeyGroup = parameterKey.Split('#');
                if (moduleKeyGroup.Length == 2)
                {
                    // The native success flag is ignored; whatever the out parameter holds is used
                    // as the translation.
                    LandaliaDbWrapper.GetLanguageString(out parameterTranslation, moduleKeyGroup[0], moduleKeyGroup[1]);
                }
                else
                {
                    LandaliaDbWrapper.GetLanguageString(out parameterTranslation, module, parameterKey);
                }
            }
            return parameterTranslation;
        }

        short ILanguage.GetCurCharsetCode()
		{
			// Für die Konvertierung von Systemausgaben.
            return LandaliaDbWrapper.GetCurCharsetCode();
		}

		bool ILanguage.RefreshLangDB()
		{
            // LanguageChanged is raised even when the refresh fails.
            bool ok = LandaliaDbWrapper.RefreshLangDB();

			RaiseLanguageChanged ();

			return ok;
		}

		bool ILanguage.RefreshConfDB()
		{
            // Raises no event here; UserTextImpl.RefreshConfDB raises ConfigChanged for the same
            // native call.
            return LandaliaDbWrapper.RefreshConfDB();
		}
		#endregion

		#region Hilfsmethoden

		/// <summary>
		/// Priority order: LanguageId as a DWORD, then Language as a hex string ("0407" gives
		/// 1031), then the current UI culture's LCID. A malformed hex string keeps that LCID.
		/// Without the registry key the UI culture object is used as is.
		/// </summary>
		private void SetDefaultLanguage()
		{
			// Initialize with default system locale
            CultureInfo loc = CultureInfo.CurrentUICulture;

			using( RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LANDALIA Roboter GmbH\DataBase") )
			{
				if( key != null )
				{
					object value = key.GetValue ("LanguageId");
					int langID = loc.LCID; 
					if (value != null)
					{
						langID = (int)value;
					}
					else
					{
						value = key.GetValue ("Language");
						
						if (value != null)
						{
							try
							{
								langID = int.Parse (value.ToString (), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
							}
							catch (System.FormatException)
							{
							}
						}
					}
					loc = new CultureInfo (langID);
				}
			}
			SetCultureInfo (loc);
		}

		private void SetCultureInfo (int langId)
		{
			SetCultureInfo (new CultureInfo (langId));
		}

		private void SetCultureInfo (CultureInfo newCi)
		{
			if (newCi.IsNeutralCulture)
			{
                // A neutral culture's LCID holds only the primary language. OR-ing 0x400 adds the
                // default sublanguage, so neutral German 0x0007 becomes 0x0407, a specific culture
                // that can be assigned to CurrentCulture.
                newCi = new CultureInfo(0x400 | newCi.LCID);
			}

			// Only the calling thread changes; other threads keep their cultures.
			Thread.CurrentThread.CurrentUICulture = newCi;
			Thread.CurrentThread.CurrentCulture = newCi;
			using( RegistryKey key = Registry.LocalMachine.CreateSubKey (@"SOFTWARE\LANDALIA Roboter GmbH\RobotData"))
			{
				if (key != null)
				{
					// Stored in LocalMachine under RobotData, a different key from the CurrentUser
					// one read at startup.
					key.SetValue ("LanguageID", newCi.LCID);
				}
			}
		}

		/// <summary>
		/// Reads Language_id from the rows flagged Available. Unless includeCurrent is set, the row
		/// matching the thread's UI culture is skipped; for example, with UI culture 1031 the row
		/// 1031 is left out.
		/// </summary>
		private CultureInfo[] GetAvailableCultures (bool includeCurrent)
		{
			string sDataSource = GetDataSource ();

			string strConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;"
				+ "Password=\"\";User ID=Admin;"
				+ "Data Source=" + sDataSource + ";"
				+ "Mode=Share Deny None;"
				+ "Extended Properties=\"\";"
				+ "Jet OLEDB:System database=\"\";"
				+ "Jet OLEDB:Registry Path=\"\";"
				+ "Jet OLEDB:Database Password=\"\";"
				+ "Jet OLEDB:Engine Type=4;"
				+ "Jet OLEDB:Database Locking Mode=0;"
				+ "Jet OLEDB:Global Partial Bulk Ops=2;"
				+ "Jet OLEDB:Global Bulk Transactions=1;"
				+ "Jet OLEDB:New Database Password=\"\";"
				+ "Jet OLEDB:Create System Database=False;"
				+ "Jet OLEDB:Encrypt Database=False;"
				+ "Jet OLEDB:Don't Copy Locale on Compact=False;"
				+ "Jet OLEDB:Compact Without Replica Repair=False;"
				+ "Jet OLEDB:SFP=False";

			string sQuery = "SELECT Language_id " +
				" FROM Languages" +
				" WHERE Available";

			DataSet dsTree = new DataSet ();
			dsTree.Tables.Add ("Languages");

			OleDbConnection cnTree = new OleDbConnection (strConnectionString);
			OleDbCommand cmdTree = new OleDbCommand (sQuery, cnTree);
			OleDbDataAdapter daTree= new OleDbDataAdapter(cmdTree);

            // Open sits outside the try, so a failed open leaves nothing to close. Once Open
            // succeeds, the finally closes the connection even if Fill throws.
            cnTree.Open();
			try
			{
                daTree.Fill(dsTree, "Languages");
			}
			finally
			{
				cnTree.Close();
			}

			// Ergebnisse zurückgeben
			DataRowCollection rows = dsTree.Tables["Languages"].Rows;
			ArrayList list = new ArrayList (rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                if (includeCurrent ||
                    (Thread.CurrentThread.CurrentUICulture.LCID != (int)rows[i][0]))
                {
                    // Language_id must hold integers, because the (int) cast unboxes the cell.
                    list.Add(new CultureInfo((int)rows[i][0]));
                }
            }

            CultureInfo[] cultures = new CultureInfo[list.Count];
			list.CopyTo (cultures);

            return cultures;
		}

		private string GetDataSource()
		{
			// This default carries a %InstallationDir% meta prefix. It is replaced by the registry
			// value when the key exists, and the result is then resolved by ExpandMetaPath.
			string sDataSource = @"%InstallationDir%\data\landalia_tab.mdb";

			RegistryKey key = Registry.LocalMachine.OpenSubKey (@"SOFTWARE\LANDALIA Roboter GmbH\DataBase\LanguageDataBase's");
			if( key != null )
			{
				sDataSource = key.GetValue ("Landalia_Tab", sDataSource).ToString ();
				key.Close();
			}

			return BelneVel.KRCModel.SystemInfo.ExpandMetaPath (sDataSource);
		}
		#endregion
	}
}
