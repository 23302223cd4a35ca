// The example host's setup and commands: creates the host services (stand-ins from stubs/), loads
// the plug-in as the host application does and prints each new annotation text, as the echogram
// would show it.
using System;
using System.Globalization;
using System.IO;
using HostStandIns;
using Lornevia.CommonAndInterfaces.Interop.MmiManagement;
using Lornevia.CommonAndInterfaces.Interop.Object;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.CommonAndInterfaces.Interop.SounderOperationManagement;
using Lornevia.EchoSounderViews.Annotation;

namespace AnnotationHost
{
    public class Host : IParameterSubscriber2
    {
        /// <summary>
        /// Printed for a blank line, an unknown first word and a known word with the wrong count of
        /// arguments, since a failed when clause in Run lets the line fall through to default.
        /// </summary>
        public const string Commands = "commands: event | info TEXT | pos LAT LON DIST | set NAME VALUE | get NAME | form | text | quit";

        public readonly ParameterServer Server = new ParameterServer();
        public readonly SensorDataManager SensorDataManager = new SensorDataManager();
        public readonly OwnShip OwnShip = new OwnShip();
        public readonly StructuredParameterStorage StateStorage = new StructuredParameterStorage();
        /// <summary>
        /// Loaded from configurationFile in the constructor and written back to that same file in
        /// Shutdown.
        /// </summary>
        public readonly StructuredParameterStorage Configuration;
        public readonly ComponentIntegrator Integrator;
        public readonly AnnotationManager Manager = new AnnotationManager();
        private readonly string configurationFile;
        private readonly TextWriter output;

        public Host(string applicationName, string configurationFile, TextWriter output)
        {
            this.configurationFile = configurationFile;
            this.output = output;
            StructuredParameterStorage globalConfiguration = new StructuredParameterStorage();
            globalConfiguration.SetStrValue("AppName", applicationName);
            // The integrator returns the first listed service that fits a requested type, so the
            // order here matters only when one object fits more than one type; the global
            // configuration holds only AppName.
            Integrator = new ComponentIntegrator(globalConfiguration, Server, SensorDataManager, OwnShip, new StatusMessageSink(output), new HelpManager(output));
            Configuration = StructuredParameterStorage.Load(configurationFile);

            Server.RegisterProvider("Local/" + ((IObjectInfo)Manager).Name, Manager);
            ((IObjectRunControl)Manager).AcquireServices(Integrator);
            ((IObjectRunControl2)Manager).LoadConfiguration(Configuration);
            ((IObjectRunControl)Manager).Start();

            // The host's other components, held in the parameter server's own store.
            Write("TransceiverMgr/Replay", 0);
            // Keep this port list consistent with the per-port Protocol entries below and with the
            // PortNo values, each of which names one of these ports or None.
            Write("SensorIOControl/HWPortManager/AvailablePorts", "Serial1,Serial2,Lan1,Replay1");
            Write("SensorIOControl/AvailableSensors", "GPS,Motion,Annotation");
            Write("SensorIOControl/HWPortManager/Serial1/Protocol", "Nmea");
            Write("SensorIOControl/HWPortManager/Serial2/Protocol", "Tss1");
            Write("SensorIOControl/HWPortManager/Lan1/Protocol", "None");
            Write("SensorIOControl/HWPortManager/Replay1/Protocol", "None");
            Write("SensorIOControl/Sensors/GPS/PortNo", "Serial1");
            Write("SensorIOControl/Sensors/Motion/PortNo", "Serial2");
            Write("SensorIOControl/Sensors/Annotation/PortNo", "None");

            int cookie, result;
            object value;
            // The current text returned in value is ignored, so a line is printed only when the
            // text changes later.
            Server.Subscribe("Local/AnnotationManager/AnnotationText", this, out cookie, out value, out result);
        }

        /// <summary>
        /// Returns the server's result code: 0 for a store write; through a provider, non-zero for
        /// an unknown name or a value that does not parse.
        /// </summary>
        private int Write(string name, object value)
        {
            int result;
            Server.SetParameter("Local/" + name, value, out result);
            return result;
        }

        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            // dwlTime is read as a UTC file time, and only its time of day is shown.
            output.WriteLine("Annotation " + DateTime.FromFileTimeUtc((long)dwlTime).ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC: " + vPar);
        }

        /// <summary>Runs one command line; false for quit.</summary>
        public bool Run(string line)
        {
            // The line is split once, so rest keeps its inner spacing: "info  a  b" gives rest " a
            // b" and args ["a", "b"].
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : "";
            string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "event":
                    ((IAnnotationManager)Manager).Event();
                    break;
                case "info":
                    // The unsplit rest is delivered with the current UTC time; with no subscriber
                    // to Info.Text nothing happens.
                    SensorDataManager.Deliver("Info.Text", rest, DateTime.UtcNow);
                    break;
                case "pos" when args.Length == 3:
                    // Parsed with the invariant culture, so "59.5" means fifty-nine and a half
                    // whatever the machine's locale.
                    OwnShip.Set(double.Parse(args[0], CultureInfo.InvariantCulture), double.Parse(args[1], CultureInfo.InvariantCulture), double.Parse(args[2], CultureInfo.InvariantCulture));
                    break;
                case "set" when args.Length == 2:
                    int number;
                    // A whole number goes to the server as an int and anything else as text, so
                    // "set X 1" writes 1 but "set X 1.5" writes "1.5".
                    output.WriteLine("result " + Write(args[0], int.TryParse(args[1], out number) ? (object)number : args[1]));
                    break;
                case "get" when args.Length == 1:
                    object value;
                    int result;
                    Server.GetParameter("Local/" + args[0], out value, out result);
                    // Prints the value on result 0, otherwise the code itself, which is 1 for a
                    // name the store doesn't hold.
                    output.WriteLine(result == 0 ? args[0] + " = " + value : "result " + result);
                    break;
                case "form":
                    // Both openings of this form get the same StateStorage, which lives as long as
                    // the host.
                    output.WriteLine("Activate returned " + Open(new AnnotationForm(), StateStorage));
                    break;
                case "text":
                    output.WriteLine("Activate returned " + Open(new AnnotationTextInputForm(), null));
                    break;
                case "quit":
                    return false;
                default:
                    output.WriteLine(Commands);
                    break;
            }
            return true;
        }

        /// <summary>Opens a dialog as the host does: source first, then Initialize and Activate.</summary>
        public uint Open(IFormControl form, object stateStorage)
        {
            ((IDataSourceObserver)form).NotifyActiveSourceChanged("Local");
            // The form receives one object array: the integrator alone, or the integrator followed
            // by the state storage.
            form.Initialize(stateStorage == null ? new object[] { Integrator } : new object[] { Integrator, stateStorage });
            return form.Activate(0);
        }

        public void Shutdown()
        {
            ((IObjectRunControl)Manager).Stop();
            ((IObjectRunControl)Manager).ReleaseServices();
            // Save runs after Stop and ReleaseServices, and it writes the file even when none
            // existed at load time.
            Configuration.Save(configurationFile);
        }
    }
}
