/*
 * Lists every file in the directory of a given path, keyed and ordered by last write time in UTC,
 * oldest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Bratevik.Logging.LogFileReader
{
    public static class Logfiles
    {
        public static SortedList<DateTime, FileInfo> GetLogfiles(string sLogFilePath)
        {
            SortedList<DateTime, FileInfo> _list = new SortedList<DateTime, FileInfo>();
            try
            {
                if (Directory.Exists(Path.GetDirectoryName(sLogFilePath)))
                {
                    foreach (string _sLogfile in Directory.GetFiles(Path.GetDirectoryName(sLogFilePath)))
                    {
                        FileInfo _info = new FileInfo(_sLogfile, File.GetLastWriteTimeUtc(_sLogfile));
                        DateTime _time = _info.LastWriteTimeUtc;
                        // SortedList keys must be unique, so a clashing time is pushed one second
                        // later until free, and the key can then differ from the stored
                        // LastWriteTimeUtc.
                        while (_list.IndexOfKey(_time) >= 0)
                        {
                            _time = _time.AddSeconds(1.0);
                        }
                        _list.Add(_time, _info);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore all exceptions (bad practice)
            }
            // After any exception, such as a missing or invalid path, whatever was collected so
            // far is returned, possibly an empty list.
            return _list;
        }

        /// <summary>
        /// A value pair of path and write time, distinct from System.IO.FileInfo despite the name.
        /// </summary>
        public struct FileInfo
        {
            //-----------------------------------------------------
            // Publicly accessible members
            //-----------------------------------------------------
            // Constructors
            public FileInfo(string sFilePath, DateTime dtLastWriteTimeUtc)
            {
                FilePath = sFilePath;
                LastWriteTimeUtc = dtLastWriteTimeUtc;
            }

            public string FilePath;
            public string FileName { get { return Path.GetFileName(FilePath); } }
            public DateTime LastWriteTimeUtc;
        }
    }
}
