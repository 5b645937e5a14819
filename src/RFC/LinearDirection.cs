using System;
using devDept.Geometry;

namespace RFC
{
    public static class LinearDirection
    {
        /// <summary>
        /// The unit vector of a line from its trend and plunge in radians: x east, y north, z up,
        /// plunge positive downward.
        /// </summary>
        public static Vector3D toVector(double trend, double plunge)
        {
            return new Vector3D(
                Math.Cos(plunge) * Math.Sin(trend),
                Math.Cos(plunge) * Math.Cos(trend),
                -Math.Sin(plunge));
        }
    }
}
