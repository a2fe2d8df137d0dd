/*
 * Declares the single object a caller holds for the controller: user and office modes with change
 * events, path expansion, one getter per service area, and AddService to register further services
 * by type; only UserMode can be set.
 */
namespace BelneVel.KRCModel
{
	/// <summary>
	/// Das Modell der Steuerung für die Bedienprogramme und ihre Plug-Ins.
	/// </summary>
	public interface IKRCModel
	{
		event System.EventHandler UserModeChanged;
		short UserMode { get; set; }

		event System.EventHandler OfficeModeChanged;
		bool OfficeMode { get; }

		event System.EventHandler DeviceChanged;

		string SystemInstallationPath { get; }
		string ExpandMetaPath(string path);

		Language.ILanguage Language { get; }
		Language.IUserText UserText { get; }
		Commands.ICommands Commands { get; }
		Persistence.IPersistence Persistence { get; }
		Messages.IMessage Messages { get; }
		LogBook.ILogBook LogBook { get; }

		void AddService(System.Type serviceType, object service);
	}
}
