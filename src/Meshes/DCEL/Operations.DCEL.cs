using System.Collections.Generic;

namespace FenneVel.Meshes.DCEL
{
    /// <summary>
    ///     This class define a comparer for two vector respect their angle in a circle
    /// </summary>
    /// <seealso cref="System.Collections.Generic.IComparer{Vector3d}" />
    public class AngleComparer : IComparer<Vector3d>
    {
        /// <summary>
        ///     The orthogonal direction
        /// </summary>
        private readonly Vector3d _orthogonalDirection;

        /// <summary>
        ///     The orthogonal is z positive
        /// </summary>
        private readonly bool _ortoIsZPositive;

        /// <summary>
        ///     The ortho is z negative
        /// </summary>
        private readonly bool _ortoIsZNegative;

        /// <summary>
        ///     The x vector
        /// </summary>
        private readonly Vector3d _XVersor;

        /// <summary>
        ///     The y vector
        /// </summary>
        private readonly Vector3d _YVersor;

        /// <summary>
        ///     Sort the angle in the same or counter clockwise direction
        /// </summary>
        private readonly int _clockwise;

        /// <summary>
        ///     Initializes a new instance of the <see cref="AngleComparer" /> class.
        /// </summary>
        /// <param name="orthogonalDirection">The orthogonal Direction used to calculate angle.</param>
        public AngleComparer(in Vector3d orthogonalDirection = null, in bool clockwise = false)
        {
            // A null axis means sort in the XY plane around +Z.
            if (orthogonalDirection is null)
                _orthogonalDirection = Vector3d.ZAxis;
            else
                _orthogonalDirection = orthogonalDirection;
            _ortoIsZPositive = _orthogonalDirection.IsZAxis;
            if (_ortoIsZPositive)
            {
                _ortoIsZNegative = false;
            }
            else
            {
                // With -Z the same XY projection is kept and the sign of the result is flipped
                // later.
                _ortoIsZNegative = _orthogonalDirection == -Vector3d.ZAxis;
            }

            if (_ortoIsZPositive || _ortoIsZNegative)
            {
                _XVersor = Vector3d.XAxis;
                _YVersor = Vector3d.YAxis;
            }
            else
            {
                // The seed must not be parallel to the axis or the cross product would be zero; Y
                // is used unless the axis is the Y axis itself.
                if (!_orthogonalDirection.IsYAxis)
                    _YVersor = Vector3d.YAxis;
                else
                    _YVersor = Vector3d.XAxis;
                // Builds an orthonormal in-plane frame (X, Y) for the axis so vectors can be
                // projected into 2D.
                _XVersor = _YVersor ^ _orthogonalDirection;
                _XVersor.Unitize();
                _YVersor = _orthogonalDirection ^ _XVersor;
                _YVersor.Unitize();
            }

            // This value is multiplied with the 2D cross product, so it flips the order.
            if (clockwise)
                _clockwise = 1;
            else
                _clockwise = -1;
        }

        /// <summary>
        ///     Compare the angels of the two vectors
        /// </summary>
        /// <param name="x">The left vector.</param>
        /// <param name="y">The right vector.</param>
        /// <returns></returns>
        public int Compare(Vector3d x, Vector3d y)
        {
            // it rotate the vectors respect to the Z axis
            Vector2d vx, vy;
            if (_ortoIsZPositive || _ortoIsZNegative)
            {
                // For ±Z the vectors are projected by dropping Z.
                vx = new Vector2d(x);
                vy = new Vector2d(y);
            }
            else
            {
                vx = new Vector2d(x * _XVersor, x * _YVersor);
                vy = new Vector2d(y * _XVersor, y * _YVersor);
            }

            // A vector lies in the first half turn [0, PI) from the in-plane X axis or in the
            // second [PI, 2 PI). Vectors in different halves are ordered by half; within one half
            // the sign of the 2D cross product tells which comes first by rotation, so the order
            // holds all around the circle. For example, with the default settings (1,0) against
            // (0,1) gives cross 1 times -1, so the result is -1.
            int hx = vx.Y < 0 || (vx.Y == 0 && vx.X < 0) ? 1 : 0;
            int hy = vy.Y < 0 || (vy.Y == 0 && vy.X < 0) ? 1 : 0;
            var cross = _clockwise * (hx != hy ? hy - hx : vx ^ vy);
            int factor;
            if (_ortoIsZNegative)
                factor = -1;
            else
                factor = 1;
            if (cross > 0d)
            {
                return factor;
            }

            if (cross < 0d)
            {
                return -factor;
            }

            // if they point the same way
            if (vx * vy >= 0d)
            {
                var a = vx.LengthSquared;
                var b = vy.LengthSquared;
                if (b > a)
                    return -1;
                if (b < a)
                    return 1;
                return 0;
            }

            // Not reached by nonzero vectors: opposite ones lie in different halves.
            return -1;
        }
    }
}
