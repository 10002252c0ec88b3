// Stands in for Xamarin.Mac's CoreGraphics and CoreAnimation (CGRect, CGSize, CGColor, CALayer) and for System.nfloat.
using System;

namespace CoreGraphics
{
    public struct CGSize
    {
        public CGSize(nfloat width, nfloat height)
        {
            Width = width;
            Height = height;
        }

        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height)
        {
            X = (nfloat)x;
            Y = (nfloat)y;
            Width = (nfloat)width;
            Height = (nfloat)height;
        }

        public nfloat X { get; set; }
        public nfloat Y { get; set; }
        public nfloat Width { get; set; }
        public nfloat Height { get; set; }
    }

    public class CGColor
    {
        public CGColor(double red, double green, double blue, double alpha)
        {
            Components = new[] { (nfloat)red, (nfloat)green, (nfloat)blue, (nfloat)alpha };
        }

        public nfloat[] Components { get; }
    }
}

namespace CoreAnimation
{
    public class CALayer
    {
        public CoreGraphics.CGColor BorderColor { get; set; }
        public nfloat BorderWidth { get; set; }
        public nfloat CornerRadius { get; set; }
    }
}

namespace System
{
    /// <summary>
    /// Xamarin.Mac's native float; here a double.
    /// </summary>
#pragma warning disable CS8981
    public struct nfloat : IComparable<nfloat>, IEquatable<nfloat>
    {
        /// <summary>
        /// Always a double here, while the real nfloat is a 32-bit float in 32-bit processes.
        /// </summary>
        readonly double v;

        public nfloat(double v)
        {
            this.v = v;
        }

        public static explicit operator nfloat(double v) => new nfloat(v);
        public static implicit operator nfloat(float v) => new nfloat(v);
        public static implicit operator nfloat(int v) => new nfloat(v);
        public static implicit operator nfloat(long v) => new nfloat(v);
        public static implicit operator double(nfloat n) => n.v;
        public static explicit operator float(nfloat n) => (float)n.v;
        public static explicit operator int(nfloat n) => (int)n.v;

        public int CompareTo(nfloat other) => v.CompareTo(other.v);
        public bool Equals(nfloat other) => v.Equals(other.v);
        public override bool Equals(object obj) => obj is nfloat n && Equals(n);
        public override int GetHashCode() => v.GetHashCode();
        public override string ToString() => v.ToString();
    }
}
