using System;
using OblaRo.Extensions;

namespace OblaRo;

/// <summary>
/// Base of the drawing model's objects (drawings, shapes, brushes, strokes, effects) that a
/// platform renderer turns into its own object. The platform object is created on demand by the
/// renderer, cached here, and dropped again when the model changes or is no longer referenced.
/// </summary>
public abstract class PlatformBase<TSelf> : ConstructibleBase<TSelf>
	where TSelf : PlatformBase<TSelf>
{
	private readonly object _platformLock = new();
	private object? _platformInstance;
	private bool _isPlatformInstanceValid;

	/// <summary>
	/// Raised after a change to the object that affects how it is drawn.
	/// </summary>
	public event EventHandler? Changed;

	/// <summary>
	/// Gets the cached platform object. When there is none (or it was invalidated) and a factory is
	/// given, the factory builds it from this object and the previous platform object (null when
	/// none), and the result is cached.
	/// </summary>
	public bool TryGetPlatformInstance<TInstance>(out TInstance instance, Func<TSelf, object?, TInstance?>? factory = null)
		where TInstance : class
	{
		lock (_platformLock)
		{
			if (_isPlatformInstanceValid && _platformInstance is TInstance cached)
			{
				instance = cached;
				return true;
			}

			if (factory == null)
			{
				instance = null!;
				return false;
			}

			var created = factory((TSelf)this, _platformInstance);
			_platformInstance = created;
			_isPlatformInstanceValid = created != null;
			instance = created!;
			return created != null;
		}
	}

	/// <summary>
	/// Marks the platform object as stale, so the next request builds it again. Without
	/// <paramref name="destroy"/> the stale object is handed to the factory as the previous one;
	/// with it the object is released (disposed when it is disposable).
	/// </summary>
	public void InvalidatePlatformInstance(bool destroy = false)
	{
		object? released = null;

		lock (_platformLock)
		{
			_isPlatformInstanceValid = false;

			if (destroy)
			{
				released = _platformInstance;
				_platformInstance = null;
			}
		}

		(released as IDisposable)?.Dispose();
	}

	public override void CopyTo(TSelf destination, bool deepCopy = false)
	{
		CopyTo(destination, false, deepCopy);
	}

	/// <summary>
	/// Copies this object into <paramref name="destination"/>; with
	/// <paramref name="copyPlatformInstanceReference"/> the destination shares this object's
	/// platform object instead of building its own.
	/// </summary>
	public virtual void CopyTo(TSelf destination, bool copyPlatformInstanceReference, bool deepCopy = false)
	{
		Guard.IsNotNull(destination, nameof(destination));

		if (!copyPlatformInstanceReference || ReferenceEquals(destination, this))
		{
			return;
		}

		object? instance;
		bool isValid;

		lock (_platformLock)
		{
			instance = _platformInstance;
			isValid = _isPlatformInstanceValid;
		}

		lock (destination._platformLock)
		{
			destination._platformInstance = instance;
			destination._isPlatformInstanceValid = isValid;
		}
	}

	/// <summary>
	/// Raises <see cref="Changed"/>, on the calling thread when
	/// <paramref name="raiseEventSynchronously"/> is set.
	/// </summary>
	protected virtual void OnChanged(bool raiseEventSynchronously = false)
	{
		Notifier.RaiseEvent(Changed, raiseEventSynchronously).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
	}
}
