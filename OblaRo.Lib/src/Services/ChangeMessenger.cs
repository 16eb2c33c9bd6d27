/*
 * Keeps an in-memory registry of change registrations, indexed first by message type and then by
 * record key, and delivers messages to the registrations that match. Every read or write of the
 * nested dictionaries happens under SyncLock through TimedLocker. The matching registrations are
 * collected while the lock is held, and their handlers are invoked after it is released. Send and
 * SendDeleted start handlers without awaiting them and pass any fault to HandleFaulted for
 * logging. SendAsync and SendChangedAsync run on the thread pool and await each handler in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;

namespace OblaRo.Services
{
    [ServiceRegistration(ServiceInstanceScope.InstancePerDependency, typeof(IChangeMessenger))]
    public class ChangeMessenger : ServiceBase, IChangeMessenger
    {
        /// <summary>
        /// The outer key is the message type and the inner key is the record key. Each list keeps
        /// registrations in the order they were added. Nothing filters duplicates, so a
        /// registration added twice is invoked twice.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<RecordKey, List<IChangeRegistration>>> _registrationsByMessageType =
            [];

        public ChangeMessenger(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
        }

        /// <summary>
        /// The handlers are started in registration order but are not awaited, so they can run at
        /// the same time and this method returns before they finish.
        /// </summary>
        public void Send<TMessage>(TMessage message, RecordKey key) where TMessage : Message
        {
            foreach (IChangeRegistration c in GetRegistrations<TMessage>(key))
            {
                // The discarded task is chained to HandleFaulted, so an exception from a handler
                // is logged as a background operation rather than reaching the caller.
                _ = c.Invoke(message, CancellationToken.None)
                    .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        /// <summary>
        /// Works in two phases. Every Changing registration for the given records is awaited one
        /// after another, and only then are the Changed registrations awaited. Because each call is
        /// awaited in sequence, the first handler that throws stops the handlers after it.
        /// </summary>
        public Task SendChangedAsync(IReadOnlyArray<IRecord> records)
        {
            return TaskHelper.InvokeOnThreadPool(async () =>
            {
                IReadOnlyArray<IChangeRegistration> changingRegs = ReadOnlyArray<IChangeRegistration>.Empty;
                IReadOnlyArray<IChangeRegistration> changedRegs = ReadOnlyArray<IChangeRegistration>.Empty;

                Type changingMessageType = typeof(RecordChangingDataMessage);
                Type changedMessageType = typeof(RecordChangedDataMessage);
                // ToDictionary throws on a repeated RecordKey, so the records left after
                // DistinctByEquivalence must all have different keys.
                var recordsByKey = records.DistinctByEquivalence().ToDictionary(r => r.RecordKey);

                using (TimedLocker.Lock(SyncLock))
                {
                    if (_registrationsByMessageType.ContainsKey(changingMessageType))
                    {
                        // Only inner entries whose key is among the supplied records are taken,
                        // which guarantees the recordsByKey lookup in the loop below succeeds.
                        changingRegs = _registrationsByMessageType[changingMessageType]
                            .Where(r => recordsByKey.ContainsKey(r.Key)).SelectMany(r => r.Value).ToReadOnly();
                    }

                    if (_registrationsByMessageType.ContainsKey(changedMessageType))
                    {
                        Dictionary<RecordKey, List<IChangeRegistration>> changedRegsByKey =
                            _registrationsByMessageType[changedMessageType];
                        changedRegs = changedRegsByKey.Where(r => recordsByKey.ContainsKey(r.Key))
                            .SelectMany(r => r.Value).ToReadOnly();
                    }
                }

                foreach (IChangeRegistration reg in changingRegs)
                {
                    // Each Changing handler gets a message built from the record for its own key.
                    // For example, with records A and B and two registrations on A plus one on C,
                    // two messages are sent and both carry record A.
                    RecordChangingDataMessage message = new(recordsByKey[reg.Key]);
                    await reg.Invoke(message, CancellationToken.None);
                }

                // A single message with no record is shared by every Changed handler.
                RecordChangedDataMessage changedMessage = new();
                foreach (IChangeRegistration reg in changedRegs)
                {
                    await reg.Invoke(changedMessage, CancellationToken.None);
                }
            });
        }

        /// <summary>
        /// Collects, under the lock, every Deleted registration whose key is in recordKeys and then
        /// starts them without awaiting. Repeated keys collapse in the hash set, so each
        /// registration fires at most once per call. All handlers share one message that carries no
        /// keys.
        /// </summary>
        public void SendDeleted(IReadOnlyArray<RecordKey> recordKeys)
        {
            IReadOnlyArray<IChangeRegistration> deletedRegs;
            var keyHash = recordKeys.ToHashSet();
            RecordDeletedDataMessage message;
            Type deletedMessageType = typeof(RecordDeletedDataMessage);
            using (TimedLocker.Lock(SyncLock))
            {
                if (_registrationsByMessageType.ContainsKey(deletedMessageType))
                {
                    deletedRegs = _registrationsByMessageType[deletedMessageType]
                        .Where(r => keyHash.Contains(r.Key)).SelectMany(r => r.Value).ToReadOnly();
                }
                else
                {
                    deletedRegs = ReadOnlyArray<IChangeRegistration>.Empty;
                }
            }

            message = new RecordDeletedDataMessage();
            foreach (IChangeRegistration reg in deletedRegs)
            {
                _ = reg.Invoke(message, CancellationToken.None).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            }
        }

        /// <summary>
        /// Awaits every registration for this message type and key in order on the thread pool.
        /// Unlike Send, the message type only has to be a class.
        /// </summary>
        public Task SendAsync<TMessage>(TMessage message, RecordKey key) where TMessage : class
        {
            return TaskHelper.InvokeOnThreadPool(async () =>
            {
                IReadOnlyArray<IChangeRegistration> regs = GetRegistrations<TMessage>(key);
                foreach (IChangeRegistration c in regs)
                {
                    await c.Invoke(message, CancellationToken.None);
                }
            });
        }

        /// <summary>
        /// Matches only registrations whose Recipient compares equal with == to the given object,
        /// for this message type and key.
        /// </summary>
        public bool IsRegistered<TMessage>(object recipient, RecordKey key) where TMessage : class
        {
            return GetRegistrations<TMessage>(recipient, key).Count > 0;
        }

        public void Register(IReadOnlyArray<IChangeRegistration> registrations)
        {
            // NOTE: This was prescribed to avoid performance hit of doing type GetHashCodes on small lists
            foreach (IEnumerable<IChangeRegistration> regBatch in registrations.Batch(1000))
            {
                // Grouping by MessageType within each batch of 1000 means the outer dictionary is
                // looked up once per group. For example, 2500 registrations give batches of 1000,
                // 1000 and 500.
                foreach (IGrouping<Type, IChangeRegistration> group in regBatch.GroupBy(c => c.MessageType))
                {
                    // The lock is taken per group, not for the whole call, so other threads can
                    // see a batch that is only partly registered.
                    using (TimedLocker.Lock(SyncLock))
                    {
                        Dictionary<RecordKey, List<IChangeRegistration>> registrationsByKey =
                            GetRegistrationListsByKey(group.Key);
                        foreach (IChangeRegistration reg in group)
                        {
                            List<IChangeRegistration> regs = GetRegistrationList(reg.Key, registrationsByKey);
                            regs.Add(reg);
                        }
                    }
                }
            }
        }

        public void Register(IChangeRegistration registration)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                Dictionary<RecordKey, List<IChangeRegistration>> registrationsByKey =
                    GetRegistrationListsByKey(registration.MessageType);
                List<IChangeRegistration> regs = GetRegistrationList(registration.Key, registrationsByKey);
                regs.Add(registration);
            }
        }

        public void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records)
        {
            var regs = new List<IChangeRegistration>();
            foreach (IRecord record in records)
            {
                // Each record builds its own registrations and is given this messenger. They are
                // gathered into one list so that a single batched Register call stores them all.
                IReadOnlyArray<ChangeRegistration> reg = record.GetChangeRegistrations(this);
                regs.AddRange(reg);
            }

            Register(regs.AsReadOnlyArray());
        }

        public void UnregisterAll()
        {
            using (TimedLocker.Lock(SyncLock))
            {
                // Removes every message type at once. Any later send finds nothing until new
                // registrations are added.
                _registrationsByMessageType.Clear();
            }
        }


        // NOTE: please only use within SyncLock
        private List<IChangeRegistration> GetRegistrationList(RecordKey key,
            Dictionary<RecordKey, List<IChangeRegistration>> registrationsByKey)
        {
            List<IChangeRegistration> registrations;
            // On the first use of a key, an empty list is stored so that callers can always Add to
            // the returned list.
            if (registrationsByKey.ContainsKey(key))
            {
                registrations = registrationsByKey[key];
            }
            else
            {
                registrations = [];
                registrationsByKey.Add(key, registrations);
            }

            return registrations;
        }

        // NOTE: please only use within SyncLock
        private Dictionary<RecordKey, List<IChangeRegistration>> GetRegistrationListsByKey(Type messageType)
        {
            Dictionary<RecordKey, List<IChangeRegistration>> registrationsByRecordKey;
            // On the first use of a message type, an empty inner dictionary is created and stored,
            // so Register never meets a missing level.
            if (_registrationsByMessageType.ContainsKey(messageType))
            {
                registrationsByRecordKey = _registrationsByMessageType[messageType];
            }
            else
            {
                registrationsByRecordKey = [];
                _registrationsByMessageType.Add(messageType, registrationsByRecordKey);
            }

            return registrationsByRecordKey;
        }

        private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(object recipient, RecordKey recordKey)
        {
            return GetRegistrations(recipient, typeof(TMessage), recordKey);
        }

        private IReadOnlyArray<IChangeRegistration> GetRegistrations(object recipient, Type messageType,
            RecordKey recordKey)
        {
            // Filters the key's registrations by recipient after they have been read under the
            // lock.
            IReadOnlyArray<IChangeRegistration> matchingRegistrations = GetRegistrations(messageType, recordKey)
                .Where(r => r.Recipient == recipient).ToReadOnly();
            return matchingRegistrations;
        }

        private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(RecordKey recordKey)
        {
            return GetRegistrations(typeof(TMessage), recordKey);
        }

        private IReadOnlyArray<IChangeRegistration> GetRegistrations(Type messageType, RecordKey recordKey)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                // Unlike the helpers above, this lookup never creates entries. A missing message
                // type or key falls through to the empty result.
                if (_registrationsByMessageType.ContainsKey(messageType))
                {
                    Dictionary<RecordKey, List<IChangeRegistration>> regsByKey =
                        _registrationsByMessageType[messageType];
                    if (regsByKey.ContainsKey(recordKey))
                    {
                        // The result is built while the lock is still held.
                        return regsByKey[recordKey].ToReadOnly();
                    }
                }
            }

            return ReadOnlyArray<IChangeRegistration>.Empty;
        }
    }
}
