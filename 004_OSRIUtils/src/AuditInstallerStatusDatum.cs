/*
 * Data contract stored in the audit status file: the index of the next installer and one success
 * flag per reported installer, kept in the order the results were reported.
 */
using System.Runtime.Serialization;

namespace OSRIUtils
{
    [DataContract]
    public class AuditInstallerStatusDatum
    {
        private int m_currentInstallerIndex;
        private bool[] m_installationResults;

        public AuditInstallerStatusDatum()
        {
            // Starting with an empty array rather than null lets a new datum be saved as [] and
            // have results appended by Array.Resize.
            m_installationResults = new bool[0];
        }

        [DataMember]
        public int CurrentInstallerIndex
        {
            get
            {
                return m_currentInstallerIndex;
            }
            set
            {
                m_currentInstallerIndex = value;
            }
        }  

        [DataMember]
        public bool[] InstallationResults
        {
            get
            {
                return m_installationResults;
            }
            set
            {
                m_installationResults = value;
            }
        }
    }

}
