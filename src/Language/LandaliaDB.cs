/*
 * Routes language and configuration database calls to one of two native libraries that export the
 * same VB_ entry points. The static constructor probes the 3.0 library once by calling its
 * GetCurCharsetCode. If that throws for any reason, such as the library or entry point not being
 * found, every later call goes to the 2.0 library instead. The choice holds for the lifetime of
 * the process, and the 2.0 library is never probed, so if it is also missing the failure appears
 * at the first forwarded call. Strings cross the boundary as BSTRs.
 */
namespace BelneVel.KRCModel.Language
{
    using System.Runtime.InteropServices;

    using Microsoft.Win32;

    public sealed class LandaliaDbWrapper
    {
        /// <summary>
        /// True when the 3.0 probe succeeded; every forwarding method reads it.
        /// </summary>
        private static bool v30;

        static LandaliaDbWrapper()
        {
            // Optimistic default, cleared by the catch below when the probe call fails.
            v30 = true;

            try
            {
                // The return value is discarded; the call only tests that the library loads and
                // the entry point resolves.
                LandaliaDbWrapper3_0.GetCurCharsetCode();
            }
            catch
            {
                v30 = false;
            }
        }

		#region API Funktionen

		/// <summary>
		/// Sprache setzen
		/// </summary>
		public static bool SetLanguage (short wLangID, bool bUser)
		{
            // bUser is forwarded unchanged; LanguageImpl passes false from its CultureInfo
            // overload.
            if (v30)
                return LandaliaDbWrapper3_0.SetLanguage (wLangID, bUser);
            else
                return LandaliaDbWrapper2_0.SetLanguage(wLangID, bUser);
		}

