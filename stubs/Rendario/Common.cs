// Stand-in for the maker's small Rendario libraries (Rendario.Types, Rendario.Common.*, the Perseus service logger):
// only the members this service calls, written from its callers.
using System;
using System.Text;

namespace Rendario.Types
{
    /// <summary>Unit of a length.</summary>
    public enum LinearUnit
    {
        /// <summary>Metres.</summary>
        Meters
    }

    /// <summary>A width and a height with their unit.</summary>
    public class SizeLength
    {
        /// <summary>Creates the size.</summary>
        public SizeLength(double width, double height, LinearUnit unit)
        {
            this.Width = width;
            this.Height = height;
            this.Unit = unit;
        }

        /// <summary>Width.</summary>
        public double Width { get; }

        /// <summary>Height.</summary>
        public double Height { get; }

        /// <summary>Unit of both.</summary>
        public LinearUnit Unit { get; }
    }
}

namespace Rendario.Common.Types
{
    /// <summary>A pair of values.</summary>
    public struct Point<T>
    {
        /// <summary>Creates the point.</summary>
        public Point(T x, T y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>X.</summary>
        public T X { get; }

        /// <summary>Y.</summary>
        public T Y { get; }
    }
}

namespace Rendario.Common.Quantities
{
    /// <summary>Units.</summary>
    public enum Unit
    {
        /// <summary>Metre.</summary>
        Meter
    }

    /// <summary>SI prefixes, by their power of ten.</summary>
    public enum SIPrefix
    {
        /// <summary>10^-6.</summary>
        Micro = -6
    }

    /// <summary>A value with its unit.</summary>
    public struct Quantity
    {
        private readonly double value;

        /// <summary>Creates the quantity.</summary>
        public Quantity(double value, Unit unit)
        {
            this.value = value;
            this.Unit = unit;
        }

        /// <summary>The unit.</summary>
        public Unit Unit { get; }

        /// <summary>The value in the unit with the prefix, e.g. micrometres for Micro.</summary>
        public double GetValue(SIPrefix prefix) => this.value / Math.Pow(10, (int)prefix);
    }
}

namespace Rendario.Applications.Perseus.ServiceLogger
{
    /// <summary>Builds one message from an exception and its inner exceptions.</summary>
    public static class RecursiveExceptionMessage
    {
        /// <summary>The messages of the exception and of up to depth inner exceptions, joined.</summary>
        public static string BuildMessage(Exception exception, int depth)
        {
            var message = new StringBuilder(exception.Message);
            for (var inner = exception.InnerException; inner != null && depth > 0; inner = inner.InnerException, depth--)
            {
                message.Append(" -> ").Append(inner.Message);
            }

            return message.ToString();
        }
    }
}
