// Stand-in for PEAK's PCAN-Basic API (namespace Peak.Can.Basic): not served by any package registry
// and made to drive a PCAN adapter that these machines lack. It holds only the members CANLibrary calls.
// The adapter is simulated: the channel sits on a CAN bus in memory, where the sensor nodes of
// StandInSensor.cs receive the frames written and answer them.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Peak.Can.Basic
{
    [Flags]
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00,
        PCAN_ERROR_QRCVEMPTY = 0x01,
        PCAN_ERROR_HWINUSE = 0x02,
        PCAN_ERROR_ILLHW = 0x04,
        PCAN_ERROR_ILLOPERATION = 0x08
    }

    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_250K = 250
    }

    public enum TPCANType : byte
    {
        PCAN_TYPE_ISA = 1
    }

    public enum TPCANParameter : byte
    {
        PCAN_RECEIVE_EVENT = 1
    }

    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
    }

    public static class PCANBasic
    {
        static readonly object BusLock = new object();
        static readonly List<ushort> OpenChannels = new List<ushort>();
        static readonly Queue<TPCANMsg> ReceiveQueue = new Queue<TPCANMsg>();
        static EventWaitHandle ReceiveEvent;
        static Thread BusThread;

        public static TPCANStatus Initialize(ushort Channel, TPCANBaudrate Btr0Btr1, TPCANType HwType, uint IOPort, ushort Interrupt)
        {
            lock (BusLock)
            {
                if (OpenChannels.Contains(Channel))
                    return TPCANStatus.PCAN_ERROR_HWINUSE;
                OpenChannels.Add(Channel);
                if (BusThread == null)
                {
                    BusThread = new Thread(RunBus) { IsBackground = true, Name = "StandInBus" };
                    BusThread.Start();
                }
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus SetValue(ushort Channel, TPCANParameter Parameter, ref UInt64 NumericBuffer, uint BufferLength)
        {
            lock (BusLock)
            {
                if (!OpenChannels.Contains(Channel))
                    return TPCANStatus.PCAN_ERROR_ILLOPERATION;
                ReceiveEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
                ReceiveEvent.SafeWaitHandle = new SafeWaitHandle(new IntPtr((long)NumericBuffer), false);
                if (ReceiveQueue.Count != 0)
                    ReceiveEvent.Set();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Read(ushort Channel, out TPCANMsg MessageBuffer, out TPCANTimestamp TimestampBuffer)
        {
            MessageBuffer = new TPCANMsg();
            TimestampBuffer = new TPCANTimestamp();
            lock (BusLock)
            {
                if (!OpenChannels.Contains(Channel))
                    return TPCANStatus.PCAN_ERROR_ILLOPERATION;
                if (ReceiveQueue.Count == 0)
                    return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                MessageBuffer = ReceiveQueue.Dequeue();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Write(ushort Channel, ref TPCANMsg MessageBuffer)
        {
            lock (BusLock)
            {
                if (!OpenChannels.Contains(Channel))
                    return TPCANStatus.PCAN_ERROR_ILLOPERATION;
                StandInSensor.Receive(MessageBuffer, Send);
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Uninitialize(ushort Channel)
        {
            lock (BusLock)
            {
                if (!OpenChannels.Remove(Channel))
                    return TPCANStatus.PCAN_ERROR_ILLOPERATION;
                ReceiveQueue.Clear();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        /// <summary>
        /// A frame sent on the bus by a node: it waits to be read, and the receive event tells so
        /// </summary>
        static void Send(TPCANMsg Message)
        {
            if (OpenChannels.Count == 0)
                return;
            ReceiveQueue.Enqueue(Message);
            ReceiveEvent?.Set();
        }

        /// <summary>
        /// The bus clock: the nodes send their PDOs when they are due
        /// </summary>
        static void RunBus()
        {
            while (true)
            {
                Thread.Sleep(1);
                lock (BusLock)
                {
                    StandInSensor.SendPDOs(Send);
                }
            }
        }
    }
}
