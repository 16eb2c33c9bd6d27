/*
 * Keeps change subscriptions in a dictionary keyed by message type and RecordKey, with each key
 * holding a list of registrations. Messages are delivered only to the list whose key matches.
 * Every access to the dictionary happens under SyncLock, but handlers are called only after the
 * lock is released. Send and SendDeleted start each handler without waiting for it. SendAsync and
 * SendChangedAsync await the handlers one at a time, so a handler that fails ends the loop.
 * SendChangedAsync sends every changing message before any changed message.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Extensions;
using OblaRo.Threading;

namespace OblaRo.Messaging;

public class OldChangeMessenger(Lazy<IOblaRoContext> oblaRoContext) : ServiceBase(oblaRoContext), IChangeMessenger
{
    private readonly Dictionary<ChangeRegistrationKey, List<IChangeRegistration>> _registrations = new();

    public void Send<TMessage>(TMessage message, RecordKey key)
        where TMessage : Message
    {
        var registrations = GetRegistrations<TMessage>(key);
        foreach (var registration in registrations)
        {
            // The handler's task is not awaited. HandleFaulted attaches fault handling under the
            // background-operation aspect, so Send can return before async handlers finish.
            registration.Invoke(message, CancellationToken.None)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
    }

    public Task SendChangedAsync(IReadOnlyArray<IRecord> records)
    {
        return TaskHelper.RunChecked(async () =>
        {
            var changingMessageType = typeof(RecordChangingDataMessage);
            var changedMessageType = typeof(RecordChangedDataMessage);

            // Duplicates are removed before ToDictionary, because ToDictionary throws when two
            // entries share a RecordKey.
            var recordsByKey = records
                .DistinctByEquivalence()
                .ToDictionary(r => r.RecordKey);

            IReadOnlyArray<IChangeRegistration> changingRegistrations;
            IReadOnlyArray<IChangeRegistration> changedRegistrations;
            using (var l = TimedLocker.Lock(SyncLock))
            {
                // Keeps only entries whose record is in this batch and whose message type matches,
                // then flattens their lists into one sequence.
                changingRegistrations = _registrations
                    .Where(r => recordsByKey.Keys.Contains(r.Key.RecordKey) && r.Key.MessageType == changingMessageType)
                    .SelectMany(r => r.Value)
                    .ToReadOnly();

                changedRegistrations = _registrations
                    .Where(r => recordsByKey.Keys.Contains(r.Key.RecordKey) && r.Key.MessageType == changedMessageType)
                    .SelectMany(r => r.Value)
                    .ToReadOnly();
            }

            foreach (var registration in changingRegistrations)
            {
                if (recordsByKey.ContainsKey(registration.Key))
                {
                    // Each changing handler gets its own message wrapping the record it registered
                    // for. For example, with records A and B and a changing handler on A, that
                    // handler receives a message holding A, not the whole batch.
                    var message = new RecordChangingDataMessage(recordsByKey[registration.Key]);
                    await registration.Invoke(message, CancellationToken.None);
                }
            }

            // One data-free changed message is shared by every changed handler. In the example
            // above, handlers on A and on B receive the same instance, and only after A's changing
            // handler has completed.
            var changedMessage = new RecordChangedDataMessage();
            foreach (var registration in changedRegistrations)
            {
                if (recordsByKey.ContainsKey(registration.Key))
                {
                    await registration.Invoke(changedMessage, CancellationToken.None);
                }
            }
        });
    }

    public void SendDeleted(IReadOnlyArray<RecordKey> recordKeys)
    {
        var messageType = typeof(RecordDeletedDataMessage);
        IReadOnlyArray<IChangeRegistration> registrations;
        using (var l = TimedLocker.Lock(SyncLock))
        {
            // Unlike the generic Send, this scans every dictionary entry, because it looks up many
            // keys at once.
            registrations = _registrations
                .Where(r => recordKeys.Contains(r.Key.RecordKey) && r.Key.MessageType == messageType)
                .SelectMany(r => r.Value)
                .ToReadOnly();
        }
        // The deleted message carries no keys, so a handler knows which record was deleted only
        // from its own registration.
        var message = new RecordDeletedDataMessage();
        foreach (var registration in registrations)
        {
            registration.Invoke(message, CancellationToken.None)
                .HandleFaulted(LogAspect.Tasks_BackgroundOperation);
        }
    }

    public Task SendAsync<TMessage>(TMessage message, RecordKey key)
        where TMessage : class
    {
        return TaskHelper.RunChecked(async () =>
        {
            var registrations = GetRegistrations<TMessage>(key);
            foreach (var registration in registrations)
            {
                await registration.Invoke(message, CancellationToken.None);
            }
        });
    }

    public bool IsRegistered<TMessage>(object recipient, RecordKey key)
        where TMessage : class
    {
        // The result is true when at least one registration for this message type and key has
        // exactly this recipient, compared by reference.
        var registrations = GetRegistrations<TMessage>(recipient, key);
        return registrations.Count > 0;
    }

    /// <summary>
    /// Registrations are grouped by message type and key. Adding the same registration twice puts
    /// it in the list twice, so its handler then runs twice for each message.
    /// </summary>
    public void Register(IReadOnlyArray<IChangeRegistration> registrations)
    {
        using var l = TimedLocker.Lock(SyncLock);

        foreach (var registration in registrations)
        {
            var key = new ChangeRegistrationKey(registration);
            if (!_registrations.ContainsKey(key))
            {
                _registrations.Add(key, new List<IChangeRegistration>());
            }
            _registrations[key].Add(registration);
        }
    }

    public void Register(IChangeRegistration registration)
    {
        using var l = TimedLocker.Lock(SyncLock);

        var key = new ChangeRegistrationKey(registration);
        if (!_registrations.ContainsKey(key))
        {
            _registrations.Add(key, new List<IChangeRegistration>());
        }
        _registrations[key].Add(registration);
    }

    public void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records)
    {
        var registrations = new List<IChangeRegistration>();
        foreach (var record in records)
        {
            // Each record supplies its own registrations against this messenger, and all of them
            // are then added while the lock is taken once.
            var recordRegs = record.GetChangeRegistrations(this);
            registrations.AddRange(recordRegs);
        }
        Register(registrations.AsReadOnlyArray());
    }

    public void UnregisterAll()
    {
        using var l = TimedLocker.Lock(SyncLock);

        _registrations.Clear();
    }

    private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(object recipient, RecordKey recordKey)
    {
        return GetRegistrations(recipient, typeof(TMessage), recordKey);
    }

    private IReadOnlyArray<IChangeRegistration> GetRegistrations(object recipient, Type messageType, RecordKey recordKey)
    {
        // Recipients are compared with object ==, which is reference equality.
        return GetRegistrations(messageType, recordKey)
            .Where(r => r.Recipient == recipient)
            .ToReadOnly();
    }

    private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(RecordKey recordKey)
    {
        return GetRegistrations(typeof(TMessage), recordKey);
    }

    private IReadOnlyArray<IChangeRegistration> GetRegistrations(Type messageType, RecordKey recordKey)
    {
        using var l = TimedLocker.Lock(SyncLock);

        // An unknown key gives an empty array, never null.
        var key = new ChangeRegistrationKey(messageType, recordKey);
        if (!_registrations.ContainsKey(key))
        {
            return ReadOnlyArray<IChangeRegistration>.Empty;
        }
        return _registrations[key].ToReadOnly();
    }

    /// <summary>
    /// The dictionary key. Two keys are equal when both MessageType and RecordKey compare equal
    /// with ==.
    /// </summary>
    private readonly struct ChangeRegistrationKey(Type messageType, RecordKey recordKey) : IEquatable<ChangeRegistrationKey>
    {
        public ChangeRegistrationKey(IChangeRegistration registration)
            : this(registration.MessageType, registration.Key)
        {
        }
        public readonly Type MessageType = messageType;
        public readonly RecordKey RecordKey = recordKey;

        public bool Equals(ChangeRegistrationKey other)
        {
            // This resolves to the static two-key Equals below, not to object.Equals, because that
            // overload is the closer match.
            return Equals(this, other);
        }
        public override bool Equals(object? other)
        {
            return other is ChangeRegistrationKey key && Equals(this, key);
        }
        public override int GetHashCode()
        {
            // Combines both hashes, so keys that are equal under Equals also have equal hashes.
            return
                ((17 * 23) + MessageType.GetHashCode()) * 23 +
                RecordKey.GetHashCode();
        }
        public static bool Equals(ChangeRegistrationKey left, ChangeRegistrationKey right)
        {
            return left.MessageType == right.MessageType
                && left.RecordKey == right.RecordKey;
        }
        public static bool operator ==(ChangeRegistrationKey left, ChangeRegistrationKey right) => Equals(left, right);
        public static bool operator !=(ChangeRegistrationKey left, ChangeRegistrationKey right) => !Equals(left, right);
    }
}
