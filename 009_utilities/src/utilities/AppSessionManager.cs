/*
 * Keeps a map from application name to session ID in memory and persists it as
 * app_session_info.xml in the folder given to SetSessionFileFolder. Setting the folder loads any
 * existing file into the map. New IDs are MD5 hashes of fresh GUIDs, and every change marks the
 * map dirty so that SaveSessionData rewrites the whole file only when needed or forced. The
 * instance comes from Singleton<AppSessionManager>, and saving and deletion share one static lock.
 * Until a folder that exists on disk is set, the file path is empty and nothing is read or
 * written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Linq;

namespace utilities
{
    public class AppSessionManager : Singleton<AppSessionManager>
    {
        public const string SESSION_FILE_NAME = "app_session_info.xml";
        private const string XML_ROOT_NAME = "Applications";
        private const string APP_NODE_NAME = "Application";
        private const string APP_NAME_ATTR = "Name";
        private const string APP_SESSION_ID_ATTR = "SessionId";

        //<Applications>
        //    <Application Name="Fwupdate" SessionId="447b094182445061f334b40dec0a4c14"></Application>
        //    <Application Name="Dup" SessionId="446c094182e45061f33c640dec0a4c14"></Application>
        //</Applications>

        private Dictionary<string, string> _sessions = null;
        /// <summary>
        /// Set while SaveSessionData writes. GetApplicationSessionId and RemoveSessionFile check it
        /// so they do not save or delete during a write. It is cleared in finally, so it also
        /// resets after a failed save.
        /// </summary>
        private bool _isSavingSessionData = false;
        /// <summary>
        /// True while the map has changes not yet written; cleared only after a successful write.
        /// </summary>
        private bool _isFileDirty = false;
        /// <summary>
        /// Full folder path from SetSessionFileFolder. RemoveSessionFile sets it back to null after
        /// deleting the file, which stops further saves until a folder is set again.
        /// </summary>
        private string _currentSessionFolder = null;
        private static object _syncLocker = new object();

        public AppSessionManager()
        {
            _sessions = new Dictionary<string, string>();
        }

        /// <summary>
        /// Loading merges: entries read from the file overwrite same-named entries in the map, and
        /// entries held only in memory remain. A malformed file makes XDocument.Parse throw out of
        /// this method.
        /// </summary>
        public void SetSessionFileFolder(string sessionFileFolder)
        {
            _currentSessionFolder = FileSysUtils.GetValidFullPath(sessionFileFolder);
            loadSessionData();
        }

        public string CurrentSessionFileFullPath
        {
            get
            {
                // Empty when the folder is unset or absent, which makes load, save and export skip
                // the file, e.g. folder C:\data gives C:\data\app_session_info.xml.
                if (Directory.Exists(_currentSessionFolder))
                {
                    return Path.Combine(_currentSessionFolder, SESSION_FILE_NAME);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Retrieve the session id for the specified application.
        /// If force create new id is requested, a new session id would be created. 
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="forceCreateNewId"></param>
        /// <returns></returns>
        public string GetApplicationSessionId(string applicationName, bool forceCreateNewId = false)
        {
            // An empty name returns an empty string without touching the map; an unknown name
            // without forceCreateNewId returns null from the lookup.
            string result = string.Empty;
            if (!string.IsNullOrEmpty(applicationName))
            {
                result = getApplicationSessionIdInternal(applicationName, forceCreateNewId);
            }

            // Called on every lookup, but SaveSessionData writes only when the map is dirty, so a
            // plain lookup writes nothing unless earlier changes are pending.
            if (!_isSavingSessionData)
            {
                SaveSessionData();
            }

            return result;
        }

        public bool ResetSessionId(string applicationName, string sessionId)
        {
            bool bRes = false;
            try
            {
                if ((!string.IsNullOrEmpty(applicationName)) && !string.IsNullOrEmpty(sessionId))
                {
                    // Adds or overwrites the entry and saves at once. A failed write is logged
                    // inside SaveSessionData, so this method still returns true.
                    _sessions[applicationName] = sessionId;
                    _isFileDirty = true;
                    SaveSessionData();
                    bRes = true;
                }
            }
            catch (Exception ex)
            {
                bRes = false;
                Utils.Log.Error("Exception occurred when ResetSessionId : " + ex.ToString());
            }
            Utils.Log.Info($"ResetSessionId: applicationName={applicationName} sessionId={sessionId} result={bRes}");
            return bRes;
        }

        public bool ExportCurrentSessionFile(string destFileFullPath)
        {
            // Flushes pending changes first so the copied file matches the map in memory.
            SaveSessionData();
            bool result = FileUtils.CopyFileQuietly(CurrentSessionFileFullPath, destFileFullPath);
            Utils.Log.Info($"Export current app session xml file to {destFileFullPath}, result is: {result.ToString()}");
            return result;
        }

        /// <summary>
        /// There is no session data saved currently, so to delete the session data file.
        /// </summary>
        /// <returns></returns>
        public bool RemoveSessionFile()
        {
            bool bres = false;
            lock (_syncLocker)
            {
                // Deletion is skipped while a save is running. The in-memory map is kept, so a
                // later save to a newly set folder writes the same entries again.
                if (!_isSavingSessionData)
                {
                    bres = FileUtils.DeleteFileQuietly(CurrentSessionFileFullPath);
                }
                
            }
            if (bres)
                _currentSessionFolder = null;
            Utils.Log.Info($"Delete current app session xml file result is: { bres.ToString()}");
            return bres;
        }

        private string generateNewSessionId()
        {
            // The GUID's text is hashed with Utils.GetMD5; the result is not checked against IDs
            // already in the map.
            string guid = System.Guid.NewGuid().ToString();
            return Utils.GetMD5(Encoding.ASCII.GetBytes(guid));
        }

        private string getApplicationSessionIdInternal(string applicationName, bool forceCreateNewId)
        {
            // Forcing replaces any existing ID and marks the map dirty; without force, a missing
            // entry is never created here.
            if (forceCreateNewId)
            {
                _sessions[applicationName] = generateNewSessionId();
                _isFileDirty = true;
            }

            string sessionId = null;
            _sessions.TryGetValue(applicationName, out sessionId);
            return sessionId;
        }

        /// <summary>
        /// Save the session id to a file.
        /// </summary>
        public void SaveSessionData(bool forceSave= false)
        {
            try
            {
                lock (_syncLocker)
                {

                    // The property checks Directory.Exists on each read; an empty path means no
                    // usable folder, and nothing is written.
                    if (!string.IsNullOrEmpty(CurrentSessionFileFullPath))
                    {
                        if (_isFileDirty || forceSave)
                        {
                            _isSavingSessionData = true;
                            // The whole file is rebuilt from the full map each time rather than
                            // edited in place.
                            XElement xeRoot = new XElement(XML_ROOT_NAME);
                            appendSessionData(xeRoot);

                            XDocument xdoc = new XDocument();
                            xdoc.Add(xeRoot);

                            FileUtils.CreateDirQuietly(_currentSessionFolder);
                            
                            // File.Create truncates an existing file, and the text is written as
                            // UTF-8 without a byte-order mark.
                            using (FileStream fs = File.Create(CurrentSessionFileFullPath))
                            {
                                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                                {
                                    xdoc.Save(sw);
                                }
                            }

                            _isFileDirty = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("AppSessionManager saveSessionData failed with exception: " + ex.ToString());
            }
            finally
            {
                _isSavingSessionData = false;
            }
        }

        private void appendSessionData(XElement rootElement)
        {
            // Entries with an empty name or ID are left out of the file.
            if (_sessions?.Count > 0)
            {
                foreach (var pair in _sessions)
                {
                    if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                    {
                        XElement xeApplication = new XElement(APP_NODE_NAME);
                        xeApplication.SetAttributeValue(APP_NAME_ATTR, pair.Key);
                        xeApplication.SetAttributeValue(APP_SESSION_ID_ATTR, pair.Value);
                        rootElement.Add(xeApplication);
                    }
                }
            }
        }

        private void loadSessionData()
        {
            if (File.Exists(CurrentSessionFileFullPath))
            {
                XDocument xdoc = XDocument.Parse(File.ReadAllText(CurrentSessionFileFullPath, Encoding.UTF8));
                XElement xeRoot = xdoc.Root;

                IEnumerable<XElement> xelements = xeRoot.Elements(APP_NODE_NAME);
                if (xelements != null && xelements.Count() > 0)
                {
                    foreach (var xe in xelements)
                    {
                        // Each Application element must carry both Name and SessionId; if either
                        // is missing, .Value throws a NullReferenceException.
                        string appName = xe.Attribute(APP_NAME_ATTR).Value;
                        string sessionId = xe.Attribute(APP_SESSION_ID_ATTR).Value;

                        if (!string.IsNullOrEmpty(appName) && !string.IsNullOrEmpty(sessionId))
                        {
                            _sessions[appName] = sessionId;
                        }
                    }
                }
            }
        }
    }
}
