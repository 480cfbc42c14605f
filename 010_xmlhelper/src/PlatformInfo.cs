/*
 * Plain data holders for a platform list: PlatformListInfo collects PlatformInfo entries, each
 * keyed by a BIOS ID with plugin and OSRI support flags, wave and alias lists, plus lists of waves
 * and their languages.
 */
using System.Collections.Generic;

namespace xmlhelper
{
    public class PlatformInfo
    {
        public string BiosId;
        public bool IsSupportPlugin;//dup
        public List<int> PluginWaveList;
        public bool IsSupportOsri;
        public List<int> OsriWaveList;
        public List<string> AliasIdList;
        /// <summary>
        /// Only the ID and the two flags are set here; PluginWaveList, OsriWaveList and AliasIdList
        /// stay null until assigned.
        /// </summary>
        public PlatformInfo(string Id, bool isSupportPlugin, bool isSupportOsri)
        {
            this.BiosId = Id;
            this.IsSupportPlugin = isSupportPlugin;
            this.IsSupportOsri = isSupportOsri;
        }
    }
    public class WaveLanguageListItem
    {
        /// <summary>
        /// -1 is the initializer value only; the constructor always overwrites it.
        /// </summary>
        public int Number = -1;
        public List<string> LanguageList;
        public WaveLanguageListItem(int num, List<string> lanList)
        {
            Number = num;
            LanguageList = lanList;
        }
    }

    public class PlatformListInfo
    {
        public List<PlatformInfo> PlatformList;
        public List<WaveLanguageListItem> WaveLanguageList;
        public List<int> OsriWaveList;
    }
}
