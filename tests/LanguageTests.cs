/*
 * Checks language switching, text lookup with parameters and config settings against a data file
 * that the constructor writes before every test and then loads with RefreshLangDB. A "lang" line
 * declares a language with its charset code, a "text" line gives a language's text for
 * "Module#Key", and a "conf" line gives a config value. SetLanguage changes the thread's cultures,
 * so they are captured at construction and put back in Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BelneVel.KRCModel.Language;
using Microsoft.Win32;
using Xunit;

namespace BelneVel.KRCModel.Tests
{
	[Collection("KRC")]
	public class LanguageTests : IDisposable
	{
		/// <summary>
		/// Captured before the test body runs so Dispose can restore both cultures, whichever
		/// language the test left set.
		/// </summary>
		private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
		private readonly CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
		private readonly ILanguage language;
		private readonly IUserText userText;
		/// <summary>
		/// Holds the last LanguageChanged arguments; tests set it to null to see that no event
		/// came.
		/// </summary>
		private LanguageChangedEventArgs changed;

		public LanguageTests()
		{
			// Rewritten for every test, so a line one test appends does not reach the next.
			File.WriteAllLines(Setup.LanguageData, new[] {
				"lang 1031 0",
				"lang 1033 1",
				"text 1031 Test#Hello=Grüß dich",
				"text 1033 Test#Hello=Hello",
				"text 1033 Test#Moved=Moved %1 to %2",
				"text 1033 Test#Home=home",
				"text 1033 Axis#A1=axis 1",
				"conf Gripper#Force=50" });
			IKRCModel model = new KRCModelImpl(null);
			language = model.Language;
			userText = model.UserText;
			language.RefreshLangDB();
			language.LanguageChanged += (sender, e) => changed = e;
		}

		public void Dispose()
		{
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = uiCulture;
		}

		[Fact]
		public void SetLanguageSwitchesTextsCultureAndCharset()
		{
			Assert.True(language.SetLanguage(1033, false));
			Assert.Equal(1033, Thread.CurrentThread.CurrentCulture.LCID);
			Assert.Equal(1033, Thread.CurrentThread.CurrentUICulture.LCID);
			// SetLanguage also stores the LCID under HKLM, which Setup pointed into this run's
			// folder.
			Assert.Equal(1033, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANDALIA Roboter GmbH\RobotData").GetValue("LanguageID"));
			Assert.Equal(1033, changed.LCID);
			Assert.Equal(1, changed.CharsetCode);
			Assert.Equal(1, language.GetCurCharsetCode());
			Assert.Equal("Hello", language.GetLanguageString("Test", "Hello"));

			Assert.True(language.SetLanguage(new CultureInfo("de-DE")));
			Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
			Assert.Equal(0, changed.CharsetCode);
			Assert.Equal("Grüß dich", language.GetLanguageString("Test", "Hello"));

			changed = null;
			// A language with no "lang" line is refused: SetLanguage returns false, raises no
			// event and leaves culture and texts as they were.
			Assert.False(language.SetLanguage(1049, false));
			Assert.Null(changed);
			Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
			Assert.Equal("Grüß dich", language.GetLanguageString("Test", "Hello"));
		}

		[Fact]
		public void TextsTakeParameters()
		{
			language.SetLanguage(1033, false);
			// %1 and %2 take the parameters in order; with a true flag a parameter is looked up as
			// a text itself, "Axis#A1" giving "axis 1" and a bare "Home" giving Test#Home.
			Assert.Equal("Moved A1 to B", language.GetLanguageString("Test", "Moved", new[] { "A1", "B" }));
			Assert.Equal("Moved axis 1 to home", language.GetLanguageString("Test", "Moved", new[] { "Axis#A1", "Home" }, new[] { true, true }));
			Assert.Equal("Moved Axis#A1 to home", language.GetLanguageString("Test", "Moved", new[] { "Axis#A1", "Home" }, new[] { false, true }));
			Assert.Equal("Hello", language.GetLanguageString("Test", "Hello", new string[0]));
		}

		[Fact]
		public void UnknownKeyGivesTheKeyOrThrows()
		{
			language.SetLanguage(1033, false);
			// An unknown key gives back the key text, with or without parameters; the overloads
			// that take false first throw ArgumentException instead.
			Assert.Equal("Nope", language.GetLanguageString("Test", "Nope"));
			Assert.Equal("Nope", language.GetLanguageString("Test", "Nope", new[] { "A1" }));
			Assert.Throws<ArgumentException>(() => language.GetLanguageString(false, "Test", "Nope"));
			Assert.Throws<ArgumentException>(() => language.GetLanguageString(false, "Test", "Nope", new[] { "A1" }));
			Assert.Equal("Hello", language.GetLanguageString(false, "Test", "Hello"));
		}

		[Fact]
		public void RefreshLangDBReadsTheDataAgain()
		{
			language.SetLanguage(1033, false);
			File.AppendAllText(Setup.LanguageData, "text 1033 Test#Added=added\n");
			changed = null;
			// RefreshLangDB rereads the file, picks up the appended text and raises
			// LanguageChanged for the current LCID.
			Assert.True(language.RefreshLangDB());
			Assert.Equal(1033, changed.LCID);
			Assert.Equal("added", language.GetLanguageString("Test", "Added"));
		}

		[Fact]
		public void SettingsAreStoredAndKept()
		{
			int configChanged = 0;
			userText.ConfigChanged += delegate { configChanged++; };
			Assert.Equal("50", userText.GetConfigString("Gripper", "Force"));

			// The value comes before module and key; one ConfigChanged is raised and the new value
			// replaces the file's 50.
			Assert.True(userText.SetConfigString("60", "Gripper", "Force"));
			Assert.Equal(1, configChanged);
			Assert.Equal("60", userText.GetConfigString("Gripper", "Force"));

			// Refreshing through both interfaces brings only one more ConfigChanged, and the value
			// set survives the reread.
			Assert.True(userText.RefreshConfDB());
			Assert.True(language.RefreshConfDB());
			Assert.Equal(2, configChanged);
			Assert.Equal("60", userText.GetConfigString(false, "Gripper", "Force"));

			// Unknown settings follow the same rule as texts: the key comes back, or the overload
			// taking false throws.
			Assert.Equal("Nope", userText.GetConfigString("Gripper", "Nope"));
			Assert.Throws<ArgumentException>(() => userText.GetConfigString(false, "Gripper", "Nope"));
		}
	}
}
