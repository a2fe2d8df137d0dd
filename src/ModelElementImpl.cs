/*
 * Base for elements of a tree in which each element knows its parent, finds the root by walking up
 * through parents, and keeps its own table of services keyed by type. Disposing an element also
 * disposes each registered service that is an element whose parent is this element, so owned
 * children are disposed with their owner.
 */
using System;
using System.Collections;

namespace BelneVel.KRCModel {

	public abstract class ModelElementImpl : MarshalByRefObject, IDisposable,IServiceProvider {
		protected ModelElementImpl parent;
		private ModelElementImpl root;
		protected bool disposed;
		private Hashtable services;

		public ModelElementImpl(ModelElementImpl parent) {
			this.parent = parent;
		}

		public ModelElementImpl Parent {
			get {
				return parent;
			}
			set {
				if(parent!=value) {
					parent = value;
					root = null;
					OnParentChanged(new EventArgs());
				}
			}
		}

		/// <summary>
		/// The root is found by walking up through the parents on each read, as any ancestor may
		/// get a new parent.
		/// </summary>
		public ModelElementImpl Root {
			get {
				root = this;
				while(root.Parent!=null) {
					root = root.Parent;
				}
				return root;
			}
		}
		
		protected virtual void OnParentChanged(EventArgs e) {
		}
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected virtual void Dispose(bool disposing) {
			if(disposed) {
				return;
			}
			disposed = true;
			if(disposing) {
				if(services != null) {
					foreach(object obj in services.Values) {
						ModelElementImpl el = obj as ModelElementImpl;
						if(el != null && el.Parent == this)
							el.Dispose();
					}
					services.Clear();
				}
			}
		}

		~ModelElementImpl() {
			Dispose(false);
		}

		/// <summary>
		/// Registering the same type a second time throws ArgumentException from the table.
		/// </summary>
		protected void AddServiceInternal(Type serviceType, object service) {
			if (services == null)
				services = new Hashtable();

			services.Add(serviceType,service);
		}

		/// <summary>
		/// Returns null when nothing is registered or the type has no entry; a null key makes the
		/// table throw, which is caught and also returned as null.
		/// </summary>
		public virtual object GetService(Type serviceType) {
			if(services==null)
				return null;
			try {
				object ret = services[serviceType];
				return ret;
			}
			catch {
				return null;
			}
		}
	}
}
