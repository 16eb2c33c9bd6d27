/*
 * Builds an ordered list of field descriptors for one owner type, each pairing a name with a
 * getter and, in some overloads, a setter, default value or key field. Every overload takes the
 * list's lock, uses the current Count as the new field's index and appends it, so indices follow
 * registration order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using OblaRo.Collections;

namespace OblaRo.Data
{
   public class DataFieldList<TOwner> : IndexedList<DataField> where TOwner : ICanSerialize
   {
      /// <summary>
      /// Stores the type and optional subtype of the object; the subtype stays null when it is not
      /// given.
      /// </summary>
      public DataFieldList(DataObjectType serializingType, string subType = null)
      {
         SerializingType    = serializingType;
         SerializingSubType = subType;
      }

      public DataObjectType      SerializingType    { get; }
      public string              SerializingSubType { get; }

      /// <summary>
      /// Getter-only field for a list value; TValue must be both an enumerable of serializable
      /// items and a non-generic IList.
      /// </summary>
      public void AddListField<TValue>(string name, Func<TOwner, TValue> getter) where TValue : IEnumerable<ICanSerialize>, IList
      {
         // Reading Count and adding under one lock keeps two concurrent registrations from getting
         // the same index.
         using (TimedLocker.Lock(SyncLock))
         {
            Add(new DataField<TOwner, TValue>(Count, name, getter));
         }
      }

      /// <summary>
      /// Getter-only field for a single serializable value.
      /// </summary>
      public void Add<TValue>(string name, Func<TOwner, TValue> getter) where TValue : ICanSerialize
      {
         using (TimedLocker.Lock(SyncLock))
         {
            Add(new DataField<TOwner, TValue>(Count, name, getter));
         }
      }

      /// <summary>
      /// Read-write field; the default value falls back to default(TValue) when omitted.
      /// </summary>
      public void Add<TValue>(string name, Func<TOwner, TValue> getter, Action<TOwner, TValue> setter, TValue defaultValue = default(TValue))
      {
         using (TimedLocker.Lock(SyncLock))
         {
            Add(new DataField<TOwner, TValue>(Count, name, getter, setter, defaultValue));
         }
      }

      /// <summary>
      /// Read-write field tied to a key field instead of a default value.
      /// </summary>
      public void Add<TValue>(string name, Func<TOwner, TValue> getter, Action<TOwner, TValue> setter, DataKeyField key)
      {
         using (TimedLocker.Lock(SyncLock))
         {
            Add(new DataField<TOwner, TValue>(Count, name, getter, setter, key));
         }
      }
   }
}
