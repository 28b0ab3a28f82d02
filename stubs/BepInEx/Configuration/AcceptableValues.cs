// Stand-in for BepInEx 5's AcceptableValueBase, AcceptableValueList<T> and AcceptableValueRange<T>:
// what a setting may hold, how a value is brought into it, and its "# Acceptable ..." line in the .cfg.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The value itself when acceptable, otherwise the nearest acceptable one.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting, "#" included.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _acceptableValues;

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed.", nameof(acceptableValues));
            _acceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues => _acceptableValues;

        /// <summary>An unlisted value becomes the first listed one.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) =>
            value is T v && AcceptableValues.Any(x => x == null ? v == null : x.Equals(v));

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0)
                throw new ArgumentException("minValue has to be lower than maxValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }
}
