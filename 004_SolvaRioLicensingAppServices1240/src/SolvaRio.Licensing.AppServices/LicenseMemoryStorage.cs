/*
 * Keeps licenses in an in-process list guarded by one lock, with a cached snapshot that reads
 * return without locking. Add, Update and Remove change the list under the lock, clear the
 * snapshot so the next read rebuilds it, and notify registered listeners. Listeners run on the
 * thread pool, so a change never waits for them. Items seeded from options have only a serial
 * number and client options, with no container or renewal time, until Add or Update supplies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Extensions;
using SolvaRio.Licensing.AppServices.Client;
using SolvaRio.Licensing.Parser;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolvaRio.Licensing.AppServices {
	public class LicenseMemoryStorage : ILicenseStorage {
		/// <summary>
		/// Mutable record shared by the list and every snapshot, so Update changes it in place
		/// rather than replacing it.
		/// </summary>
		private class StorageItem : ILicenseStorageItem {
			public Guid SerialNumber { get; set; }
			public LicenseContainer Container { get; set; }

			public LicenseClientOptions RenewOptions { get; set; }
			public DateTime? RenewedUtc { get; set; }
		}

		private readonly object _padLock = new object();
		private readonly List<StorageItem> _items;
		
		private readonly List<UpdateEventHandler> _updateEvents = new List<UpdateEventHandler>();

		private readonly ILogger<LicenseMemoryStorage> _logger;
		private readonly IKeyStore _keyStore;

		/// <summary>
		/// Copy of _items built on demand; null means it must be rebuilt under _padLock, and
		/// volatile makes a published copy visible to lock-free readers.
		/// </summary>
		private volatile IReadOnlyList<ILicenseStorageItem> _itemsClone;

		public LicenseMemoryStorage(ILogger<LicenseMemoryStorage> logger, IOptions<List<LicenseMemoryStorageOptions>> options, IKeyStore keyStore) {
			_logger = logger;
			_keyStore = keyStore;
			// A null options list leaves the storage empty.
			_items = options.Value?.Select(a => new StorageItem {
				SerialNumber = a.SerialNumber,
				RenewOptions = a.ClientOptions
			}).ToList()
					?? new List<StorageItem>();
		}

		public void Dispose() {
		}

		public IReadOnlyList<ILicenseStorageBriefItem> GetAll() {
			var items = GetAll(null);
			// Keeps one item per serial number: the one with the latest RenewedUtc, or the first
			// one if none was renewed. For example, a seeded entry with no renewal time and a
			// renewed entry for the same serial yield the renewed entry. Max over no values gives
			// null, and null equals null here.
			return items
				.GroupBy(a => a.SerialNumber, (a, e) => (a, e.Where(b => b.RenewedUtc.HasValue).Max(b => b.RenewedUtc)))
				.Select(a => items.FirstOrDefault(b => b.SerialNumber == a.a && b.RenewedUtc == a.Item2))
				.Select(a => new LicenseStorageBriefItem {
					SerialNumber = a.SerialNumber,
					RenewedUtc = a.RenewedUtc,
					ExpirationDate = a.Container?.ExpirationDate,
					LicenseModel = a.Container?.LicenseModel
				})
				.ToList();
		}

		public IReadOnlyList<string> GetApps() {
			// Every app argument elsewhere is ignored, so all callers share this one list.
			return new[] { "default" };
		}

		/// <summary>
		/// Double-checked read: a published snapshot is returned without locking; otherwise it is
		/// built once under the lock.
		/// </summary>
		public IReadOnlyList<ILicenseStorageItem> GetAll(string app) {
			var a = _itemsClone;
			if (a != null) {
				return a;
			}

			lock (_padLock) {
				a = _itemsClone;
				if (_itemsClone != null) {
					return _itemsClone;
				}

				return _itemsClone = _items.ToList();
			}
		}

		public IReadOnlyList<ILicenseStorageItem> GetAllOnline() {
			var items = _itemsClone;
			if (items == null) {
				lock (_padLock) {
					items = _itemsClone;
					if (items == null) {
						items = _itemsClone = _items.ToList();
					}
				}
			}

			// Items with no container yet are kept. Items with a container are kept only if their
			// parsed key is a trial with a token expiration time; all others are dropped.
			return items
				.Where(a => {
					if (a.Container == null) {
						return true;
					}

					var (key, flags) = KeyParser.Parse(a.Container.Data, _keyStore);
					if (flags.HasFlag(LicenseFlags.Trial)) {
						return key?.TokenExpirationUtcTime != null;
					}

					return false;
				}).ToList();
		}

		public ILicenseStorageItem Add(string app, Guid serialNumber, LicenseContainer container, LicenseClientOptions clientOptions) {
			lock (_padLock) {
				// Cleared before the duplicate check, so even a rejected add forces the next read
				// to rebuild the snapshot.
				_itemsClone = null;
				if (_items.Any(a => a.SerialNumber == serialNumber)) {
					// Null signals that the serial number is already stored; the existing item is
					// left unchanged.
					return null;
				}

				var item = new StorageItem {SerialNumber = serialNumber, Container = container, RenewOptions = clientOptions, RenewedUtc = DateTime.UtcNow};
				_items.Add(item);

				FireOnUpdateEvent();

				return item;
			}
		}

		public ILicenseStorageItem Update(string app, Guid serialNumber, LicenseContainer container) {
			lock (_padLock) {
				_itemsClone = null;
				// SingleOrDefault throws if options seeded the same serial number twice.
				var item = _items.SingleOrDefault(a => a.SerialNumber == serialNumber);
				if (item == null) {
					return null;
				}

				item.Container = container;
				item.RenewedUtc = DateTime.UtcNow;

				FireOnUpdateEvent();

				return item;
			}
		}

		public void Remove(string app, Guid serialNumber) {
			lock (_padLock) {
				_itemsClone = null;
				// Listeners are notified only when something was actually removed.
				var count = _items.RemoveAll(a => a.SerialNumber == serialNumber);
				if (count > 0) {
					FireOnUpdateEvent();
				}
			}
		}

		public IDisposable RegisterOnUpdate(Action<ILicenseStorage> action) {
			if (action == null) {
				throw new ArgumentNullException(nameof(action));
			}

			var handler = new UpdateEventHandler(this, action);

			lock (_padLock) {
				_updateEvents.Add(handler);
			}

			// Disposing the returned handler unregisters the action.
			return handler;
		}

		private class UpdateEventHandler : IDisposable {
			private readonly LicenseMemoryStorage _owner;
			private readonly Action<ILicenseStorage> _action;

			public UpdateEventHandler(LicenseMemoryStorage owner, Action<ILicenseStorage> action) {
				_owner = owner;
				_action = action;
			}

			public void Dispose() {
				lock (_owner._padLock) {
					_owner._updateEvents.Remove(this);
				}
			}

			public void FireEvent() {
				// The action receives this storage and runs on the thread pool. Its failure is
				// logged instead of thrown, and it can call back into the storage once the
				// caller's lock is released.
				Task.Run(() => _action.Invoke(_owner))
					.ContinueWith(t => _owner._logger.LogError(t.Exception.InnerExceptions[0], "Unhandled exception in FireEvent"), default(CancellationToken), TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
			}
		}

		private void FireOnUpdateEvent() {
			// Called while _padLock is held, so the handler list cannot change during the loop.
			foreach (var handler in _updateEvents.EmptyIfNull()) {
				handler.FireEvent();
			}
		}
	}
}
