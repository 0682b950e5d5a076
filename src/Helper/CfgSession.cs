using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using CfgManagerLib;
using Utils;
using ProviderDispatcher;

#pragma warning disable CS0108

namespace Helper
{
	/// <summary>
	/// The purpose of this wrapper is to manage <see cref="CfgManagerLib.ConfigurationItem"/>,
	/// which is a COM object wrapper. This class is quite specialized, so be careful when you want to
	/// use it.
	///
	/// The caching of <see cref="ConfigurationItem"/>
	/// is mandatory for performance reasons.
	/// </summary>
	public class CfgSession: IDisposable
	{
		private readonly string _cfgInitFailure;
		private DateTime _expired;

		public ConfigurationView View = null;

		public ConfigurationItem SelectedItem = null;
		public string SelectedDataID = null;
		public string SelectedFullName = null;
		public ConfigurationItem SelectedValue = null;
		public string UserName = null;
		public string Password = null;
		private EventHandler<SelectedItemEventArgs> _selectedItemChanged = null;
		private EventHandler<SelectedValueEventArgs> _selectedValueChanged = null;

		private readonly Hashtable _htItems = new Hashtable();

		/// <summary>
		/// Utilization stage:
		/// 1) To check if the cfg server connection can be established.
		/// If it cannot, the failure is available in <see cref="CfgInitFailure"/>.
		///
		/// 2) We build a HashTable that allows to cache the config items. The key
		/// is the full path of the item.
		/// </summary>
		public CfgSession(DateTime expired)
		{
			// A failure to get the view never throws out of the constructor. It leaves View null
			// and the message in CfgInitFailure, so callers must check that before using the
			// session.
			try
			{
				this.View = Cfg.GetView();
			}
			catch (UnauthorizedAccessException x)
			{
				_cfgInitFailure = string.Format("[0003] {0} [{1}]",
					x.Message, x.GetType());
			}
			catch (FileNotFoundException x)
			{
				_cfgInitFailure = string.Format("[0003] {0} [{1}]",
					x.Message, x.GetType());
			}
			catch (Exception x)
			{
				_cfgInitFailure = string.Format("[0003] {0} [{1}]",
					x.Message, x.GetType());
			}

			this._expired = expired;
		} // Constructor

		public string CfgInitFailure
		{
			get { return _cfgInitFailure; }
		}

		public bool IsExpired()
		{
			TimeSpan diff =  DateTime.Now - _expired;

			TimeSpan span = diff;
			// Expiry is measured from the timestamp passed to the constructor. For example, 8 h 1
			// min after it, TotalHours is about 8.02 and the session counts as expired, while
			// exactly 8 h does not.
			if (span.TotalHours > 8)
			{
				return true;
			}
			return false;
		} // isExpired

		#region Property
		public ConfigurationView GetView()
		{
			return View;
		} // GetView

		private void SetView(ConfigurationView view)
		{
			this.View = view;
		} // SetView

		public ConfigurationItem GetSelectedItem()
		{
			return SelectedItem;
		} // GetSelectedItem

		private void SetSelectedItem(ConfigurationItem cfgItem)
		{
			SelectedItem = cfgItem;
			// This private setter updates the selection fields without raising
			// SelectedItemChanged, unlike SetSelection.
			SelectedDataID = cfgItem.GetID();
			SelectedFullName = cfgItem.GetFullPath();
		} // SetSelectedItem

		public ConfigurationItem GetSelectedValue()
		{
			return SelectedValue;
		} // GetSelectedValue

		public void SetSelectedValue(ConfigurationItem cfgItem)
		{
			SelectedValue = cfgItem;
			// The event is raised even when the new value is null or the same as before.
			OnSelectedValueChanged(
				new SelectedValueEventArgs(SelectedValue));
		} // SetSelectedValue
		#endregion Property

