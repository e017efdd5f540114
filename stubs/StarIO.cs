// Stand-in for Star Micronics' StarIO port SDK and the printer behind it (a device).
// The printer is a file: the port name is its path and the written bytes are appended to it;
// a path that can't be opened throws PortException, as an unreachable printer does.
using System;
using System.IO;

namespace StarMicronics.StarIO
{
    public class PortException : Exception
    {
        public PortException(string message, Exception inner) : base(message, inner) { }
    }

    public class StarPrinterStatus
    {
        public bool Offline { get; set; }
    }

    public interface IPort
    {
        StarPrinterStatus BeginCheckedBlock();

        uint WritePort(byte[] writeBuffer, uint offset, uint size);

        StarPrinterStatus EndCheckedBlock();
    }

    public class Factory
    {
        public static readonly Factory I = new Factory();

        public bool Offline { get; set; }

        /// <summary>
        /// portSettings and timeout are ignored here, unlike StarIO, which opens the port with
        /// them.
        /// </summary>
        public IPort GetPort(string portName, string portSettings, int timeout)
        {
            try
            {
                return new FilePort(new FileStream(portName, FileMode.Append));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new PortException("Printer " + portName + " can't be reached", e);
            }
        }

        public void ReleasePort(IPort port) => (port as FilePort)?.File.Dispose();

        private class FilePort : IPort
        {
            public readonly FileStream File;

            public FilePort(FileStream file) => File = file;

            public StarPrinterStatus BeginCheckedBlock() => new StarPrinterStatus { Offline = I.Offline };

            public uint WritePort(byte[] writeBuffer, uint offset, uint size)
            {
                File.Write(writeBuffer, (int)offset, (int)size);
                return size;
            }

            public StarPrinterStatus EndCheckedBlock()
            {
                File.Flush();
                return new StarPrinterStatus { Offline = I.Offline };
            }
        }
    }
}
