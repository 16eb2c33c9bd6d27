/*
 * Change messaging keyed by RecordKey. Records can be registered for change notifications, and
 * changed or deleted records broadcast in batches. Synchronous sends need a Message subclass,
 * while async sends take any class.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Messaging;

public interface IChangeMessenger
{
    void Send<TMessage>(TMessage message, RecordKey key) where TMessage : Message;
    Task SendAsync<TMessage>(TMessage message, RecordKey key) where TMessage : class;
    Task SendChangedAsync(IReadOnlyArray<IRecord> records);
    void SendDeleted(IReadOnlyArray<RecordKey> recordKeys);
    bool IsRegistered<TMessage>(object recipient, RecordKey key) where TMessage : class;

    void Register(IChangeRegistration registration);
    void Register(IReadOnlyArray<IChangeRegistration> registrations);
    void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records);
    void UnregisterAll();
}
