// Stand-in for BepInEx 5's AcceptableValueBase, AcceptableValueList<T> and AcceptableValueRange<T>:
// what a setting may hold, how a value is brought into it, and its "# Acceptable values: ..." line in the .cfg.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>The value itself when acceptable, otherwise the nearest acceptable one.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line written above the setting, "#" included.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] _acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            _acceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues => _acceptableValues;

        /// <summary>An unlisted value becomes the first listed one.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public virtual bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }

        /// <summary>E.g. "# Acceptable values: 0.5 to 1.5".</summary>
        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable values: {0} to {1}", _min, _max);
    }
}
