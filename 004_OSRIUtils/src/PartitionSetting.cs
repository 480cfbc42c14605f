/*
 * Stores an immutable pair of a partition label and its size in bytes, serving as one row in
 * PartitionCalculatingSettingReader's table.
 */
namespace OSRIUtils
{
    public class PartitionSetting
    {
        private string m_partitionLabel;
        private long m_totalSize;

        public PartitionSetting(string argPartitionLabel, long argTotalSize)
        {
            m_partitionLabel = argPartitionLabel;
            m_totalSize = argTotalSize;
        }

        public string PartitionLabel
        {
            get { return m_partitionLabel; }
        }

        public long TotalSize
        {
            get { return m_totalSize; }
        }
    }
}
