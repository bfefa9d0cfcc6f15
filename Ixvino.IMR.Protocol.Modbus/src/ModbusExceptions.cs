/*
 * Exception types of the Modbus protocol layer: one for the protocol itself and one each for read,
 * conversion and type failures. Each formats its message with string.Format over the supplied
 * arguments, and a second constructor also stores the causing exception as InnerException.
 */
using System;

namespace Ixvino.IMR.Protocol
{
    public class ModbusProtocolException : Exception
    {
        public ModbusProtocolException(string errmsg, params object[] args) : base(string.Format(errmsg, args))
        {
        }
        public ModbusProtocolException(Exception ex, string errmsg, params object[] args) : base(string.Format(errmsg, args), ex)
        {
        }
    }

    public class ModbusProtocolReadException : Exception
    {
        public ModbusProtocolReadException(string errmsg, params object[] args) : base(string.Format(errmsg, args))
        {
        }
        public ModbusProtocolReadException(Exception ex, string errmsg, params object[] args) : base(string.Format(errmsg, args), ex)
        {
        }
    }

    public class ModbusProtocolConvertException : Exception
    {
        public ModbusProtocolConvertException(string errmsg, params object[] args) : base(string.Format(errmsg, args))
        {
        }
        public ModbusProtocolConvertException(Exception ex, string errmsg, params object[] args) : base(string.Format(errmsg, args), ex)
        {
        }
    }

    public class ModbusProtocolTypeException : Exception
    {
        public ModbusProtocolTypeException(string errmsg, params object[] args) : base(string.Format(errmsg, args))
        {
        }
        public ModbusProtocolTypeException(Exception ex, string errmsg, params object[] args) : base(string.Format(errmsg, args), ex)
        {
        }
    }
}
