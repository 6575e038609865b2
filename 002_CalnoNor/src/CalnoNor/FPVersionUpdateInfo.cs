/*
 * Describes one firmware image offered as an update: its file name, raw version number, changelog,
 * beta flag and a minimum version for each hardware identifier. imageVersion is skipped by both
 * Newtonsoft and System.Text.Json.
 */
using Newtonsoft.Json;

namespace CalnoNor
{
    public class FPVersionUpdateInfo
    {
        public int CompatibleHWIdentifier;

        public List<FPVersionRequirement> requirements = new List<FPVersionRequirement>();

        public class FPVersionRequirement
        {
            public HWInfo.HWId HWIdentifier;
            public int minVersion;
        }

        public bool beta = false;
        public string imageFilename;
        public int imageVersionRAW;
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string imageVersion;
        public string changelog;
    }
}
