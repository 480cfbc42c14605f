/*
 * Reads and writes install_result.xml as a file holding a single installer result, by wrapping the
 * list-based Build and Parse of the base class.
 */
using System;
using System.Collections.Generic;

using utilities;

namespace xmlhelper.Result
{
    public class InstallResultWrapper : GeneralInstallResultWrapper
    {
        const string _fileName = "install_result.xml";

        public InstallResultWrapper() : base(_fileName)
        {
        }

        /// <summary>
        /// The list always has one entry, and the empty retry string means no RetryUpdate element
        /// is written; resultInfo must not be null, because the base Build reads its ProgInfo.
        /// </summary>
        public bool Build(string basePath, InstallResultInfo resultInfo)
        {
            List<InstallResultInfo> resultList = new List<InstallResultInfo>();
            resultList.Add(resultInfo);

            string strRetryUpdate = "";

            return Build(basePath, strRetryUpdate, resultList);
        }

        public bool Parse(string basePath, out InstallResultInfo resultInfo)
        {
            string strRetryUpdate;
            List<InstallResultInfo>resultList;

            bool isSuccessful = Parse(basePath, out strRetryUpdate, out resultList);
            // A successful base parse with no installers counts as a failure here; otherwise the
            // first entry is returned.
            if( isSuccessful && (null != resultList) && (0 < resultList.Count) )
            {
                Utils.Log.FatalIf(1 == resultList.Count); // disable multiple installers by 20160330

                resultInfo = resultList[0];
            }
            else
            {
                isSuccessful = false;
                resultInfo = null;
            }

            return isSuccessful;
        }
    }
}
