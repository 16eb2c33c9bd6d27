using OblaRo.Extensions;

namespace OblaRo.Spatial
{
    /// <summary>
    /// Provides a <strong>mutable</strong> 3x3 matrix for transformations, primarily 2D with
    /// X and Y coordinates.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is based on  <see href="http://en.wikipedia.org/wiki/Matrix_%28mathematics%29">Matrix representation</see>
    /// which is represented within C# code in the following manner:<br />
    /// <code language="cs">
    /// |M11 M12 M13|
    /// |M21 M22 M23|
    /// |M31 M32 M33|
    /// </code>
    /// </para>
    /// </remarks>
    public class TransformationMatrix : TransformationMatrixBase<TransformationMatrix>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationMatrix"/> class.
        /// </summary>
        public TransformationMatrix() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationMatrix"/> class.
        /// </summary>
        /// <param name="matrix">The matrix to use to initialize this instance.</param>
        public TransformationMatrix(ITransform matrix) : base(matrix)
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationMatrix"/> class.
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
        public TransformationMatrix(
            float c1r1, float c1r2, float c1r3,
            float c2r1, float c2r2, float c2r3,
            float c3r1, float c3r2, float c3r3
        ) : base(c1r1, c1r2, c1r3, c2r1, c2r2, c2r3, c3r1, c3r2, c3r3)
        {
            // nop
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransformationMatrix"/> class.
        /// </summary>
        /// <param name="data">The data to use to initialize this instance.</param>
        public TransformationMatrix(Matrix data) : base(data)
        {
            // nop
        }

        /// <summary>
        /// Adds a scale component to this instance.
        /// </summary>
        /// <param name="scaleX">The amount to scale horizontally.</param>
        /// <param name="scaleY">The amount to scale vertically.</param>
        /// <param name="centerX">The horizontal center location at which to scale with center coordinates (<paramref name="centerX" />, <paramref name="centerY" />).</param>
        /// <param name="centerY">The vertical center location at which to scale with center coordinates (<paramref name="centerX" />, <paramref name="centerY" />).</param>
        public bool Scale(float scaleX, float scaleY, float centerX = 0, float centerY = 0) => Scale(new Vector(scaleX, scaleY), new Point(centerX, centerY));

        /// <summary>
        /// Adds a scale component to this instance with the scaling anchor at <c>0,0</c>.
        /// </summary>
        /// <param name="scale">The scaling values to use.</param>
        /// <returns><see langword="true" /> if this instance was updated, otherwise, <see langword="false" />.</returns>
        public bool Scale(Vector scale) => Scale(scale, Point.Origin);

        /// <summary>
        /// Adds a scale component to this instance.
        /// </summary>
        /// <param name="scale">The scaling values to use.</param>
        /// <param name="center">The center location at which to scale.</param>
        /// <returns><see langword="true" /> if this instance was updated, otherwise, <see langword="false" />.</returns>
        public bool Scale(Vector scale, Point center)
        {
            // A scale of 1 on both axes is a no-op, so this returns false without calling Update
            // or raising Changed. A factor within the default tolerance of 1 also counts as 1.
            if (scale.X.IsEquivalent(1) && scale.Y.IsEquivalent(1)) { return false; }
            // The scale matrix built about center is passed as the right-hand operand of Multiply
            // on the current matrix. Each call therefore adds to earlier ones rather than
            // replacing them, and the order of Scale, Translate and Rotate calls matters.
            return Update(m => m.Multiply(Matrix.CreateScaleMatrix(scale, center)));
        }

        /// <summary>
        /// Adds a translate component to this instance.
        /// </summary>
        /// <param name="translateX">The amount to translate horizontally.</param>
        /// <param name="translateY">The amount to translate vertically.</param>
        public bool Translate(float translateX, float translateY) => Translate(new Vector(translateX, translateY));

        /// <summary>
        /// Adds a translate component to this instance.
        /// </summary>
        /// <param name="translate">The amount to translate with &lt;X, Y&gt; vector.</param>
        /// <returns><see langword="true" /> if this instance was updated, otherwise, <see langword="false" />.</returns>
        public bool Translate(Vector translate)
        {
            // A zero offset on both axes is skipped and reports no update.
            if (translate.X.IsEquivalent(0) && translate.Y.IsEquivalent(0)) { return false; }
            // Composes the same way as Scale: the translation is multiplied onto the current
            // matrix. For example, Translate(10, 0) called twice gives a total offset of 10 + 10 =
            // 20.
            return Update(m => m.Multiply(Matrix.CreateTranslationMatrix(translate)));
        }

        /// <summary>
        /// Adds a rotate component to this instance, using <c>0,0</c> as the
        /// center of rotation.
        /// </summary>
        /// <param name="degreesClockwise">The amount, in degrees, to rotate.</param>
        public bool Rotate(float degreesClockwise) => Rotate(degreesClockwise, Point.Origin);

        /// <summary>
        /// Adds a rotate component to this instance.
        /// </summary>
        /// <param name="degreesClockwise">The amount, in degrees, to rotate.</param>
        /// <param name="center">The center location at which to rotate.</param>
        public bool Rotate(float degreesClockwise, Point center)
        {
            // Only an angle equivalent to zero is skipped. 360 is not equivalent to 0 here, so it
            // still builds a rotation and leaves the outcome to the equivalence check in Update.
            if (degreesClockwise.IsEquivalent(0)) { return false; }
            // Positive angles turn clockwise, about center, which defaults to the origin.
            return Update(m => m.Multiply(Matrix.CreateRotationMatrix(degreesClockwise, center)));
        }
    }
}
