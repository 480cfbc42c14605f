/*
 * Keeps a fixed table of target sizes in bytes for four partition labels and answers size lookups
 * by label, ignoring case.
 */
using System.Collections.Generic;
using utilities;

namespace OSRIUtils
{
    public class PartitionCalculatingSettingReader : Singleton<PartitionCalculatingSettingReader>
    {
        private List<PartitionSetting> m_partitionSettings;

        public PartitionCalculatingSettingReader()
        {
            m_partitionSettings = new List<PartitionSetting>();

            // The L suffix keeps the arithmetic in long. 10 * 1024^3 is 10,737,418,240, which
            // would overflow int; 500 MiB here works out to 524,288,000 bytes.
            PartitionSetting ESP = new PartitionSetting("ESP", 500L * 1024 * 1024);
            PartitionSetting WINRETOOLS = new PartitionSetting("WINRETOOLS", 459L * 1024 * 1024);
            PartitionSetting Image = new PartitionSetting("Image", 10L * 1024 * 1024 * 1024);
            PartitionSetting DELLSUPPORT = new PartitionSetting("DELLSUPPORT", 1092L * 1024 * 1024);

            m_partitionSettings.Add(ESP);
            m_partitionSettings.Add(WINRETOOLS);
            m_partitionSettings.Add(Image);
            m_partitionSettings.Add(DELLSUPPORT);
        }

        /// <summary>
        /// Returns the first entry whose label matches when both are upper-cased, so "image" gives
        /// 10,737,418,240. An empty label or an unknown label returns false with a size of 0.
        /// </summary>
        public bool MatchPartitionSize(string argLabel, out long targetSizeInByte)
        {
            targetSizeInByte = 0;
            if (argLabel == string.Empty)
            {
                return false;
            }

            bool found = false;
            for (int i = 0; i < m_partitionSettings.Count; i++)
            {
                if (m_partitionSettings[i].PartitionLabel.ToUpper() == argLabel.ToUpper())
                {
                    targetSizeInByte = m_partitionSettings[i].TotalSize;
                    found = true;
                    break;
                }
            }

            return found;
        }
    }
}
