/*
 * Checks the model's services and what it owns, the user mode and office mode with their change
 * events, and the paths read from the registry. Setup redirects the registry, so keys created or
 * deleted here touch only this run, and the collection keeps the tests from interleaving.
 */
using System;
using BelneVel.KRCModel.Commands;
using Microsoft.Win32;
using Xunit;

namespace BelneVel.KRCModel.Tests
{
	[Collection("KRC")]
	public class ModelTests
	{
		/// <summary>
		/// User mode is read from this path under HKLM and stored under the same path in HKCU.
		/// </summary>
		private const string UserModeKey = @"SOFTWARE\LANDALIA Roboter GmbH\LANDALIA BOF\OCX Control's\UserMode";
		private const string CompanyKey = @"SOFTWARE\LANDALIA Roboter GmbH";

		/// <summary>
		/// An ICommands that only notes whether the model disposed it.
		/// </summary>
		private class Commands : ModelElementImpl, ICommands
		{
			public bool Disposed;

			public Commands() : base(null) { }

			protected override void Dispose(bool disposing)
			{
				Disposed = true;
				base.Dispose(disposing);
			}
		}

		[Fact]
		public void ModelServesItsServicesAndDisposesWhatItOwns()
		{
			Commands commands = new Commands(), part = new Commands();
			// Root follows Parent upward: before the model exists it stops at commands, and once
			// the model takes commands it becomes part's root too.
			part.Parent = commands;
			Assert.Same(commands, part.Root);
			KRCModelImpl model = new KRCModelImpl(commands);
			IKRCModel m = model;

			Assert.Same(model, commands.Parent);
			Assert.Same(model, part.Root);
			Assert.Same(commands, m.Commands);
			// Built-in services are the same objects the properties return, and a type never added
			// gives null rather than throwing.
			Assert.Same(commands, model.GetService(typeof(ICommands)));
			Assert.Same(m.LogBook, model.GetService(typeof(LogBook.ILogBook)));
			Assert.Same(model.GetService(typeof(Language.ILanguage)), m.Language);
			Assert.Same(model.GetService(typeof(Messages.IMessage)), m.Messages);
			Assert.Same(model.GetService(typeof(Persistence.IPersistence)), m.Persistence);
			Assert.Same(model.GetService(typeof(Language.IUserText)), m.UserText);
			Assert.Null(model.GetService(typeof(string)));

			m.AddService(typeof(string), "service");
			Assert.Equal("service", model.GetService(typeof(string)));
			// Adding a service for a type already added throws ArgumentException.
			Assert.Throws<ArgumentException>(() => m.AddService(typeof(string), "again"));

			// Disposing the model disposes the commands it was given and clears Language and
			// Messages; a model made with null commands has no ICommands service.
			model.Dispose();
			Assert.True(commands.Disposed);
			Assert.Null(m.Language);
			Assert.Null(m.Messages);
			Assert.Null(new KRCModelImpl(null).GetService(typeof(ICommands)));
		}

		[Fact]
		public void UserModeIsReadAtStartAndStoredWhenSet()
		{
			Registry.LocalMachine.CreateSubKey(UserModeKey).SetValue("UserMode", 20);
			IKRCModel model = new KRCModelImpl(null);
			Assert.Equal(20, model.UserMode);

			int changed = 0;
			model.UserModeChanged += delegate { changed++; };
			model.UserMode = 30;
			// Setting the same mode twice raises UserModeChanged once, and the value is stored in
			// HKCU as ActUserMode.
			model.UserMode = 30;
			Assert.Equal(1, changed);
			Assert.Equal(30, Registry.CurrentUser.OpenSubKey(UserModeKey).GetValue("ActUserMode"));

			Registry.LocalMachine.DeleteSubKeyTree(UserModeKey);
			// With the HKLM key gone, a new model starts at user mode 10.
			Assert.Equal(10, ((IKRCModel)new KRCModelImpl(null)).UserMode);
		}

		[Fact]
		public void OfficeModeAndDeviceChangesAreReported()
		{
			KRCModelImpl model = new KRCModelImpl(null);
			IKRCModel m = model;
			int officeModeChanged = 0, deviceChanged = 0;
			m.OfficeModeChanged += delegate { officeModeChanged++; };
			m.DeviceChanged += delegate { deviceChanged++; };

			model.SetOfficeMode(true);
			// A second SetOfficeMode with the same value raises nothing; each real change raises
			// one event.
			model.SetOfficeMode(true);
			Assert.True(m.OfficeMode);
			Assert.Equal(1, officeModeChanged);
			model.SetOfficeMode(false);
			Assert.False(m.OfficeMode);
			Assert.Equal(2, officeModeChanged);

			model.SetDeviceChanged();
			Assert.Equal(1, deviceChanged);
		}

		[Fact]
		public void PathsComeFromTheRegistry()
		{
			IKRCModel model = new KRCModelImpl(null);
			// With the company key gone, the meta string is empty and the paths fall back to
			// C:\KRC and C:\KRC\ROBOTER\KRC.
			Registry.LocalMachine.DeleteSubKeyTree(CompanyKey, false);
			Assert.Equal("", SystemInfo.GetMetaString("InstallationDir"));
			Assert.Equal(@"C:\KRC", model.SystemInstallationPath);
			Assert.Equal(System.IO.Path.Combine(@"C:\KRC\ROBOTER", "KRC"), SystemInfo.KRCMirrorPath);

			Registry.LocalMachine.CreateSubKey(CompanyKey + @"\Version").SetValue("InstallationDir", "/opt/krc");
			// %InstallationDir% in MirrorPath is expanded from the registry: "/opt/krc" +
			// "/ROBOTER" + "/KRC".
			Registry.LocalMachine.CreateSubKey(CompanyKey + @"\Cross3\Manager\File").SetValue("MirrorPath", "%InstallationDir%/ROBOTER");
			Assert.Equal("/opt/krc", SystemInfo.GetMetaString("InstallationDir"));
			Assert.Equal("/opt/krc", SystemInfo.InstallationPath);
			Assert.Equal("/opt/krc/ROBOTER/KRC", SystemInfo.KRCMirrorPath);
			Assert.Equal("/opt/krc/data/a.mdb", model.ExpandMetaPath("%InstallationDir%/data/a.mdb"));
			// A relative path gets the installation path in front, "data/a.mdb" becoming
			// "/opt/krc/data/a.mdb", while an unknown %name% is left as written.
			Assert.Equal("/opt/krc/data/a.mdb", SystemInfo.ExpandMetaPath("data/a.mdb"));
			Assert.Equal("%Unknown%/a.mdb", SystemInfo.ExpandMetaPath("%Unknown%/a.mdb"));
		}
	}
}
