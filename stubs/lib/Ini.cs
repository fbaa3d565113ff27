// Stand-in for AMS.Profile.Ini (INI file reading), which no registry serves; it hands on to
// the ini-parser package.
using IniParser;
using IniParser.Model;

namespace AMS.Profile
{
    public class Ini
    {
        private readonly IniData _data;

        public Ini(string fileName)
        {
            _data = new FileIniDataParser().ReadFile(fileName);
        }

        /// <summary>The value of entry in section, or null when either is missing.</summary>
        public object GetValue(string section, string entry)
        {
            return _data.Sections.ContainsSection(section) ? _data[section][entry] : null;
        }

        public string GetValue(string section, string entry, string defaultValue)
        {
            return (string)GetValue(section, entry) ?? defaultValue;
        }
    }
}
