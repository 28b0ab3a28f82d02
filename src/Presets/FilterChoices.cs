using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace LightGreen.Presets;

/// <summary>
/// Filters.Filter's value list, read each time it's needed: None, then every filter LightGreen
/// found, so a filter added or removed while the game runs shows up in the list.
/// </summary>
internal sealed class FilterChoices : AcceptableValueList<string>
{
    /// <summary>
    /// The base class gets a snapshot taken at construction. AcceptableValues below re-reads the
    /// list each time.
    /// </summary>
    internal FilterChoices() : base(Current()) { }

    public override string[] AcceptableValues => Current();

    /// <summary>
    /// Any string passes, including one not in the list, so a filter added later or a typo is kept
    /// rather than reset.
    /// </summary>
    public override bool IsValid(object value) => value is string;

    /// <summary>None when the value isn't a string or is blank; any other name is kept as it is.</summary>
    public override object Clamp(object value) =>
        value is string name && name.Trim().Length > 0 ? name : "None";

    /// <summary>Written into the config file above the entry: the list of filters found.</summary>
    public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", Current());

    internal static string[] Current()
    {
        var names = new List<string> { "None" };
        // Until FilterStore has names, the built-in defaults fill the list, so it is never just
        // None.
        if (FilterStore.Names.Count > 0) names.AddRange(FilterStore.Names);
        else names.AddRange(DefaultFilters.Create().filters.Select(f => f.name));
        return names.ToArray();
    }
}
