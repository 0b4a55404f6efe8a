using System;
using System.Linq;
using System.Windows.Forms;

namespace CANLibrary
{
    /// <summary>
    /// Pick one sensor when more than one node has sent a bootup message
    /// </summary>
    public partial class SelectNode : Form
    {
        /// <param name="SensorNode">Node IDs found, null after the last one</param>
        public SelectNode(string[] SensorNode)
        {
            InitializeComponent();
            NodeList.Items.AddRange(SensorNode.Where(Node => Node != null).ToArray());
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            if (NodeList.SelectedItem != null)
            {
                CANCommunication.SensorType.CANID = Convert.ToByte(NodeList.SelectedItem);
            }
        }
    }
}
