using System;
using FenneVel;
using Xunit;

namespace FenneVel.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void Vector3d_CrossAndDotProducts()
        {
            var x = Vector3d.XAxis;
            var y = Vector3d.YAxis;
            Assert.True((x ^ y).IsZAxis);
            Assert.Equal(0.0, x * y);
            Assert.Equal(Math.PI / 2, x.AngleTo(y), 12);
            Assert.True(-(y ^ x) == Vector3d.ZAxis);
        }
    }
}
