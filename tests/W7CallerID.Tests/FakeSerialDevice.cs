using System;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;

namespace W7CallerID.Tests
{
    /// <summary>
    /// A modem behind a SerialPort, for a machine without one (Mono can't open a pseudo-terminal as
    /// a serial port): it stands in for the port's device stream, so what the program reads is what
    /// Send gave and what it writes lands in Written.
    /// </summary>
    public sealed class FakeSerialDevice : RealProxy
    {
        private readonly StringBuilder written = new StringBuilder();
        private byte[] pending = new byte[0];

        public FakeSerialDevice(SerialPort port)
            : base(typeof(SerialPort).Assembly.GetType("System.IO.Ports.ISerialStream"))
        {
            TrayProgram.SetField(port, "stream", GetTransparentProxy());
            TrayProgram.SetField(port, "is_open", true);
        }

        public string Written
        {
            get { lock (written) return written.ToString(); }
        }

        public void Send(string text)
        {
            lock (written) pending = Encoding.ASCII.GetBytes(text);
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            object[] args = call.Args;
            object result = null;
            lock (written)
            {
                switch (call.MethodName)
                {
                    case "get_BytesToRead":
                        result = pending.Length;
                        break;
                    case "Read":
                        int count = Math.Min(pending.Length, (int)args[2]);
                        Array.Copy(pending, 0, (byte[])args[0], (int)args[1], count);
                        pending = new byte[0];
                        result = count;
                        break;
                    case "Write":
                        written.Append(Encoding.ASCII.GetString((byte[])args[0], (int)args[1], (int)args[2]));
                        break;
                }
            }
            Type returnType = ((MethodInfo)call.MethodBase).ReturnType;
            if (result == null && returnType.IsValueType && returnType != typeof(void))
            {
                result = Activator.CreateInstance(returnType);
            }
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
