/*
 * Stores a typed default value given at construction and returns it boxed as an object through the
 * sealed GetDefaultValue override.
 */
using System;

namespace OblaRo.Data
{
	public abstract class DataFieldBase<TValue> : DataField
	{
		#region Constructors

		protected DataFieldBase(Type type, int index, string name, TValue defaultValue, DataKeyField key = DataKeyField.None) : base(type, index, name, key)
		{
			this._default = defaultValue;
		}

		#endregion

		#region Methods

		public sealed override object GetDefaultValue()
		{
			return _default;
		}

		#endregion

		#region Fields

		protected TValue _default;

		#endregion
	}
}
