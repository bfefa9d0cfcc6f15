/*
 * Defines three exception types for the DLT645 protocol layer, one each for read, conversion and
 * type failures. Each formats its message with string.Format over the supplied arguments, and a
 * second constructor also stores the causing exception as InnerException.
 */
using System;

namespace Ixvino.IMR.Protocol
{
    public class DLT645ProtocolReadException : Exception
    {
        /// <summary>
        /// Literal braces in errmsg must be doubled, and a placeholder such as "{1}" given only one
        /// argument makes string.Format throw FormatException instead of creating this exception.
        /// </summary>
        public DLT645ProtocolReadException(string errmsg, params object[] args) : base(string.Format(errmsg, args))
        {
        }
        public DLT645ProtocolReadException(Exception ex, string errmsg, params object[] args) : base(string.Format(errmsg, args), ex)
        {
        }
    }

    public class DLT645ProtocolConvertException : Exception
    {
        public DLT645ProtocolConvertException(string errmsg, params object[] args) : base(string.Format(errmsg, args))
        {
        }
        public DLT645ProtocolConvertException(Exception ex, string errmsg, params object[] args) : base(string.Format(errmsg, args), ex)
        {
        }
    }

    public class DLT645ProtocolTypeException : Exception
    {
        public DLT645ProtocolTypeException(string errmsg, params object[] args) : base(string.Format(errmsg, args))
        {
        }

        public DLT645ProtocolTypeException(Exception ex, string errmsg, params object[] args) : base(string.Format(errmsg, args), ex)
        {
        }
    }
}
