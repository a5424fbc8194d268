/*
 * Holds process-wide identification strings: an implementation class UID that can be reassigned,
 * and a fixed version name and logger name.
 */
using System;

namespace Themisto
{
    public static class Implementation
    {
        private static String _ClassUID = "1.2.826.0.1.3680043.9.2089.1";
        /// <summary>
        /// Read by CStoreProvider when it builds received file meta.
        /// </summary>
        public static String ClassUID
        {
            get { return _ClassUID; }
            set { _ClassUID = value; }
        }

        private static String _Version = "Themisto009";
        public static String Version
        {
            get { return _Version; }
        }

        private static String _LoggerName = "Themisto";
        public static String LoggerName
        {
            get { return _LoggerName; }
        }
    }
}
