using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Peak.Can.Basic;
using System.Windows.Forms;
using System.Collections;

namespace CANLibrary
{
    public static class CANCommunication
    {
        #region Variales
        /// <summary>
        /// Its native handle is registered with the driver as PCAN_RECEIVE_EVENT. Auto reset means
        /// one wake per signal.
        /// </summary>
        static public AutoResetEvent m_ReceiveEvent = new AutoResetEvent(false);//Trigger the TPDO read thread

        /// <summary>
        /// The queues hold boxed TPCANDATA values. Take the matching lock for Enqueue, Dequeue and
        /// Monitor.Wait/PulseAll.
        /// </summary>
        static public Queue TPDO1Queue = new Queue();       //Received TPDO1 messages. We don't want to miss messages.
        static readonly public object TPDO1QueueLock = new object();

        static public Queue TPDO2Queue = new Queue();       //Received TPDO2 messages. We don't want to miss messages.
        static readonly public object TPDO2QueueLock = new object();

        static public Queue SDOQueue = new Queue();         //Received SDO messages. We don't want to miss messages.
        static readonly public object SDOQueueLock = new object();

        static public Queue WriteMessageQueue = new Queue();         //Received Write messages. We don't want to miss messages.
        static readonly public object WriteMessageQueueLock = new object();

        /// <summary>
        /// Serialises SDO request and response pairs in ReadRegister and WriteEEPROM.
        /// </summary>
        static public object ReadLock = new object();

        static public Thread T_CANRead;

        static public SensorTypeFormat SensorType;

        /// <summary>
        /// This also gates the preset finish steps in UpdateSensorTask.
        /// </summary>
        static public bool PresetValueSupported = true;

        /// <summary>
        /// Set only when PCANBasic.Initialize returns OK.
        /// </summary>
        static public bool InitComplete = false;
        #endregion

        #region Init
        /// <summary>
        /// CAN initialization.
        /// This function should be initiated before accessing any data.
        /// </summary>
        static public void Initialize()
        {
            SensorType.CANID = 255;

            // Every path breaks on the first pass, so the loop runs once.
            while (true)
            {
                // Starting from HWINUSE means any exception other than the missing-DLL case ends
                // in the failure dialog.
                TPCANStatus CANResult = TPCANStatus.PCAN_ERROR_HWINUSE;
                try
                {
                    CANResult = PCANBasic.Initialize(CANSettings.Default.PCANInterface, SensorType.BaudrateType, TPCANType.PCAN_TYPE_ISA, 0x0004, 0x0003);
                }
                catch (Exception ex)
                {
                    // A missing PCANBasic.dll ends setup quietly, leaving InitComplete false.
                    if ( ex.Message.Contains("Unable to load DLL 'PCANBasic.dll'"))
                    {
                        break;
                    }
                }
                if (CANResult != TPCANStatus.PCAN_ERROR_OK)
                {
                    // Missing hardware ends setup without a dialog.
                    if (CANResult == TPCANStatus.PCAN_ERROR_ILLHW)//No PCAN card connected
                    {
                        break;
                    }
                    else
                    {
                        MessageBox.Show("CAN Init Failed: " + CANResult, "Initialization Error");
                        break;
                    }
                }
                else //Init OK!
                {
                    InitComplete = true;
                    break;
                }
            }

            // The read thread is started at most once per process, and only after a successful
            // initialize.
            if (T_CANRead is null && InitComplete) //Init successed                
            {
                T_CANRead = new Thread(CANReadThreadFunc) { IsBackground = true, Name = "CANReadThread" };
                // The apartment state must be set before Start and cannot be changed afterwards.
                T_CANRead.SetApartmentState(ApartmentState.STA);

                T_CANRead.Start();
            }
        }

