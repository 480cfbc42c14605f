/*
 * Keeps a per-item record of key/value pairs in an XML file, so callers can ask whether an item's
 * current pairs match what was recorded last time. The constructor loads the file once into an
 * in-memory dictionary keyed by item ID. IsSameAsLastStatus compares against that dictionary;
 * whenever the answer is no, it replaces the item's entry with the new pairs and rewrites the
 * whole file through flush. load builds records in a scratch dictionary and merges them only if
 * the entire file parsed, and it never replaces an entry already in memory. Construct with a
 * non-null path before calling IsSameAsLastStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace utilities
{
    public class LastStatus
    {
        /// <summary>
        /// Directory of FileFullPath; the constructor creates it so that flush can later save into
        /// it.
        /// </summary>
        private string BaseFolder;
        /// <summary>
        /// Path of the XML file read by load and written by flush; a null value marks an instance
        /// that IsSameAsLastStatus refuses to use.
        /// </summary>
        private string FileFullPath;
        private const string NodeTag_root = "LastStatus";
        private const string NodeTag_Record = "Item";
        private const string NodeTag_Item_ID = "ID";

        /// <summary>
        /// Maps an item ID to its last recorded pairs. Keys use the dictionary's default string
        /// comparer, so IDs that differ only in case are separate items; load trims IDs before
        /// adding them.
        /// </summary>
        private Dictionary<string, List<KeyPair>> _allItems;

        /// <summary>
        /// Any exception during setup, including malformed XML thrown out of load, is logged and
        /// swallowed, leaving _allItems empty. The object is still usable, and the next flush
        /// overwrites the file with only what is in memory.
        /// </summary>
        public LastStatus(string fileFullPath)
        {
            FileFullPath = fileFullPath;
            try
            {
                // Created first so the dictionary exists even when the path is null or a later
                // step throws.
                _allItems = new Dictionary<string, List<KeyPair>>();
                if (FileFullPath == null)
                {
                    Utils.Log.Info("Load laststatus path is null");
                    return;
                }

                FileInfo fileInfo = new FileInfo(FileFullPath);
                BaseFolder = fileInfo.DirectoryName;
                // Creating the folder up front lets doc.Save in flush succeed for a file whose
                // directory does not exist yet; CreateDirectory does nothing if the folder is
                // already there.
                Directory.CreateDirectory(BaseFolder);


                // A false return means some record was rejected; all of the file's records are
                // then ignored and the instance starts empty.
                if (!load(FileFullPath))
                {
                    Utils.Log.Warning("Load laststatus failed");
                }
            }
            catch (Exception)
            {
                Utils.Log.Warning("Load laststatus Exception");
            }
        }

        /// <summary>
        /// Returns true when every pair matches the recorded state, otherwise false. A false answer
        /// also records keyPairs as the new state and rewrites the file, so asking twice in a row
        /// with the same changed pairs normally gives false and then true. keyPairs must not be
        /// null, since both branches iterate it.
        /// </summary>
        public bool IsSameAsLastStatus(string itemID, List<KeyPair> keyPairs)
        {
            if (FileFullPath == null)
            {
                Utils.Log.Fatal("LastStatus.IsSameAsLastStatus Hadn't been initialized!");
                return false;
            }

            List<KeyPair> lastKP = null;

            // For an unknown item the incoming pairs are compared with their own DefaultValue, so
            // a new item counts as unchanged only if each pair already carries a matching default.
            // An empty list gives true, and nothing is stored.
            if (!_allItems.ContainsKey(itemID))
            {
                lastKP = keyPairs;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (KeyPair kp in keyPairs)
                {
                    sb.Append(kp.ToString());
                }

                Utils.Log.Info("LastStatus.IsSameAsLastStatus  no itemid " + itemID + ":" + sb);
            }
            else
            {
                List<KeyPair> lastKPRead = _allItems[itemID];
                // Only keys present in keyPairs are compared; stored keys the caller no longer
                // passes are ignored. Example: stored {A=1,B=2} against incoming {A=1} compares A
                // alone and gives true.
                if (lastKPRead != null && 0 < lastKPRead.Count)
                {
                    //Filter extra keys
                    lastKP = new List<KeyPair>();
                    foreach (KeyPair kp in keyPairs)
                    {
                        // Finds the stored pair by key; if a key repeats in the stored list, the
                        // first match wins.
                        KeyPair overrideItem = lastKPRead.Find(k => k.Key == kp.Key);
                        if (overrideItem != null)
                        {
                            // Builds a pair holding the incoming value and, as its third argument,
                            // the stored value, for the Value/DefaultValue check below.
                            lastKP.Add(new KeyPair(kp.Key, kp.Value, overrideItem.Value));
                            Utils.Log.Info("LastStatus.IsSameAsLastStatus lastKP doesn't contains key:" + kp.Key + " for existing itemID:" + itemID);
                        }
                        else
                        {
                            // A key with no stored counterpart is compared with its own
                            // DefaultValue, just as for an unknown item.
                            lastKP.Add(kp);
                            Utils.Log.Info("LastStatus.IsSameAsLastStatus lastKP contains key:" + kp.Key + " for existing itemID:" + itemID);
                        }
                    }
                }
                else
                {
                    // A stored entry with a null or empty list cannot be compared, so the answer
                    // is false and the entry is overwritten below.
                    lastKP = null;
                    Utils.Log.Fatal("LastStatus.IsSameAsLastStatus Key pair can't be empty for existing itemID:" + itemID);
                }
            }

            bool isSameAsLastStatus;
            if (lastKP == null)
            {
                isSameAsLastStatus = false;
            }
            else
            {
                // Starts true and stops at the first pair whose Value differs from DefaultValue;
                // string.Equals treats two nulls as equal.
                isSameAsLastStatus = true;
                foreach (KeyPair kp in lastKP)
                {
                    if (!string.Equals(kp.Value, kp.DefaultValue))
                    {
                        isSameAsLastStatus = false;
                        break;
                    }
                }
            }

            if (!isSameAsLastStatus)
            {
                // Stores the caller's list itself, not the merged lastKP, so later changes the
                // caller makes to that list also change the recorded state.
                _allItems[itemID] = keyPairs;
                // Every change rewrites the whole file, with all items included.
                flush();
            }

            return isSameAsLastStatus;
        }

        /// <summary>
        /// Returns true when the file is missing, has no records, or parses fully. Returns false
        /// when any record is rejected, and then none of the file's records are used. Reading the
        /// XML itself is outside the per-record try, so malformed XML throws to the caller.
        /// </summary>
        public bool load(string file)
        {
            bool isSuccessful = true;
            if (_allItems == null)
            {
                _allItems = new Dictionary<string, List<KeyPair>>();
            }

            if (!File.Exists(file))
            {
                Utils.Log.Info(file + " file doesn't exist! Skip load");
            }
            else
            {
                // Records are gathered here first, so a rejected record discards the whole file's
                // contents instead of merging part of it.
                Dictionary<string, List<KeyPair>> currentItems = new Dictionary<string, List<KeyPair>>();
                // Only Item children of the root are read; the root element's own name is not
                // checked.
                IEnumerable<XElement> recordNodes = XDocument.Load(file).Root.Elements(NodeTag_Record);
                List<XElement> recordList = null;
                if (recordNodes != null)
                {
                    recordList = recordNodes.ToList();
                    if (null == recordList || 0 >= recordList.Count)
                    {
                        Utils.Log.Error("No record in " + FileFullPath);
                    }
                    else
                    {
                        foreach (XElement recordNode in recordList)
                        {
                            try
                            {
                                // Reads the ID attribute. A missing attribute casts to null and,
                                // like a blank one, rejects the whole file.
                                string id = (string)recordNode.Attribute(NodeTag_Item_ID);
                                if (string.IsNullOrWhiteSpace(id))
                                {
                                    Utils.Log.Error("LastStatus.load Item ID can't be empty in LastStatus!");
                                    isSuccessful = false;
                                    break;
                                }
                                else
                                {
                                    id = id.Trim();
                                    // Stays false until the record proves it has at least one
                                    // child element; a record with no children rejects the whole
                                    // file.
                                    isSuccessful = false;

                                    var keypairsNode = recordNode.Elements();
                                    List<XElement> keypairsList = null;
                                    List<KeyPair> keyPairs = new List<KeyPair>();
                                    if (keypairsNode != null)
                                    {
                                        keypairsList = keypairsNode.ToList();
                                        if (null == keypairsList || 0 >= keypairsList.Count)
                                        {
                                            Utils.Log.Error("LastStatus.load No key value for this record! ID:" + id + ". XML:" + recordNode);
                                        }
                                        else
                                        {
                                            isSuccessful = true;

                                            foreach (XElement kpe in keypairsList)
                                            {
                                                string key = null;
                                                string value = null;
                                                try
                                                {
                                                    key = kpe.Name.LocalName;
                                                    key = key.Trim();
                                                }
                                                catch (Exception ex)
                                                {
                                                    Utils.Log.Error("LastStatus.load Failed get key! ID:" + id +". XML:" + kpe + " Exception:" + ex);
                                                    isSuccessful = false;
                                                    break;
                                                }

                                                try
                                                {
                                                    value = kpe.Value;
                                                    // Blank values are skipped with a warning rather
                                                    // than treated as failure. A record whose values are
                                                    // all blank therefore loads with an empty list, and
                                                    // IsSameAsLastStatus answers false for it until it
                                                    // is replaced.
                                                    if (string.IsNullOrWhiteSpace(value))
                                                    {
                                                        Utils.Log.Warning("LastStatus.load Value of key pair can't be empty! ID:" + id + ". XML:" + kpe);
                                                        continue;
                                                    }

                                                    value = value.Trim();
                                                }
                                                catch (Exception ex)
                                                {
                                                    Utils.Log.Error("LastStatus.load Failed get value! ID:" + id + ". XML:" + kpe + " Exception:" + ex);
                                                    isSuccessful = false;
                                                    break;
                                                }

                                                // Pairs read from the file get a null third
                                                // argument; later comparisons take the stored values
                                                // from these pairs' Value.
                                                keyPairs.Add(new KeyPair(key, value, null));
                                            }
                                        }
                                    }

                                    if (!isSuccessful)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // Add throws on a repeated ID, and the per-record catch
                                        // turns that into a failed load, so a file with a
                                        // duplicate ID loads nothing.
                                        currentItems.Add(id, keyPairs);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                Utils.Log.Error("LastStatus.load Failed parse LastStatus. Exception:" + ex);
                                isSuccessful = false;
                                break;
                            }
                        }
                    }
                }

                if (!isSuccessful)
                {
                    Utils.Log.Error("LastStatus.load failed!");
                    currentItems = null;
                }

                // The merge keeps entries already in memory, so a second call to load cannot undo
                // pairs recorded since the first.
                if (currentItems != null && currentItems.Count() > 0)
                {
                    foreach (KeyValuePair<string, List<KeyPair>> kpa in currentItems)
                    {
                        //No need overwrite user defined keypair
                        if (!_allItems.ContainsKey(kpa.Key))
                        {
                            _allItems.Add(kpa.Key, kpa.Value);
                        }
                    }
                }
            }

            Utils.Log.Info("LastStatus.load isSuccessful:" + isSuccessful.ToString());
            return isSuccessful;
        }


        /// <summary>
        /// Writes every item as an Item element with an ID attribute and one child element per key,
        /// named by the key and holding its value. Keys must be valid XML element names; otherwise
        /// the XElement constructor throws, and nothing here catches that. A null or whitespace
        /// value is written but dropped when load reads the file back.
        /// </summary>
        private void flush()
        {
            bool isSuccessful = true;
            XElement root = new XElement(NodeTag_root);

            foreach (KeyValuePair<string, List<KeyPair>> kpa in _allItems)
            {
                XElement record = new XElement(NodeTag_Record);
                record.Add(new XAttribute(NodeTag_Item_ID, kpa.Key));
                List<KeyPair> kpl = kpa.Value;
                // One empty record aborts the whole write, leaving the file on disk as it was.
                if (kpl == null || 0 >= kpl.Count)
                {
                    Utils.Log.Fatal("Skip LastStatus.flush since key pairs is empty for record:" + kpa.Key);
                    isSuccessful = false;
                    break;
                }
                else
                {
                    foreach (KeyPair kp in kpl)
                    {
                        record.Add(new XElement(kp.Key, kp.Value));
                    }

                    root.Add(record);
                }


            }


            if (isSuccessful)
            {
                XDocument doc = new XDocument(root);
                try
                {
                    // Save failures are only logged. The in-memory state is kept, and the next
                    // flush writes everything again.
                    doc.Save(FileFullPath);
                }
                catch (Exception ex)
                {
                    Utils.Log.Error("LastStatus.flush doc.Save " + FileFullPath + " exception:" + ex);
                    isSuccessful = false;
                }
            }

            Utils.Log.Info("LastStatus.flush isSuccessful:" + isSuccessful.ToString());
        }
    }
}
