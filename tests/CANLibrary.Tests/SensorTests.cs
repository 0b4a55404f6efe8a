using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CANLibrary;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace CANLibrary.Tests
{
    /// <summary>
    /// Opens the channel once for the run and finds the one sensor node (1) on the stand-in bus
    /// </summary>
    public class BusFixture
    {
        /// <summary>
        /// IClassFixture builds this once before the first SensorTests test, so every test finds
        /// the channel open and CANID set.
        /// </summary>
        public BusFixture()
        {
            CANCommunication.Initialize();
            CANCommunication.GetIDNodes();
        }
    }

    /// <summary>
    /// Runs the tests in the order they are written: Exit comes last
    /// </summary>
    public class InWrittenOrder : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // A method's metadata token follows its place of declaration in the type, so sorting
            // by it gives source order.
            return testCases.OrderBy(TestCase => ((IReflectionMethodInfo)TestCase.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }

    [TestCaseOrderer("CANLibrary.Tests.InWrittenOrder", "CANLibrary.Tests")]
    public class SensorTests : IClassFixture<BusFixture>
    {
        static uint[] IDs(Queue Messages, object MessagesLock)
        {
            // The queues are filled by another thread under these locks, so the IDs are copied out
            // under the same lock.
            lock (MessagesLock)
            {
                return Messages.Cast<TPCANDATA>().Select(Message => Message.CANMsg.ID).ToArray();
            }
        }

        /// <summary>
        /// Runs the call on this thread, closes each message box it shows and counts them
        /// </summary>
        static int MessageBoxes(Action Call)
        {
            HashSet<Form> Shown = new HashSet<Form>();
            EventHandler CloseBoxes = (sender, e) =>
            {
                // A shown MessageBox runs its own message loop on this thread, so Idle fires while
                // it is open; matching the internal form type by name finds it, and the set counts
                // each box once even though Idle fires many times.
                foreach (Form Box in Application.OpenForms.Cast<Form>().Where(Form => Form.GetType().Name == "MessageBoxForm").ToList())
                {
                    Shown.Add(Box);
                    Box.Close();
                }
            };
            Application.Idle += CloseBoxes;
            try
            {
                Call();
            }
            finally
            {
                Application.Idle -= CloseBoxes;
            }
            return Shown.Count;
        }

        /// <summary>
        /// The table is chosen from ProductType and SoftwareNumber, then filled from the node.
        /// </summary>
        static void UseTable(string ProductType)
        {
            CANCommunication.SensorType.ProductType = ProductType;
            CANCommunication.SensorType.SoftwareNumber = "Version 5.3";
            CANCommunication.CreateNewArray();
            CANCommunication.UpdateArrayTask();
        }

        [Fact]
        public void InitializeSortsReceivedFramesIntoTheirQueues()
        {
            Assert.True(CANCommunication.InitComplete);
            // The reset makes the node send bootup 0x701; starting it and waiting 100 ms lets
            // TPDO1 and TPDO2, each every 10 ms, arrive as 0x181 and 0x281 before PreOperational
            // stops them.
            CANCommunication.NetworkManagement(NMTCommand.ResetNode);
            CANCommunication.NetworkManagement(NMTCommand.StartNode);
            Thread.Sleep(100);
            CANCommunication.NetworkManagement(NMTCommand.PreOperational);

            // The bootup frame is expected in both the SDO queue and the write queue.
            Assert.Contains(0x701u, IDs(CANCommunication.SDOQueue, CANCommunication.SDOQueueLock));
            Assert.Contains(0x701u, IDs(CANCommunication.WriteMessageQueue, CANCommunication.WriteMessageQueueLock));
            Assert.All(IDs(CANCommunication.TPDO1Queue, CANCommunication.TPDO1QueueLock), ID => Assert.Equal(0x181u, ID));
            Assert.All(IDs(CANCommunication.TPDO2Queue, CANCommunication.TPDO2QueueLock), ID => Assert.Equal(0x281u, ID));
            Assert.NotEmpty(IDs(CANCommunication.TPDO1Queue, CANCommunication.TPDO1QueueLock));
            Assert.NotEmpty(IDs(CANCommunication.TPDO2Queue, CANCommunication.TPDO2QueueLock));
        }

        [Fact]
        public void GetIDNodesTakesTheOneSensorAsCANID()
        {
            // With PCAN_STANDIN_NODES unset only node 1 answers the reset, so no dialog opens.
            CANCommunication.GetIDNodes();
            Assert.Equal(1, CANCommunication.SensorType.CANID);
        }

        [Fact]
        public void GetIDNodesAsksWhichOfSeveralSensors()
        {
            EventHandler PickSecond = (sender, e) =>
            {
                foreach (SelectNode Dialog in Application.OpenForms.OfType<SelectNode>().ToList())
                {
                    ((ListBox)Dialog.Controls.Find("NodeList", true)[0]).SelectedIndex = 1;
                    ((Button)Dialog.Controls.Find("OKButton", true)[0]).PerformClick();
                }
            };
            // Two nodes boot, so GetIDNodes opens SelectNode; the nodes are sorted and boot in
            // ascending order, so index 1 is "2" and the OK click stores Convert.ToByte("2") in
            // CANID.
            Environment.SetEnvironmentVariable("PCAN_STANDIN_NODES", "1,2");
            Application.Idle += PickSecond;
            try
            {
                CANCommunication.GetIDNodes();
                Assert.Equal(2, CANCommunication.SensorType.CANID);
            }
            finally
            {
                Application.Idle -= PickSecond;
                // Clearing the variable and searching again drops node 2 and sets CANID back to 1
                // for the tests after this one.
                Environment.SetEnvironmentVariable("PCAN_STANDIN_NODES", null);
                CANCommunication.GetIDNodes();
            }
        }

        [Fact]
        public void ReadRegisterWritesAndReadsBackByTheTableType()
        {
            UseTable("Inclination 1-axis 360°");
            // Passing a value writes it; passing null reads it, and the result comes back typed by
            // the table, short for 6401.03 and sbyte for 300A.00.
            CANCommunication.ReadRegister("6401", "03", -1234, 'S');
            CANCommunication.ReadRegister("300A", "00", -5, 'S');

            Assert.Equal((short)-1234, CANCommunication.ReadRegister("6401", "03", null, 'S'));
            Assert.Equal((sbyte)-5, CANCommunication.ReadRegister("300A", "00", null, 'S'));
            Assert.Equal("Error Check Hex value", CANCommunication.ReadRegister("1800", "01", "12G4", 'H'));
        }

        [Fact]
        public void ConvertTypeToTextNamesProductAndVersion()
        {
            CANCommunication.SensorType.ProductType = null;
            CANCommunication.ConvertTypeToText();
            Assert.Equal("Safety Inclination 1-axis 360°", CANCommunication.SensorType.ProductType);
            Assert.Equal("Version 5.3", CANCommunication.SensorType.SoftwareNumber);
        }

        [Fact]
        public void CreateNewArrayPicksTheTableOfTheProduct()
        {
            CANCommunication.SensorType.ProductType = "Safety Inclination 1-axis 360°";
            CANCommunication.SensorType.SoftwareNumber = "Version 5.3";
            CANCommunication.CreateNewArray();
            Assert.Equal(CANArray.CANBaseArraySafety, CANArray.SensorRegister);

            CANCommunication.SensorType.ProductType = "Inclination 1-axis 360°";
            CANCommunication.CreateNewArray();
            // A non-safety product gets the V5 base table followed by the 360 table, so 1800.05
            // comes from the first and 6401.01 from the second.
            Assert.Equal(CANArray.CANBaseArrayV5.GetLength(0) + CANArray.CAN360Array.GetLength(0), CANArray.SensorRegister.GetLength(0));
            Assert.Equal("U16", CANArray.SensorRegister.GetTypeAndLength("1800", "05"));
            Assert.Equal("U16", CANArray.SensorRegister.GetTypeAndLength("6401", "01"));
        }

        [Fact]
        public void UpdateArrayTaskReadsAllButMeasurements()
        {
            UseTable("Inclination 1-axis 360°");
            Assert.Equal("4000001", CANArray.SensorRegister.ReadRegister("1018", "02"));
            Assert.Equal("10", CANArray.SensorRegister.ReadRegister("1800", "05"));
            // Measurement register 6401.01 stays empty after the update.
            Assert.Equal("", CANArray.SensorRegister.ReadRegister("6401", "01"));
        }

        [Fact]
        public void UpdateSensorTaskWritesTheTableBack()
        {
            UseTable("Safety Inclination 1-axis 360°");
            CANArray.SensorRegister.WriteRegister("1301", "01", "1");
            CANArray.SensorRegister.WriteRegister("1301", "02", "120");
            // The table values go to the node, and reading the node back shows them.
            CANCommunication.UpdateSensorTask();

            Assert.Equal((byte)1, CANCommunication.ReadRegister("1301", "01", null, 'U'));
            Assert.Equal((ushort)120, CANCommunication.ReadRegister("1301", "02", null, 'U'));
            Assert.Equal("A5", CANCommunication.ReadRegister("13FE", "00", null, 'H'));
        }

        [Fact]
        public void NetworkManagementStartsAndStopsTheNodes()
        {
            CANCommunication.NetworkManagement(NMTCommand.StartNode);
            Thread.Sleep(50);
            Assert.NotEmpty(IDs(CANCommunication.TPDO1Queue, CANCommunication.TPDO1QueueLock));

            CANCommunication.NetworkManagement(NMTCommand.StopNode);
            // The wait lets frames already on their way land before the clear, so the second wait
            // can only catch frames sent after the stop.
            Thread.Sleep(20);
            CANCommunication.TPDO1Queue.Clear();
            Thread.Sleep(50);
            Assert.Empty(IDs(CANCommunication.TPDO1Queue, CANCommunication.TPDO1QueueLock));
            // A stopped node ignores SDO, so reading times out.
            Assert.Equal("Error No response", CANCommunication.ReadRegister("1018", "02", null, 'H'));
            // Back to pre-operational so later tests can read and write registers.
            CANCommunication.NetworkManagement(NMTCommand.PreOperational);
        }

        [Fact]
        public void ZeroClearsTheAxisAndReportsDone()
        {
            UseTable("Inclination 1-axis 360°");
            CANCommunication.ReadRegister("6401", "01", 12345, 'U');
            CANCommunication.ReadRegister("6401", "02", 500, 'U');

            // Zero(0) acts on axis 6401.01, leaves 6401.02 alone, and returns false when the node
            // reports done.
            Assert.False(CANCommunication.Zero(0));
            Assert.Equal((ushort)0, CANCommunication.ReadRegister("6401", "01", null, 'U'));
            Assert.Equal((ushort)500, CANCommunication.ReadRegister("6401", "02", null, 'U'));

            //Beyond its range limit the sensor answers a failure code: one message box and failed
            CANCommunication.ReadRegister("3012", "00", 100, 'U');
            // With limit 3012.00 at 100, 12345 is beyond it, so the node answers FF and keeps the
            // value.
            CANCommunication.ReadRegister("6401", "01", 12345, 'U');
            bool Failed = false;
            Assert.Equal(1, MessageBoxes(() => Failed = CANCommunication.Zero(0)));
            Assert.True(Failed);
            Assert.Equal((ushort)12345, CANCommunication.ReadRegister("6401", "01", null, 'U'));
            CANCommunication.ReadRegister("3012", "00", 0, 'U');
        }

        [Fact]
        public void GetMeasurementAveragesTheTPDOs()
        {
            UseTable("Inclination 1-axis 360°");
            CANCommunication.ReadRegister("6401", "01", 35000, 'U');
            CANCommunication.ReadRegister("6401", "02", 1000, 'U');
            CANCommunication.ReadRegister("6401", "03", -500, 'S');
            CANCommunication.ReadRegister("6401", "04", 200, 'S');
            CANCommunication.NetworkManagement(NMTCommand.StartNode);

            // The same frame 35000, 1000 reads as -1000, 1000 when the last flag is true and as
            // 35000, 37000 when it is false, the two differing by 36000 each.
            Assert.Equal(new double[] { -1000, 1000 }, CANCommunication.GetMeasurement("TPDO1", false, true));
            Assert.Equal(new double[] { 35000, 37000 }, CANCommunication.GetMeasurement("TPDO1", false, false));
            Assert.Equal(new double[] { -500, 200 }, CANCommunication.GetMeasurement("TPDO2", true, true));
            // -500 sent as 16 bits is 0xFE0C, which read unsigned is 65536 - 500 = 65036.
            Assert.Equal(new double[] { 65036, 200 }, CANCommunication.GetMeasurement("TPDO2", false, true));
            CANCommunication.NetworkManagement(NMTCommand.PreOperational);

            //The stream pauses after its first message: a timeout, not that message counted again
            CANCommunication.ReadRegister("1800", "05", 3000, 'U');
            // The node now sends TPDO1 only every 3000 ms while the table says 100.
            CANArray.SensorRegister.WriteRegister("1800", "05", "100");
            double[] Paused = null;
            // Starting the node 200 ms into the call lets exactly one frame arrive before the next
            // is 3000 ms away, so the call is expected to show one timeout box and return zeros.
            using (new System.Threading.Timer(State => CANCommunication.NetworkManagement(NMTCommand.StartNode), null, 200, Timeout.Infinite))
            {
                Assert.Equal(1, MessageBoxes(() => Paused = CANCommunication.GetMeasurement("TPDO1", false, true)));
            }
            Assert.Equal(new double[] { 0, 0 }, Paused);
            CANCommunication.NetworkManagement(NMTCommand.PreOperational);
            // TPDO1 goes back to its 10 ms period.
            CANCommunication.ReadRegister("1800", "05", 10, 'U');
        }

        [Fact]
        public void WriteEEPROMWritesPointAndNegatedDeviation()
        {
            CANCommunication.WriteEEPROM(3, 100);
            // Point 3 sits in the low byte and -100, which is 0xFF9C in 16 bits, in the two bytes
            // above it.
            Assert.Equal("FF9C03", CANCommunication.ReadRegister("300B", "00", null, 'H'));
        }

        [Fact]
        public void ExitClosesTheChannel()
        {
            object Answer = null;
            // The thread is created before Exit and started after it, so the read runs only once
            // the channel is closed.
            Thread OutputData = new Thread(() => Answer = CANCommunication.ReadRegister("1018", "02", null, 'H')) { Name = "OutputDataThraed" };
            CANCommunication.Exit();
            OutputData.Start();
            OutputData.Join();
            Assert.Equal("ErrorPCAN_ERROR_ILLOPERATION", Answer);
        }
    }
}
