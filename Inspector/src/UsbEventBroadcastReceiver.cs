/*
 * Handles USB attach and detach broadcasts; attaching only logs, while detaching closes the app's
 * shared connection when that connection runs over USB.
 */
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.OS;
using Android.Support.V4.Content;
using Android.Util;
using Android.Widget;
using Inspector.Comms;
using Logika.Meters;
using System;
using System.Timers;
using Java.IO;

namespace Inspector
{
    class UsbEventBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == UsbManager.ActionUsbDeviceAttached)
            {
                Log.Debug(InspectorApp.TAG, "UsbBroadcastReceiver: known USB device connected");
            }
            else if (intent.Action == UsbManager.ActionUsbDeviceDetached)
            {
                Log.Debug(InspectorApp.TAG, "UsbBroadcastReceiver: USB device disconnected");
                // Any USB device detaching reaches this point, so the type check keeps other
                // connection kinds open; only CdcConnection or UsbComConnection instances are
                // disconnected.
                if (InspectorApp.Instance.connection is CdcConnection || InspectorApp.Instance.connection is UsbComConnection)
                    InspectorApp.Instance.Disconnect("USB устройство отключено");
            }
        }
    }
}