        static public void GetIDNodes()
        {
            // CANID is reset to 255 and set here only when exactly one node answers.
            SensorType.CANID = 255;
            //Here we search the PCAN interface for available sensors
            while (true)
            {
                // 20 slots match the at most 20 frames taken below, so NodeCount cannot run past
                // the array.
                string[] SensorNode = new string[20];    //Save pat available sensors
                int NodeCount = 0;
                SDOQueue.Clear();
                // Resetting all nodes makes each one send a boot-up frame on 0x700 plus its node
                // ID.
                NetworkManagement(NMTCommand.ResetNode);
                Thread.Sleep(CANSettings.Default.SleepAfterReset);
                //We wait for the sensors to send bootup messages
                for (int WaitCount = 0; WaitCount < 20; ++WaitCount)
                {
                    TPCANDATA message = new TPCANDATA();
                    message.CANMsg = new TPCANMsg();
                    message.CANMsg.DATA = new byte[8];
                    bool alredyGotNode = false;
                    bool gotMessage = false;
                    lock (CANCommunication.SDOQueueLock)
                    {
                        if (CANCommunication.SDOQueue.Count == 0)
                        {
                            // A scan takes SleepAfterReset plus up to 20 × ReadWaitTime. Every
                            // frame dequeued, of any kind, uses up one of the 20 passes.
                            System.Threading.Monitor.Wait(CANCommunication.SDOQueueLock, CANSettings.Default.ReadWaitTime);
                        }
                        if (CANCommunication.SDOQueue.Count != 0)
                        {
                            message = (TPCANDATA)CANCommunication.SDOQueue.Dequeue();
                            gotMessage = true;
                        }
                    }

                    if (gotMessage)
                    {
                        // 0x7FF itself is excluded, and 0x705 is recorded as node "5".
                        if (message.CANMsg.ID >= 0x700 & message.CANMsg.ID < 0x7FF) //Look for bootup message
                        {
                            //Look for equal sensors online
                            alredyGotNode = false;
                            for (int AlreadyGot = 0; AlreadyGot < SensorNode.Length; ++AlreadyGot)
                            {
                                // Unused slots are null and never equal a node ID text.
                                if (SensorNode[AlreadyGot] == (message.CANMsg.ID - 0x700).ToString())
                                {
                                    alredyGotNode = true;
                                }
                            }

                            if (!alredyGotNode) //New sensor online
                            {
                                SensorNode[NodeCount] = (message.CANMsg.ID - 0x700).ToString();// Record sensor's node ID
                                // Only a frame with all eight data bytes zero counts as a boot-up.
                                // Anything else is shown as an emergency, its slot is cleared and
                                // NodeCount does not advance.
                                if ((message.CANMsg.DATA[0] != 0) | (message.CANMsg.DATA[1] != 0) | (message.CANMsg.DATA[2] != 0) | (message.CANMsg.DATA[3] != 0) | (message.CANMsg.DATA[4] != 0) | (message.CANMsg.DATA[5] != 0) | (message.CANMsg.DATA[6] != 0) | (message.CANMsg.DATA[7] != 0))
                                {
                                    //There was an emergency message instead of a bootup message
                                    MessageBox.Show("Emergency message from node: " + SensorNode[NodeCount] + "\nEmergency Code: 0X" + message.CANMsg.DATA[0].ToString("X") + " " + message.CANMsg.DATA[1].ToString("X") + " " + message.CANMsg.DATA[2].ToString("X") + " " + message.CANMsg.DATA[3].ToString("X") + " " + message.CANMsg.DATA[4].ToString("X") + " " + message.CANMsg.DATA[5].ToString("X") + " " + message.CANMsg.DATA[6].ToString("X") + " " + message.CANMsg.DATA[7].ToString("X"));
                                    SensorNode[NodeCount] = null;
                                }
                                else
                                {
                                    ++NodeCount;
                                }
                            }
                        }
                    }
                }

                //Check for available sensors
                if (NodeCount == 0)
                {
                    DialogResult response = MessageBox.Show("No sensor found \r\nSearch again?", "Initialization Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);

                    //Keep searching or exit
                    if (response == DialogResult.No)
                    {
                        // Answering "No" leaves CANID at 255.
                        break;
                    }
                }
                else if (NodeCount == 1)
                {
                    //Un unique sensor node has been found
                    SensorType.CANID = Convert.ToByte(SensorNode[0]);
                    break;
                }
                else
                {
                    //More that one sensor is available
                    SelectNode SelectSensor = new SelectNode(SensorNode);
                    // SensorNode still holds null entries after the found nodes, and this branch
                    // does not set CANID itself.
                    SelectSensor.ShowDialog();
                    break;
                }
            }
        }

        static public void CANReadThreadFunc()
        {
            // We use the auto reset event object to receive the PCAN_RECEIVE_EVENT event
            UInt64 iBuffer = Convert.ToUInt64(m_ReceiveEvent.SafeWaitHandle.DangerousGetHandle().ToInt64());

            // We set the Receive Event associated with the configured PCAN interface
            // by calling the appropriate CAN Basic API function
            //
            TPCANStatus stsResult = PCANBasic.SetValue(CANSettings.Default.PCANInterface, TPCANParameter.PCAN_RECEIVE_EVENT, ref iBuffer, sizeof(UInt64));
            // If the event cannot be registered, this thread ends and no frame is ever queued, so
            // every later queue wait runs into its timeout.
            if (stsResult != TPCANStatus.PCAN_ERROR_OK)
            {
                MessageBox.Show(stsResult.ToString(), "Error!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Frames are read only when the event fires, and a timeout just starts another wait.
            // The loop never exits; as a background thread it ends with the process.
            while (true)
            {
                // While a message is ready or another is in the receive queue, if it was dequeud b the another thread it will neeb signled again...
                if (m_ReceiveEvent.WaitOne(CANSettings.Default.PollTime))
                    ReadMessages();
            } // While;  
        }

        /// <summary>
        /// Read CAN buffer and sort all messages into FIFO queues for the PDOs, SDOs and Write messages
        /// </summary>
        static public void ReadMessages()
        {
            TPCANStatus stsResult;

            // We read at least one time the queue looking for messages.
            // If a message is found, we look again trying to find more.
            // If the queue is empty or an error occurr, we get out from
            // the dowhile statement.
            do
            {
                // Reading repeats until the status has the QRCVEMPTY bit set. Any status without
                // that bit, other than ILLOPERATION, leads to another read.
                stsResult = ReadMessage();
                // ILLOPERATION ends the drain at once.
                if (stsResult == TPCANStatus.PCAN_ERROR_ILLOPERATION)
                    break;
            } while (!Convert.ToBoolean(stsResult & TPCANStatus.PCAN_ERROR_QRCVEMPTY));
        }

        /// <summary>
        /// Read a single CAN message and sort it into FIFO queues for the PDOs, SDOs and Write messages
        /// </summary>
        /// <returns></returns>
        public static TPCANStatus ReadMessage()
        {
            TPCANMsg CANMsg;
            TPCANTimestamp CANTimeStamp;
            TPCANDATA DataIn;

            // We execute the "Read" function of the PCANBasic 
            TPCANStatus stsResult = PCANBasic.Read(CANSettings.Default.PCANInterface, out CANMsg, out CANTimeStamp);
            // On any status other than OK nothing is queued. The status is returned so
            // ReadMessages can tell an empty receive queue from a frame.
            if (stsResult == TPCANStatus.PCAN_ERROR_OK)
            {
                DataIn.CANMsg = CANMsg;
                DataIn.CANTimeStamp = CANTimeStamp;
                // Frames 0x180 to 0x27F go to TPDO1Queue and 0x280 to 0x37F go to TPDO2Queue. The
                // upper bounds are exclusive.
                if (DataIn.CANMsg.ID >= 0x0180 & DataIn.CANMsg.ID < 0x0280) //TPDO1
                {
                    lock (TPDO1QueueLock)
                    {
                        TPDO1Queue.Enqueue(DataIn);
                        // PulseAll wakes every thread blocked in Monitor.Wait on this lock.
                        // Waiters recheck Count themselves, so an extra wake only costs one loop
                        // pass.
                        System.Threading.Monitor.PulseAll(TPDO1QueueLock);
                    }
                }
                else if (DataIn.CANMsg.ID >= 0x0280 & DataIn.CANMsg.ID < 0x0380) //TPDO2
                {
                    lock (TPDO2QueueLock)
                    {
                        TPDO2Queue.Enqueue(DataIn);
                        System.Threading.Monitor.PulseAll(TPDO2QueueLock);
                    }
                }
                else   //Sdo or Write
                {
                    // Every frame outside the two PDO ranges is put in both SDOQueue and
                    // WriteMessageQueue. This includes boot-ups, emergencies and SDO responses.
                    // Node scanning and register access each get their own copy and can drain
                    // their queue independently.
                    lock (SDOQueueLock)
                    {
                        SDOQueue.Enqueue(DataIn);
                        System.Threading.Monitor.PulseAll(SDOQueueLock);
                    }

                    lock (WriteMessageQueueLock)
                    {
                        WriteMessageQueue.Enqueue(DataIn);
                        System.Threading.Monitor.PulseAll(WriteMessageQueueLock);
                    }
                }
            }

            return stsResult;
        }
        #endregion Init

        #region SDO
        /// <summary>
        /// Read or write almost any register
        /// </summary>
        /// <param name="Index">Hex string with index of register to read</param>
        /// <param name="SubIndex">Hex string with subindex of register to read</param>
        /// <param name="Data">Use 0 to read</param>
        /// <param name="FeedbackType">U = Unsigned integer, S = Signed integer,  C = String, H = Hex string</param>
        /// <returns></returns>
        //        Since all stuff is stored in queues, it is important to have a thread lock here, to make sure that we continue to listen on messages. 
        static public object ReadRegister(string Index, string SubIndex, object Data, char FeedbackType)
        {
            // Every failure path returns a string starting with "Error", and callers look for that
            // text.
            object FeedbackData = "Error"; //Default value...
            TPCANDATA OutputMessage = new TPCANDATA();

            // ReadLock makes each request and its matching response one unit. WriteEEPROM takes
            // the same lock.
            lock (ReadLock)
            {
                OutputMessage.CANMsg = new TPCANMsg();
                OutputMessage.CANMsg.DATA = new byte[8];

                // Requests go to COB-ID 0x600 plus the node ID. With CANID still 255 this is
                // 0x6FF.
                OutputMessage.CANMsg.ID = SensorType.CANID + 0x0600u;
                OutputMessage.CANMsg.LEN = 8;
                OutputMessage.CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
                // 0x40 is the CANopen SDO upload (read) request. A write replaces it below.
                OutputMessage.CANMsg.DATA[0] = 0x40;
                // Index is four hex digits sent low byte first: "1018" gives DATA[1] = 0x18 and
                // DATA[2] = 0x10. Index needs at least four characters and SubIndex two, or the
                // indexing throws.
                OutputMessage.CANMsg.DATA[1] = (byte)int.Parse(Index[2].ToString() + Index[3], NumberStyles.HexNumber);
                OutputMessage.CANMsg.DATA[2] = (byte)int.Parse(Index[0].ToString() + Index[1], NumberStyles.HexNumber);
                OutputMessage.CANMsg.DATA[3] = (byte)int.Parse(SubIndex[0].ToString() + SubIndex[1], NumberStyles.HexNumber);

                ///If we shall write something, convert value
                if (Data != null)
                {
                    // 0x23 is an expedited download of four bytes. Bits 2 and 3 then hold the
                    // number of unused data bytes.
                    OutputMessage.CANMsg.DATA[0] = 0x23;
                    string ItemLength = CANArray.GetTypeAndLength(CANArray.SensorRegister, Index, SubIndex);
                    // The type text comes from the register table. "8" is tested first, and
                    // neither "16" nor "32" contains an 8.
                    if (ItemLength.Contains("8"))
                    {
                        // 0x23 | 0x0C = 0x2F, which leaves three bytes unused, so one data byte is
                        // sent.
                        OutputMessage.CANMsg.DATA[0] |= 0x0C;
                        if (ItemLength.Contains("S")) //Signed
                        {
                            Data = Convert.ToSByte(Data);
                        }
                        else if (ItemLength.Contains("U"))
                        {
                            Data = Convert.ToByte(Data);
                        }
                        else if (ItemLength.Contains("H")) //Hex string
                        {
                            // The "0x" prefix routes the value into DataToChar's hex branch.
                            Data = "0x" + Data;
                        }
                    }
                    else if (ItemLength.Contains("16"))
                    {
                        // 0x23 | 0x08 = 0x2B, two data bytes.
                        OutputMessage.CANMsg.DATA[0] |= 0x08;
                        if (ItemLength.Contains("S")) //Signed
                        {
                            Data = Convert.ToInt16(Data);
                        }
                        else if (ItemLength.Contains("U"))
                        {
                            Data = Convert.ToUInt16(Data);
                        }
                        else if (ItemLength.Contains("H")) //Hex
                        {
                            Data = "0x" + Data;
                        }
                    }
                    else if (ItemLength.Contains("32"))
                    {
                        // Four data bytes, so the command stays 0x23.
                        OutputMessage.CANMsg.DATA[0] |= 0x00;
                        if (ItemLength.Contains("S")) //Signed
                        {
                            Data = Convert.ToInt32(Data);
                        }
                        else if (ItemLength.Contains("U"))
                        {
                            Data = Convert.ToUInt32(Data);
                        }
                        else if (ItemLength.Contains("H")) //Hex
                        {
                            Data = "0x" + Data;
                        }
                    }
                    else if (!ItemLength.Contains("String"))
                    {
                        // An unknown type text is only shown, and Data goes on to DataToChar
                        // unconverted. String types also pass through unchanged.
                        MessageBox.Show(ItemLength);
                    }

                    object[] TempData = DataToChar(Data);
                    // DataToChar returns a string[] on error and an object[] of bytes otherwise,
                    // so the element type tells the two apart.
                    if (TempData[0].GetType().Name == "Byte")
                    {
                        OutputMessage.CANMsg.DATA[4] = Convert.ToByte(TempData[0]);
                        OutputMessage.CANMsg.DATA[5] = Convert.ToByte(TempData[1]);
                        OutputMessage.CANMsg.DATA[6] = Convert.ToByte(TempData[2]);
                        OutputMessage.CANMsg.DATA[7] = Convert.ToByte(TempData[3]);
                    }
                    else //Invalid data for current index 
                    {
                        // This returns before anything is sent on the bus, and the text starts
                        // with "Error".
                        return (string)TempData[0];//DataToChar should return errors as Strings
                    }
                }

                // The outgoing request is also placed in SDOQueue. Its ID is in the 0x600 range,
                // so the boot-up scan in GetIDNodes skips it.
                lock (SDOQueueLock)
                {
                    SDOQueue.Enqueue(OutputMessage);
                    System.Threading.Monitor.PulseAll(SDOQueueLock);
                }

                // Clearing before the write drops stale responses from earlier requests, so only
                // frames arriving after this point can be taken as the answer. ReadLock keeps
                // another request from clearing or consuming the queue in between.
                WriteMessageQueue.Clear();

                TPCANStatus stsResult = PCANBasic.Write(CANSettings.Default.PCANInterface, ref OutputMessage.CANMsg);
                if (stsResult != TPCANStatus.PCAN_ERROR_OK)
                {
                    // Failures on a thread with exactly this name are returned without a dialog.
                    if(Thread.CurrentThread.Name != "OutputDataThraed")
                    {
                        MessageBox.Show(stsResult.ToString());
                    }
                    return "Error" + stsResult.ToString();
                }

                TPCANDATA TempMessage = new TPCANDATA();
                TempMessage.CANMsg = new TPCANMsg();
                TempMessage.CANMsg.DATA = new byte[8];

                bool gotMessage = false;


                // There are at most 10 waits of ReadWaitTime each. A frame outside 0x580 to 0x5FF,
                // or a response with a different index or subindex, uses up one pass without
                // ending the wait.
                for (int WaitCounter = 0; WaitCounter < 10; WaitCounter++)
                {
                    gotMessage = false;
                    lock (WriteMessageQueueLock)
                    {
                        if (WriteMessageQueue.Count == 0)
                        {
                            System.Threading.Monitor.Wait(WriteMessageQueueLock, CANSettings.Default.ReadWaitTime);
                        }
                        if (WriteMessageQueue.Count != 0)
                        {
                            TempMessage = (TPCANDATA)WriteMessageQueue.Dequeue();
                            gotMessage = true;
                        }
                    }

                    if (gotMessage)
                    {
                        // Any SDO response ID from 0x580 to 0x5FF is accepted. The node ID is not
                        // checked, only the echoed index and subindex in CharToData.
                        if (TempMessage.CANMsg.ID >= 0x580 & TempMessage.CANMsg.ID < 0x600)
                        {
                            FeedbackData = CharToData(TempMessage.CANMsg.DATA, OutputMessage.CANMsg.DATA, FeedbackType);
                            // U gives an unsigned type, S a signed type and H uppercase hex text.
                            // Hex text only uses 0-9 and A-F, so it never contains "Error". Any
                            // other FeedbackType leaves "Error", and the loop waits until its
                            // passes run out.
                            if (!FeedbackData.ToString().Contains("Error"))
                            {
                                return FeedbackData;
                            }
                        }
                    }
                }
                return "Error No response";
            }
        }
        #endregion SDO

        #region Conversion
        /// <summary>
        /// //Byte 0 = SCS
        //Byte 1 = Index 1
        //Byte 2 = Index 2
        //Byte 3 = Subindex
        //
        //SendSDO[byte0] = 23 answ: 60
        //SubIndex Bit 0 & 0 send     REC_PDONUMBER(windows).R030F[0]     00 0F 30 00 0R
        //Byte4 = Byte0 Lowbyte
        //Byte5 = Byte0 Highbyte 
        //Byte6 = Byte1 Lowbyte
        //Byte7 = Byte1 Highbyte
        /// </summary>
        /// <param name="DataIn"></param>
        /// <returns></returns>
        static public object[] DataToChar(object DataIn)
        {

            // These four bytes fill DATA[4] to DATA[7], least significant first. Any value whose
            // text is "0" skips every branch and sends four zero bytes.
            object[] DataOut = { (byte)0, (byte)0, (byte)0, (byte)0 };

            // Branches go by runtime type name, so any other type, such as Int64 or Double, falls
            // through to four zero bytes.
            string DataInType = DataIn.GetType().Name;
            if (DataIn.ToString() != "0")
            {
                if (DataInType == "Byte")
                {
                    DataOut[0] = (byte)((byte)DataIn & 0xFF);
                }
                else if (DataInType == "SByte")
                {
                    DataOut[0] = (byte)((sbyte)DataIn & 0xFF);
                }
                else if (DataInType == "UInt16")
                {
                    DataOut[0] = (byte)((ushort)DataIn & 0xFF);
                    DataOut[1] = (byte)(((ushort)DataIn & 0xFF00) >> 8);
                }
                else if (DataInType == "Int16")
                {
                    // short & int widens with sign extension, so -2 gives 0xFE and 0xFF.
                    DataOut[0] = (byte)((short)DataIn & 0xFF);
                    DataOut[1] = (byte)(((short)DataIn & 0xFF00) >> 8);
                }
                else if (DataInType == "UInt32" || DataInType == "Int32")
                {
                    // Going through Int64 turns a negative Int32 into its two's complement: -1
                    // gives 0xFFFFFFFF.
                    DataIn = (uint)Convert.ToInt64(DataIn); //A boxed Int32 can't be unboxed as uint
                    // 0x12345678 gives the bytes 78 56 34 12.
                    DataOut[0] = (byte)((uint)DataIn & 0xFF);
                    DataOut[1] = (byte)(((uint)DataIn & 0xFF00) >> 8);
                    DataOut[2] = (byte)(((uint)DataIn & 0xFF0000) >> 16);
                    DataOut[3] = (byte)(((uint)DataIn & 0xFF000000) >> 24);
                }
                else if (DataInType == "String") /// This is used from String to Hex string
                {
                    // Spaces and dashes are stripped only from this copy, used by the hex branch.
                    // The short-text branch below reads the original DataIn.
                    string CopiedString = DataIn.ToString();

                    //Remove space and -
                    CopiedString = CopiedString.Replace(" ", "");
                    CopiedString = CopiedString.Replace("-", "");

                    //Check if it is a Hex string
                    if (CopiedString[0] == '0' && (CopiedString[1] == 'x' || CopiedString[1] == 'X'))
                    {
                        CopiedString = CopiedString.ToUpper();
                        // Upper-casing comes first, so lowercase hex digits pass the check below.
                        CopiedString = CopiedString.Substring(2);

                        //Check the length
                        if (CopiedString.Length <= 8)
                        {
                            //Check if all chars are 0x..
                            for (int k = 0; k < CopiedString.Length; k++)
                            {
                                if ((CopiedString[k] <= '9' && CopiedString[k] >= '0') || (CopiedString[k] >= 'A' && CopiedString[k] <= 'F')) { } //All OK continue
                                else
                                {
                                    string[] Error = { "Error Check Hex value" };
                                    return Error;
                                }
                            }

                            //Adding 0s to fill to 4 bytes
                            for (int k = CopiedString.Length; k < 8; k++)
                            {
                                // "0x1A2" becomes "000001A2" and is sent as A2 01 00 00.
                                CopiedString = "0" + CopiedString;
                            }
                            DataOut[0] = (byte)int.Parse(CopiedString[6].ToString() + CopiedString[7], NumberStyles.HexNumber);
                            DataOut[1] = (byte)int.Parse(CopiedString[4].ToString() + CopiedString[5], NumberStyles.HexNumber);
                            DataOut[2] = (byte)int.Parse(CopiedString[2].ToString() + CopiedString[3], NumberStyles.HexNumber);
                            DataOut[3] = (byte)int.Parse(CopiedString[0].ToString() + CopiedString[1], NumberStyles.HexNumber);
                        }
                        else
                        {
                            // More than eight hex digits do not fit in four bytes.
                            string[] Error = { "Error Check length" };
                            return Error;
                        }
                    }
                    else if (DataIn.ToString().Length <= 4)
                    {
                        //Don't care about converting the string to something usable...
                        //but for debugging use it might be interesting to know string length
                        for (int k = 0; k < DataIn.ToString().Length; k++)
                        {
                            // Each character's code becomes one byte, in text order. A character
                            // above 255 makes Convert.ToByte throw.
                            DataOut[k] = Convert.ToByte(DataIn.ToString()[k]);
                        }
                    }
                    else
                    {
                        string[] Error = { "Error Check Data Length" };
                        return Error;
                    }
                }
            }
            return DataOut;
        }

        /// <summary>
        /// Convert CAN message to selected format
        /// </summary>
        /// <param name="DataOut">Received sensor can array</param>
        /// <param name="DataIn">Data to send sensor can array (Here used to check that we are reading the correct index and subindex)</param>
        /// <param name="FeedbackType">U = Unsigned integer, S = Signed integer,  C = String, H = Hex string</param>
        /// <returns></returns>
        static public object CharToData(byte[] DataOut, byte[] DataIn, char FeedbackType)
        {
            object FeedbackData = "Error"; //Default return value *ERROR*...
            // An SDO response echoes the request's index (bytes 1 and 2) and subindex (byte 3). A
            // mismatch means the frame answers another request.
            if (DataOut[1] != DataIn[1] | DataOut[2] != DataIn[2])       //Index check: first part of incoming CAN messages shall be the same as we are reading
            {
                return "Error Wrong index";
            }
            else if (DataOut[3] != DataIn[3])   //Subindex check
            {
                return "Error Wrong subindex";
            }
            else //All OK
            {
                // Bits 2 and 3 of the command byte count the unused data bytes. For 0x4B, (0x4B &
                // 0x0C) >> 2 = 2, so only bytes 4 and 5 hold data. When these bits are 0, all four
                // bytes are decoded.
                switch ((DataOut[0] & 0x0C) >> 2)   //Change output formate depending on data length 
                {
                    case 0x00: //Signed or Unsigned 32 bit
                        if (FeedbackType == 'U')
                        {
                            // Bytes are little-endian: 01 00 00 40 in bytes 4 to 7 gives
                            // 0x40000001. With byte 7 at 0x80 or more the int sum wraps in the
                            // default unchecked context, and the cast still yields the right bit
                            // pattern.
                            FeedbackData = (UInt32)(DataOut[7] * 0x1000000 + DataOut[6] * 0x10000 + DataOut[5] * 0x100 + DataOut[4]);
                        }
                        else if (FeedbackType == 'S')
                        {
                            UInt32 TempData = (UInt32)(DataOut[7] * 0x1000000 + DataOut[6] * 0x10000 + DataOut[5] * 0x100 + DataOut[4]);
                            FeedbackData = (Int32)TempData;
                        }
                        else if (FeedbackType == 'H')
                        {
                            // ToString("X") drops leading zeros, so 0x0004000B becomes "4000B".
                            FeedbackData = ((UInt32)(DataOut[7] * 0x1000000 + DataOut[6] * 0x10000 + DataOut[5] * 0x100 + DataOut[4])).ToString("X");
                        }
                        break;
                    case 0x01: //Signed or Unsigned 24 bit
                        if (FeedbackType == 'U')
                        {
                            FeedbackData = (UInt32)(DataOut[6] * 0x10000 + DataOut[5] * 0x100 + DataOut[4]);
                        }
                        else if (FeedbackType == 'S')
                        {
                            var TempData = (UInt32)(DataOut[6] * 0x10000 + DataOut[5] * 0x100 + DataOut[4]);
                            FeedbackData = (Int32)TempData;
                        }
                        else if (FeedbackType == 'H')
                        {
                            FeedbackData = ((UInt32)(DataOut[6] * 0x10000 + DataOut[5] * 0x100 + DataOut[4])).ToString("X");
                        }
                        break;
                    case 0x02: //Signed or Unsigned 16 bit
                        if (FeedbackType == 'U')
                        {
                            FeedbackData = (UInt16)(DataOut[5] * 0x100 + DataOut[4]);
                        }
                        else if (FeedbackType == 'S')
                        {
                            // 0xFFFE read as 'S' becomes -2.
                            UInt16 TempData = (UInt16)(DataOut[5] * 0x100 + DataOut[4]);
                            FeedbackData = (Int16)TempData;
                        }
                        else if (FeedbackType == 'H')
                        {
                            FeedbackData = ((UInt16)(DataOut[5] * 0x100 + DataOut[4])).ToString("X");
                        }
                        break;
                    case 0x03: //Signed or Unsigned 8 bit
                        if (FeedbackType == 'U')
                        {
                            FeedbackData = DataOut[4];
                        }
                        else if (FeedbackType == 'S')
                        {
                            // 0xFE read as 'S' becomes -2.
                            FeedbackData = (sbyte)DataOut[4];
                        }
                        else if (FeedbackType == 'H')
                        {
                            FeedbackData = DataOut[4].ToString("X");
                        }
                        break;
                }
                return FeedbackData;
            }
        }
        /// <summary>
        /// This function, identifies the product type and software version via SDO
        /// </summary>
        static public void ConvertTypeToText()
        {
            // Registers are read only when no product text is set or it lacks "sensor". "No sensor
            // connected" contains it, so after a missing response they are not read again.
            if (SensorType.ProductType == null || !SensorType.ProductType.Contains("sensor"))
            {
                // 'H' gives uppercase hex text without leading zeros, which is what the
                // comparisons below match. Both 'H' results and error results are strings, so the
                // cast holds.
                SensorType.ProductType = (string)ReadRegister("1018", "02", null, 'H');
                SensorType.SoftwareNumber = (string)ReadRegister("1018", "03", null, 'H');
            }

            if (SensorType.ProductType == "4000001")
            {
                SensorType.ProductType = "Safety Inclination 1-axis 360°";
            }
            else if (SensorType.ProductType == "4000002")
            {
                SensorType.ProductType = "Safety Inclination 2-axis ±90°";
            }
            else if (SensorType.ProductType == "4000003")
            {
                SensorType.ProductType = "Safety Inclination 2-axis ±30°";
            }
            else if (SensorType.ProductType == "4000412")
            {
                SensorType.ProductType = "Safety Acceleration ±2G";
            }
            else if (SensorType.ProductType == "4000414")
            {
                SensorType.ProductType = "Safety Acceleration ±4G";
            }
            else if (SensorType.ProductType == "4000418")
            {
                SensorType.ProductType = "Safety Acceleration ±8G";
            }
            else //Try to decode what sensor...
            {
                if (SensorType.ProductType.Contains("1")) // Safety Inclination 1-axis 360°
                {
                    DialogResult Confirm1 = MessageBox.Show("Is this an Safety Inclination 1-axis 360°?", "Initialization Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                    if (Confirm1 == DialogResult.Yes)
                    {
                        SensorType.ProductType = "Safety Inclination 1-axis 360°";
                    }
                }
                else if (SensorType.ProductType.Contains("2")) //Safety Inclination 2-axis ±90°
                {
                    DialogResult Confirm1 = MessageBox.Show("Is this an Safety Inclination 2-axis ±90°?", "Initialization Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                    if (Confirm1 == DialogResult.Yes)
                    {
                        SensorType.ProductType = "Safety Inclination 2-axis ±90°";
                    }
                }
                else if (SensorType.ProductType.Contains("3")) //Safety Inclination 2-axis ±30°
                {
                    DialogResult Confirm1 = MessageBox.Show("Is this an Safety Inclination 2-axis ±30°?", "Initialization Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                    if (Confirm1 == DialogResult.Yes)
                    {
                        SensorType.ProductType = "Safety Inclination 2-axis ±30°";
                    }
                }
                else if (SensorType.ProductType.Contains("412")) //Safety Acceleration ±2G
                {
                    DialogResult Confirm1 = MessageBox.Show("Is this an Safety Acceleration ±2G?", "Initialization Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                    if (Confirm1 == DialogResult.Yes)
                    {
                        SensorType.ProductType = "Safety Acceleration ±2G";
                    }
                }
                else if (SensorType.ProductType.Contains("414")) //Safety Acceleration ±4G
                {
                    DialogResult Confirm1 = MessageBox.Show("Is this an Safety Acceleration ±4G?", "Initialization Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                    if (Confirm1 == DialogResult.Yes)
                    {
                        SensorType.ProductType = "Safety Acceleration ±4G";
                    }
                }
                else if (SensorType.ProductType.Contains("418")) //Safety Acceleration ±8G
                {
                    DialogResult Confirm1 = MessageBox.Show("Is this an Safety Acceleration ±8G?", "Initialization Error", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                    if (Confirm1 == DialogResult.Yes)
                    {
                        SensorType.ProductType = "Safety Acceleration ±8G";
                    }
                }
                else if (SensorType.ProductType == "Error No response")
                {
                    SensorType.ProductType = "No sensor connected";
                }
            }

            // Text containing "sensor", such as "No sensor connected", keeps SoftwareNumber as it
            // was read.
            if (!SensorType.ProductType.Contains("sensor"))
            {
                //Convert Software version to String, convert it from 4 letters to 8 letters (done when reading via SDO since 0 is removed from the long string) 
                while (SensorType.SoftwareNumber.Length < 8)
                {
                    SensorType.SoftwareNumber = "0" + SensorType.SoftwareNumber;
                }
                string FirstHalf = SensorType.SoftwareNumber.Substring(0, 4);
                string SecondHalf = SensorType.SoftwareNumber.Substring(4, 4);

                //Remove Useless 0's
                while (FirstHalf[0] == '0' & FirstHalf.Length > 1)
                {
                    FirstHalf = FirstHalf.Substring(1);
                }
                while (SecondHalf[0] == '0' & SecondHalf.Length > 1)
                {
                    SecondHalf = SecondHalf.Substring(1);
                }

                //Create substring
                SensorType.SoftwareNumber = "Version " + FirstHalf + "." + SecondHalf;
            }
        }

        static public void CreateNewArray()
        {
            // Only the exact text "Version 4.B" matches here, and other 4.x versions fall through.
            // If no branch matches, SensorRegister keeps its previous content.
            if (SensorType.SoftwareNumber == "Version 4.B" && SensorType.ProductType != "Unknown Product" && !SensorType.ProductType.Contains("Safety")) //Starts from version 4.B
            {
                if (SensorType.ProductType == "Inclination 1-axis 360°") //1-axis 360*
                {
                    // Array.Copy treats both 2-D arrays as flat row-major runs, so the product
                    // rows land right after the base rows. Both tables need 4 columns; the offset
                    // CANBaseArrayV5.Length is rows × 4 and so sits on a row boundary.
                    CANArray.SensorRegister = new string[CANArray.CANBaseArrayV5.GetLength(0) + CANArray.CAN360Array.GetLength(0), 4];
                    Array.Copy(CANArray.CANBaseArrayV5, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length);
                    Array.Copy(CANArray.CAN360Array, 0, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length, CANArray.CAN360Array.Length);
                }
                else if (SensorType.ProductType == "Inclination 2-axis ±90°") //2-axis +-90*
                {
                    CANArray.SensorRegister = new string[CANArray.CANBaseArrayV5.GetLength(0) + CANArray.CAN90Array.GetLength(0), 4];
                    Array.Copy(CANArray.CANBaseArrayV5, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length);
                    Array.Copy(CANArray.CAN90Array, 0, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length, CANArray.CAN90Array.Length);
                }
                else if (SensorType.ProductType == "Inclination 2-axis ±30°") //2-axis +-30*
                {
                    // The ±30° product uses the same extra table as ±90°.
                    CANArray.SensorRegister = new string[CANArray.CANBaseArrayV5.GetLength(0) + CANArray.CAN90Array.GetLength(0), 4];
                    Array.Copy(CANArray.CANBaseArrayV5, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length);
                    Array.Copy(CANArray.CAN90Array, 0, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length, CANArray.CAN90Array.Length);
                }
            }
            else if (SensorType.SoftwareNumber.Contains("Version 5.") && SensorType.ProductType != "Unknown Product" && !SensorType.ProductType.Contains("Safety")) //Newest software
            {
                if (SensorType.ProductType == "Inclination 1-axis 360°") //1-axis 360*
                {
                    CANArray.SensorRegister = new string[CANArray.CANBaseArrayV5.GetLength(0) + CANArray.CAN360Array.GetLength(0), 4];
                    Array.Copy(CANArray.CANBaseArrayV5, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length);
                    Array.Copy(CANArray.CAN360Array, 0, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length, CANArray.CAN360Array.Length);
                }
                else if (SensorType.ProductType == "Inclination 2-axis ±90°") //2-axis +-90*
                {
                    CANArray.SensorRegister = new string[CANArray.CANBaseArrayV5.GetLength(0) + CANArray.CAN90Array.GetLength(0), 4];
                    Array.Copy(CANArray.CANBaseArrayV5, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length);
                    Array.Copy(CANArray.CAN90Array, 0, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length, CANArray.CAN90Array.Length);
                }
                else if (SensorType.ProductType == "Inclination 2-axis ±30°") //2-axis +-30*
                {
                    CANArray.SensorRegister = new string[CANArray.CANBaseArrayV5.GetLength(0) + CANArray.CAN90Array.GetLength(0), 4];
                    Array.Copy(CANArray.CANBaseArrayV5, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length);
                    Array.Copy(CANArray.CAN90Array, 0, CANArray.SensorRegister, CANArray.CANBaseArrayV5.Length, CANArray.CAN90Array.Length);
                }
            }
            else if (SensorType.ProductType.Contains("Safety"))
            {
                CANArray.SensorRegister = new string[CANArray.CANBaseArraySafety.GetLength(0), 4];
                Array.Copy(CANArray.CANBaseArraySafety, CANArray.SensorRegister, CANArray.CANBaseArraySafety.Length);
            }
            else if (SensorType.ProductType.Contains("sensor"))
            {
                // Texts containing "sensor", such as "No sensor connected", get the safety base
                // table too.
                CANArray.SensorRegister = new string[CANArray.CANBaseArraySafety.GetLength(0), 4];
                Array.Copy(CANArray.CANBaseArraySafety, CANArray.SensorRegister, CANArray.CANBaseArraySafety.Length);
            }
        }

        /// <summary>
        /// Read important registers with slow update rates
        /// </summary>
        static public void UpdateArrayTask()
        {
            for (int RegisterNumber = 0; RegisterNumber < CANArray.SensorRegister.GetLength(0); RegisterNumber++)
            {
                // Row columns are 0 index, 1 subindex, 2 value text and 3 type text. The second
                // character of the type text is the FeedbackType.
                if (CANArray.SensorRegister[RegisterNumber, 0] != "6401") //Skip measurement since this is getting updated in pdo thread 
                {
                    CANArray.SensorRegister[RegisterNumber, 2] = ReadRegister(CANArray.SensorRegister[RegisterNumber, 0], CANArray.SensorRegister[RegisterNumber, 1], null, CANArray.SensorRegister[RegisterNumber, 3][1]).ToString();// Read all register

                    // The pass stops at the first failure and stores "0" for that register. Later
                    // rows keep their old values.
                    if (CANArray.SensorRegister[RegisterNumber, 2].Contains("Error"))
                    {
                        MessageBox.Show(CANArray.SensorRegister[RegisterNumber, 2]);
                        CANArray.SensorRegister[RegisterNumber, 2] = "0";
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Read/Write all sensor registers and write back if changed
        /// </summary>
        static public void UpdateSensorTask()
        {
            //This function is a "work around". If the user changes the node ID the preset value should change.
            //Be able to write back old presetvalue, the new node ID is better set before reading presetvalue...
            NetworkManagement(NMTCommand.PreOperational); //Need to be stopped to change node ID
            // This must be set by the 1301/01 row before the 1301/06 row is handled. If the table
            // lists them the other way round, "0" is written back as the node ID.
            string OldNodeNR = "0";
            for (int RegisterNumber = 0; RegisterNumber < CANArray.SensorRegister.GetLength(0); RegisterNumber++)
            {
                switch (CANArray.SensorRegister[RegisterNumber, 0])
                {
                    case "1018":    // Skip register 1018. Reading in other routine
                    case "1302":    // Skip preset active. Reading in other routine
                    case "1303":    // Skip preset lower. Reading in other routine
                    case "1304":    // Skip preset upper. Reading in other routine
                    case "1382":    // Skip preset active by Decimal number. Reading in other routine
                    case "1383":    // Skip preset lower by Decimal number. Reading in other routine
                    case "1384":    // Skip preset upper by Decimal number. Reading in other routine
                    case "13FE":    // Skip write preset Reading in other routine
                    case "63FE":    // Skip read preset Reading in other routine
                        {
                        }
                        break;

                    case "1301":    // Save old node ID before changing it
                        {
                            if (CANArray.SensorRegister[RegisterNumber, 1] == "01") //Node ID == 1
                            {
                                OldNodeNR = CANArray.SensorRegister[RegisterNumber, 2];
                                // Writing "0" sends four zero bytes, as DataToChar handles "0".
                                CANArray.SensorRegister[RegisterNumber, 2] = ReadRegister(CANArray.SensorRegister[RegisterNumber, 0], "01", "0", CANArray.SensorRegister[RegisterNumber, 3][1]).ToString();   //First put node ID to zero
                            }
                            else if (CANArray.SensorRegister[RegisterNumber, 1] == "06") //Reading nodeID is protected if no change has been done so try to put back the original ID...
                            {
                                CANArray.SensorRegister[RegisterNumber, 2] = ReadRegister(CANArray.SensorRegister[RegisterNumber, 0], CANArray.SensorRegister[RegisterNumber, 1], CANArray.SensorRegister[RegisterNumber, 2], CANArray.SensorRegister[RegisterNumber, 3][1]).ToString();   //Set Nodenr
                                CANArray.SensorRegister[RegisterNumber, 2] = ReadRegister(CANArray.SensorRegister[RegisterNumber, 0], "01", OldNodeNR, 'U').ToString();     //Write back the old node ID
                            }
                            else
                            {
                                CANArray.SensorRegister[RegisterNumber, 2] = ReadRegister(CANArray.SensorRegister[RegisterNumber, 0], CANArray.SensorRegister[RegisterNumber, 1], CANArray.SensorRegister[RegisterNumber, 2], CANArray.SensorRegister[RegisterNumber, 3][1]).ToString();   //Set Nodenr
                            }
                        }
                        break;

                    case  "6200":    //Old method setting preset value
                    case  "63FF":    //Old method reading preset value
                        //Check if any of the preset settings is available...
                        {
                            if (PresetValueSupported)
                            {
                                // Written only while PresetValueSupported is set. Otherwise the
                                // table value is left as it is.
                                CANArray.SensorRegister[RegisterNumber, 2] = ReadRegister(CANArray.SensorRegister[RegisterNumber, 0], CANArray.SensorRegister[RegisterNumber, 1], CANArray.SensorRegister[RegisterNumber, 2], CANArray.SensorRegister[RegisterNumber, 3][1]).ToString();   //Set Nodenr
                            }
                        }
                        break;

                    default:
                        {
                            CANArray.SensorRegister[RegisterNumber, 2] = ReadRegister(CANArray.SensorRegister[RegisterNumber, 0], CANArray.SensorRegister[RegisterNumber, 1], CANArray.SensorRegister[RegisterNumber, 2], CANArray.SensorRegister[RegisterNumber, 3][1]).ToString();
                        }
                        break;
                }
                // The first failed register ends the pass, so later registers are neither written
                // nor read back.
                if (CANArray.SensorRegister[RegisterNumber, 2].Contains("Error"))
                {
                    MessageBox.Show(CANArray.SensorRegister[RegisterNumber, 2]);
                    CANArray.SensorRegister[RegisterNumber, 2] = "0";
                    break;
                }
            }

            if (PresetValueSupported)
            {
                // The three preset steps run in this order, with a 10 ms pause after the first.
                // They still run when the loop above stopped on an error.
                ReadRegister("63FE", "00", "A5", 'H');    //Flush the new preset value
                Thread.Sleep(10);
                ReadRegister("63FE", "00", null, 'H');    //Flush the new preset value
                ReadRegister("13FE", "00", "A5", 'H');          //End writing preset by removing the A5
            }
        }

        /// <summary>
        /// Exit function: Delete PCAN handle
        /// </summary>
        static public void Exit()
        {
            PCANBasic.Uninitialize(CANSettings.Default.PCANInterface);
        }

        /// <summary>
        /// Operation modes:
        /// 0x01 - Start node
        /// 0x02 - Stop node
        /// 0x80 - Enter pre-operational
        /// 0x81 - Reset node
        /// The command is sent to all nodes.
        /// </summary>
        /// <param name="GoStatus"></param>
        static public void NetworkManagement(NMTCommand GoStatus)
        {
            TPCANStatus stsResult;
            TPCANMsg NMT = new TPCANMsg();
            NMT.DATA = new byte[8];

            // COB-ID 0 carries the CANopen NMT command, and node byte 0 in DATA[1] addresses every
            // node.
            NMT.ID = 0x0000;
            NMT.LEN = 0x08;
            NMT.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
            NMT.DATA[0] = (byte)GoStatus;
            NMT.DATA[1] = 0;

            // A failed send is only shown, and callers continue as if it was sent.
            stsResult = PCANBasic.Write(CANSettings.Default.PCANInterface, ref NMT);
            if (stsResult != TPCANStatus.PCAN_ERROR_OK)
            {
                MessageBox.Show("NMT Message Error: " + stsResult.ToString());
            }
        }

        /// <summary>
        /// Use zero function
        /// </summary>
        /// <param name="Axis">Which axis to zero</param>
        /// <returns></returns>
        static public bool Zero(int Axis)
        {
            // Callers pass a zero-based axis, and axis 0 is written as 1.
            Axis++;
            string Response = (string)ReadRegister("300F", "00", (byte)Axis, 'H');

            // A missing response is shown, and polling still follows.
            if (Response == "Error No response")
            {
                MessageBox.Show("Zero failed " + Response);
            }
            Response = "";
            // Returns false on success and true on failure or timeout. Each of the up to 1000
            // polls costs a 1 ms sleep plus the SDO round trip.
            for (int WaitLoop = 0; WaitLoop < 1000; WaitLoop++) //Sometimes zero takes a long time (While testing 2,2 sec wait) 1Hz = 2000 loops @ Sleep 2
            {
                Response = (string)ReadRegister("300F", "00", null, 'H');
                if (Response == "0")
                {
                    //Success
                    return false;
                }
                // Only FF, FE and FD end polling as failures. Any other nonzero reply keeps
                // polling.
                if (Response == "FF" || Response == "FE" || Response == "FD")
                {
                    MessageBox.Show("Zero failed\nCode:" + Response);
                    return true;
                }
                Thread.Sleep(1);
            }
            // The extra ZeroSleep wait happens only on timeout.
            Thread.Sleep(CANSettings.Default.ZeroSleep);
            return true;
        }
        #endregion Conversion

        #region PDO
        /// <summary>
        /// Use to get value(s) from TPDO1, contains a thread lock and would not like if lock is done at two levels
        ///No more thread lock. Lost to many updates...
        /// </summary>
        /// <param name="TPDO">Use TPDO1 or TPDO2</param>
        /// <param name="SignedNumber">Convert the raw data to negative/positive number</param>
        /// <param name="lessThanMiddle">First axis less than middle point in 360* scale</param>
        /// <returns></returns>
        static public double[] GetMeasurement(string TPDO, bool SignedNumber, bool lessThanMiddle)
        {
            int TPDOTimeout;
            int LoopCounter = 0;
            double[,] TempArray = new double[CANSettings.Default.AverageSamples, 2];   //Both axis
            TPCANDATA TempMessage = new TPCANDATA();
            TempMessage.CANMsg = new TPCANMsg();
            TempMessage.CANMsg.DATA = new byte[8];
            bool gotMessage = false;

            if (TPDO == "TPDO1")
            {
                // Emptying the queue first means only frames received after the call are averaged.
                TPDO1Queue.Clear();

                // A table value of "100" gives a wait of 1000 ms per frame.
                TPDOTimeout = (int)(Convert.ToDouble(CANArray.ReadRegister(CANArray.SensorRegister, "1800", "05")) * 10);
            }
            else
            {
                TPDO2Queue.Clear();

                TPDOTimeout = (int)(Convert.ToDouble(CANArray.ReadRegister(CANArray.SensorRegister, "1801", "05")) * 10);
            }

            while (true)
            {
                gotMessage = false;
                //Look for TPDO (But not all of them)
                if (TPDO == "TPDO1")
                {
                    lock (TPDO1QueueLock)
                    {
                        if (TPDO1Queue.Count == 0)
                        {
                            // The wait ends early when the read thread calls PulseAll.
                            System.Threading.Monitor.Wait(TPDO1QueueLock, TPDOTimeout);
                        }
                        if (TPDO1Queue.Count != 0)
                        {
                            TempMessage = (TPCANDATA)TPDO1Queue.Dequeue();
                            gotMessage = true;
                        }
                    }
                }
                else
                {
                    lock (TPDO2QueueLock)
                    {
                        if (TPDO2Queue.Count == 0)
                        {
                            System.Threading.Monitor.Wait(TPDO2QueueLock, TPDOTimeout);
                        }
                        if (TPDO2Queue.Count != 0)
                        {
                            TempMessage = (TPCANDATA)TPDO2Queue.Dequeue();
                            gotMessage = true;
                        }
                    }
                }
                if (gotMessage)
                {
                    LoopCounter++;
                    // The first SampleNumberStable - 1 frames are dropped. With SampleNumberStable
                    // 5 and AverageSamples 10, frames 1 to 4 are dropped, frames 5 to 14 fill rows
                    // 0 to 9, and the average is returned at frame 14.
                    if (LoopCounter >= CANSettings.Default.SampleNumberStable) //Some samplenumbers handled
                    {
                        //Convert two bytes to a number
                        //Handle signed or unsigned numbers
                        if (SignedNumber)
                        {
                            //Axis 1
                            if (TempMessage.CANMsg.DATA[1] < 0x80) //Lower than 8000 == Positive Number
                            {
                                TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 0] = (TempMessage.CANMsg.DATA[1] * 0x100) + TempMessage.CANMsg.DATA[0]; //Number
                            }
                            else
                            {
                                // Little-endian 16-bit two's complement: bytes 38 FF give 0xFF38 =
                                // 65336, and -(65536 - 65336) = -200.
                                TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 0] = -(0x10000 - ((TempMessage.CANMsg.DATA[1] * 0x100) + TempMessage.CANMsg.DATA[0]));
                            }
                            //Axis 2
                            if (TempMessage.CANMsg.DATA[3] < 0x80) //Lower than 8000 == Positive Number
                            {
                                TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 1] = (TempMessage.CANMsg.DATA[3] * 0x100) + TempMessage.CANMsg.DATA[2]; //Number
                            }
                            else
                            {
                                TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 1] = -(0x10000 - ((TempMessage.CANMsg.DATA[3] * 0x100) + TempMessage.CANMsg.DATA[2]));
                            }
                        }
                        else
                        {
                            // Unsigned, the same bytes read as 65336.
                            TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 0] = (TempMessage.CANMsg.DATA[1] * 0x100) + TempMessage.CANMsg.DATA[0]; //Number 
                            TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 1] = (TempMessage.CANMsg.DATA[3] * 0x100) + TempMessage.CANMsg.DATA[2]; //Number 
                        }

                        //Check if one of the sensors has passed 0* 
                        TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 0] = CheckTippingPoint(SignedNumber, lessThanMiddle, TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 0], TPDO);
                        TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 1] = CheckTippingPoint(SignedNumber, lessThanMiddle, TempArray[LoopCounter - CANSettings.Default.SampleNumberStable, 1], TPDO);

                        if (LoopCounter >= CANSettings.Default.SampleNumberStable + CANSettings.Default.AverageSamples - 1)  //Got enough values, now do average and send back result   //We don't use first measurements after zero/too make sure there is a stable measurement
                        {
                            //Average result
                            double[] ResponseValue = new double[2];
                            for (int x = 0; x < TempArray.GetLength(0); x++)
                            {
                                ResponseValue[0] += TempArray[x, 0];
                                ResponseValue[1] += TempArray[x, 1];
                            }
                            ResponseValue[0] = ResponseValue[0] / (CANSettings.Default.AverageSamples);
                            ResponseValue[1] = ResponseValue[1] / (CANSettings.Default.AverageSamples);
                            return ResponseValue;
                        }
                    } 
                }
                else
                {
                    // One wait without a frame ends the call with zeros, and frames already
                    // collected are discarded.
                    MessageBox.Show("Error: TPDO1 timeout");
                    return new double[2] { 0, 0 };
                }
            }
        }

        /// <summary>
        /// Function that converts number from 360* scale to 2*180* scale
        /// example: 350* becomes -10*
        /// </summary>
        /// <param name="SignedNumber">Axis is in signed format</param>
        /// <param name="lessThanMiddle">Axis is less that 18000 (Current version of code)</param>
        /// <param name="Data">Data to be converted</param>
        /// <param name="TPDO">If axis with TPDO1 we are checking for tipping point</param>
        /// <returns></returns>
        static public double CheckTippingPoint(bool SignedNumber, bool lessThanMiddle, double Data, string TPDO)
        {
            //This is only for 360 degree sensor...

            if (TPDO == "TPDO1")
            {
                // Only TPDO1 values of a product whose text contains "360" are shifted. Everything
                // else is returned unchanged.
                if (SensorType.ProductType.Contains("360"))
                {
                    if (SignedNumber)
                    {
                        // 36000 is one full turn here. In signed mode with lessThanMiddle, 9500
                        // becomes -26500; without it, -9500 becomes 26500.
                        if (lessThanMiddle & Data > 9000) //0-17900
                        {
                            Data -= 36000;
                        }
                        else if (!lessThanMiddle & Data < -9000) //18000-36000
                        {
                            Data += 36000;
                        }
                    }
                    else
                    {
                        // In unsigned mode with lessThanMiddle, 35000 becomes -1000; without it,
                        // 5000 becomes 41000.
                        if (lessThanMiddle & Data > 27000) //0-17900
                        {
                            Data -= 36000;
                        }
                        else if (!lessThanMiddle & Data < 9000) //18000-36000
                        {
                            Data += 36000;
                        }
                    }
                }
            }
            return Data;
        }
        #endregion PDO

        #region Safety

        /// <summary>
        /// Write a deviation point to the sensor EEPROM.
        /// Register 300B subindex 0
        /// Byte 4 = Point number, Byte 5-6 = Negated deviation (signed 16 bit)
        /// </summary>
        /// <param name="PointNumber">Number of the point to write</param>
        /// <param name="Deviation">Raw deviation value</param>
        static public void WriteEEPROM(int PointNumber, double Deviation)
        {
            // Convert.ToInt16 rounds to the nearest integer, ties to even. It throws
            // OverflowException outside -32768 to 32767.
            Int16 IntDeviation = Convert.ToInt16(Deviation);
            // Negating -32768 wraps back to -32768 in the default unchecked context.
            IntDeviation *= -1;
            // PointNumber must be 0 to 255 or Convert.ToByte throws.
            byte BytePointNumber = Convert.ToByte(PointNumber);

            object FeedbackData = "Error"; //Default value...
            TPCANDATA OutputMessage = new TPCANDATA();

            lock (ReadLock)
            {
                OutputMessage.CANMsg = new TPCANMsg();
                OutputMessage.CANMsg.DATA = new Byte[8];
                OutputMessage.CANMsg.ID = SensorType.CANID + 0x0600u;
                OutputMessage.CANMsg.LEN = 8;
                OutputMessage.CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
                //-- Expedited write
                OutputMessage.CANMsg.DATA[0] = 0x23;

                //-- 3 data bytes, register 300B subindex 0
                OutputMessage.CANMsg.DATA[0] |= 0x04;
                // 0x23 | 0x04 = 0x27 leaves one byte unused, so bytes 4 to 6 carry data. Index
                // 300B goes low byte first.
                OutputMessage.CANMsg.DATA[1] = 0x0B;
                OutputMessage.CANMsg.DATA[2] = 0x30;
                OutputMessage.CANMsg.DATA[3] = 0x00;

                // Write EEPROM Data
                OutputMessage.CANMsg.DATA[4] = BytePointNumber;
                // A deviation of 5 is sent as -5 = 0xFFFB: byte 5 = 0xFB and byte 6 = 0xFF.
                OutputMessage.CANMsg.DATA[5] = Convert.ToByte((IntDeviation & 0xFF));
                OutputMessage.CANMsg.DATA[6] = Convert.ToByte((IntDeviation & 0xFF00) >> 8);
                OutputMessage.CANMsg.DATA[7] = 0; //If it is a 32 bit, just send up to the 16-bit and set the rest to 0

                lock (SDOQueueLock)
                {
                    SDOQueue.Enqueue(OutputMessage);
                    System.Threading.Monitor.PulseAll(SDOQueueLock);
                }

                WriteMessageQueue.Clear();

                TPCANStatus stsResult = PCANBasic.Write(CANSettings.Default.PCANInterface, ref OutputMessage.CANMsg);
                if (stsResult != TPCANStatus.PCAN_ERROR_OK)
                {

                    MessageBox.Show(stsResult.ToString());
                    return;
                }

                TPCANDATA TempMessage = new TPCANDATA();
                TempMessage.CANMsg = new TPCANMsg();
                TempMessage.CANMsg.DATA = new byte[8];

                bool gotMessage = false;

                for (int WaitCounter = 0; WaitCounter < 10; WaitCounter++)
                {
                    gotMessage = false;
                    lock (WriteMessageQueueLock)
                    {
                        if (WriteMessageQueue.Count == 0)
                        {
                            System.Threading.Monitor.Wait(WriteMessageQueueLock, CANSettings.Default.ReadWaitTime);
                        }
                        if (WriteMessageQueue.Count != 0)
                        {
                            TempMessage = (TPCANDATA)WriteMessageQueue.Dequeue();
                            gotMessage = true;
                        }
                    }

                    if (gotMessage)
                    {
                        if (TempMessage.CANMsg.ID >= 0x580 & TempMessage.CANMsg.ID < 0x600)
                        {
                            // 'H' is used here only for the index and subindex check; the decoded
                            // value is not used.
                            FeedbackData = CharToData(TempMessage.CANMsg.DATA, OutputMessage.CANMsg.DATA, 'H');
                            if (FeedbackData.ToString().Contains("Error")) //Something went wrong
                            {
                                MessageBox.Show("Error: " + FeedbackData.ToString());
                                return;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                }
                // Errors are only shown, and the method returns nothing, so callers cannot tell
                // that a write failed.
                MessageBox.Show("Error No response");
            }
        }
        #endregion Safety
    }
}
