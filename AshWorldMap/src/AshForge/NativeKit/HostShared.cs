using System;

namespace AshForge.NativeKit
{
    /// <summary>A setting that reads its current value through the host.</summary>
    internal sealed class Setting : ISetting
    {
        private readonly Func<object> _read;

        public Setting(Func<object> read) { _read = read; }

        public bool Bool => Convert.ToBoolean(_read());
        public double Number => Convert.ToDouble(_read());
        public int Int => Convert.ToInt32(_read());
        public int Index => Convert.ToInt32(_read());
    }

    /// <summary>The capability rules both hosts share.</summary>
    internal static class Capability
    {
        /// <summary>
        /// The provided value, or the fallback when providing throws, validate refuses it, or its
        /// scalar falls outside a set range (a NaN bound sets no range on its side).
        /// </summary>
        public static object Read<T>(Func<T> provide, T fallback, Func<T, bool> validate, Func<T, double> scalar,
            double scalarMin, double scalarMax)
        {
            try
            {
                T value = provide();
                if (validate != null && !validate(value)) return fallback;
                if (scalar != null)
                {
                    double s = scalar(value);
                    if (double.IsNaN(s) || s < scalarMin || s > scalarMax) return fallback;
                }
                return value;
            }
            catch { return fallback; }
        }

        /// <summary>Reads a published value as T; numbers convert between numeric types.</summary>
        public static bool As<T>(object raw, out T value)
        {
            if (raw is T t) { value = t; return true; }
            if (raw is IConvertible && typeof(T).IsPrimitive)
            {
                try { value = (T)Convert.ChangeType(raw, typeof(T)); return true; } catch { }
            }
            value = default;
            return false;
        }
    }
}
