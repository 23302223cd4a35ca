/*
 * Keeps a numbered event counter and a short annotation text as parameters that other components
 * can read, subscribe to and set through the parameter-provider calls, which pass through to one
 * ParameterProvider. An event can be raised by Event, by the periodic timer or by a set of
 * EventCounter. It builds a text of up to 80 characters from the number, the UTC time, the
 * own-ship position and distance and a fixed text, as the EventCounterAdd flags choose, and stores
 * it in AnnotationText under the event's time. AcquireServices locates the services,
 * LoadConfiguration reads the saved settings, and Start creates the timer and subscribes to
 * incoming info text and to the replay flag. SetParameter_r and ReleaseServices write the settings
 * back. While replay is on, timer ticks make no events, and text from the info-text subscription
 * goes straight into AnnotationText.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;

using Lornevia.CommonAndInterfaces.Interop;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;

using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.Object;
using Lornevia.CommonAndInterfaces.Interop.NotifySensor;
using Lornevia.CommonAndInterfaces.Interop.OwnShip;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.SensorManagement;
using Lornevia.CommonAndInterfaces.Interop.SounderOperationManagement;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;

namespace Lornevia.EchoSounderViews.Annotation
{
    /// <summary>
    /// A COM-visible component driven through IObjectRunControl. Start uses the application name
    /// and services found by AcquireServices and the timer settings read by LoadConfiguration, so
    /// those two need to have run before it for their values to take effect.
    /// </summary>
    [ComVisible(true)]
    [Guid("025d9487-7e4b-4f32-bd4c-aba794439a47")]
    [ProgId("Lornevia.Annotation.AnnotationManager")]
    public class AnnotationManager : IObjectRunControl, IObjectRunControl2, IObjectInfo, IParameterSubscriber2, IParameterProviderDN, Lornevia.CommonAndInterfaces.Interop.SounderOperationManagement.IAnnotationManager, ISensorNotify2, ISensorNotify
    {
        
        /// <summary>
        /// Steps the counter once per event and publishes it. Counting up, 9999 or any larger value
        /// wraps to 0; counting down, 0 wraps to 9999. For example, 41 becomes 42 when counting up
        /// or 40 when counting down. Called from the timer callback and through IAnnotationManager.
        /// </summary>
        public void Event()
        {
            // Update event counter
            // The time is a Windows file time, a UTC tick count, so it can be passed straight to
            // SetParameterByTime_r.
            ulong time = (ulong)DateTime.Now.ToFileTime();
            int annotationNumber = eventCounter;
            if ((bool)eventCounterDecrease)
            {
                if (annotationNumber > 0)
                    --annotationNumber;
                else
                    annotationNumber = 9999;
            }
            else
            {
                if (annotationNumber < 9999)
                    ++annotationNumber;
                else
                    annotationNumber = 0;
            }
            // The field takes the new number with the mark's time; SetParameterByTime_r then
            // builds the mark from it.
            eventCounter.SetValue(annotationNumber, time);

            int result;
            // Going through SetParameterByTime_r rather than only the field stores the number in
            // the provider and runs EventCounterChanged, which builds and stores the annotation
            // text under the same time.
            SetParameterByTime_r(eventCounter.Name, annotationNumber, time, out result);
        }

	    #region Member variables

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator in the position and distance
        /// text, whatever the machine's locale.
        /// </summary>
        private CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Located in AcquireServices and used only in Start, to subscribe to the replay parameter.
        /// </summary>
        private IParameterServerDN parameterServer;
        /// <summary>
        /// Never changed in this class, so the replay parameter is looked up as
        /// Local/TransceiverMgr/Replay.
        /// </summary>
        private string serverApplicationPrefix = "Local";
        /// <summary>
        /// Own-ship data, queried for Latitude, Longitude and VesselDistance when an annotation
        /// text is built; when null, position and distance are left out of the text.
        /// </summary>
        private IParameterProvider ownShip;
        /// <summary>
        /// Used in Start to subscribe to Info.Text; that data arrives in
        /// SensorDataReceivedTagedNamed.
        /// </summary>
        private ISensorDataManagerSubscriber3 sensorDataManagerSubscriber3;
        /// <summary>
        /// Read from the global configuration's AppName in AcquireServices; Start skips the timer
        /// and the info-text subscription when it equals BI60, ignoring case.
        /// </summary>
        private string applicationName = "";
        private string name = "AnnotationManager";

        /// <summary>
        /// Created by LoadConfiguration, or by SaveConfiguration when given a manager; while it is
        /// null, nothing is saved.
        /// </summary>
        private ParamStg configurationStorage;
        /// <summary>
        /// Holds every parameter registered in the constructor and serves all the
        /// IParameterProviderDN calls.
        /// </summary>
        private ParameterProvider paramProv = new ParameterProvider();
        /// <summary>
        /// Changed only through the provider: it is neither loaded nor saved, so it starts at 0
        /// each run.
        /// </summary>
        private IntParameter debug = new IntParameter();
        /// <summary>
        /// The published annotation. It is filled by EventCounterChanged, by info text from the
        /// sensor subscription and by outside sets, and cleared on load and on each replay change.
        /// It is not saved.
        /// </summary>
        private StringParameter annotationText = new StringParameter();
        private StringParameter eventCounterText = new StringParameter();
        /// <summary>
        /// The last event number; it is saved and loaded, so numbering continues across runs.
        /// </summary>
        private IntParameter eventCounter = new IntParameter();
        private BoolParameter eventCounterDecrease = new BoolParameter();
        private BoolParameter timerActive = new BoolParameter();
        private BoolParameter eventCounterAddNumber = new BoolParameter();
        private BoolParameter eventCounterAddTime = new BoolParameter();
        private BoolParameter eventCounterAddPosition = new BoolParameter();
        private BoolParameter eventCounterAddDistance = new BoolParameter();
        private BoolParameter eventCounterAddText = new BoolParameter();
        /// <summary>
        /// Seconds between timed events; StartTimer needs at least 1.
        /// </summary>
        private IntParameter timerInterval = new IntParameter();

        /// <summary>
        /// Cookie from the replay subscription; NotifyValueChanged compares against it to recognise
        /// replay changes.
        /// </summary>
        private int replayCookie;
        /// <summary>
        /// True while replay is on; ThreadingTimerCallback raises no events then.
        /// </summary>
        private bool replay = false;

        // Timer for occational events
        private System.Threading.Timer tmrThreadingTimer;
	    #endregion


        #region Construction
            /// <summary>
            /// Registers twelve parameters with the provider. The names given here are those
            /// SetParameter_r and SetParameterByTime_r compare against, and the parameters' Name
            /// values also serve as configuration keys. These defaults hold until LoadConfiguration
            /// replaces them.
            /// </summary>
            public AnnotationManager()
            {
                paramProv.Add(annotationText.Initialize("AnnotationText", "Annotation text (max. 80)", ""));
                paramProv.Add(eventCounterText.Initialize("EventCounterText", "Event counter text (max. 80)", ""));
                paramProv.Add(eventCounter.Initialize("EventCounter", "Event counter", 0, 0, 100000, 0));
                paramProv.Add(eventCounterDecrease.Initialize("EventCounterDecrease", "Increase/decrease event counter (false=increase, true=decrease)", false));
                paramProv.Add(eventCounterAddNumber.Initialize("EventCounterAddNumber", "Add event number (false=no, true=yes)", true));
                paramProv.Add(eventCounterAddTime.Initialize("EventCounterAddTime", "Add time to event (false=no, true=yes)", false));
                paramProv.Add(eventCounterAddPosition.Initialize("EventCounterAddPosition", "Add position to event (false=no, true=yes)", false));
                paramProv.Add(eventCounterAddDistance.Initialize("EventCounterAddDistance", "Add distance to event (false=no, true=yes)", false));
                paramProv.Add(eventCounterAddText.Initialize("EventCounterAddText", "Add text to event (false=no, true=yes)", false));
                paramProv.Add(timerInterval.Initialize("TimerInterval", "Timer interval [s]", 60, 0, 3600, 60));
                paramProv.Add(timerActive.Initialize("TimerActive", "Timer active (false=no, true=yes)", false));
                paramProv.Add(debug.Initialize("Debug", "Enable output of debug messages", 0));
             }
        #endregion

        #region IObjectRunControl Members

        /// <summary>
        /// Any exception is traced and swallowed, so a failure part way through leaves the later
        /// steps undone.
        /// </summary>
        public void Start()
        {
            try
            {
                if ((bool)debug)
                {	// Log debug messages?
			
                    MsgLog.LogDebugMessage("AnnotationManager.Start");
                }

                // Check application name
                if (applicationName.ToUpper() != "BI60")
                {
                    // Create timer. One from an earlier Start is disposed first.
                    if (tmrThreadingTimer != null)
                        tmrThreadingTimer.Dispose();
                    // Created disarmed with an infinite due time, so it fires only after
                    // StartTimer gives it a due time and a period.
                    tmrThreadingTimer = new System.Threading.Timer(new System.Threading.TimerCallback(ThreadingTimerCallback), null, System.Threading.Timeout.Infinite, 0);

                    // Start timer?
                    if ((bool)timerActive)
                        StartTimer();

                    // Subscribe to info text?
                    if (sensorDataManagerSubscriber3 != null)
                    {
                        int returnCode = 0;
                        object subscriberCookie = null;
                        // Incoming Info.Text data is delivered to SensorDataReceivedTagedNamed,
                        // which copies it into AnnotationText.
                        sensorDataManagerSubscriber3.SubscribeAdvanced("Info.Text", this, out returnCode, out subscriberCookie);
                    }
                }

                // Subscribe to replay
                if (parameterServer != null)
                {
                    string parameterName = serverApplicationPrefix + "/TransceiverMgr/Replay";
                    int result;
                    // Replay changes come back through NotifyValueChanged carrying replayCookie.
                    parameterServer.Subscribe_r(parameterName, this, out replayCookie, out result);
                }
            }
            catch (Exception ex)
            {
                StringBuilder errString = new StringBuilder("Catched execption: ");
                errString.Append(ex);
                Trace.WriteLine(this, errString.ToString());
            }
        }

        /// <summary>
        /// Only disarms the timer. The subscriptions made in Start stay open, and the timer object
        /// is kept so a later StartTimer can re-arm it.
        /// </summary>
        public void Stop()
        {
            try
            {
                if ((bool)debug)
                {	// Log debug messages?
			
                    MsgLog.LogDebugMessage("AnnotationManager.Stop");
                }

                StopTimer();
            }
            catch (Exception ex)
            {
                StringBuilder errString = new StringBuilder("Catched execption: ");
                errString.Append(ex);
                Trace.WriteLine(this, errString.ToString());
            }
        }

        /// <summary>
        /// Each service is looked up by interface, and one that is not provided leaves its field
        /// null; the methods that use these fields check for null. MsgLog is set up first so the
        /// debug message below can be logged.
        /// </summary>
        public void AcquireServices(object pUnkRunContext)
        {
            try
            {
                ServiceLocator sl = new ServiceLocator(pUnkRunContext);
                MsgLog.Initialize(sl.LocateService(typeof(IStatusMessageSink3)) as IStatusMessageSink3);
                if ((bool)debug)
                {	// Log debug messages?
                    MsgLog.LogDebugMessage("AnnotationManager.AcquireServices");
                }

                parameterServer = sl.LocateService(typeof(IParameterServerDN)) as IParameterServerDN;

                // The own-ship service is used through its IParameterProvider side; if it does not
                // implement that, the as-cast leaves ownShip null.
                ownShip = sl.LocateService(typeof(IOwnShipSubscription)) as IParameterProvider;
                sensorDataManagerSubscriber3 = sl.LocateService(typeof(ISensorDataManagerSubscriber3)) as ISensorDataManagerSubscriber3;

                IComponentIntegrator2 ci = (IComponentIntegrator2)sl.LocateService(typeof(IComponentIntegrator2));
                if (ci != null)
                {
                    object config;
                    ci.GetGlobalConfiguration(out config);
		            IStructuredParameterStorage iStructParamStg = config as IStructuredParameterStorage;
                    if (iStructParamStg != null)
                    {
                        // In Start, this name decides whether the timer and the info-text
                        // subscription are set up.
                        applicationName = iStructParamStg.GetStrValue("AppName");
                    }
                }

            }
            catch (Exception ex)
            {
                StringBuilder errString = new StringBuilder("Catched execption: ");
                errString.Append(ex);
                Trace.WriteLine(this, errString.ToString());
            } 
        }

        public void ReleaseServices()
        {
            try
            {
                if ((bool)debug)
                {	// Log debug messages?
			
                    MsgLog.LogDebugMessage("AnnotationManager.ReleaseServices");
                }

                // Saves into the storage from LoadConfiguration; if none was made, nothing is
                // saved.
                SaveConfiguration(configurationStorage);

                // The timer goes with the services; Start creates a new one.
                if (tmrThreadingTimer != null)
                    tmrThreadingTimer.Dispose();
                tmrThreadingTimer = null;
            }
            catch (Exception ex)
            {
                StringBuilder errString = new StringBuilder("Catched execption: ");
                errString.Append(ex);
                Trace.WriteLine(this, errString.ToString());
            }
        }

        /// <summary>
        /// Reads each saved setting, falling back to the same defaults as the constructor. Loading
        /// TimerActive does not start the timer; Start does that.
        /// </summary>
        public void LoadConfiguration(object pUnkConfigManager)
        {
            try
            {
                if ((bool)debug)
                {	// Log debug messages?
			
                    MsgLog.LogDebugMessage("AnnotationManager.LoadConfiguration");
                }

                configurationStorage = new ParamStg(pUnkConfigManager);

                if (configurationStorage != null)
                {
                    // Always start empty
                    annotationText.SetValue("", 0);

                    eventCounterText.Set(configurationStorage.GetStrValue(eventCounterText.Name, ""));
                    eventCounter.Set(configurationStorage.GetLongValue(eventCounter.Name, 0));
                    eventCounterDecrease.Set(configurationStorage.GetBoolValue(eventCounterDecrease.Name, false));
                    eventCounterAddNumber.Set(configurationStorage.GetBoolValue(eventCounterAddNumber.Name, true));
                    eventCounterAddTime.Set(configurationStorage.GetBoolValue(eventCounterAddTime.Name, false));
                    eventCounterAddPosition.Set(configurationStorage.GetBoolValue(eventCounterAddPosition.Name, false));
                    eventCounterAddDistance.Set(configurationStorage.GetBoolValue(eventCounterAddDistance.Name, false));
                    eventCounterAddText.Set(configurationStorage.GetBoolValue(eventCounterAddText.Name, false));
                    timerActive.Set(configurationStorage.GetBoolValue(timerActive.Name, false));
                    timerInterval.Set(configurationStorage.GetLongValue(timerInterval.Name, 60));
                }
            }
            catch (Exception ex)
            {
                StringBuilder errString = new StringBuilder("Catched execption: ");
                errString.Append(ex);
                Trace.WriteLine(this, errString.ToString());
            }
        }

        /// <summary>
        /// Writes ten settings, leaving out AnnotationText and Debug. The storage from
        /// LoadConfiguration is reused, and the argument is only used to create a new one when none
        /// exists yet.
        /// </summary>
        public void SaveConfiguration(object pUnkConfigManager)
        {
            try
            {
                if ((bool)debug)
                {	// Log debug messages?
			
                    MsgLog.LogDebugMessage("AnnotationManager.SaveConfiguration");
                }

                if (configurationStorage == null && pUnkConfigManager != null)
                    configurationStorage = new ParamStg(pUnkConfigManager);

                if (configurationStorage != null)
                {
                    configurationStorage.SetStrValue(eventCounterText.Name, eventCounterText);
                    configurationStorage.SetLongValue(eventCounter.Name, eventCounter);
                    configurationStorage.SetBoolValue(eventCounterDecrease.Name, eventCounterDecrease);
                    configurationStorage.SetBoolValue(timerActive.Name, timerActive);
                    configurationStorage.SetLongValue(timerInterval.Name, timerInterval);
                    configurationStorage.SetBoolValue(eventCounterAddNumber.Name, eventCounterAddNumber);
                    configurationStorage.SetBoolValue(eventCounterAddTime.Name, eventCounterAddTime);
                    configurationStorage.SetBoolValue(eventCounterAddPosition.Name, eventCounterAddPosition);
                    configurationStorage.SetBoolValue(eventCounterAddDistance.Name, eventCounterAddDistance);
                    configurationStorage.SetBoolValue(eventCounterAddText.Name, eventCounterAddText);
                }
            }
            catch (Exception ex)
            {
                StringBuilder errString = new StringBuilder("Catched execption: ");
                errString.Append(ex);
                Trace.WriteLine(this, errString.ToString());
            }
        }

        /// <summary>
        /// There are no sub-objects, matching SubObjectsCount of 0.
        /// </summary>
        public void EnumSubObjects(out object ppIUnkEnum)
        {
		    ppIUnkEnum = null;
        }

        #endregion

        #region IObjectInfo Members

        /// <summary>
        /// The IObjectInfo members return fixed empty values and ignore writes, except Name, which
        /// reads and writes the name field.
        /// </summary>
        public object Owner
        {
            get { return null; }
        }

        public string CLSID
        {
            get { return null; }
        }

        public string Description
        {
            get { return null; }
            set { }
        }

        public int ID
        {
            get { return 0; }
            set { }
        }

        public object MetaObject
        {
            get { return null; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int SubObjectsCount
        {
            get { return 0; }
        }

        #endregion

        #region ISensorNotify Members

        /// <summary>
        /// Timeouts and untagged data are ignored; only tagged data is used.
        /// </summary>
        public void SensorDataTimeout(int nDataId)
        {
            ;
        }

        /// <summary>
        /// Called for the Info.Text subscription; the first element of the data array becomes the
        /// annotation text, stamped with the sensor's time tag.
        /// </summary>
        public void SensorDataReceivedTagedNamed(ref object vSensorData, int nDataId, object pIUnkData, uint dwTimeTagLow, uint dwTimeTagHigh, string bstrReceiver)
        {
            // Joins the two 32-bit halves into one 64-bit time; for example, high 1 and low 5 give
            // 4294967301. The ulong literal makes the product 64-bit, so it cannot overflow.
            ulong time = dwTimeTagHigh * 0x100000000UL + dwTimeTagLow;
            object[] data = vSensorData as object[];
            // The data is expected as an object array with the text first.
            String textRawString = (String)data[0];
            annotationText.TimedUpdate(textRawString, time);
        }

        public void DataReceived(ref object vSensorData, int nDataId)
        {
            ;
        }

        public void NotifyAttributeChanged(int lCookie, string bstrAttribName, object vAttribValue, object pIUnkParam)
        {
            ;
        }

        /// <summary>
        /// Only the replay subscription is handled. Each change, on or off, also clears the
        /// annotation text with time 0.
        /// </summary>
        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            try
            {
                if (lCookie == replayCookie)
                {
                    // Convert.ToBoolean accepts a bool or a number, where any non-zero number is
                    // true.
                    replay = Convert.ToBoolean(vPar);
                    annotationText.SetValue("", 0);
                }
            }
            catch (Exception ex)
            {
                MsgLog.LogDebugMessage(ex.ToString());
            }
        }

        #endregion

        #region IParameterProviderDN Members

        /// <summary>
        /// These IParameterProviderDN calls pass straight to the provider; only SetParameter_r and
        /// SetParameterByTime_r add behaviour after it.
        /// </summary>
        public void SetParameterAttribute_r(string parameterName, string attributeName, object attributeValue, out int result)
        {
            paramProv.SetParameterAttribute_r(parameterName, attributeName, attributeValue, out result);
        }

        public void SerializeParameterInfo_r(string parameterName, object storage, out int result)
        {
           paramProv.SerializeParameterInfo_r(parameterName, storage, out result);
        }

        public void GetParameter_r(string parameterName, out object parameterValue, out int result)
        {
           paramProv.GetParameter_r(parameterName, out parameterValue, out result);
        }

        public void SubscribeEx1_r(string parameterName, object notificationCallback, out int cookie, out object parameterValue, out int result)
        {
           paramProv.SubscribeEx1_r(parameterName, notificationCallback, out cookie, out parameterValue, out result);
        }

        public void GetNextParameter_r(out string parameterName, out int result)
        {
          paramProv.GetNextParameter_r(out parameterName, out result);
        }

        /// <summary>
        /// As in SetParameter_r, the provider stores the value before the change handlers run, so
        /// the handlers see the new value.
        /// </summary>
        public void SetParameterByTime_r(string parameterName, object parameterValue, ulong time, out int result)
        {
            // When the incoming text equals the stored one but carries another time, TimedUpdate
            // gives the stored text the new time before the provider sets it. A call from
            // EventCounterChanged, which has just stored the same text and time, skips this
            // branch.
            if (parameterName == "AnnotationText")
            {
                object value;
                ulong timeInternal;
                int indicator;
                string info;
                annotationText.GetValue_r(out value, out timeInternal, out indicator, out info);
                if ((value.ToString() == parameterValue.ToString()) && (timeInternal != time))
                    annotationText.TimedUpdate((string)parameterValue, time);
            }

            // Unlike SetParameter_r, this path does not save the configuration, so a counter
            // stepped by Event is saved only when SetParameter_r or ReleaseServices runs.
            paramProv.SetParameterByTime_r(parameterName, parameterValue, time, out result);

            if (parameterName == "EventCounter")
                EventCounterChanged(time);
            else if (parameterName == "TimerInterval")
                TimerIntervalChanged();
            else if (parameterName == "TimerActive")
                TimerActiveChanged();
        }

        public void CloseSubscriptionEx_r(string parameterName, int cookie, out int result)
        {
          paramProv.CloseSubscriptionEx_r(parameterName, cookie, out result);
        }

        public void GetParameterAttribute_r(string parameterName, string attributeName, out object attribute, out int result)
        {
          paramProv.GetParameterAttribute_r(parameterName, attributeName, out attribute, out result);
        }

        public void GetParameterCount_r(out int count, out int result)
        {
          paramProv.GetParameterCount_r(out count, out result);
        }

        public void EnumParameters_r(out object enumerator, out int result)
        {
          paramProv.EnumParameters_r(out enumerator, out result);
        }

        public void GetParameterByTime_r(string parameterName, ulong time, out object parameterValue, out int result)
        {
          paramProv.GetParameterByTime_r(parameterName, time, out parameterValue, out result);
        }

        public void FindParameter_r(string parameterName, out object Parameter, out int result)
        {
          paramProv.FindParameter_r(parameterName, out Parameter, out result);
        }

        /// <summary>
        /// Sets without a time. An EventCounter change uses the current time for its annotation,
        /// and every set, whatever its name, saves the configuration.
        /// </summary>
        public void SetParameter_r(string parameterName, object parameterValue, out int result)
        {
            paramProv.SetParameter_r(parameterName, parameterValue, out result);

            if (parameterName == "EventCounter")
                EventCounterChanged((ulong)DateTime.Now.ToFileTime());
            else if (parameterName == "TimerInterval")
                TimerIntervalChanged();
            else if (parameterName == "TimerActive")
                TimerActiveChanged();

            SaveConfiguration(configurationStorage);
        }

        public void SubscribeEx_r(string parameterName, object notificationCallback, int cookie, out int result)
        {
          paramProv.SubscribeEx_r(parameterName, notificationCallback, cookie, out result);
        }

        public void GetFirstParameter_r(out string parameterName, out int result)
        {
          paramProv.GetFirstParameter_r(out parameterName, out result);
        }

        public void GetErrorInformation(out string info)
        {
          paramProv.GetErrorInformation(out info);
        }


        /// <summary>
        /// Builds the annotation from the parts the flags select, in a fixed order: number, UTC
        /// time, position, distance and text, each followed by a space. For example, with only time
        /// and position on, the text could be 14:03:27 5930.0000,N,00530.0000,E with a trailing
        /// space.
        /// </summary>
        private void EventCounterChanged(ulong time)
        {
            string text = "";
            if ((bool)eventCounterAddNumber)
                text += eventCounter.ToString() + " ";
            if ((bool)eventCounterAddTime)
            {
                // The file time is turned into local time and then back, so the printed time is
                // UTC.
                DateTime dt = DateTime.FromFileTime((long)time).ToUniversalTime();
                text += dt.ToString("HH:mm:ss") + " ";
            }
            if ((bool)eventCounterAddPosition && (ownShip != null))
            {
                // The own-ship values are unboxed as double.
                double lat = (double)ownShip.GetParameter("Latitude");
                double lon = (double)ownShip.GetParameter("Longitude");
                // Prints the position as degrees and minutes; for example, latitude 59.5 and
                // longitude 5.5 give 5930.0000,N,00530.0000,E.
                String pos = Position2String(lat, lon, "0000.0000", "00000.0000");
                text += pos + " ";
            }
            if ((bool)eventCounterAddDistance && (ownShip != null))
            {
                double dist = (double)ownShip.GetParameter("VesselDistance");
                text += dist.ToString("F3", cultureInfo) + " ";
            }
            if ((bool)eventCounterAddText)
            {
                text += eventCounterText + " ";
            }
            
            // The limit counts the trailing space. Longer text is cut to its first 80 characters
            // and a warning is logged.
            if (text.Length > 80)
            {
                MsgLog.LogWarningMessage("Too long annotation: " + text);
                text = text.Substring(0, 80);
            }
            // The field is set first, so SetParameterByTime_r reads back the same text and time
            // and skips its TimedUpdate branch.
            annotationText.SetValue(text, time);
            int result;
            SetParameterByTime_r(annotationText.Name, text, time, out result);
        }

        /// <summary>
        /// A new interval restarts an active timer, realigned; when the timer is inactive, the
        /// value is only stored for a later start.
        /// </summary>
        private void TimerIntervalChanged()
        {
            if ((bool)timerActive)
                StartTimer();
        }

        private void TimerActiveChanged()
        {
            if ((bool)timerActive)
                StartTimer();
            else
                StopTimer();
        }

        /// <summary>
        /// Aligns the first tick to the next whole multiple of the interval within the minute, then
        /// repeats every interval seconds. With interval 60 at 14:03:27.400, seconds is 32 and
        /// milliseconds is 599, so the first tick comes after 32599 ms, at about 14:04:00. With
        /// interval 15, the first tick comes at about 14:03:30.
        /// </summary>
        private void StartTimer()
        {
            // An interval of 0 only logs, and the timer keeps its current schedule.
            if (timerInterval >= 1)
            {
                // Before Start has created the timer, nothing is scheduled; Start calls this again
                // when TimerActive is set.
                if (tmrThreadingTimer != null)
                {
                    DateTime dt = DateTime.Now;
                    int seconds = timerInterval - 1 - (dt.Second % timerInterval);
                    int milliseconds = 999 - dt.Millisecond;
                    tmrThreadingTimer.Change((uint)(seconds * 1000 + milliseconds), timerInterval * 1000);
                }
            }
            else
                MsgLog.LogDebugMessage("AnnotationManager: Invalid timer interval");
        }

        /// <summary>
        /// Disarms without disposing, so StartTimer can re-arm the same timer.
        /// </summary>
        private void StopTimer()
        {
            if (tmrThreadingTimer != null)
                tmrThreadingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread each period; ticks during replay are dropped.
        /// </summary>
        private void ThreadingTimerCallback(object state)
        {
            if (replay == false)
                Event();
        }

        /// <summary>
        /// Formats as ddmm.mmmm,N or S,dddmm.mmmm,E or W. The sign picks the hemisphere letter, and
        /// the number is printed without it.
        /// </summary>
        private String Position2String(double latitude, double longitude, String formatLatitude, String formatLongitude)
        {
            String NS = "N";
            latitude = Degrees2DegreesMinutes(latitude);
            if (latitude < 0.0)
            {
                NS = "S";
                latitude = -latitude;
            }
            String WE = "E";

            longitude = Degrees2DegreesMinutes(longitude);
            if (longitude < 0.0)
            {
                WE = "W";
                longitude = -longitude;
            }

            return latitude.ToString(formatLatitude, cultureInfo) + "," + NS + "," + longitude.ToString(formatLongitude, cultureInfo) + "," + WE;
        }

        /// <summary>
        /// Turns decimal degrees into degrees times 100 plus minutes; for example, 59.5 gives 5930
        /// and -10.25 gives -1015, keeping the sign for Position2String.
        /// </summary>
        private double Degrees2DegreesMinutes(double pos)
        {
            double minutes = 60.0 * (pos - (int)pos);
            return 100.0 * (int)pos + minutes;
        }
        #endregion

        #region Interfaces defintions
        public interface IAnnotationManager
        {
            void Event();
        }
        #endregion
    }
}
