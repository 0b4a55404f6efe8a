using Peak.Can.Basic;

namespace CANLibrary
{
    /// <summary>
    /// The sensor in use: node ID, CAN baudrate, product type and software version
    /// </summary>
    public struct SensorTypeFormat
    {
        public byte CANID;
        public TPCANBaudrate BaudrateType;
        public string ProductType;
        public string SoftwareNumber;
    }

    /// <summary>
    /// A received CAN message with its time stamp, as stored in the TPDO, SDO and Write queues
    /// </summary>
    public struct TPCANDATA
    {
        public TPCANMsg CANMsg;
        public TPCANTimestamp CANTimeStamp;
    }

    /// <summary>
    /// NMT commands, sent in byte 0 of the NMT message
    /// </summary>
    public enum NMTCommand : byte
    {
        StartNode = 0x01,
        StopNode = 0x02,
        PreOperational = 0x80,
        ResetNode = 0x81
    }
}
