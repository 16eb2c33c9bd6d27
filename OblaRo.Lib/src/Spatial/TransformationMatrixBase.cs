using System;
using System.Collections.Generic;
using OblaRo.Data;

namespace OblaRo.Spatial
{
	/// <summary>
	/// Provides a base implementation of a <see cref="ITransformationMatrix"/> with
	/// most implementations typically being 2D matrices including X and Y coordinates.
	/// </summary>
	/// <remarks>
	/// This is based on  <see href="http://en.wikipedia.org/wiki/Matrix_%28mathematics%29">Matrix representation</see>
	/// which is represented within C# code in the following manner:<br />
	/// <code language="cs">
	/// |M11 M12 M13|
	/// |M21 M22 M23|
	/// |M31 M32 M33|
	/// </code>
	/// </remarks>
	public class TransformationMatrixBase<TTransform> : SerializableObject<TTransform>, ITransformationMatrix
		where TTransform : TransformationMatrixBase<TTransform>, new()
	{
		/// <summary>
		/// Gets a new transformation matrix that does not alter a transform.
		/// </summary>
		/// <value>An identity transformation matrix.</value>
		public static ITransformationMatrix Identity { get; } = new TransformationMatrix();

		private Matrix _matrix;

		private TransformationMatrix? _inverse;

		/// <summary>
		/// Occurs when the <see cref="Matrix"/> has changed.
		/// </summary>
		public event EventHandler? Changed;

		/// <summary>
		/// Initializes a new instance of the <see cref="TransformationMatrixBase"/> class.
		/// </summary>
		/// <remarks>This will create an identity matrix.</remarks>
		protected TransformationMatrixBase() : this(Matrix.Identity) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="TransformationMatrixBase"/> class.
		/// </summary>
		/// <param name="transform">The matrix to use to initialize this instance.</param>
		protected TransformationMatrixBase(ITransform transform)
			: this(transform.ToMatrix())
		{
			// nop
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TransformationMatrixBase"/> class.
		/// </summary>
		/// <param name="c1r1">Column 1, row 1; typically with the <b>m</b> notation, this is <b>M11</b>.</param>
		/// <param name="c1r2">Column 1, row 2; typically with the <b>m</b> notation, this is <b>M21</b>.</param>
		/// <param name="c1r3">Column 1, row 3; typically with the <b>m</b> notation, this is <b>M31</b>.</param>
		/// <param name="c2r1">Column 2, row 1; typically with the <b>m</b> notation, this is <b>M12</b>.</param>
		/// <param name="c2r2">Column 2, row 2; typically with the <b>m</b> notation, this is <b>M22</b>.</param>
		/// <param name="c2r3">Column 2, row 3; typically with the <b>m</b> notation, this is <b>M32</b>.</param>
		/// <param name="c3r1">Column 3, row 1; typically with the <b>m</b> notation, this is <b>M13</b>.</param>
		/// <param name="c3r2">Column 3, row 2; typically with the <b>m</b> notation, this is <b>M23</b>.</param>
		/// <param name="c3r3">Column 3, row 3; typically with the <b>m</b> notation, this is <b>M33</b>.</param>
		protected TransformationMatrixBase(
			float c1r1, float c1r2, float c1r3,
			float c2r1, float c2r2, float c2r3,
			float c3r1, float c3r2, float c3r3
		)
			: this(Matrix.FromColumnMajorArray([
				c1r1, c1r2, c1r3,
				c2r1, c2r2, c2r3,
				c3r1, c3r2, c3r3
			]))
		{
			// nop
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TransformationMatrixBase"/> class.
		/// </summary>
		/// <param name="matrix">The matrix to use to initialize this instance.</param>
		protected TransformationMatrixBase(Matrix matrix) : base(DataObjectType.Unknown) => _matrix = matrix;

		/// <summary>
		/// Gets a deep copy of this instance.
		/// </summary>
		public TransformationMatrix ToTransformationMatrix() => new(_matrix);

		/// <summary>
		/// Gets a deep copy of this instance.
		/// </summary>
		public Matrix ToMatrix() => _matrix;

		ITransformationMatrix ICanClone<ITransformationMatrix>.Clone(bool deepCopy) => Clone(deepCopy);

		/// <summary>
		/// Gets the inverse of this matrix.
		/// </summary>
		ITransform ITransform.Inverse => _matrix.Invert();

		/// <summary>
		/// Gets the inverse of this matrix.
		/// </summary>
		/// <remarks>Any modifications to this matrix to this instance after this property
		/// is called will recalculate this property.  This is equivalent to ensuring
		/// that all methods that update this object should call <see cref="Update(Func{Matrix, Matrix})"/>
		/// instead of updating properties and members of this object.</remarks>
		public ITransformationMatrix Inverse
		{
			get
			{
				// The validity flag and cached inverse are read and written only while holding
				// SyncLock, the same lock that Update and OnChanged take to clear the flag.
				using var padlock = TimedLocker.Lock(SyncLock);
				var result = _inverse;
				if (!_isInverseValid)
				{
					_inverse = new(_matrix.Invert());
					_isInverseValid = true;
					result = _inverse;
				}
				return result;
			}
		}

		/// <inheritdoc />
		public float M11 => _matrix.M11;

		/// <inheritdoc />
		public float M21 => _matrix.M21;

		/// <inheritdoc />
		public float M31 => _matrix.M31;

		/// <inheritdoc />
		public float M12 => _matrix.M12;

		/// <inheritdoc />
		public float M22 => _matrix.M22;

		/// <inheritdoc />
		public float M32 => _matrix.M32;

		/// <inheritdoc />
		public float M13 => _matrix.M13;

		/// <inheritdoc />
		public float M23 => _matrix.M23;

		/// <inheritdoc />
		public float M33 => _matrix.M33;

		/// <inheritdoc />
		public bool IsIdentity => _matrix.IsIdentity;

		/// <inheritdoc />
		public TransformationMatrix Multiply(ITransformationMatrix other) => new(_matrix.Multiply(other));

		/// <inheritdoc />
		public Matrix Multiply(IMatrix post) => _matrix.Multiply(post);

		private bool _isInverseValid;

		/// <inheritdoc />
		public Matrix Transpose() => _matrix.Transpose();

		/// <inheritdoc />
		public Matrix Invert() => _matrix.Invert();

		/// <inheritdoc />
		public float[][] ToColumnArrays() => _matrix.ToColumnArrays();

		/// <inheritdoc />
		public float[][] ToRowArrays() => _matrix.ToRowArrays();

		/// <inheritdoc />
		public float[] ToColumnMajorArray() => _matrix.ToColumnMajorArray();

		/// <inheritdoc />
		public float[] ToRowMajorArray() => _matrix.ToRowMajorArray();

		/// <inheritdoc />
		public Extent Transform(Extent extent) => _matrix.Transform(extent);

		/// <inheritdoc />
		public Point Transform(float x, float y) => _matrix.Transform(x, y);

		/// <inheritdoc />
		public Point Transform(Point point) => _matrix.Transform(point);

		/// <inheritdoc />
		public Size Transform(Size size) => _matrix.Transform(size);

		/// <inheritdoc />
		public float Transform(float points) => _matrix.Transform(points);

		/// <inheritdoc />
		public IReadOnlyList<Point> Transform(IReadOnlyList<Point> points) => _matrix.Transform(points);

		/// <summary>
		/// Creates a matrix which is the identity matrix.
		/// </summary>
		/// <returns>The same type of class as the current instance with no transformation updates.</returns>
		protected TTransform CreateIdentity() => CloneEmpty();

		/// <summary>
		/// Updates using the specified function.
		/// </summary>
		/// <param name="func">The function matrices to update this instance with.  If it returns <c>null</c>, the
		/// result will be ignored and no update will occur.</param>
		/// <returns>
		/// <see langword="true" /> if the instance was updated, otherwise, <see langword="false" />.
		/// </returns>
		protected bool Update(Func<Matrix, Matrix?> func)
		{
			// func runs while SyncLock is held, so it should only compute a new matrix and should
			// not raise events or wait on other threads.
			Matrix? newMatrix = default;
			var updated = false;

			using (var padlock = TimedLocker.Lock(SyncLock))
			{
				var current = _matrix;
				newMatrix = func(current);
				// A null result, or one equivalent within tolerance to the current matrix, leaves
				// the state untouched. The inverse is not invalidated, Changed is not raised, and
				// the method returns false. This keeps float noise from raising events.
				if (newMatrix is not null && !current.IsEquivalent(newMatrix.Value))
				{
					_matrix = newMatrix.Value;
					_isInverseValid = false;  // refresh Inverse logic
					updated = true;
				}
			}

			// Changed is raised only after the lock is released, so handlers can read the matrix
			// or Inverse without running inside the lock.
			if (updated)
			{
				// OnChanged clears the inverse flag again under the lock. Because of this, a
				// subclass that calls OnChanged after its own change also invalidates the cached
				// inverse.
				OnChanged();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Raises the <see cref="Changed" /> event.
		/// </summary>
		/// <param name="raiseEventSynchronously">If set to <see langword="true" />, the event will be raised synchronously
		/// which will block this method until all event delegates have finished processing.</param>
		protected virtual void OnChanged(bool raiseEventSynchronously = false)
		{
			// Taking the same lock as Update keeps this flag write ordered with the matrix write
			// and with the Inverse getter.
			using (var padlock = TimedLocker.Lock(SyncLock))
			{
				// the caller has already applied the change
				// so we do this in the lock so that we don't mess
				// up the thread synchronization logic.
				_isInverseValid = false;
			}
			// Update always passes the default false here, so it never asks to block on the
			// handlers.
			Notifier.RaiseEvent(Changed, raiseEventSynchronously);
		}
	}
}
