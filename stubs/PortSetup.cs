// Stand-in for the host application's port setup dialogs (Lornevia.SensorIoManagement.PortSetup),
// which can't be had: a plain dialog naming the port and showing its protocol, read through the
// integrator's parameter server, with a Close button. No port settings are edited here.
using System.Drawing;
using System.Windows.Forms;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;

namespace Lornevia.SensorIoManagement.PortSetup
{
    public class PortSetupFormBase : Form
    {
        protected PortSetupFormBase(string kind, string port, string serverApplication, IComponentIntegrator integrator)
        {
            object protocol = null;
            int result = 1;
            IParameterServer server = integrator?.GetService(typeof(IParameterServer)) as IParameterServer;
            server?.GetParameter(serverApplication + "/SensorIOControl/HWPortManager/" + port + "/Protocol", out protocol, out result);
            Text = kind + " port setup: " + port;
            ClientSize = new Size(280, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Label label = new Label { Name = "labelProtocol", Location = new Point(12, 14), Size = new Size(256, 20), Text = "Protocol: " + (result == 0 ? protocol : "unknown") };
            Button close = new Button { Name = "buttonClose", Location = new Point(188, 44), Size = new Size(80, 26), Text = "Close", DialogResult = DialogResult.Cancel };
            Controls.Add(label);
            Controls.Add(close);
            CancelButton = close;
        }
    }

    public class SerialPortSetupForm : PortSetupFormBase
    {
        public SerialPortSetupForm(string port, string serverApplication, IComponentIntegrator integrator)
            : base("Serial", port, serverApplication, integrator)
        {
        }
    }

    public class LanPortSetupForm : PortSetupFormBase
    {
        public LanPortSetupForm(string port, string serverApplication, IComponentIntegrator integrator, bool showAdvanced, bool readOnly, object owner)
            : base("LAN", port, serverApplication, integrator)
        {
        }
    }
}
