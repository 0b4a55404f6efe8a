/*
 * Runs the library against one sensor on a 250K bus. It finds a node, prints its identity and
 * every register, starts the node, reads TPDO1, zeroes, and reads again before Exit. The shared
 * static CANCommunication.SensorType carries state between calls, so each step relies on what
 * earlier steps left there.
 */
using System;
using Peak.Can.Basic;

namespace CANLibrary.Example
{
    /// <summary>
    /// Uses the library as a host program would: find and identify the sensor, read its registers, measure and zero
    /// </summary>
    static class Program
    {
        static void Main()
        {
            CANCommunication.SensorType.BaudrateType = TPCANBaudrate.PCAN_BAUD_250K;
            CANCommunication.Initialize();
            CANCommunication.GetIDNodes();
            if (CANCommunication.SensorType.CANID == 255) //No sensor found or picked
            {
                return;
            }
            CANCommunication.ConvertTypeToText();
            Console.WriteLine("Product: " + CANCommunication.SensorType.ProductType);
            Console.WriteLine("Version: " + CANCommunication.SensorType.SoftwareNumber);

            CANCommunication.CreateNewArray();
            CANCommunication.UpdateArrayTask();
            for (int Register = 0; Register < CANArray.SensorRegister.GetLength(0); Register++)
            {
                // Each row prints column 0 and column 1 joined by a dot, then columns 2 and 3.
                Console.WriteLine(CANArray.SensorRegister[Register, 0] + "." + CANArray.SensorRegister[Register, 1] + " = " + CANArray.SensorRegister[Register, 2] + "  " + CANArray.SensorRegister[Register, 3]);
            }

            //As for a non-safety sensor
            CANCommunication.SensorType.ProductType = "Inclination 1-axis 360°";
            // CreateNewArray runs again after both strings change, so the array is rebuilt for the
            // new values before UpdateArrayTask and the measurement.
            CANCommunication.SensorType.SoftwareNumber = "Version 5.3";
            CANCommunication.CreateNewArray();
            CANCommunication.UpdateArrayTask();
            CANCommunication.NetworkManagement(NMTCommand.StartNode);
            double[] Axes = CANCommunication.GetMeasurement("TPDO1", false, true);
            Console.WriteLine("Axis 1: " + Axes[0] + "  Axis 2: " + Axes[1]);

            CANCommunication.Zero(0);
            // The TPDO1 read is repeated so the printed values come after Zero(0).
            Axes = CANCommunication.GetMeasurement("TPDO1", false, true);
            Console.WriteLine("After zero, axis 1: " + Axes[0] + "  Axis 2: " + Axes[1]);
            CANCommunication.Exit();
        }
    }
}
