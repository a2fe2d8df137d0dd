/*
 * Root model element that acts as the service container: it owns the commands object and creates
 * the language, user text, persistence, message and log book services on first access, registering
 * each with the base registry. GetService falls back to those properties, so asking for one of
 * these types creates it. The user mode is loaded from the registry at construction and persisted
 * on each change. Office mode and device changes come in through public setters, and each change
 * raises its event. After Dispose the lazy properties return null and AddService ignores its
 * input.
 */
namespace BelneVel.KRCModel
{
	using Microsoft.Win32;

    public class KRCModelImpl : ModelElementImpl, IKRCModel
    {
        /// <summary>
        /// Starts at -10, unlike the default 10, so the assignment in InitUserMode normally counts
        /// as a change and writes the loaded value back through the setter.
        /// </summary>
        private short userMode = -10;

        private Commands.ICommands	commands;

        private System.EventHandler	userModeChangedEvent;
        private System.EventHandler	officeModeChangedEvent;
        private System.EventHandler	deviceChangedEvent;

        private bool				officeMode = false;

        private Language.LanguageImpl	languageImpl;
        private Language.UserTextImpl	userTextImpl;

        private Persistence.PersistenceImpl	persistenceImpl;
        private Messages.MessageImpl		messagesImpl;
        private LogBook.LogBookImpl			logBookImpl;

        /// <summary>
        /// InitUserMode runs before any handler can subscribe, so its change raises no visible
        /// event. A non-null commands must derive from ModelElementImpl, or the cast throws
        /// InvalidCastException. A null commands is accepted and is not registered.
        /// </summary>
        public KRCModelImpl(Commands.ICommands commands):
			base(null)
		{
			// Benutzermode auf gespeicherten Zustand setzen
			InitUserMode();

			this.commands	= commands;

            if (commands != null)
            {
                ((ModelElementImpl)this.commands).Parent = this;
                AddServiceInternal(typeof(Commands.ICommands), this.commands);
            }
        }

		#region ModelElementImpl

		/// <summary>
		/// The base registry is checked first. On a miss, the five known types go through their
		/// lazy properties, which register the new instance so later lookups hit the base. Any
		/// other unknown type yields null.
		/// </summary>
		public override object GetService(System.Type serviceType)
		{
			object service = base.GetService (serviceType);
			if( service == null )
			{
				if( serviceType == typeof(LogBook.ILogBook) )
					return ((IKRCModel)this).LogBook;

				if( serviceType == typeof(Language.ILanguage) )
					return ((IKRCModel)this).Language;

				if( serviceType == typeof(Messages.IMessage) )
					return ((IKRCModel)this).Messages;

				if( serviceType == typeof(Persistence.IPersistence) )
					return ((IKRCModel)this).Persistence;

				if( serviceType == typeof(Language.IUserText) )
					return ((IKRCModel)this).UserText;
			}

			return service;
		}

		#endregion

		#region IDisposable Implementierung

		/// <summary>
		/// Only drops the service references so the lazy properties cannot hand them out; this
		/// method calls nothing on them. The disposed guard turns a second call into a no-op.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if( disposing )
			{
				if( languageImpl != null )
				{
					languageImpl = null;
				}
				if( logBookImpl != null )
				{
					logBookImpl = null;
				}
				if( messagesImpl != null )
				{
					messagesImpl = null;
				}
				if( persistenceImpl != null )
				{
					persistenceImpl = null;
				}
				if( userTextImpl != null )
				{
					userTextImpl = null;
				}

                commands = null;
			}

			base.Dispose(disposing);
		}

		#endregion

		#region IKRCModel Members

		event System.EventHandler IKRCModel.UserModeChanged
		{
			add    { userModeChangedEvent += value; }
			remove { userModeChangedEvent -= value; }
		}

		short IKRCModel.UserMode
		{
			get
			{
				return userMode;
			}
			set
			{
                // Writes only when the value differs, persisting it to the CurrentUser key as
                // ActUserMode before raising UserModeChanged. InitUserMode reads from LocalMachine
                // under the name UserMode.
                if (userMode != value)
                {
                    // Boxing as int makes SetValue store a DWORD rather than a string.
                    int actUserMode = value;
                    userMode = value;
                    RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LANDALIA Roboter GmbH\LANDALIA BOF\OCX Control's\UserMode");
                    key.SetValue("ActUserMode", actUserMode);
                    key.Close();

                    if (userModeChangedEvent != null)
                        userModeChangedEvent(this, System.EventArgs.Empty);
                }
			}
		}

