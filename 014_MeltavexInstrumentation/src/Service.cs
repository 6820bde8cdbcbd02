/*
 * Holds a read-only snapshot of one Windows service, its name, state, status, start mode and
 * executable path, as ServiceManager builds it from WMI Win32_Service rows.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Instrumentation
{
    [DataContract, Serializable]
    public class Service
    {
        /// <summary>
        /// The constructor assigns every field, so these empty defaults never survive construction
        /// and a null argument leaves its property null.
        /// </summary>
        private string _name = string.Empty;
        private string _state = string.Empty;
        private string _status = string.Empty;
        private string _startMode = string.Empty;
        private string _path = string.Empty;

        #region Constructors

        public Service(string name,
            string state,
            string status,
            string startMode,
            string path)
        {
            _name = name;
            _state = state;
            _status = status;
            _startMode = startMode;
            _path = path;
        }

        #endregion

        public string Name
        {
            get { return _name; }
        }

        public string State
        {
            get { return _state; }
        }

        public string Status
        {
            get { return _status; }
        }

        public string StartMode
        {
            get { return _startMode; }
        }

        public string Path
        {
            get { return _path; }
        }
    }
}
