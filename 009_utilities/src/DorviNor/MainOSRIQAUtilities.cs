/*
 * Carries diagnostic outcomes: a DiagResult pairs a module name and status with a list of
 * ErrorResultObj entries, and derives two summary strings from that list. ErrorCode joins the
 * entries' codes with commas, and ValidationCode pulls the ValCode query parameter out of each
 * entry's URL, one per line. Both are recomputed on every read, and both return an empty string
 * when the list is null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorviNor
{
    //Item-result object to be sent back to the main custom action
    public class DiagResult
    {
        public String ModuleName { get; private set; }
        public DiagResultStatus ResultStatus { get; private set; }
        public List<ErrorResultObj> ErrorObjList { get; private set; }

        /// <summary>
        /// Appends each code followed by a comma, then cuts the last character, so codes E1 and E2
        /// become E1,E2, before trimming and E1,E2 after it.
        /// </summary>
        public string ErrorCode
        {
            get
            {
                String errCodes = string.Empty;
                for (int i = 0; this.ErrorObjList != null && i < this.ErrorObjList.Count; ++i)
                {
                    errCodes += this.ErrorObjList[i].ErrorCode + ",";
                }
                if (!string.IsNullOrEmpty(errCodes))
                {
                    errCodes = errCodes.Substring(0, errCodes.Length - 1);
                }
                return errCodes;
            }
        }
        public string ValidationCode
        {
            get
            {
                var str = new StringBuilder();
                for (int i = 0; this.ErrorObjList != null && i < this.ErrorObjList.Count; ++i)
                {
                    var errCodes = this.ErrorObjList[i].ErrorUrl;
                    if (!string.IsNullOrEmpty(errCodes))
                    {
                        try
                        {
                            // Takes the text between ValCode= and the next ampersand: for
                            // a?ValCode=123&b=1, start is 2 and end is 13, so the substring begins
                            // at index 10 with length 3 and gives 123. A URL without the key, or
                            // without an ampersand after it, throws inside the try and is logged.
                            // That entry adds nothing, and the remaining entries are still read.
                            var key = "ValCode=";
                            var start = errCodes.IndexOf(key);
                            var end = errCodes.IndexOf('&', start);
                            str.Append(errCodes.Substring(start + key.Length, end - start - key.Length));
                            str.Append("\n");
                        }
                        catch (Exception e)
                        {
                            utilities.Utils.Log.Error("fail to get validation code" + e.Message);
                        }
                    }
                }
                return str.ToString();
            }
        }

        //Constructor
        public DiagResult(String moduleName, DiagResultStatus resultStatus, List<ErrorResultObj> errorObjList)
        {
            this.ModuleName = moduleName;
            this.ResultStatus = resultStatus;
            this.ErrorObjList = errorObjList;
        }
    }


    //Error result object to be sent back to the main custom action
    public class ErrorResultObj
    {
        public String DeviceName { get; private set; }

        public String ErrorCode { get; private set; }
        public String ErrorUrl { get; private set; }
        public ErrorResultObj(String deviceName, String errorCode, String errorURL)
        {
            this.DeviceName = deviceName;
            this.ErrorCode = errorCode;
            this.ErrorUrl = errorURL;
        }
    }
}
