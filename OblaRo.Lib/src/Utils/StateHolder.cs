/*
 * Holds one value-type state that callers change through conditional compare-and-set methods. Each
 * check and write happens together under SyncLock, and Changed is raised after the lock is
 * released, only when a write happened.
 */
using OblaRo.Extensions;
using System;
using System.Collections.Generic;

namespace OblaRo.Utils
{
	/// <summary>
	/// Provides a thread safe and observable object to hold simple values.
	/// </summary>
	public class StateHolder<TState> : ObservableObject where TState : struct
	{
		//------------------------------------------------------------------------------------------------
		// Events
		//
		public event EventHandler Changed;

		//------------------------------------------------------------------------------------------------
		// Fields
		//
		private TState _current;

		//------------------------------------------------------------------------------------------------
		// Construction
		//
		public StateHolder()
		{
		}

		public StateHolder(TState initial)
		{
			_current = initial;
		}

		//------------------------------------------------------------------------------------------------
		// Methods
		//
		public bool TrySet(TState set)
		{
			// Passing the new value as the only excluded value makes a repeated set return false
			// without raising Changed.
			return TrySetIfNot(set, set);
		}

		public bool TrySetIf(TState set, params TState[] ifCurrentIsAnyOf)
		{
			using (TimedLocker.Lock(SyncLock))
			{
				if (!ifCurrentIsAnyOf.Contains(_current, Comparer))
					return false;

				_current = set;
			}

			// Raised outside the lock, so handlers may call back into this holder; by then Current
			// may already hold a later value.
			Changed?.Invoke(this, EventArgs.Empty);
			return true;
		}

		public bool TrySetIfNot(TState set, params TState[] ifCurrentIsNoneOf)
		{
			using (TimedLocker.Lock(SyncLock))
			{
				if (ifCurrentIsNoneOf.Contains(_current, Comparer))
					return false;

				_current = set;
			}

			Changed?.Invoke(this, EventArgs.Empty);
			return true;
		}

		//------------------------------------------------------------------------------------------------
		// Properties
		//
		private IComparer<TState> Comparer { get { return Comparer<TState>.Default; } }
		/// <summary>
		/// Read without taking SyncLock.
		/// </summary>
		public TState Current { get { return _current; } }
	}
}
