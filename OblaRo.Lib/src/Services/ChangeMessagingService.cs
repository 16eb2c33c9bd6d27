/*
 * Holds two messengers. OldChangeMessenger keeps a table, guarded by SyncLock, that maps a message
 * type and record key to the registrations for them. Register fills that table, and the Send
 * methods gather matching registrations under the lock and invoke them after it is released.
 * SendChangedAsync works in two phases: every "changing" registration for the given records is
 * awaited in turn before any "changed" registration runs. CommunityToolkitMessenger wraps its own
 * WeakReferenceMessenger, and for an AsyncMessage it waits for the tasks that handlers hand back
 * through Reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using OblaRo.Collections;
using CommunityToolkit.Mvvm.Messaging;

using OblaRo.Collections;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Extensions;
using OblaRo.Data;
using System.Threading;


namespace OblaRo.Services
{
	public class OldChangeMessenger : ServiceBase, IChangeMessenger
	{
		/// <summary>
		/// Register never checks for duplicates, so a registration added twice sits twice in its
		/// list and is invoked twice per message.
		/// </summary>
		private readonly Dictionary<ChangeRegistrationKey, List<IChangeRegistration>> _registrations = new Dictionary<ChangeRegistrationKey, List<IChangeRegistration>>();

		public OldChangeMessenger(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
		{
		}

		#region IChangeMessenger Members

		/// <summary>
		/// The lookup uses the static type TMessage, not the runtime type of the message. Each
		/// invocation is fire-and-forget: faults are only logged through HandleFaulted, and Send
		/// returns before handlers finish.
		/// </summary>
		public void Send<TMessage>(TMessage message, RecordKey key) where TMessage : Message
		{
			IReadOnlyArray<IChangeRegistration> recipients;

			recipients = GetRegistrations<TMessage>(key);

			foreach(IChangeRegistration recipient in recipients)
				recipient.Invoke(message, CancellationToken.None).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		public Task SendChangedAsync(IReadOnlyArray<IRecord> records)
		{
			async Task exec()
			{
				var changingMessageType = typeof(RecordChangingDataMessage);
				var changedMessageType = typeof(RecordChangedDataMessage);

				// Records are first reduced by equivalence. Two records that are not equivalent
				// but share a RecordKey would make ToDictionary throw, so callers must pass at
				// most one distinct record per key.
				var recordsByKey = records.DistinctByEquivalence().ToDictionary(r => r.RecordKey);

				// Get the list of registrations to invoke:
				IReadOnlyArray<IChangeRegistration> changingRegs;
				IReadOnlyArray<IChangeRegistration> changedRegs;

				using(TimedLocker.Lock(SyncLock, true))
				{
					// Both filters scan every table entry, so their cost grows with the total
					// number of registrations, not with the number of records.
					changingRegs = _registrations.Where(r => recordsByKey.Keys.Contains(r.Key.RecordKey) && r.Key.MessageType == changingMessageType)
								.SelectMany(r => r.Value).ToReadOnly();

					changedRegs = _registrations.Where(r => recordsByKey.Keys.Contains(r.Key.RecordKey) && r.Key.MessageType == changedMessageType)
								.SelectMany(r => r.Value).ToReadOnly();
				}

				// Invoke the changing registrations sequentially on the thread pool thread, waiting for all to complete:
				foreach(IChangeRegistration reg in changingRegs)
				{
					// Note: We don't invoke if no record with the same key exists
					if(recordsByKey.ContainsKey(reg.Key))
					{
						// Each changing handler receives the record that matches its own
						// registration key.
						var message = new RecordChangingDataMessage(recordsByKey[reg.Key]);
						// The handlers are awaited one at a time. If one faults, the loop stops,
						// no changed handler runs, and the fault surfaces in the returned task.
						await reg.Invoke(message, CancellationToken.None);
					}
				}

				// A single RecordChangedDataMessage with no record attached is shared by all
				// changed handlers. A recipient knows which record changed only from its own
				// registration key.
				var changedMessage = new RecordChangedDataMessage();

				// Invoke the changed registrations one after the other, waiting for all to complete:
				foreach(IChangeRegistration reg in changedRegs)
				{
					// Note: We don't invoke if no record with the same key exists
					if(recordsByKey.ContainsKey(reg.Key))
						await reg.Invoke(changedMessage, CancellationToken.None);
				}
			}

			return TaskHelper.InvokeOnThreadPool(exec);
		}

		/// <summary>
		/// Deletions are dispatched synchronously and not awaited, with faults only logged.
		/// recordKeys.Contains is a linear search, done for every table entry.
		/// </summary>
		public void SendDeleted(IReadOnlyArray<RecordKey> recordKeys)
		{
			var messageType = typeof(RecordDeletedDataMessage);

			IReadOnlyArray<IChangeRegistration> recipients;
			
			using(TimedLocker.Lock(SyncLock, true))
			{
				recipients = _registrations.Where(r => recordKeys.Contains(r.Key.RecordKey) && r.Key.MessageType == messageType)
							.SelectMany(r => r.Value).ToReadOnly();
			}

			var message = new RecordDeletedDataMessage();

			foreach(IChangeRegistration reg in recipients)
				reg.Invoke(message, CancellationToken.None).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
		}

		/// <summary>
		/// Unlike Send, this awaits each handler in order with no fault handling, so the first
		/// fault ends the loop and faults the returned task.
		/// </summary>
		public Task SendAsync<TMessage>(TMessage message, RecordKey key) where TMessage : class
		{
			async Task exec()
			{
				// Get the list of registrations to invoke:
				IReadOnlyArray<IChangeRegistration> recipients = GetRegistrations<TMessage>(key);

				// Invoke the registrations one after the other, waiting for all to complete:
				foreach(IChangeRegistration reg in recipients)
					await reg.Invoke(message, CancellationToken.None);
			}

			return TaskHelper.InvokeOnThreadPool(exec);
		}

		/// <summary>
		/// True only if the registration list for this exact message type and key holds an entry
		/// whose Recipient equals the given recipient under ==.
		/// </summary>
		public bool IsRegistered<TMessage>(object recipient, RecordKey key) where TMessage : class
		{
			return GetRegistrations<TMessage>(recipient, key).Count > 0;
		}

		/// <summary>
		/// The whole batch is added under one lock hold. Lookups take the same lock, so they see
		/// either none or all of the batch.
		/// </summary>
		public void Register(IReadOnlyArray<IChangeRegistration> registrations)
		{
			using (TimedLocker.Lock(SyncLock, true))
			{
				foreach(IChangeRegistration registration in registrations)
				{
					var key = new ChangeRegistrationKey(registration);

					if(!_registrations.ContainsKey(key))
						_registrations.Add(key, new List<IChangeRegistration>());

					_registrations[key].Add(registration);
				}
			}
		}

		public void Register(IChangeRegistration registration)
		{
			using (TimedLocker.Lock(SyncLock, true))
			{
				var key = new ChangeRegistrationKey(registration);

				if(!_registrations.ContainsKey(key))
					_registrations.Add(key, new List<IChangeRegistration>());

				_registrations[key].Add(registration);
			}
		}

		/// <summary>
		/// Each record supplies its own registrations bound to this messenger, and all of them are
		/// registered as one batch. An empty records array changes nothing.
		/// </summary>
		public void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records)
		{
			var registrations = new List<IChangeRegistration>();

			foreach(IRecord record in records)
			{
				IReadOnlyArray<ChangeRegistration> recordRegs = record.GetChangeRegistrations(this);
				
				registrations.AddRange(recordRegs);
			}

			Register(registrations.AsReadOnlyArray());
		}

		/// <summary>
		/// Clears registrations of every recipient and message type at once; there is no
		/// per-recipient removal here.
		/// </summary>
		public void UnregisterAll()
		{
			using (TimedLocker.Lock(SyncLock, true))
				_registrations.Clear();
		}

		#endregion IChangeMessenger Members


		#region Private Methods

		private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(object recipient, RecordKey recordKey)
		{
			return GetRegistrations(recipient, typeof(TMessage), recordKey);
		}

		private IReadOnlyArray<IChangeRegistration> GetRegistrations(object recipient, Type messageType, RecordKey recordKey)
		{
			// The recipient filter runs on the list that GetRegistrations returned, after SyncLock
			// has been released.
			return GetRegistrations(messageType, recordKey).Where(r => r.Recipient == recipient).ToReadOnly();
		}

		private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(RecordKey recordKey)
		{
			return GetRegistrations(typeof(TMessage), recordKey);
		}

		/// <summary>
		/// An unknown type and key pair yields ReadOnlyArray.Empty, so callers loop over nothing
		/// rather than handle null.
		/// </summary>
		private IReadOnlyArray<IChangeRegistration> GetRegistrations(Type messageType, RecordKey recordKey)
		{
			using (TimedLocker.Lock(SyncLock, true))
			{
				var key = new ChangeRegistrationKey(messageType, recordKey);

				if(!_registrations.ContainsKey(key))
					return ReadOnlyArray<IChangeRegistration>.Empty;

				return _registrations[key].ToReadOnly();
			}
		}

		#endregion Private Methods


		#region Nested Types

		/// <summary>
		/// This key is the table's lookup key and is equal only when both MessageType and RecordKey
		/// match. GetHashCode combines the two fields: with field hashes 5 and 7, it gives
		/// (17*23+5)*23+7 = 9115. unchecked lets large products wrap instead of throwing.
		/// </summary>
		private readonly struct ChangeRegistrationKey : IEquatable<ChangeRegistrationKey>
		{
			public readonly Type MessageType;
			public readonly RecordKey RecordKey;

			public ChangeRegistrationKey(IChangeRegistration registration) : this(registration.MessageType, registration.Key)
			{
			}

			public ChangeRegistrationKey(Type messageType, RecordKey recordKey)
			{
				MessageType = messageType;
				RecordKey = recordKey;
			}

			public bool Equals(ChangeRegistrationKey other)
			{
				// This call binds to the static Equals(ChangeRegistrationKey,
				// ChangeRegistrationKey) overload below, not to object.Equals, so no boxing or
				// recursion occurs.
				return Equals(this, other);
			}

			public override bool Equals(object other)
			{
				return other is ChangeRegistrationKey key && Equals(this, key);
			}

			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;
					hash = hash * 23 + MessageType.GetHashCode();
					hash = hash * 23 + RecordKey.GetHashCode();
					return hash;
				}
			}

			public static bool Equals(ChangeRegistrationKey left, ChangeRegistrationKey right)
			{
				// MessageType is compared with Type equality and RecordKey with its own ==
				// operator.
				return left.MessageType == right.MessageType && left.RecordKey == right.RecordKey;
			}

			public static bool operator ==(ChangeRegistrationKey left, ChangeRegistrationKey right)
			{
				return Equals(left, right);
			}

			public static bool operator !=(ChangeRegistrationKey left, ChangeRegistrationKey right)
			{
				return !Equals(left, right);
			}
		}

		#endregion Nested Types
	}

	/// <summary>
	/// Each instance creates a private WeakReferenceMessenger, so a message reaches only recipients
	/// that registered through the same instance.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IMessenger))]
	public class CommunityToolkitMessenger : ServiceBase, IMessenger
	{
		public CommunityToolkitMessenger(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
		{
			// WeakReferenceMessenger holds recipients through weak references, so a recipient that
			// is never unregistered can still be garbage-collected.
			_messenger = new CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger();
		}

		private readonly CommunityToolkit.Mvvm.Messaging.IMessenger _messenger;

		public void Send<TMessage>(TMessage message) where TMessage : Message
		{
			_messenger.Send(message);
		}

		public void Send<TMessage, TChannel>(TMessage message, TChannel channel) where TMessage : Message where TChannel : IEquatable<TChannel>
		{
			_messenger.Send<TMessage, TChannel>(message, channel);
		}

		/// <summary>
		/// Send runs every handler synchronously. Async handlers added through Register(Func...)
		/// put their tasks into Responses by Reply, and WhenAll waits for all of them. Any other
		/// message completes as soon as dispatch ends.
		/// </summary>
		public Task SendAsync<TMessage>(TMessage message) where TMessage : class
		{
			return TaskHelper.InvokeOnThreadPool(() =>
			{
				_messenger.Send(message);

				if(message is AsyncMessage asyncMessage)
					return Task.WhenAll((IEnumerable<Task>)asyncMessage.Responses);

				return Task.CompletedTask;
			});
		}

		public Task SendAsync<TMessage, TChannel>(TMessage message, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>
		{
			return TaskHelper.InvokeOnThreadPool(() =>
			{
				_messenger.Send<TMessage, TChannel>(message, channel);

				if(message is AsyncMessage asyncMessage)
					return Task.WhenAll((IEnumerable<Task>)asyncMessage.Responses);

				return Task.CompletedTask;
			});
		}
		public bool IsRegistered<TMessage>(object recipient) where TMessage : class
		{
			return _messenger.IsRegistered<TMessage>(recipient);
		}

		public bool IsRegistered<TMessage, TChannel>(object recipient, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>
		{
			return _messenger.IsRegistered<TMessage, TChannel>(recipient, channel);
		}

		public void Register<TMessage>(object recipient, Action<object, TMessage> handler) where TMessage : Message
		{
			_messenger.Register(recipient, new MessageHandler<object, TMessage>(handler));
		}

		public void Register<TMessage, TChannel>(object recipient, TChannel channel, Action<object, TMessage> handler) where TMessage : Message where TChannel : IEquatable<TChannel>
		{
			_messenger.Register<object, TMessage, TChannel>(recipient, channel, new MessageHandler<object, TMessage>(handler));
		}

		/// <summary>
		/// The async handler is started inside the synchronous toolkit callback with the message's
		/// own CancellationToken. Only its returned Task is passed to Reply, so the handler is not
		/// awaited here.
		/// </summary>
		public void Register<TMessage>(object recipient, Func<object, TMessage, CancellationToken, Task> asyncHandler) where TMessage : AsyncMessage
		{
			_messenger.Register(recipient, new MessageHandler<object, TMessage>((object r, TMessage message) =>
				message.Reply(asyncHandler(r, message, message.CancellationToken))));
		}

		public void Register<TMessage, TChannel>(object recipient, TChannel channel, Func<object, TMessage, CancellationToken, Task> asyncHandler) where TMessage : AsyncMessage where TChannel : IEquatable<TChannel>
		{
			_messenger.Register(recipient, channel, new MessageHandler<object, TMessage>((object r, TMessage message) =>
				message.Reply(asyncHandler(r, message, message.CancellationToken))));
		}

		public void Unregister<TMessage>(object recipient) where TMessage : class
		{
			_messenger.Unregister<TMessage>(recipient);
		}

		public void Unregister<TMessage, TChannel>(object recipient, TChannel channel) where TMessage : class where TChannel : IEquatable<TChannel>
		{
			_messenger.Unregister<TMessage, TChannel>(recipient, channel);
		}
		/// <summary>
		/// Removes only the recipient's registrations on the given channel; its registrations on
		/// other channels stay.
		/// </summary>
		public void UnregisterAll<TChannel>(object recipient, TChannel channel) where TChannel : IEquatable<TChannel>
		{
			_messenger.UnregisterAll(recipient, channel);
		}

		public void UnregisterAll(object recipient)
		{
			_messenger.UnregisterAll(recipient);
		}

		/// <summary>
		/// Reset drops every registration for every recipient and channel on this instance's
		/// messenger.
		/// </summary>
		public void UnregisterAll()
		{
			_messenger.Reset();
		}
	}
}
