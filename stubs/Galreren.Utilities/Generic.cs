// Stand-in for the outside library Galreren.Utilities (not served by any registry): only the members FenneVel calls.
using System;
using System.Globalization;

namespace Galreren.Utilities.Generic
{
    public static class FloatType
    {
        public static double ConvertToDouble<T>(T value) => Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }
}
