/*
 * Holds the state behind the annotation form. PortOverview keeps the list of available ports in
 * translated form and maps each translated name back to its raw port name, so the chosen port is
 * stored raw. AnnotationForm2ViewModel binds its proxies to parameters under AnnotationManager/
 * and the sensor I/O paths in InitializeParameters, then subscribes them. It turns their change
 * events into property-change notifications or an enabled Apply button. Typed text is held until
 * AcceptChanges writes it to the annotation text parameter with the current file time.
 */
using System;
using System.Linq;
using System.Windows;
using Lornevia.ScreenManagement.WindowManager.FormBase;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.PersistStateInterfaces;
using Lornevia.CommonAndInterfaces.MainUserInterfaces;
using Parameter = Lornevia.CommonAndInterfaces.Utility.Parameter;

namespace Lornevia.EchoSounderViews.Annotation
{
	/// <summary>
	/// Initialize must be called before the first port list arrives, because the language manager
	/// lookup uses the stored parameter server.
	/// </summary>
	public class PortOverview : System.ComponentModel.INotifyPropertyChanged
	{
		public const string ProtocolString = "Protocol";
        /// <summary>
        /// These are name segments the view model joins into parameter paths.
        /// </summary>
        public string AvailablePortsString = "AvailablePorts";
        public string AnnotationSensorString = "Annotation";
        public string SensorPortNoString = "PortNo";

        /// <summary>
        /// Holds the raw port name, such as "Serial 2", not the translated text shown in the list.
        /// </summary>
        private Parameter.User.StringParameterProxy annotationPort = new Parameter.User.GUIStringParameter();
        private Parameter.User.StringParameterProxy availablePorts = new Parameter.User.StringParameterProxy();
        private System.Collections.ObjectModel.ObservableCollection<string> portList = new System.Collections.ObjectModel.ObservableCollection<string>();
        /// <summary>
        /// Maps each translated port name to its raw name. Entries are only added or overwritten,
        /// never removed, so names from earlier lists still resolve.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> portDictionary = new System.Collections.Generic.Dictionary<string, string>();
		/// <summary>
		/// This is the last raw comma-separated list that was applied. It is used to skip
		/// rebuilding when an identical list arrives.
		/// </summary>
		private string portListString;
		private CommonAndInterfaces.ManagedInterfaces.ILanguageManager languageManager;
		private CommonAndInterfaces.Interop.Parameter2.IParameterServerDN parameterServer;

