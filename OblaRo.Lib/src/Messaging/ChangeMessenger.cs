/*
 * Keeps handler registrations indexed by message type and then by record key, and delivers
 * messages to the handlers registered for a given key. Every read or write of that index happens
 * while SyncLock is held. Dispatch methods gather the matching registrations inside the lock and
 * invoke them only after it is released, so handlers never run under the lock. The Register
 * methods fill the index, the Send methods read it, and UnregisterAll empties it. Fire-and-forget
 * sends pass each handler's task to HandleFaulted, while the async sends await handlers one after
 * another.
 */
using OblaRo.Models;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Extensions;

namespace OblaRo.Messaging
{
    /// <summary>
    /// Sends messages to Database change registrations.
    /// </summary>
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, new[] { typeof(IChangeMessenger) })]
    public class ChangeMessenger : ServiceBase, IChangeMessenger
    {
        // Two-level index of message type, then record key, then registrations in the order they
        // were added. Duplicates are not filtered out, so a registration added twice is invoked
        // twice.
        private readonly Dictionary<Type, Dictionary<RecordKey, List<IChangeRegistration>>> _registrationsByMessageType = new();

        public ChangeMessenger(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) { }

        #region Public Methods

        public void Send<TMessage>(TMessage message, RecordKey key) where TMessage : Message
        {
            // Handlers are started without awaiting. Each returned task is passed to HandleFaulted
            // with the background-operation log aspect.
            foreach (var registration in GetRegistrations<TMessage>(key))
                registration.Invoke(message, CancellationToken.None).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        // Runs in two phases. First, each changing handler receives a RecordChangingDataMessage
        // carrying the record whose key it registered for. Then each changed handler receives the
        // same empty RecordChangedDataMessage. Handlers are awaited one at a time, so a faulting
        // handler ends the sequence.
        public Task SendChangedAsync(IReadOnlyArray<IRecord> records) => TaskHelper.RunChecked(async () =>
        {
            var changingRegs = ReadOnlyArray<IChangeRegistration>.Empty;
            var changedRegs = ReadOnlyArray<IChangeRegistration>.Empty;

            var changingMessageType = typeof(RecordChangingDataMessage);
            var changedMessageType = typeof(RecordChangedDataMessage);

            // Only grab one of each equivalent record
            Dictionary<RecordKey, IRecord> recordsByKey = records
                .DistinctByEquivalence()
                .ToDictionary(r => r.RecordKey);

            using (TimedLocker.Lock(SyncLock, true, nameof(SendChangedAsync)))
            {
                // Only registrations whose key appears among the given records are selected. For
                // example, records keyed A and B checked against registrations on A and C yield
                // just the A handlers.
                if (_registrationsByMessageType.ContainsKey(changingMessageType))
                    changingRegs = _registrationsByMessageType[changingMessageType]
                        .Where(r => recordsByKey.ContainsKey(r.Key))
                        .SelectMany(r => r.Value)
                        .ToReadOnly();

                if (_registrationsByMessageType.ContainsKey(changedMessageType))
                {
                    var changedRegsByKey = _registrationsByMessageType[changedMessageType];
                    changedRegs = changedRegsByKey
                        .Where(r => recordsByKey.ContainsKey(r.Key))
                        .SelectMany(r => r.Value)
                        .ToReadOnly();
                }
            }

            foreach (var registration in changingRegs)
            {
                // Each registration is stored under its own Key, and only keys found in
                // recordsByKey were selected, so this lookup finds its record.
                var changingData = new RecordChangingDataMessage(recordsByKey[registration.Key]);
                await registration.Invoke(changingData, CancellationToken.None);
            }

            // A single instance carrying no record is shared by every changed handler.
            var changedMessage = new RecordChangedDataMessage();

            foreach (var registration in changedRegs)
                await registration.Invoke(changedMessage, CancellationToken.None);

        });

        // Uses the same key filtering as SendChangedAsync, but for deletions, and dispatches
        // fire-and-forget as Send does. The hash set gives fast key tests while filtering.
        public void SendDeleted(IReadOnlyArray<RecordKey> recordKeys)
        {
            var registrations = ReadOnlyArray<IChangeRegistration>.Empty;
            var recordKeyHashSet = new HashSet<RecordKey>(recordKeys);

            using (TimedLocker.Lock(SyncLock, true, nameof(SendDeleted)))
            {
                var deletedMessageType = typeof(RecordDeletedDataMessage);
                if (_registrationsByMessageType.ContainsKey(deletedMessageType))
                    registrations = _registrationsByMessageType[deletedMessageType]
                        .Where(r => recordKeyHashSet.Contains(r.Key))
                        .SelectMany(r => r.Value)
                        .ToReadOnly();
            }

            var message = new RecordDeletedDataMessage();

            foreach (var registration in registrations)
                registration.Invoke(message, CancellationToken.None).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }

        // Awaits each handler registered for this message type and key in turn. The first fault
        // ends the loop and surfaces through the returned task.
        public Task SendAsync<TMessage>(TMessage message, RecordKey key) where TMessage : class => 
            TaskHelper.RunChecked(async () =>
        {
            var registrations = GetRegistrations<TMessage>(key);
            foreach (var registration in registrations)
                await registration.Invoke(message, CancellationToken.None);
        });

        #endregion


        #region Public Registration Methods

        // True when at least one registration for this message type and key has the given
        // recipient, compared by reference since the recipient is typed as object.
        public bool IsRegistered<TMessage>(object recipient, RecordKey key) where TMessage : class =>
            GetRegistrations<TMessage>(recipient, key).Count > 0;

        public void Register(IReadOnlyArray<IChangeRegistration> registrations)
        {
            // Adds registrations in batches of 1000 and, within each batch, one message type at a
            // time. The lock is taken separately for each group, so other threads can get in
            // between groups. For example, 2500 registrations of two types take up to six lock
            // acquisitions.
            foreach (var batch in registrations.Batch(1000))
            {
                var regsByMessageType = batch.GroupBy(c => c.MessageType);

                foreach (var byType in regsByMessageType)
                    using (TimedLocker.Lock(SyncLock, true, nameof(Register)))
                    {
                        var regsByKey = GetRegistrationListsByKey(byType.Key);

                        foreach (var registration in byType)
                            GetRegistrationList(registration.Key, regsByKey).Add(registration);
                    }
            }
        }

        public void Register(IChangeRegistration registration)
        {
            using (TimedLocker.Lock(SyncLock, true, nameof(Register)))
            {
                var regsByKey = GetRegistrationListsByKey(registration.MessageType);
                GetRegistrationList(registration.Key, regsByKey).Add(registration);
            }
        }

        // Collects the registrations of every record and adds them all through the batched
        // Register.
        public void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records)
        {
            var registrations = new List<IChangeRegistration>();

            foreach (var record in records)
            {
                var regs = record.GetChangeRegistrations(this);
                registrations.AddRange(regs);
            }

            Register(registrations.AsReadOnlyArray());
        }

        // Drops every registration of every type, so later sends find no handlers until something
        // registers again.
        public void UnregisterAll()
        {
            using (TimedLocker.Lock(SyncLock, true, nameof(UnregisterAll)))
                _registrationsByMessageType.Clear();
        }

        #endregion


        #region Registration Methods

        // Returns the list for the key, creating and storing an empty one when absent. Callers
        // must already hold SyncLock.
        private List<IChangeRegistration> GetRegistrationList(RecordKey key, Dictionary<RecordKey, List<IChangeRegistration>> registrationsByKey)
        {
            List<IChangeRegistration> list;

            if (registrationsByKey.ContainsKey(key))
                list = registrationsByKey[key];
            else
            {
                list = new List<IChangeRegistration>();
                registrationsByKey.Add(key, list);
            }

            return list;
        }

        // Returns the per-key map for the message type, creating and storing an empty one when
        // absent. Callers must already hold SyncLock.
        private Dictionary<RecordKey, List<IChangeRegistration>> GetRegistrationListsByKey(Type messageType)
        {
            Dictionary<RecordKey, List<IChangeRegistration>> byKey;

            if (_registrationsByMessageType.ContainsKey(messageType))
                byKey = _registrationsByMessageType[messageType];
            else
            {
                byKey = new Dictionary<RecordKey, List<IChangeRegistration>>();
                _registrationsByMessageType.Add(messageType, byKey);
            }

            return byKey;
        }



        private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(object recipient, RecordKey recordKey) =>
            GetRegistrations(recipient, typeof(TMessage), recordKey);

        private IReadOnlyArray<IChangeRegistration> GetRegistrations(object recipient, Type messageType, RecordKey recordKey) =>
            GetRegistrations(messageType, recordKey)
                .Where(r => r.Recipient == recipient)
                .ToReadOnly();

        private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(RecordKey recordKey) =>
            GetRegistrations(typeof(TMessage), recordKey);

        // Returns an empty array when either the message type or the key has no entry.
        private IReadOnlyArray<IChangeRegistration> GetRegistrations(Type messageType, RecordKey recordKey)
        {
            using (TimedLocker.Lock(SyncLock, true, nameof(GetRegistrations)))
            {
                if (_registrationsByMessageType.ContainsKey(messageType))
                {
                    var regsByKey = _registrationsByMessageType[messageType];
                    if (regsByKey.ContainsKey(recordKey))
                        return regsByKey[recordKey].ToReadOnly();
                }

                return ReadOnlyArray<IChangeRegistration>.Empty;
            }
        }

        #endregion

    }
}
