/*
 * Saves a small per-partition status table to a text file under the common application data folder
 * and reads it back. Generate overwrites the file with one line per partition, and Load rebuilds
 * the dictionary from those lines, so a table written by Generate comes back the same through
 * Load. Each entry pairs a PartititonSummary.Status with an isSent flag.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Excal.Telemetry
{
    class PartitionStatus
    {
        static public string delim = "::";
        public static string GetOutPath()
        {
                // The folder is created on every call (CreateDirectory does nothing if it exists),
                // so Generate can open the file without checking for it first.
                string outpath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Torritix\SARemediation");
                Directory.CreateDirectory(outpath);
                outpath = Path.Combine(outpath, @"Partitions.data");
                return outpath;
        }

        public static void Generate(Dictionary<PartID, Status> parts)
        {
            var fp = GetOutPath();
            if (String.IsNullOrEmpty(fp)) return;

            // StreamWriter opened on a path overwrites the file, so each Generate replaces the
            // whole table.
            using (StreamWriter sw = new StreamWriter(fp))
            {
                foreach (var val in parts.Keys)
                {
                    // Each line reads "partition::status::isSent"; for example, SOS with isSent
                    // true gives "SOS::<status name>::True", and the enum and bool ToString texts
                    // are what Load parses back.
                    sw.WriteLine("{0}{1}{2}{3}{4}", val, delim, parts[val].status, delim, parts[val].isSent);
                }
            }
        }

        public static Dictionary<PartID, Status> Load()
        {
            var fp = GetOutPath();
            var parts = new Dictionary<PartID, Status>();

            if (String.IsNullOrEmpty(fp) || !File.Exists(fp)) return parts;
            
            using (StreamReader sr = new StreamReader(fp))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    // RemoveEmptyEntries drops empty pieces, so a line with a missing middle field
                    // such as "SOS::::True" yields two pieces and is skipped by the length check.
                    var v = line.Split(new[] {delim}, StringSplitOptions.RemoveEmptyEntries);
                    if (v.Length > 2)
                    {
                        // Enum.Parse and Convert.ToBoolean throw on text they cannot read, and Add
                        // throws if a partition appears on two lines; none of these is caught
                        // here, so Load fails as a whole.
                        var t = new Status((PartititonSummary.Status)Enum.Parse(typeof(PartititonSummary.Status), v[1]), Convert.ToBoolean(v[2]));
                        parts.Add((PartID) Enum.Parse(typeof(PartID), v[0]), t);
                    }
                }
            }
            return parts;
        }

        public enum PartID
        {
             SOS
            ,WRE   
        }
        public class Status
        {
           public PartititonSummary.Status status; 
           public bool   isSent;
           public Status(PartititonSummary.Status in_status, bool in_isSent)
            {
                status = in_status;
                isSent = in_isSent;
            }
        }
     
    }

}
