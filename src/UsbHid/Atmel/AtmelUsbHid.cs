/*
 * Drives an HID device through the native AtUsbHid.dll and adds a queued request/response layer
 * over its raw read and write calls. FindHidDevice marks the object connected and starts one
 * background thread running TransmitDataQueue, while the command methods build short byte buffers
 * that Send queues only while connected. That thread alternates between reading an unsolicited
 * report and taking the head of sendQueue: it writes the packet, polls for its reply until the
 * packet's timeout runs out, then raises OnDataSend and OnDataReceived. CloseDevice aborts a
 * running thread, empties the queue and closes the native device, so FindHidDevice is needed again
 * before further sends.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

#pragma warning disable 1591

namespace UsbHid.Atmel
{
    public class AtmelUsbHid
    {
        #region Constants and Private Data

        // Timeout values for the various commands
        private const int ReadParameterTimeout = 500;
        /// <summary>
        /// These are in milliseconds, and the transmit loop counts them down 20 at a time on each
        /// empty read.
        /// </summary>
        private const int WriteParameterTimeout = 500;
        private const int StoreListTimeout = 500;

        #endregion

        public enum ConnectState { Disconnected, Connected }



        #region DLL Imports

        [DllImport("AtUsbHid.dll")]
        private static extern bool findHidDevice(UInt32 VendorID, UInt32 ProductID);

        [DllImport("AtUsbHid.dll")]
        private static extern void closeDevice();

        [DllImport("AtUsbHid.dll")]
        private static extern bool writeData(byte[] buffer);

        [DllImport("AtUsbHid.dll")]
        private static extern bool readData(byte[] buffer);

        [DllImport("AtUsbHid.dll")]
        private static extern Int32 getFeatureReportLength();

        [DllImport("AtUsbHid.dll")]
        private static extern Int32 getOutputReportLength();

        [DllImport("AtUsbHid.dll")]
        private static extern Int32 getInputReportLength();

        [DllImport("AtUsbHid.dll")]
        private static extern int hidRegisterDeviceNotification(IntPtr hWnd);

        [DllImport("AtUsbHid.dll")]
        private static extern int hidUnregisterDeviceNotification(IntPtr hWnd);

        [DllImport("AtUsbHid.dll")]
        private static extern int isMyDeviceNotification(UInt32 param);
        #endregion  

        #region Public Methods

        /// <summary>
        /// Outgoing packets, guarded by locking the queue object itself; the head stays queued
        /// until its exchange is over.
        /// </summary>
        private Queue<DataPacket> sendQueue = new Queue<DataPacket>();
        /// <summary>
        /// Starts signalled so the first pass does not wait; it is set again only when packets
        /// remain after a dequeue, otherwise each pass idles up to 1000 ms.
        /// </summary>
        private AutoResetEvent waitForTransmit = new AutoResetEvent(true);


		public AtmelUsbHid()
		{
        }

        /// <summary>
        /// Bit 7 flags an error and bits 0–6 carry its code: 0x85 gives code 5, while 0x05 reads as
        /// no error.
        /// </summary>
        public UsbHidError GetError(byte nack)
        {
            if ((nack & 0x80) == 0)
                return UsbHidError.HIDGIO_ERROR_NONE; //No Error Returned

            return (UsbHidError)(nack & 0x7F);
        }

        //Communications
        public bool FindHidDevice(UInt32 VendorID, UInt32 ProductID)
        {
            // State follows the result, so a failed search also marks the object disconnected; a
            // transmit thread is started only when none is alive.
            bool result = findHidDevice(VendorID, ProductID);
            state = (result ? ConnectState.Connected : ConnectState.Disconnected);
            if (result == true)
            {
                if ((sendThread == null) || (sendThread.IsAlive == false))
                {
                    sendThread = new Thread(TransmitDataQueue);
                    sendThread.Start();
                }
            }
            return result;
        }



        public void CloseDevice()
        {
            // Aborting the thread drops any packet in the middle of its exchange as well as
            // everything queued. It is waited for, so that a device found again gets a new one.
            if ((sendThread != null) && (sendThread.IsAlive == true))
            {
                sendThread.Abort();
                sendThread.Join();
                lock (sendQueue)
                    sendQueue.Clear();
            }
            else
                sendThread = null;

            // Set before the native close, so Send refuses new packets from here on.
            state = ConnectState.Disconnected;
            closeDevice();
        }

        public bool WriteData(byte[] buffer)
        {
          
            return writeData(buffer);
        }

        public bool ReadData(byte[] buffer)
        {
            return readData(buffer);
        }

        public Int32 GetFeatureReportLength()
        {
            return getFeatureReportLength();
        }

        public Int32 GetOutputReportLength()
        {
            return getOutputReportLength();
        }

        public Int32 GetInputReportLength()
        {
            return getInputReportLength();
        }

        public Int32 HidRegisterDeviceNotification(IntPtr hWnd)
        {
            return hidRegisterDeviceNotification(hWnd);
        }

        public Int32 HidUnregisterDeviceNotification(IntPtr hWnd)
        {
            return hidUnregisterDeviceNotification(hWnd);
        }


        public Int32 IsMyDeviceNotification(UInt32 param)
        {
            return isMyDeviceNotification(param);
        }


        #endregion


        public MCUConfig config = new MCUConfig();  //Current cached (on PC) configuration

        private ConnectState state = ConnectState.Disconnected;
        public ConnectState State
        {
            get
            {
                return state;
            }
        }

        #region Atmel USB HiD Commands

        /// <summary>
        /// Each command buffer starts with the command byte, then the offset; the byte cast keeps
        /// only the low 8 bits of the offset.
        /// </summary>
        public bool ReadParameter(UInt32 offset)
        {
            byte[] buffer = { (byte)UsbHidCommand.ReadParameter, (byte)offset };
            return Send(buffer, ReadParameterTimeout);
        }

        public bool WriteParameter(UInt32 offset, UInt32 value)
        {
            // A length byte of 2 precedes the value in little-endian order: value 0x1234 at offset
            // 7 gives {cmd, 7, 2, 0x34, 0x12}, and bits above 16 are dropped.
            byte[] buffer = {(byte)UsbHidCommand.WriteParameter,(byte)offset,(byte)2, (byte)value, (byte)(value >> 8)};
            return Send(buffer, WriteParameterTimeout);
        }

        public bool GetParameterInfo(UInt32 offset)
        {
            byte[] buffer = {(byte)UsbHidCommand.GetParameterInfo, (byte)offset};
            return Send(buffer, ReadParameterTimeout);
        }

        public bool GetDeviceInfo()
        {
            // Both bytes stay zero, so command byte 0 goes out with offset 0.
            byte[] buffer = new byte[2];
            return Send(buffer, ReadParameterTimeout);
        }

        public bool ResetDevice()
        {
            byte[] buffer = {(byte)UsbHidCommand.RestartDevice, 0x01};
            // A zero timeout makes the transmit loop skip the reply wait, so the packet is
            // dequeued right after it is written.
            return Send(buffer, 0);
        }

        public bool GetListInfo(UInt32 offset)
        {
            byte[] buffer = {(byte)UsbHidCommand.GetListInfo, (byte)offset};
            return Send(buffer, ReadParameterTimeout);
        }

        public bool StoreList(UInt32 offset)
        {
            byte[] buffer = { (byte)UsbHidCommand.StoreList, (byte)offset };
            return Send(buffer, StoreListTimeout);
        }

#endregion

        #region Private Methods

        private Thread sendThread;

        #endregion

        #region HIDGIO Commands
        /// <summary>
        /// Only queues the packet: true means queued, false means disconnected, and neither says
        /// whether the device answered. Replies arrive through OnDataReceived, and because
        /// waitForTransmit is not set here, the loop picks the packet up once its current wait
        /// ends.
        /// </summary>
        public bool Send(Byte[] msg,int waitforresponseTime)
        {
            bool ret = false;

            if (State == ConnectState.Connected)
            {
                lock (sendQueue)
                {
                    DataPacket dp = new DataPacket(msg,waitforresponseTime);
                    sendQueue.Enqueue(dp);
                    ret = true;
                }
            }

            return ret;
        }
        #endregion

        private void TransmitDataQueue()
        {
            // Sized once per thread start to the input report length and reused for every read.
            byte[] buffer = new byte[GetInputReportLength()];

            while (true)
            {

                // The wait result is ignored, so the loop goes on after at most a second either
                // way.
                waitForTransmit.WaitOne(1000,false);

                // A report read outside any exchange is passed on as a packet with only dataIn and
                // its receive time set.
                if (ReadData(buffer))
                {
                    DataPacket dp = new DataPacket();
                    dp.TimeStampReceived = DateTime.Now;
                    dp.dataIn = new byte[buffer.Length];
                    Array.Copy(buffer, dp.dataIn, buffer.Length);
                    if (OnDataReceived != null)
                        OnDataReceived(this, dp);
                }


                lock (sendQueue)
                {
                    // Peek rather than Dequeue keeps the packet at the head during its exchange;
                    // it is removed only after the reply or the timeout.
                    if (sendQueue.Count > 0)
                        msgSend = sendQueue.Peek();
                    else
                        msgSend = null;
                }

                
                

                if (msgSend != null)
                {
                    msgSend.TimeStampTransmitted = DateTime.Now;
                    WriteData(msgSend.dataOut);
                    if (OnDataSend != null)
                        OnDataSend(this, msgSend.Copy());

                    int size = 0;
                    int dataReceived = 0;

                    // Polls every 20 ms, and the timeout shrinks only on empty reads, so a reply
                    // spread over several reports can take longer than the timeout.
                    while (msgSend.ResponseTimeout>0)
                    {
                        Thread.Sleep(20);

                        if (ReadData(buffer))
                        {
                            if (msgSend.dataIn == null)
                            {
                                // The first report fixes the length at 3 header bytes plus
                                // buffer[2] data bytes, or plus none when buffer[2] is above 127;
                                // buffer[2] = 10 gives 13.
                                size = 3;
                                size += ((buffer[2] > 127) ? 0 : buffer[2]);     //Size is 3 bytes long + data

                                msgSend.dataIn = new byte[size];
                                msgSend.TimeStampReceived = DateTime.Now;
                            }

                            // Each read is copied from its start, and the last is cut to what
                            // remains: size 13 with 8-byte reports copies 8, then 5 bytes.
                            int copySize = ((size - dataReceived) > buffer.Length) ? buffer.Length : size - dataReceived;
                            Array.Copy(buffer, 0, msgSend.dataIn, dataReceived, copySize);
                            dataReceived += copySize;

                            if (dataReceived == size)    //All data received, abort
                            {
                                // Zero ends the poll loop and marks a complete reply.
                                msgSend.ResponseTimeout = 0;
                            }

                        }
                        else
                        {
                            msgSend.ResponseTimeout -= 20;

                            // A timed-out exchange is clamped to -1, so it ends apart from a
                            // complete reply, which ends at 0.
                            if (msgSend.ResponseTimeout <= 0)
                                msgSend.ResponseTimeout = -1;

                        }
                    }


                    // Raised even after a timeout, when dataIn is still null or only partly
                    // filled.
                    if (OnDataReceived!=null)
                        OnDataReceived(this, msgSend.Copy());

                    lock (sendQueue)
                    {

                        // Removes the packet just handled, which Peek left at the head; if more
                        // wait, the event is set so the next pass starts without the one-second
                        // idle.
                        if (sendQueue.Count > 0)
                            sendQueue.Dequeue();

                        if (sendQueue.Count > 0)
                            waitForTransmit.Set();
                    }
                }
            }
        }


        #region Events
        /// <summary>
        /// The packet in its exchange, written only by the transmit thread.
        /// </summary>
        private DataPacket msgSend;

        /// <summary>
        /// Both events are raised on the transmit thread, not on the thread that called Send.
        /// </summary>
        public event DataHandler OnDataReceived;
        public event DataHandler OnDataSend;
        #endregion


#pragma warning restore 1591
    }

}
