using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    //------------------------------------------------------------------------------
    //    DNError
    //
    // The exception handed to the host: either one of the host's error codes, or
    // a message with the exception that caused it.
    //------------------------------------------------------------------------------
    [ComVisible(false)]
    public sealed class DNError : Exception
    {
        private int m_code;

        public DNError(int code) : base("Error " + code)
        {
            m_code = code;
        }

        public DNError(String message, Exception innerException) : base(message, innerException)
        {
        }

        // Zero for an error made from a message.
        public int Code
        {
            get { return m_code; }
        }
    }
}
