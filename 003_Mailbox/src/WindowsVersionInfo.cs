/*
 * Immutable value object holding nine strings that describe a Windows installation, set once
 * through the constructor. Equals and GetHashCode both cover all nine properties, so equal
 * instances hash alike and the type can serve as a dictionary key or set element. IsValid checks
 * only eight of them and leaves OSName out. ToString renders every field for logging.
 */
using System.Text;
using utilities;

namespace Mailbox
{
    public class WindowsVersionInfo
    {
        public string ProductName { get; private set; }
        public string CurrentVersion { get; private set; }
        public string CurrentBuildNumber { get; private set; }
        public string CurrentMajorVersion { get; private set; }
        public string CurrentMinorVersion { get; private set; }
        public string EditionID { get; private set; }
        public string PathName { get; private set; }
        public string SystemRoot { get; private set; }
        public string OSName { get; private set; }

        /// <summary>
        /// The parameter order differs from the property order: the major and minor versions come
        /// after systemRoot and osName comes last, so positional callers must follow this
        /// signature.
        /// </summary>
        public WindowsVersionInfo(string productName, string currentVersion, string currentBuildNumber,
                string editionID, string pathName, string systemRoot, string currentMajorVersion, 
                string currentMinorVersion, string osName)
        {
            ProductName  = productName;
            CurrentVersion= currentVersion;
            CurrentBuildNumber = currentBuildNumber;
            CurrentMajorVersion = currentMajorVersion;
            CurrentMinorVersion = currentMinorVersion;
            EditionID          = editionID;
            PathName           = pathName;
            SystemRoot         = systemRoot;
            OSName             = osName;

            Utils.Log.FatalIf(IsValid());
        }

        public bool IsValid()
        {
            // Null, empty and whitespace-only strings all count as missing.
            return !string.IsNullOrWhiteSpace(ProductName) && !string.IsNullOrWhiteSpace(CurrentVersion)
                   && !string.IsNullOrWhiteSpace(CurrentBuildNumber) && !string.IsNullOrWhiteSpace(CurrentMajorVersion)
                   && !string.IsNullOrWhiteSpace(CurrentMinorVersion) && !string.IsNullOrWhiteSpace(EditionID)
                   && !string.IsNullOrWhiteSpace(PathName) && !string.IsNullOrWhiteSpace(SystemRoot);
        }

        public override bool Equals(object obj)
        {
            // String == compares ordinally and case-sensitively, so "Pro" and "pro" differ, while
            // two null properties count as equal.
            var itemEqual = false;

            // The as cast yields null for a null argument or any other type, so those compare
            // unequal without throwing.
            var item = obj as WindowsVersionInfo;
            if (item != null)
            {
                // If both are the same instance, return true.
                if (ReferenceEquals(this, item))
                {
                    itemEqual = true;
                }
                else
                {
                    // Return true if the fields match.
                    itemEqual = ProductName == item.ProductName
                                && CurrentVersion == item.CurrentVersion
                                && CurrentBuildNumber == item.CurrentBuildNumber
                                && CurrentMajorVersion == item.CurrentMajorVersion
                                && CurrentMinorVersion == item.CurrentMinorVersion
                                && EditionID == item.EditionID
                                && PathName == item.PathName
                                && SystemRoot == item.SystemRoot
                                && OSName == item.OSName;
                }
            }
            return itemEqual;
        }

        /// <summary>
        /// XOR makes the result independent of which property holds which value, so swapping two
        /// values between fields gives the same hash; Equals still tells such instances apart. A
        /// null property contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            // Get hash code for each non-null field and return the XOR-combined value.
            return (ProductName?.GetHashCode() ?? 0) ^ (CurrentVersion?.GetHashCode() ?? 0)
                   ^ (CurrentBuildNumber?.GetHashCode() ?? 0) ^ (EditionID?.GetHashCode() ?? 0)
                   ^ (PathName?.GetHashCode() ?? 0) ^ (SystemRoot?.GetHashCode() ?? 0)
                   ^ (CurrentMajorVersion?.GetHashCode() ?? 0) ^ (CurrentMinorVersion?.GetHashCode() ?? 0)
                   ^ (OSName?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            // A null property appends nothing, so its label is followed directly by the next
            // comma.
            var result = new StringBuilder(" WindowsVersionInfo{");
            result.Append("ProductName:").Append(ProductName)
                .Append(", CurrentVersion:").Append(CurrentVersion)
                .Append(", CurrentBuildNumber:").Append(CurrentBuildNumber)
                .Append(", CurrentMajorVersion:").Append(CurrentMajorVersion)
                .Append(", CurrentMinorVersion:").Append(CurrentMinorVersion)
                .Append(", EditionID:").Append(EditionID)
                .Append(", PathName:").Append(PathName)
                .Append(", SystemRoot:").Append(SystemRoot)
                .Append(", OSName:").Append(OSName)
                .Append("}");
            return result.ToString();
        }
    }
}
