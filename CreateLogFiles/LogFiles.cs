/*
 * Appends timestamped error lines to a per-day text file and raw data lines to a per-run text
 * file, serialising writes through one reader-writer lock. The constructor fixes whether anything
 * is logged and, in data mode, the data file name. ErrorLog rebuilds its file name on each call,
 * while DataLog reuses the stored name until DataLogNewFile replaces it. Both writers create a
 * missing folder and print failures to the console instead of throwing.
 */
using System;
using System.IO;
using System.Threading;

namespace CreateLogFiles
{
    public class LogFiles
    {
        private ReaderWriterLock _oWriteLog;
        private string sLogFormat;
        private string sErrorTime;
        private string sDataTime;
        private string m_sServiceName;
        private bool m_bDataLog;

        public bool bMustLog = true;
        public LogFiles(String ServiceName, string strMustLog, bool bDataLog)
        {
            _oWriteLog = new ReaderWriterLock();
            m_bDataLog = bDataLog;

            // Only the exact string "false" disables logging; any other value, null included,
            // leaves it on.
            if (strMustLog == "false")
                bMustLog = false;
            else
            {
                bMustLog = true;
                m_sServiceName = ServiceName;
                if (!bDataLog)
                {
                    sLogFormat = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " : " + DateTime.Now.Millisecond + " ==> ";
                    // Date parts are joined without zero padding, so a single-digit month or day
                    // adds only one digit to the name.
                    sErrorTime = m_sServiceName + "_" + DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day;
                }
                else
                {
                    // The name is resolved to the second, so instances created within the same
                    // second share one data file.
                    sDataTime = ServiceName + "_" + System.DateTime.Now.Year + System.DateTime.Now.Month + System.DateTime.Now.Day + System.DateTime.Now.Hour + System.DateTime.Now.Minute + System.DateTime.Now.Second + ".txt";
                }
            }
        }

        public void ErrorLog(string sPathName, string sErrMsg)
        {
            if (bMustLog)
            {
                try
                {
                    // An empty path falls back to the default folder; the path is joined to the
                    // file name by plain concatenation, so it must end with a separator.
                    if (sPathName.Length == 0)
                        sPathName = @"c:\logs\";

                    if (!Directory.Exists(sPathName))
                        Directory.CreateDirectory(sPathName);

                    // The lock is awaited for at most 100 ms; on timeout an exception reaches the
                    // catch and this message is not written.
                    _oWriteLog.AcquireWriterLock(100);
                    sLogFormat = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " : " + DateTime.Now.Millisecond + " ==> ";
                    sErrorTime = m_sServiceName + "_" + DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day;

                    StreamWriter sw = new StreamWriter(sPathName + sErrorTime + ".txt", true);
                    sw.WriteLine(sLogFormat + sErrMsg);
                    sw.Flush();
                    sw.Close();
                    _oWriteLog.ReleaseWriterLock();
                }
                catch (Exception Ex)
                {
                    // The check matters because a timed-out acquire leaves no lock to release.
                    if (_oWriteLog.IsWriterLockHeld)
                        _oWriteLog.ReleaseWriterLock();
                    Console.WriteLine("LogFiles::ErrorLog Error : {0} .", Ex.Message);
                }
            }
        }

        public void DataLogNewFile()
        {
            // Outside data mode this does nothing, so the data file name stays unset.
            if (m_bDataLog)
                sDataTime = m_sServiceName + "_" + System.DateTime.Now.Year + System.DateTime.Now.Month + System.DateTime.Now.Day + System.DateTime.Now.Hour + System.DateTime.Now.Minute + System.DateTime.Now.Second + ".txt";
        }
        public void DataLog(string sPathName, string strData)
        {
            if (bMustLog)
            {
                try
                {

                    if (sPathName.Length == 0)
                        sPathName = @"c:\logs\";

                    if (!Directory.Exists(sPathName))
                        Directory.CreateDirectory(sPathName);

                    _oWriteLog.AcquireWriterLock(100);
                    StreamWriter sw = new StreamWriter(sPathName + sDataTime, true);
                    sw.WriteLine(strData + " ");
                    sw.Flush();
                    sw.Close();
                    _oWriteLog.ReleaseWriterLock();
                }
                catch (Exception Ex)
                {
                    if (_oWriteLog.IsWriterLockHeld)
                        _oWriteLog.ReleaseWriterLock();
                    Console.WriteLine("LogFiles::DataLog Error : {0} .", Ex.Message);
                }
            }

        }
    }
}
