using System;
using System.IO;
using Xunit;

namespace BelneVel.KRCModel.Tests
{
	/// <summary>
	/// Points Mono's registry for HKLM, the language database and the event log at a folder of this
	/// run. The tests share the stand-ins' global state, so they run one after another.
	/// </summary>
	public class Setup
	{
		public static readonly string Folder = Path.Combine(Path.GetTempPath(), "krcmodel-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string LanguageData = Path.Combine(Folder, "landaliadb.txt");
		public static readonly string EventLog = Path.Combine(Folder, "events.log");

		public Setup()
		{
			Directory.CreateDirectory(Folder);
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
			Environment.SetEnvironmentVariable("LANDALIADB_DATA", LanguageData);
			Environment.SetEnvironmentVariable("KRCEVENTLOG_FILE", EventLog);
		}
	}

	[CollectionDefinition("KRC")]
	public class KrcCollection : ICollectionFixture<Setup>
	{
	}
}