		/// <summary>
		/// A null value is ignored. Any other value is rebuilt from its text form.
		/// </summary>
		public void AvailablePorts_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.parameterValue != null)
			{
				UpdatePortList(args.parameterValue.ToString());
			}
		}

        /// <summary>
        /// Only real value changes raise a notification. Other change types are ignored here.
        /// </summary>
        public void AnnotationPort_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType == Parameter.User.ParameterProxy.ChangeType.valueChanged)
            {
                this.Notify("AnnotationPort");
            }
        }

		public void Initialize(Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterServerDN paramSrv)
		{
			parameterServer = paramSrv;
		}

        /// <summary>
        /// Rebuilds PortList as the translated "None" entry followed by each distinct translated
        /// port. Example: "Serial 1,Lan 2" gives None, then the translated Serial text plus " 1",
        /// then the translated Lan text plus " 2".
        /// </summary>
        private void UpdatePortList(string vl)
		{
			if (vl == portListString)
			{
				return;
			}
			portListString = vl;
			// The lookup runs lazily and is retried on later rebuilds while it stays null. Without
			// a language manager, names stay untranslated and the first entry is the plain "None".
			if (languageManager == null)
			{
				languageManager = ServiceLocator.LocateService<CommonAndInterfaces.ManagedInterfaces.ILanguageManager>(parameterServer);
			}
			portList.Clear();
        	string s = "None";
            if (languageManager != null)
            {            
            	s = languageManager.GetString("IO", "None");
            }
            // The first entry maps back to the raw "None", which portSetup_Click treats as no
            // port.
            portDictionary[s] = "None";
            portList.Add(s);
            // The list is split on commas only, so spaces around entries are kept as part of the
            // names.
            string[] allPorts = vl.Split(new char[] { ',' });
            foreach (string portStr in allPorts)
            {
				s = TranslateIO(portStr);
				// The check uses the translated name, so if two raw names translate alike only the
				// first is listed and mapped.
				if (!portList.Contains(s))
				{
					portDictionary[s] = portStr;
					portList.Add(s);
				}
            }
        }

		/// <summary>
		/// Returns the input unchanged when there is no language manager or the input is null.
		/// Serial and Lan names keep their suffix and only the prefix is translated. Any other name
		/// is looked up whole in the IO group.
		/// </summary>
		internal string TranslateIO(string s)
		{
			string returnValue = s;
			if (languageManager != null && s != null)
			{
				if (s.StartsWith("Serial") || s.StartsWith("Lan"))
				{
					// Only a space after the prefix counts. Example: for "Serial 2" the last space is
					// at 6, so the result is the localized "Serial" text followed by " 2"; for
					// "Lan 2" it is at 3.
					int index = s.LastIndexOf(' ');
					// With no space, LastIndexOf gives -1, so the name is returned as it is.
					if (index > 2)
					{
						// The suffix starts with the space itself, so no separator is added when
						// it is appended.
						string no = s.Substring(index);
						if (s.StartsWith("Serial"))
						{
							returnValue = languageManager.GetString("IO", "Serial") + no;
						}
						else
						{
							returnValue = languageManager.GetString("IO", "Lan") + no;
						}
					}
				}
				else
				{
					returnValue = languageManager.GetString("IO", s);
				}
			}
			return returnValue;
		}

        public Parameter.User.StringParameterProxy AvailablePorts
        {
            get { return availablePorts; }
        }

        public Parameter.User.StringParameterProxy AnnotationPort
        {
            get { return annotationPort; }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> PortList
        {
            get { return portList; }
        }

		/// <summary>
		/// The getter translates the stored raw value. The setter maps a translated name back
		/// through portDictionary and stores the raw name; a value not in the map is stored as
		/// given.
		/// </summary>
		public string SelectedPort
        {
            get 
			{
				string s = annotationPort.GetValue();
				return TranslateIO(s);
			} 
			set
			{
				string v = value;
				if (portDictionary.Keys.Contains(value))
				{
					v = portDictionary[value];
				}
				annotationPort.SetValue(v);
				Notify("SelectedPort");
			}
        }

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// PropertyChanged is raised only when a handler is attached.
		/// </summary>
		protected void Notify(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}
		}
	}

	/// <summary>
	/// Each counter and timer handler follows one pattern: a value change re-raises the matching
	/// property name, and any other change type enables Apply.
	/// </summary>
	public class AnnotationForm2ViewModel : FormBaseViewModel
	{
		/// <summary>
		/// These are slider bounds used until the server sends Minimum and Maximum attributes.
		/// Value changes on eventCounter and timerInterval replace them.
		/// </summary>
		private double eventMinimum = 0;
		private double eventMaximum = 1700;
		private double timerIntervalMinimum = 0;
		private double timerIntervalMaximum = 3600;
		private PortOverview portOverview = new PortOverview();
		private Parameter.User.WpfStringParameter annotationText = new Parameter.User.WpfStringParameter();
		private Parameter.User.StringParameterProxy eventCounterText = new Parameter.User.StringParameterProxy();
		private Parameter.User.IntParameterProxy eventCounter = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy eventCounterDecrease = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy eventCounterAddNumber = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy eventCounterAddTime = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy eventCounterAddPosition = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy eventCounterAddDistance = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy eventCounterAddText = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy timerActive = new Parameter.User.IntParameterProxy();
		private Parameter.User.IntParameterProxy timerInterval = new Parameter.User.IntParameterProxy();
		/// <summary>
		/// This is the pending typed annotation. It is cleared once committed.
		/// </summary>
		private string manualText = "";

		public AnnotationForm2ViewModel()
		{
			HelpId = "wes_annotations.html";
		}

		/// <summary>
		/// Writes pending text before the base call, stamped with DateTime.Now as a Windows file
		/// time. Null or empty text writes nothing. Clearing manualText stops the same text being
		/// written again on the next accept.
		/// </summary>
		protected override bool AcceptChanges()
		{
			if (manualText != null)
			{
				if (manualText.Length > 0)
				{
					annotationText.SetByTime(manualText, (ulong)DateTime.Now.ToFileTime());
					manualText = "";
				}
			}
			return base.AcceptChanges();
		}

		protected override void InitializeParameters()
		{
            string moduleRelativePath = "AnnotationManager/";
            string sensorRelativePath = "SensorIOControl/Sensors/";

			// The server is passed to PortOverview before the port proxies are bound, since the
			// port list handler uses it to find the language manager.
			portOverview.Initialize(ParameterServer);
			// This proxy binds to SensorIOControl/HWPortManager/AvailablePorts.
			ParameterSet.Add(portOverview.AvailablePorts.Initialize(
                "SensorIOControl/HWPortManager/" + portOverview.AvailablePortsString));
            portOverview.AvailablePorts.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(portOverview.AvailablePorts_ValueChangeEvent);

            // The path built here is SensorIOControl/Sensors/Annotation/PortNo.
            ParameterSet.Add(portOverview.AnnotationPort.Initialize(sensorRelativePath +
                portOverview.AnnotationSensorString + "/" + portOverview.SensorPortNoString));
            portOverview.AnnotationPort.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(portOverview.AnnotationPort_ValueChangeEvent);

			// The remaining proxies all sit under AnnotationManager/, and each is bound to its
			// path before its handler is attached.
			ParameterSet.Add(annotationText.Initialize(moduleRelativePath + "AnnotationText"));
			ParameterSet.Add(timerActive.Initialize(moduleRelativePath + "TimerActive"));
			timerActive.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(timerActive_ValueChangeEvent);
			ParameterSet.Add(timerInterval.Initialize(moduleRelativePath + "TimerInterval"));
			timerInterval.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(timerInterval_ValueChangeEvent);
			ParameterSet.Add(eventCounterDecrease.Initialize(moduleRelativePath + "EventCounterDecrease"));
			eventCounterDecrease.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounterDecrease_ValueChangeEvent);
			ParameterSet.Add(eventCounterAddNumber.Initialize(moduleRelativePath + "EventCounterAddNumber"));
			eventCounterAddNumber.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounterAddNumber_ValueChangeEvent);
			ParameterSet.Add(eventCounterAddTime.Initialize(moduleRelativePath + "EventCounterAddTime"));
			eventCounterAddTime.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounterAddTime_ValueChangeEvent);
			ParameterSet.Add(eventCounterAddPosition.Initialize(moduleRelativePath + "EventCounterAddPosition"));
			eventCounterAddPosition.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounterAddPosition_ValueChangeEvent);
			ParameterSet.Add(eventCounterAddDistance.Initialize(moduleRelativePath + "EventCounterAddDistance"));
			eventCounterAddDistance.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounterAddDistance_ValueChangeEvent);
			ParameterSet.Add(eventCounterAddText.Initialize(moduleRelativePath + "EventCounterAddText"));
			eventCounterAddText.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounterAddText_ValueChangeEvent);
			ParameterSet.Add(eventCounterText.Initialize(moduleRelativePath + "EventCounterText"));
			eventCounterText.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounterText_ValueChangeEvent);
			ParameterSet.Add(eventCounter.Initialize(moduleRelativePath + "EventCounter"));
			eventCounter.ValueChangeEvent += new Parameter.User.ParameterProxy.ValueChangeEventHandler(eventCounter_ValueChangeEvent);
			// Subscribe runs once, after every proxy has been added to ParameterSet. The base
			// initialization comes last.
			ParameterSet.Subscribe(ServerApplicationPrefix);
			base.InitializeParameters();
		}

		/// <summary>
		/// Picks a setup form by the raw port name prefix. Serial opens the serial form with the
		/// raw and translated names, and Lan opens the LAN form. Null, "None" and any other name do
		/// nothing.
		/// </summary>
		internal void portSetup_Click(object sender, RoutedEventArgs e)
		{
			string port = portOverview.AnnotationPort.GetValue();
			if (port == null)
			{
				return;
			}
			if (port == "None")
			{
				return;
			}
			else if (port.StartsWith("Serial"))
			{
				SensorIoManagement.SensorMMI.SerialPortSetupForm serialPortSetup = new SensorIoManagement.SensorMMI.SerialPortSetupForm();
				serialPortSetup.Initialize(ServiceProvider, null, new object[] { port, portOverview.TranslateIO(port) });
				serialPortSetup.Show(null, false);
			}
			else if (port.StartsWith("Lan"))
			{
				SensorIoManagement.SensorMMI.LanPortSetup lanPortSetup = new SensorIoManagement.SensorMMI.LanPortSetup();
				lanPortSetup.Initialize(ServiceProvider, null, new object[] { port, true, true, null, port });
				lanPortSetup.Show(null, false);
			}
		}

		/// <summary>
		/// Besides notifying, this refreshes EventMinimum and EventMaximum from the Minimum and
		/// Maximum attributes. Those values must be boxed ints for the casts to succeed.
		/// </summary>
		private void eventCounter_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				EventMinimum = (int)args.Attributes["Minimum"].Value;
				EventMaximum = (int)args.Attributes["Maximum"].Value;
				Notify("EventCounter");
			}
			else
			{
				// Any other change type only enables Apply.
				this.ApplyIsEnabled = true;
			}
		}

		private void eventCounterDecrease_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("EventCounterDecrease");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		private void eventCounterAddNumber_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("EventCounterAddNumber");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		private void eventCounterAddTime_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("EventCounterAddTime");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		private void eventCounterAddPosition_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("EventCounterAddPosition");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		private void eventCounterAddDistance_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("EventCounterAddDistance");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		private void eventCounterAddText_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("EventCounterAddText");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		private void eventCounterText_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("EventCounterText");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		private void timerActive_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				Notify("TimerActive");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		/// <summary>
		/// Like the event counter handler, this refreshes the slider bounds from the attributes
		/// before notifying.
		/// </summary>
		private void timerInterval_ValueChangeEvent(object sender, Parameter.User.ParameterProxy.ValueChangeEventArgs args)
		{
			if (args.changeType == Lornevia.CommonAndInterfaces.Utility.Parameter.User.ParameterProxy.ChangeType.valueChanged)
			{
				TimerIntervalMinimum = (int)args.Attributes["Minimum"].Value;
				TimerIntervalMaximum = (int)args.Attributes["Maximum"].Value;
				Notify("TimerInterval");
			}
			else
			{
				this.ApplyIsEnabled = true;
			}
		}

		public PortOverview AnnotationPort
		{
			get { return portOverview; }
		}

		/// <summary>
		/// The value is read from and written to the proxy directly. The setter does not check it
		/// against EventMinimum or EventMaximum.
		/// </summary>
		public int EventCounter
		{
			get { return eventCounter.GetValue(); }
			set 
			{ 
				eventCounter.SetValue(value);
				Notify("EventCounter");
			}
		}

		/// <summary>
		/// The range setters only store and notify. They do not clamp the related value.
		/// </summary>
		public double EventMaximum
		{
			get { return eventMaximum; }
			set 
			{ 
				eventMaximum = value;
				Notify("EventMaximum");
			}
		}

		public double EventMinimum
		{
			get { return eventMinimum; }
			set 
			{ 
				eventMinimum = value;
				Notify("EventMinimum");
			}
		}

		/// <summary>
		/// Boolean flags are stored as ints: true writes 1 and false writes 0. Only a stored 1
		/// reads as true, so any other number reads as false.
		/// </summary>
		public bool EventCounterDecrease
		{
			get { return 1 == eventCounterDecrease.GetValue(); }
			set 
			{ 
				eventCounterDecrease.SetValue(value ? 1 : 0);
				Notify("EventCounterDecrease");
			}
		}

		public bool EventCounterAddNumber
		{
			get { return 1 == eventCounterAddNumber.GetValue(); }
			set
			{
				eventCounterAddNumber.SetValue(value ? 1 : 0);
				Notify("EventCounterAddNumber");
			}
		}

		public bool EventCounterAddTime
		{
			get { return 1 == eventCounterAddTime.GetValue(); }
			set
			{
				eventCounterAddTime.SetValue(value ? 1 : 0);
				Notify("EventCounterAddTime");
			}
		}

		public bool EventCounterAddPosition
		{
			get { return 1 == eventCounterAddPosition.GetValue(); }
			set
			{
				eventCounterAddPosition.SetValue(value ? 1 : 0);
				Notify("EventCounterAddPosition");
			}
		}

		public bool EventCounterAddDistance
		{
			get { return 1 == eventCounterAddDistance.GetValue(); }
			set
			{
				eventCounterAddDistance.SetValue(value ? 1 : 0);
				Notify("EventCounterAddDistance");
			}
		}

		public bool EventCounterAddText
		{
			get { return 1 == eventCounterAddText.GetValue(); }
			set
			{
				eventCounterAddText.SetValue(value ? 1 : 0);
				Notify("EventCounterAddText");
			}
		}

		public string EventCounterText
		{
			get { return eventCounterText.GetValue(); }
			set 
			{
				eventCounterText.SetValue(value);
				Notify("EventCounterText");
			}
		}

		public bool TimerActive
		{
			get { return 1 == timerActive.GetValue(); }
			set 
			{ 
				timerActive.SetValue(value ? 1 : 0);
				Notify("TimerActive");
			}
		}

		/// <summary>
		/// Timer interval is an int on the proxy while its bounds are doubles for the slider.
		/// </summary>
		public int TimerInterval
		{
			get { return timerInterval.GetValue(); }
			set 
			{ 
				timerInterval.SetValue(value);
				Notify("TimerInterval");
			}
		}

		public double TimerIntervalMaximum
		{
			get { return timerIntervalMaximum; }
			set 
			{ 
				timerIntervalMaximum = value;
				Notify("TimerIntervalMaximum");
			}
		}

		public double TimerIntervalMinimum
		{
			get { return timerIntervalMinimum; }
			set 
			{
				timerIntervalMinimum = value;
				Notify("TimerIntervalMinimum");
			}
		}

		/// <summary>
		/// The view sets this on Return.
		/// </summary>
		public string ManualText
		{
			get { return manualText; }
			set 
			{
				manualText = value;
				// Apply is enabled once there is text.
				if (manualText != null && manualText.Length > 0)
				{
					this.ApplyIsEnabled = true;
				}
			}
		}

		/// <summary>
		/// Exposes the annotation text proxy that AcceptChanges writes to.
		/// </summary>
		public Parameter.User.WpfStringParameter LastAnnotationText
		{
			get { return annotationText; }
		}
	}
}
