/*
 * Byte-stream transport contract: open from a Config, poll and read bytes, write text lines, flush
 * input, close.
 */
using System.Net.Sockets;

namespace ASCOM.TMount
{
    internal interface Iface
    {
        bool IsOpen { get; }
        int BytesToRead { get; }

        int Read(byte[] buffer, int offset, int count);
        void WriteLine(string text);

        void Open(Config cfg);
        void Close();
        void FlushInBuffer();
    }
}
