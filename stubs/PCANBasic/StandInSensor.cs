// Stand-in for the inclination sensors on the CAN bus, hardware that these machines lack: one simulated
// CANopen node per ID in the environment variable PCAN_STANDIN_NODES (IDs separated by commas; unset:
// node 1; empty: no sensor), read again at each NMT reset. Each node answers NMT and expedited SDO from
// its object dictionary, zeroes an axis on 300F within its range limit and, while operational, sends TPDO1 and TPDO2.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Peak.Can.Basic
{
    internal class StandInSensor
    {
        const byte Operational = 0x01, Stopped = 0x02, PreOperational = 0x80;

        static readonly SortedDictionary<byte, StandInSensor> Nodes = new SortedDictionary<byte, StandInSensor>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        readonly byte NodeID;
        readonly Dictionary<uint, (int Size, uint Value)> Objects = new Dictionary<uint, (int Size, uint Value)>();   //Key: index << 8 | subindex
        byte State = PreOperational;
        long NextTPDO1, NextTPDO2;

        static StandInSensor()
        {
            PlugNodes();
        }

        /// <summary>
        /// A Safety Inclination 1-axis 360° with firmware 5.3
        /// </summary>
        StandInSensor(byte ID)
        {
            NodeID = ID;
            Objects[0x101802] = (4, 0x04000001);   //Product code
            Objects[0x101803] = (4, 0x00050003);   //Firmware version
            Objects[0x101804] = (4, 1000u + ID);   //Serial number
            Objects[0x180005] = (2, 10);           //TPDO1 event time, ms
            Objects[0x180105] = (2, 10);           //TPDO2 event time, ms
        }

        static void PlugNodes()
        {
            string[] IDs = (Environment.GetEnvironmentVariable("PCAN_STANDIN_NODES") ?? "1").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<byte> Plugged = IDs.Select(ID => byte.Parse(ID.Trim())).ToList();
            foreach (byte ID in Nodes.Keys.Except(Plugged).ToList())
                Nodes.Remove(ID);
            foreach (byte ID in Plugged.Where(ID => !Nodes.ContainsKey(ID)))
                Nodes[ID] = new StandInSensor(ID);
        }

        (int Size, uint Value) Read(uint Key)
        {
            // An object missing from the dictionary reads as four zero bytes, where a CANopen
            // device would answer an SDO abort.
            return Objects.TryGetValue(Key, out var Entry) ? Entry : (4, 0u);
        }

        static TPCANMsg Frame(uint ID, byte[] Data, byte Length)
        {
            return new TPCANMsg { ID = ID, MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD, LEN = Length, DATA = Data };
        }

        /// <summary>
        /// A frame written on the bus reaches the nodes
        /// </summary>
        internal static void Receive(TPCANMsg Message, Action<TPCANMsg> Send)
        {
            if (Message.ID == 0x000)
            {
                byte Command = Message.DATA[0];
                bool Reset = Command == 0x81 || Command == 0x82;   //Reset node or reset communication
                if (Reset)
                    PlugNodes();
                foreach (StandInSensor Node in Nodes.Values.Where(Node => Message.DATA[1] == 0 || Message.DATA[1] == Node.NodeID))
                {
                    if (Reset)
                    {
                        Node.State = PreOperational;
                        // The boot-up frame carries 8 zero bytes here, while the CANopen boot-up
                        // message has one data byte.
                        Send(Frame(0x700u + Node.NodeID, new byte[8], 8));   //Bootup
                    }
                    else if (Command == Operational || Command == Stopped || Command == PreOperational)
                    {
                        Node.State = Command;
                    }
                }
            }
            else if (Message.ID > 0x600 && Message.ID < 0x680 && Nodes.TryGetValue((byte)(Message.ID - 0x600), out var Addressed))
            {
                Addressed.SDO(Message.DATA, Send);
            }
        }

        /// <summary>
        /// Expedited SDO upload (0x40) and download (0x23, 0x27, 0x2B, 0x2F)
        /// </summary>
        void SDO(byte[] Data, Action<TPCANMsg> Send)
        {
            if (State == Stopped)
                return;
            uint Key = (uint)(Data[2] << 16 | Data[1] << 8 | Data[3]);
            byte[] Answer = new byte[8];
            Array.Copy(Data, 1, Answer, 1, 3);
            if (Data[0] == 0x40)
            {
                var Entry = Read(Key);
                Answer[0] = (byte)(0x43 | (4 - Entry.Size) << 2);
                for (int k = 0; k < 4; k++)
                    Answer[4 + k] = (byte)(Entry.Value >> (8 * k));
            }
            else if ((Data[0] & 0xF3) == 0x23)
            {
                int Size = 4 - ((Data[0] >> 2) & 0x03);
                uint Value = 0;
                for (int k = 0; k < Size; k++)
                    Value |= (uint)Data[4 + k] << (8 * k);
                // Any object can be written, even identity entries under 1018, with no abort for
                // read-only or unknown objects.
                Objects[Key] = (Size, Value);
                if (Key == 0x300F00 && (Value == 1 || Value == 2))   //Zero axis 1 or 2, then report done, or FF beyond its range limit (3012, 3013)
                {
                    uint Limit = Read(0x301100 + 0x100 * Value).Value;
                    bool Beyond = Limit != 0 && Read(0x640100 + Value).Value > Limit;
                    if (!Beyond)
                        Objects[0x640100 + Value] = (Read(0x640100 + Value).Size, 0);
                    Objects[Key] = (Size, Beyond ? 0xFFu : 0);
                }
                Answer[0] = 0x60;
            }
            else
            {
                return;
            }
            Send(Frame(0x580u + NodeID, Answer, 8));
        }

        /// <summary>
        /// Operational nodes send TPDO1 (6401.01, 6401.02) every 1800.05 ms and TPDO2 (6401.03, 6401.04) every 1801.05 ms
        /// </summary>
        internal static void SendPDOs(Action<TPCANMsg> Send)
        {
            foreach (StandInSensor Node in Nodes.Values.Where(Node => Node.State == Operational))
            {
                Node.SendPDO(ref Node.NextTPDO1, 0x180, 0x180005, 0x640101, Send);
                Node.SendPDO(ref Node.NextTPDO2, 0x280, 0x180105, 0x640103, Send);
            }
        }

        void SendPDO(ref long Next, uint COBID, uint EventTime, uint FirstAxis, Action<TPCANMsg> Send)
        {
            long Now = Clock.ElapsedMilliseconds;
            uint Period = Read(EventTime).Value;
            if (Period == 0 || Now < Next)
                return;
            Next = Now + Period;
            byte[] Data = new byte[8];
            for (int Axis = 0; Axis < 2; Axis++)
            {
                uint Value = Read(FirstAxis + (uint)Axis).Value;
                Data[2 * Axis] = (byte)Value;
                Data[2 * Axis + 1] = (byte)(Value >> 8);
            }
            Send(Frame(COBID + NodeID, Data, 4));
        }
    }
}
