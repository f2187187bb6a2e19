/*
 * Adapts an Android Bluetooth RFCOMM socket to the Logika Connection contract, passing null and
 * 5000 to the base constructor. InternalOpen picks a bonded device, either by the stored address
 * or else the first whose name starts with "SPT". It then connects the socket and keeps its input
 * and output streams. Purge, read and write all use those streams, so they only work after a
 * successful open. Reads poll the available byte count every 50 ms until data arrives or
 * ReadTimeout has elapsed.
 */
using Android.Bluetooth;
using Java.IO;
using Java.Util;
using Logika.Comms.Connections;
using System;
using System.Linq;

namespace Inspector.Comms
{
    class BtConnection : Logika.Comms.Connections.Connection
    {
        private BluetoothAdapter btAdapter;
        private BluetoothDevice btDev;
        private BluetoothSocket btSocket;
        private global::System.IO.Stream inStream;
        private DataInputStream inStreamJ;
        private global::System.IO.Stream outStream;

        private string address;

        public override void Dispose(bool Disposing) {
        }

        public BtConnection() : base(null, 5000)
        {
            this.btAdapter = BluetoothAdapter.DefaultAdapter;
        }

        public BtConnection(string address) : base(null, 5000)
        {
            this.address = address;
            try
            {
                this.btAdapter = BluetoothAdapter.DefaultAdapter;
                // First throws if no bonded device has this address; that failure and any
                // CreateBond failure are swallowed, because InternalOpen does its own lookup
                // later.
                BluetoothDevice dev = this.btAdapter.BondedDevices.First(x => x.Address == address);
                dev.CreateBond();
            }
            catch
            {
                // do nothing, will connect anyway
            }
        }

        protected override void InternalOpen(out string diags)
        {
            diags = null;
            // locate a device paired with this phone
            try
            {
                // When address is null the fallback is the first bonded device named "SPT…"; any
                // lookup failure, including no match, becomes one generic exception.
                BluetoothDevice[] paired = this.btAdapter.BondedDevices.ToArray();

                if(address != null)
                    this.btDev = paired.First(x => x.Address == address);
                else
                    this.btDev = paired.First(x => x.Name.StartsWith("SPT"));
            }
            catch
            {
                throw new Exception("Проверьте сопряжение с подключаемым прибором.");
            }
            
            // create the socket
            try
            {
                this.btSocket = this.btDev.CreateRfcommSocketToServiceRecord(UUID.FromString("00001101-0000-1000-8000-00805F9B34FB"));
                this.btSocket.Connect();
                this.inStream = this.btSocket.InputStream;
                this.inStreamJ = new DataInputStream(this.inStream);
                this.outStream = this.btSocket.OutputStream;
            } catch
            {
                // The null check covers a throw from CreateRfcommSocketToServiceRecord, which
                // happens before btSocket is assigned.
                this.btSocket?.Close();
                throw new Exception("Ошибка при установке Bluetooth-подключения к устройству.");
            }
        }

        protected override void InternalClose()
        {
            this.btSocket.Close();
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            if (what.HasFlag(PurgeFlags.Rx))
            {
                // Only the bytes Available reports at this moment are read and discarded; bytes
                // arriving afterwards stay queued.
                int av = inStreamJ.Available();
                if(av > 0)
                    inStream.Read(new byte[av], 0, av);
                inStream.Flush();
            }
            if (what.HasFlag(PurgeFlags.Tx))
                outStream.Flush();
        }

        protected override int InternalRead(byte[] buf, int Start, int Length)
        {
            DateTime start = DateTime.Now;
            do
            {
                // Returns as soon as any data is present, reading at most min(Length, av) bytes;
                // for example, Length 10 with av 4 reads up to 4, so callers may get fewer bytes
                // than they asked for.
                int av = inStreamJ.Available();
                if (av > 0)
                    return btSocket.InputStream.Read(buf, Start, Math.Min(Length, av));
                System.Threading.Thread.Sleep(50);
            } while ((DateTime.Now - start).TotalMilliseconds < ReadTimeout);
            throw new Logika.Comms.ECommException(Logika.Comms.ExcSeverity.Error, Logika.Comms.CommError.Timeout);
        }

        protected override void InternalWrite(byte[] buf, int Start, int nBytes)
        {
            outStream.Write(buf, Start, nBytes);
        }

        protected override bool isConflictingWith(Logika.Comms.Connections.Connection target)
        {
            // This connection never reports a conflict with another connection.
            return false;
        }
    }
}
