/*
 * Carries a partitioning stage and a progress percentage for the OnRecreating event. The stages
 * before partitions are built get fixed values of 7, 12, 17 and 22 percent, and 27 to 100 percent
 * is spread over the partitions as they are built.
 */
namespace OSRIUtils
{
    using System;

    /// <summary>
    /// Represent partitioning operation's current status.
    /// </summary>
    public class OSRIPartitioningEventArgs : EventArgs
    {
        private OSRIPartitioningStatus m_status;
        private int m_percentage;

        #region Constructors
        /// <summary>
        /// For the status outside the partitioning.
        /// </summary>
        public OSRIPartitioningEventArgs(OSRIPartitioningStatus argStatus)
        {
            this.m_status = argStatus;
            switch (m_status)
            {
                // Creating gets 27, the start of the range used by the per-partition constructor.
                case OSRIPartitioningStatus.Creating:
                    this.m_percentage = 27;
                    break;
                case OSRIPartitioningStatus.Praparing:
                    this.m_percentage = 7;
                    break;
                case OSRIPartitioningStatus.Downloading:
                    this.m_percentage = 12;
                    break;
                case OSRIPartitioningStatus.Translating:
                    this.m_percentage = 17;
                    break;
                case OSRIPartitioningStatus.Deleting:
                    this.m_percentage = 22;
                    break;
                default:
                    this.m_percentage = 0;
                    break;
            }
        }

        /// <summary>
        /// For the status of creating partition.
        /// </summary>
        public OSRIPartitioningEventArgs(int argIndexOfSchema, int argCountOfSchema)
        {
            this.m_status = OSRIPartitioningStatus.Creating;
            // Example: partition 2 of 4 gives 73 * 2 / 4 = 36.5, truncated to 36, which makes 63
            // percent. An index equal to the count gives 100.
            float ePP =73F * argIndexOfSchema/ argCountOfSchema;
            this.m_percentage = 27 + (int)ePP;
        }

        #endregion Constructors

        #region Properties

        public OSRIPartitioningStatus Status
        {
            get
            {
                return this.m_status;
            }
        }

        public int Percentage
        {
            get
            {
                return this.m_percentage;
            }
        }

        #endregion Properties
    }
}