		/// <summary>
		/// Sprachabhängigen Wert aus der Datenbank lesen
		/// </summary>
        public static bool GetLanguageString([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key)
		{
            // The MarshalAs attributes on these managed wrapper parameters take effect only on the
            // extern declarations they forward to.
            if (v30)
                return LandaliaDbWrapper3_0.GetLanguageString (out Text, module, Key);
            else
                return LandaliaDbWrapper2_0.GetLanguageString(out Text, module, Key);
		}		

		/// <summary>
		/// Sprachabhängigen Wert aus der Datenbank lesen
		/// </summary>
        public static bool GetLanguageStringParams([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key, [MarshalAs(UnmanagedType.BStr)] string Params)
		{
            // Params is the pipe-separated list that LanguageImpl.CreateParameterString builds.
            if (v30)
                return LandaliaDbWrapper3_0.GetLanguageStringParams (out Text, module, Key, Params);
            else
                return LandaliaDbWrapper2_0.GetLanguageStringParams(out Text, module, Key, Params);
		}		

		/// <summary>
		/// Gib den Wert der in der Datenbank steht
		/// </summary>
        public static bool GetConfigString([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key)
		{
            if (v30)
                return LandaliaDbWrapper3_0.GetConfigString (out Text, module, Key);
            else
                return LandaliaDbWrapper2_0.GetConfigString(out Text, module, Key);
		}		

		/// <summary>
		/// Diese Funktion liest werte in die Datenbank und setzt sie auch in der Registry
		/// </summary>
        public static bool SetConfigString([MarshalAs(UnmanagedType.BStr)] string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key)
		{
            if (v30)
                return LandaliaDbWrapper3_0.SetConfigString (Text, module, Key);
            else
                return LandaliaDbWrapper2_0.SetConfigString(Text, module, Key);
		}		

		/// <summary>
		/// Diese Funktion gibt den Zeichensatz aus der Language DB zurück
		/// </summary>
		public static short GetCurCharsetCode()
		{
            // This is the same entry point that the static constructor uses as its version probe.
            if (v30)
                return LandaliaDbWrapper3_0.GetCurCharsetCode ();
            else
                return LandaliaDbWrapper2_0.GetCurCharsetCode();
		}

		/// <summary>
		/// Diese Funktion setzt die Strings neu
		/// </summary>
		public static bool RefreshConfDB ()
		{
            // UserTextImpl raises ConfigChanged only when this returns true; LanguageImpl raises
            // nothing for it.
            if (v30)
                return LandaliaDbWrapper3_0.RefreshConfDB();
            else
                return LandaliaDbWrapper2_0.RefreshConfDB();
		}

		/// <summary>
		/// Diese Funktion setzt die Strings neu
		/// </summary>
		public static bool RefreshLangDB ()
		{
            // LanguageImpl raises LanguageChanged after this call whatever it returns.
            if (v30)
                return LandaliaDbWrapper3_0.RefreshLangDB ();
            else
                return LandaliaDbWrapper2_0.RefreshLangDB();
		}
		#endregion
    }

    /// <summary>
    /// P/Invoke declarations for the 2.0 library. The DLL is loaded on the first call, not when the
    /// type loads, so a missing file surfaces as DllNotFoundException at that call.
    /// </summary>
    public sealed class LandaliaDbWrapper2_0
    {
        /// <summary>
        /// bool returns and parameters use the default P/Invoke marshaling as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("LandaliaDB2_0", EntryPoint = "VB_SetLanguage")]
        public extern static bool SetLanguage(short wLangID, bool bUser);

        /// <summary>
        /// For the out BStr the native side allocates the string, and the marshaler copies it into
        /// a managed string and frees the BSTR.
        /// </summary>
        [DllImport("LandaliaDB2_0", EntryPoint = "VB_GetLanguageString")]
        public extern static bool GetLanguageString([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key);

        [DllImport("LandaliaDB2_0", EntryPoint = "VB_GetLanguageStringParams")]
        public extern static bool GetLanguageStringParams([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key, [MarshalAs(UnmanagedType.BStr)] string Params);
        
        [DllImport("LandaliaDB2_0", EntryPoint = "VB_GetConfigString")]
        public extern static bool GetConfigString([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key);
        
        [DllImport("LandaliaDB2_0", EntryPoint = "VB_SetConfigString")]
        public extern static bool SetConfigString([MarshalAs(UnmanagedType.BStr)] string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key);
        
        [DllImport("LandaliaDB2_0", EntryPoint = "VB_GetCurCharsetCode")]
        public extern static short GetCurCharsetCode();
        
        [DllImport("LandaliaDB2_0", EntryPoint = "VB_RefreshConfDB")]
        public extern static bool RefreshConfDB();
        
        [DllImport("LandaliaDB2_0", EntryPoint = "VB_RefreshLangDB")]
        public extern static bool RefreshLangDB();
    }

    /// <summary>
    /// Same entry points bound to the 3.0 library; its GetCurCharsetCode is the probe that decides
    /// which set is used.
    /// </summary>
    public sealed class LandaliaDbWrapper3_0
    {
        [DllImport("LandaliaDB3_0", EntryPoint = "VB_SetLanguage")]
        public extern static bool SetLanguage(short wLangID, bool bUser);

        [DllImport("LandaliaDB3_0", EntryPoint = "VB_GetLanguageString")]
        public extern static bool GetLanguageString([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key);

        [DllImport("LandaliaDB3_0", EntryPoint = "VB_GetLanguageStringParams")]
        public extern static bool GetLanguageStringParams([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key, [MarshalAs(UnmanagedType.BStr)] string Params);
        
        [DllImport("LandaliaDB3_0", EntryPoint = "VB_GetConfigString")]
        public extern static bool GetConfigString([Out][MarshalAs(UnmanagedType.BStr)] out string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key);
        
        [DllImport("LandaliaDB3_0", EntryPoint = "VB_SetConfigString")]
        public extern static bool SetConfigString([MarshalAs(UnmanagedType.BStr)] string Text, [MarshalAs(UnmanagedType.BStr)] string module, [MarshalAs(UnmanagedType.BStr)] string Key);
        
        [DllImport("LandaliaDB3_0", EntryPoint = "VB_GetCurCharsetCode")]
        public extern static short GetCurCharsetCode();
        
        [DllImport("LandaliaDB3_0", EntryPoint = "VB_RefreshConfDB")]
        public extern static bool RefreshConfDB();
        
        [DllImport("LandaliaDB3_0", EntryPoint = "VB_RefreshLangDB")]
        public extern static bool RefreshLangDB();
    }
}