		event System.EventHandler IKRCModel.OfficeModeChanged
		{
			add    { officeModeChangedEvent += value; }
			remove { officeModeChangedEvent -= value; }
		}

		bool IKRCModel.OfficeMode
		{
			get
			{
				return officeMode;
			}
		}

		event System.EventHandler IKRCModel.DeviceChanged
		{
			add    { deviceChangedEvent += value; }
			remove { deviceChangedEvent -= value; }
		}

        string IKRCModel.SystemInstallationPath
        {
            get { return SystemInfo.InstallationPath; }
        }

        string IKRCModel.ExpandMetaPath(string path)
        {
            return SystemInfo.ExpandMetaPath(path);
        }

        Language.ILanguage IKRCModel.Language
		{
			get
			{
                if (disposed)
                    return null;

				if( languageImpl == null )
				{
					languageImpl = new Language.LanguageImpl(this);
                    AddServiceInternal(typeof(Language.ILanguage), languageImpl);
				}

				return languageImpl;
			}
		}

		Language.IUserText IKRCModel.UserText
		{
			get
			{
                if (disposed)
                    return null;

                if (userTextImpl == null)
				{
					userTextImpl = new Language.UserTextImpl(this);
                    AddServiceInternal(typeof(Language.IUserText), userTextImpl);
				}

				return userTextImpl;
			}
		}

		/// <summary>
		/// There is no disposed check: after Dispose this returns null because Dispose clears the
		/// field.
		/// </summary>
		Commands.ICommands IKRCModel.Commands
		{
			get
			{
                return commands;
			}
		}

		Persistence.IPersistence IKRCModel.Persistence
		{
			get
			{
                if (disposed)
                    return null;

                if (persistenceImpl == null)
				{
					persistenceImpl = new Persistence.PersistenceImpl(this);
                    AddServiceInternal(typeof(Persistence.IPersistence), persistenceImpl);
				}

				return persistenceImpl;
			}
		}

		Messages.IMessage IKRCModel.Messages
		{
			get
			{
                if (disposed)
                    return null;

				if (messagesImpl == null)
				{
					messagesImpl = new Messages.MessageImpl(this);
                    AddServiceInternal(typeof(Messages.IMessage), messagesImpl);
				}

				return messagesImpl;
			}
		}

		LogBook.ILogBook IKRCModel.LogBook
		{
			get
			{
                if (disposed)
                    return null;

                if (logBookImpl == null)
				{
					logBookImpl = new LogBook.LogBookImpl(this);
                    AddServiceInternal(typeof(LogBook.ILogBook), logBookImpl);
				}

				return logBookImpl;
			}
		}

        void IKRCModel.AddService(System.Type serviceType, object service)
        {
            if (disposed)
                return;

            AddServiceInternal(serviceType, service);
        }

		#endregion

		/// <summary>
		/// A missing key makes OpenSubKey return null, and the resulting NullReferenceException
		/// selects 10. The stored value must be a DWORD. The short cast is unchecked, so 40000
		/// becomes -25536.
		/// </summary>
		private void InitUserMode()
		{
			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey (@"SOFTWARE\LANDALIA Roboter GmbH\LANDALIA BOF\OCX Control's\UserMode");
                ((IKRCModel)this).UserMode = (short)(int)key.GetValue ("UserMode", 10);
                key.Close();
			}
			catch(System.NullReferenceException)
			{
                ((IKRCModel)this).UserMode = 10;
			}
		}

        /// <summary>
        /// Raises OfficeModeChanged only on a real change; setting the current value again is
        /// silent.
        /// </summary>
        public void SetOfficeMode(bool newMode)
        {
            if (officeMode != newMode)
            {
                officeMode = newMode;
                if (officeModeChangedEvent != null)
                    officeModeChangedEvent(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// Holds no state; every call raises DeviceChanged.
        /// </summary>
        public void SetDeviceChanged()
        {
            if (deviceChangedEvent != null)
                deviceChangedEvent(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Sets a static fallback shared by all model instances. SyncronizeCallback uses it when a
        /// handler's target offers no ISynchronizeInvoke of its own.
        /// </summary>
        public void SetSynchronizeInvoke(System.ComponentModel.ISynchronizeInvoke syi)
        {
            SyncronizeCallback.syncInvoke = syi;
        }
    }
}
