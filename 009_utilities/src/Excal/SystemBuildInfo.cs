using System;
using System.Collections.Generic;
using System.Linq;

namespace Excal
{
    /// <summary>
    /// Names of Windows builds (as the manifests give them) and their versions.
    /// </summary>
    public class SystemBuildInfo
    {
        private static readonly SystemBuildInfo _instance = new SystemBuildInfo();
        private readonly Dictionary<string, Version> _builds = new Dictionary<string, Version>(StringComparer.OrdinalIgnoreCase);

        private SystemBuildInfo() { }

        public static SystemBuildInfo GetInstace()
        {
            return _instance;
        }

        public void AddBuildInfo(string name, Version version)
        {
            lock (_builds)
            {
                _builds[name] = version;
            }
        }

        /// <summary>Version of the named build; null when the name is unknown.</summary>
        public Version GetBuildVersion(string name)
        {
            Version version;
            lock (_builds)
            {
                return name != null && _builds.TryGetValue(name, out version) ? version : null;
            }
        }

        /// <summary>Name of the build with the same major.minor.build as the version; null when none matches.</summary>
        public string GetCurrenBuildName(Version version)
        {
            lock (_builds)
            {
                return _builds.Where(b => b.Value.Major == version.Major && b.Value.Minor == version.Minor && b.Value.Build == version.Build)
                              .Select(b => b.Key).FirstOrDefault();
            }
        }
    }
}