		#region Dispose
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		} // Dispose

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ClearCache();
			}

			// The view is released even when called with disposing false. Setting it to null keeps
			// a second Dispose from releasing it twice.
			if (View != null)
			{
				Marshal.ReleaseComObject(View);
				// Clear the pointer.
				View = null;
			}
		} // Dispose
		#endregion Dispose

		public bool SetSelection(ConfigurationItem item)
		{
			if (item != null)
			{
				// The single-argument overload always reports the change cause as EChange.Yes.
				SetSelection(item, EChange.Yes);
				return true;
			}
			return false;
		} // SetSelection

		public bool SetSelection(ConfigurationItem item, EChange cause)
		{
			if (item != null)
			{
				SelectedDataID = item.GetID();
				this.SelectedItem = item;
				SelectedFullName = item.GetFullPath();
				OnSelectedItemChanged(
					new SelectedItemEventArgs(SelectedItem, cause));
				return true;
			}
			return false;
		} // SetSelection

		#region Events
		public event EventHandler<SelectedItemEventArgs> SelectedItemChanged
		{
			add
			{
				EventHandler<SelectedItemEventArgs> prevHandler;
				EventHandler<SelectedItemEventArgs> newHandler;
				do
				{
					prevHandler = this._selectedItemChanged;
					newHandler = (EventHandler<SelectedItemEventArgs>)System.Delegate.Combine(prevHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref this._selectedItemChanged, newHandler, prevHandler) != prevHandler);
			}
			remove
			{
				EventHandler<SelectedItemEventArgs> prevHandler;
				EventHandler<SelectedItemEventArgs> newHandler;
				do
				{
					prevHandler = this._selectedItemChanged;
					newHandler = (EventHandler<SelectedItemEventArgs>)System.Delegate.Remove(prevHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref this._selectedItemChanged, newHandler, prevHandler) != prevHandler);
			}
		} // SelectedItemChanged

		protected virtual void OnSelectedItemChanged(SelectedItemEventArgs e)
		{
			// The field is read twice here, so a handler removed on another thread between the
			// check and the call can make this fail with a null delegate.
			if (_selectedItemChanged != null)
				_selectedItemChanged(this, e);
		} // OnSelectedItemChanged

		public event EventHandler<SelectedValueEventArgs> SelectedValueChanged
		{
			add
			{
				EventHandler<SelectedValueEventArgs> prevHandler;
				EventHandler<SelectedValueEventArgs> newHandler;
				do
				{
					prevHandler = this._selectedValueChanged;
					newHandler = (EventHandler<SelectedValueEventArgs>)System.Delegate.Combine(prevHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref this._selectedValueChanged, newHandler, prevHandler) != prevHandler);
			}
			remove
			{
				EventHandler<SelectedValueEventArgs> prevHandler;
				EventHandler<SelectedValueEventArgs> newHandler;
				do
				{
					prevHandler = this._selectedValueChanged;
					newHandler = (EventHandler<SelectedValueEventArgs>)System.Delegate.Remove(prevHandler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref this._selectedValueChanged, newHandler, prevHandler) != prevHandler);
			}
		} // SelectedValueChanged

		protected virtual void OnSelectedValueChanged(SelectedValueEventArgs e)
		{
			if (_selectedValueChanged != null)
				_selectedValueChanged(this, e);
		} // OnSelectedValueChanged
		#endregion

		#region Managing Cache
		/// <summary>
		/// Releases the cached items, except the selected one, and clears the cache.
		/// </summary>
		public void ClearCache()
		{
			// Releases every cached COM item except the one that is currently selected, since
			// SelectedItem is still referenced and would be unusable once released. Clear runs
			// after the loop because the key collection can't change while it is being enumerated.
			foreach(string key in _htItems.Keys)
			{
				ConfigurationItem item = (ConfigurationItem)_htItems[key];
				if (item != SelectedItem)
				{
					Marshal.ReleaseComObject(item);
				} // If
			} // Foreach
			_htItems.Clear();
		} // ClearCache

		public void AddItemToCache(ConfigurationItem theItem)
		{
			AddItemToCache(theItem, false);
		} // AddItemToCache

		/// <summary>
		/// Adds a cfg item to cache.
		///
		/// Overwrites key, if true.
		/// </summary>
		public void AddItemToCache(ConfigurationItem theItem,
			bool overwriteKey)
		{
			// The key is the item's full path, so a second item with the same path is ignored
			// unless overwriteKey is set. An overwritten item is not released here.
			if (!_htItems.Contains(theItem.GetFullPath()) || overwriteKey)
			{
				_htItems[theItem.GetFullPath()] = theItem;
			}
		} // AddItemToCache

		/// <summary>
		/// To delete a cached item: <see cref="DeleteItemFromCache(string)"/>
		/// </summary>
		public void DeleteItemFromCache(IConfigurationItem theItem)
		{
			DeleteItemFromCache(theItem.GetFullPath());
		} // DeleteItemFromCache

		/// <summary>
		/// Does NOT dispose the removed Cfg item object!
		/// </summary>
		public void DeleteItemFromCache(string key)
		{
			// Removal only drops the reference. The caller still owns the COM object and decides
			// whether to release it.
			if (_htItems.Contains(key))
			{
				_htItems.Remove(key);
			}
		} // DeleteItemFromCache

		public ConfigurationItem GetItemFromCache(string fullName)
		{
			if (_htItems.Contains(fullName))
			{
				return (ConfigurationItem)_htItems[fullName];
			}
			else
			{
				// On a cache miss the item is fetched from the view and not stored, so repeated
				// lookups of the same path go back to the view each time. If the constructor
				// failed, View is null here.
				return View.GetItem(fullName);
			}
		} // GetItemFromCache
		#endregion Managing Cache
	} // CfgSession
} // Helper
