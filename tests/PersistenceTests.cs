/*
 * Checks that settings are saved to and read from a file named after the sender's assembly, its
 * Name and the settings type, and that a sender without a usable Name is refused.
 */
using System;
using System.IO;
using BelneVel.KRCModel.Persistence;
using Xunit;

namespace BelneVel.KRCModel.Tests
{
	public class GripperSettings
	{
		public int Force;
		public string Tool;
		/// <summary>
		/// Typed object so a test can put in a value that Serialize rejects.
		/// </summary>
		public object Extra;
	}

	[Collection("KRC")]
	public class PersistenceTests
	{
		private readonly IPersistence persistence = ((IKRCModel)new KRCModelImpl(null)).Persistence;

		private class Sender
		{
			public string Name { get; set; }
		}

		[Fact]
		public void SettingsAreSavedBesideTheSendersAssembly()
		{
			Sender gripper = new Sender { Name = "Gripper#2" };
			// Path: assembly location, ".", the sender's Name, ".", the type name, then ".cfg".
			string file = typeof(Sender).Assembly.Location + ".Gripper#2.GripperSettings.cfg";
			File.Delete(file);
			// With no file, Deserialize gives a new default object rather than throwing.
			GripperSettings fresh = (GripperSettings)persistence.Deserialize(gripper, typeof(GripperSettings));
			Assert.Equal(0, fresh.Force);

			persistence.Serialize(gripper, new GripperSettings { Force = 50, Tool = "Tool1" });
			Assert.True(File.Exists(file));
			GripperSettings read = (GripperSettings)persistence.Deserialize(gripper, typeof(GripperSettings));
			Assert.Equal(50, read.Force);
			Assert.Equal("Tool1", read.Tool);

			// A failed Serialize throws InvalidOperationException and leaves the earlier file, so
			// Force still reads 50.
			Assert.Throws<InvalidOperationException>(() => persistence.Serialize(gripper, new GripperSettings { Force = 60, Extra = gripper }));
			Assert.Equal(50, ((GripperSettings)persistence.Deserialize(gripper, typeof(GripperSettings))).Force);
			File.Delete(file);
		}

		[Fact]
		public void SenderNeedsAName()
		{
			// A sender with no Name property, or with a blank or null Name, throws
			// ArgumentException; null settings throw ArgumentNullException.
			Assert.Throws<ArgumentException>(() => persistence.Serialize(new object(), new GripperSettings()));
			Assert.Throws<ArgumentException>(() => persistence.Deserialize(new Sender { Name = " " }, typeof(GripperSettings)));
			Assert.Throws<ArgumentException>(() => persistence.Deserialize(new Sender(), typeof(GripperSettings)));
			Assert.Throws<ArgumentNullException>(() => persistence.Serialize(new Sender { Name = "Gripper" }, null));
		}
	}
}
