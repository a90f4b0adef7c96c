/*
 * Gives one BleBluetoothInfo instance a smaller interface for scanning, connecting, sending and
 * disposing. Starting or stopping a scan and connecting are refused while a link is connected or
 * connecting. Registered callbacks are attached to the instance's CallbackData event.
 */
namespace ASCOM.TMount
{
    public class BleBluetoothManage
    {
        BleBluetoothInfo bleBluetoothInfo = null;

        public BleBluetoothManage(System.Windows.Forms.Form form)
        {
            bleBluetoothInfo = new BleBluetoothInfo(form);
        }

        public void RegisterCallBack(eventRun callback)
        {
            bleBluetoothInfo.CallbackData += callback;
        }

        /// <summary>
        /// Returns false without touching the watcher when isConnecting is true, so callers can
        /// tell the request was refused.
        /// </summary>
        public bool StartScan()
        {
            if (isConnecting())
            {
                return false;
            }
            bleBluetoothInfo.StartBleDeviceWatcher();
            return true;
        }
        public bool StopScan()
        {
            if (isConnecting())
            {
                return false;
            }
            bleBluetoothInfo.StopBleDeviceWatcher();
            return true;
        }

        /// <summary>
        /// Ignored silently while connected or connecting. The select call is not awaited here, so
        /// Connect may return before the link is up.
        /// </summary>
        public void Connect(string mac)
        {
            if(isConnecting()) {
                return;
            }
            bleBluetoothInfo.SelectDeviceFromIdAsync(mac);

        }
        /// <summary>
        /// Data is dropped without any error unless the state is exactly Connected.
        /// </summary>
        public void Send(byte[] data)
        {
            if(bleBluetoothInfo.GetBluetoothState()==BluetoothState.Connected)
            {
                bleBluetoothInfo.Write(data);
            }
           
        }
        public void Dispose()
        {
            bleBluetoothInfo.Dispose();
        }


        /// <summary>
        /// True for both Connected and Connecting, so a connection still in progress also blocks
        /// scan changes and new connects.
        /// </summary>
        public bool isConnecting()
        {
            return bleBluetoothInfo.GetBluetoothState() == BluetoothState.Connected || bleBluetoothInfo.GetBluetoothState() == BluetoothState.Connecting;
        }
    }
}
