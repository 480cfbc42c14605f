/*
 * Reads and edits boot configuration entries through the WMI-backed store wrapper WmiBcdstore,
 * which the two setters open on an empty path and the recovery check opens on the caller's path.
 * Each method takes the same route. It enumerates boot manager objects and reads element 587202563
 * from the first one. It then looks among the OS loader objects for the one whose Id equals that
 * element's string form. The setter writes element 0x250000e0 on that loader, the cleanup deletes
 * it, and the recovery check reads two other elements from it; all three catch and log every
 * exception instead of passing it on.
 */
using System;
namespace utilities
{
    public class BCDEdit
    {
        /// <summary>
        /// Members are cast to uint and stored as the integer value of element 0x250000e0, so the
        /// numbers themselves are what gets written; renumbering a member changes the stored
        /// setting.
        /// </summary>
        public enum BootStatusPolicy
        {
            DisplayAllFailures = 0,// (default).
            IgnoreAllFailures = 1,
            IgnoreShutdownFailures = 2,
            IgnoreBootFailures = 3,
            IgnoreCheckpointFailures = 4,
            DisplayShutdownFailures = 5,
            DisplayBootFailures = 6,
            DisplayCheckpointFailures = 7,
        }

        /// <summary>
        /// Writes the policy only onto the loader matched to the boot manager's element; any
        /// failure, including a store with no boot manager, is logged and swallowed, so the caller
        /// gets no signal beyond the log.
        /// </summary>
        public static void SetBootstatuspolicy(BCDEdit.BootStatusPolicy policy)
        {
            try
            {
                Utils.Log.Info("BCDEdit.SetBootstatuspolicy " + BootStatusPolicy.IgnoreShutdownFailures);
                WmiBcdstore bcdstore = new WmiBcdstore("");

                BCDObject[] objects = bcdstore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_BOOTMGR);
                // An empty result is raised as an exception so the catch block logs it; nothing is
                // written in that case.
                if (objects.Length == 0)
                {
                    throw new Exception("Can't find Windows Boot Manager");
                }

                BcdElement element = objects[0].GetElement(587202563);

                bool result = false;
                objects = bcdstore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_OSLOADER);
                for (int i = 0; i < objects.Length; i++)
                {
                    // Ordinal, case-sensitive comparison; the loop stops at the first match, so at
                    // most one loader is changed, and if none matches nothing is written while the
                    // completion message is still logged.
                    if (element.ToString() == objects[i].Id)
                    {
                        // SetIntegerElement reports success as a bool, and that bool only feeds
                        // the log line below.
                        result = objects[i].SetIntegerElement((uint)policy, 0x250000e0);
                        Utils.Log.Info("Set Bootstatuspolicy as " + policy + (result ? " Succeed" : " Failed") + " for " + objects[i].Id);
                        break;
                    }
                }
                utilities.Utils.Log.Info("BCDEdit.SetBootstatuspolicy " + BootStatusPolicy.IgnoreShutdownFailures + " ok");
            }
            catch (Exception e)
            {
                Utils.Log.Error("Set Bootstatuspolicy as " + policy + " failed:" + e);
            }

        }

        
        /// <summary>
        /// Deletes element 0x250000e0 from the matched loader and from any loader whose Id equals
        /// the fixed GUID below, ignoring case; unlike the setter the loop has no break, so every
        /// loader passing either test is processed.
        /// </summary>
        public static void CleanupBootStatusPolicy()
        {
            try
            {
                Utils.Log.Info("BCDEdit.CleanupBootStatusPolicy start.");
                WmiBcdstore bcdstore = new WmiBcdstore("");

                BCDObject[] objects = bcdstore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_BOOTMGR);
                if (objects.Length == 0)
                {
                    throw new Exception("Can't find Windows Boot Manager");
                }
                BcdElement element = objects[0].GetElement(587202563);

                bool result = false;
                objects = bcdstore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_OSLOADER);
                for (int i = 0; i < objects.Length; i++)
                {
                    if (element.ToString() == objects[i].Id||objects[i].Id.Equals("{7254A080-1510-4E85-AC0F-E7FB3D444736}", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // A false result from DeleteElement is only logged and does not stop the
                        // loop.
                        result = objects[i].DeleteElement(0x250000e0);
                        Utils.Log.Info("CleanupBootStatusPolicy delete BootStatusPolicy element result is " + result.ToString() + " for " + objects[i].Id);

                    }
                }
                Utils.Log.Info("BCDEdit.CleanupBootStatusPolicy finished.");
            }
            catch (Exception e)
            {
                Utils.Log.Error("BCDEdit.CleanupBootStatusPolicy failed: " + e.ToString());
            }
        }

        /// <summary>
        /// check whether the Windows Recovery is enabled for the default boot entry.
        /// </summary>
        /// <param name="bcdPath">store path of BCD store. if it is empty,will use the default store path.</param>
        /// <returns>true if enabled.</returns>
        public static bool IsWindowsRecoveryEnabled(string bcdPath = null)
        {
            // Stays false unless every later step succeeds, so a missing manager, loader or
            // element, unparsable text, or any exception all yield false.
            bool retVal = false;
            Utils.Log.Info("BCDEdit.IsWindowsRecoveryEnabled() Enter");

            BCDObject bootOSLoader = null;
            try
            {
                WmiBcdstore bcdstore = new WmiBcdstore(bcdPath);

                BCDObject[] objects = bcdstore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_BOOTMGR);
                // Unlike the two setters, a missing boot manager gives a warning and an early
                // false return rather than an exception.
                if (objects == null || objects.Length == 0)
                {
                    Utils.Log.Warning("Can't find Windows Boot Manager");
                    return false;
                }

                // enumerate all OS entires and get the default boot one.
                BcdElement element = objects[0].GetElement(587202563);
                objects = bcdstore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_OSLOADER);
                string bootDefault = element.ToString();
                for (int i = 0; i < objects.Length; i++)
                {
                    // Case-insensitive here, whereas the setter and cleanup compare
                    // case-sensitively.
                    if (bootDefault.Equals(objects[i].Id, StringComparison.CurrentCultureIgnoreCase))
                    {
                        bootOSLoader = objects[i];
                        break;
                    }
                }

                if (bootOSLoader != null)
                {
                    //check whether a recovery sequence is configured
                    BcdElement eleRecoverySequence = bootOSLoader.GetElement(0x14000008);
                    // The flag element 0x16000009 is read only when the recovery sequence element
                    // exists with non-empty text; otherwise the result stays false whatever the
                    // flag holds.
                    if (eleRecoverySequence != null && !string.IsNullOrEmpty(eleRecoverySequence.ToString()))
                    {
                        BcdElement ele = bootOSLoader.GetElement(0x16000009);
                        if (ele != null)
                        {
                            // TryParse accepts "True" or "False" (the text bool.ToString produces)
                            // in any case; any other text makes it set retVal to false.
                            bool.TryParse(ele.ToString(), out retVal);
                        }
                    }
                }
            }   
            catch (Exception e)
            {
                Utils.Log.Error(String.Concat("IsWindowsRecoveryEnabled() meets exception :", e));
            }

            return retVal;
        }
    }
}
