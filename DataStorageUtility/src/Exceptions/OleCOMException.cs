/*
 * Defines a COMException that carries a caller-given name and wraps another exception under the
 * fixed message "COM Exception".
 */
using System;
using System.Runtime.InteropServices;

namespace DataStorageUtility.Exceptions
{
    public class OleCOMException : COMException
    {
        public string Name = string.Empty;

        public OleCOMException(string name, Exception comException) : base("COM Exception", comException)
        {
            this.Name = name;
        }
    }
}
