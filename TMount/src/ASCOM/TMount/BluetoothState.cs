/*
 * Lists the stages of a Bluetooth link, from scanning through connection to error.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace ASCOM.TMount
{
    public enum BluetoothState
    {
        Scanning, 
        Scanned, 
        Connecting, 
        Connected, 
        Disconnecting, 
        Disconnected, 
        Error
    }
}
