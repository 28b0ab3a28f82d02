// Stand-in for BepInEx 5's ConfigDefinition: a setting's section and key, compared by value.
namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override bool Equals(object obj) => obj is ConfigDefinition other && Section == other.Section && Key == other.Key;

        public override int GetHashCode() => (Section, Key).GetHashCode();

        public override string ToString() => Section + "." + Key;
    }
}
