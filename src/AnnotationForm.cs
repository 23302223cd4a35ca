/*
 * Shows a modal COM-hosted dialog that edits annotation settings held as named values on a
 * parameter server. Initialize finds the services from its argument and binds parameter proxies to
 * the controls. Activate restores the saved position, shows the dialog and then ends the proxies.
 * When the port or sensor lists change on the server, the form rebuilds two extra proxy sets, one
 * for port protocols and one for sensor ports. Apply checks those sets before it sets the chosen
 * port's protocol to Nmea, and it can free the port from other sensors. Closing saves the form
 * bounds and drops every service reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
 
using PortSetup = Lornevia.SensorIoManagement.PortSetup;
 
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Parameter.User;
using Lornevia.CommonAndInterfaces.Utility.Logging;
 
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.CommonAndInterfaces.Interop.HelpManagement;
using Lornevia.CommonAndInterfaces.Interop.MmiManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
 
namespace Lornevia.EchoSounderViews.Annotation
{
    /// <summary>
    /// The fixed Guid and ProgId let a COM host create the form, then drive it through
    /// IFormControl, IDataSourceObserver and IPersistState.
    /// </summary>
    [Guid("93963996-8313-4a55-906e-9bb182778e45"), ProgId("Lornevia.Annotation.AnnotationForm")]
    [ComVisible(true)]
    public class AnnotationForm : Form, IFormControl, IDataSourceObserver, Lornevia.CommonAndInterfaces.Interop.PersistState.IPersistState
    {
        /// <summary>
        /// These path segments are joined into parameter names, for example
        /// SensorIOControl/HWPortManager/Serial1/Protocol or
        /// SensorIOControl/Sensors/Annotation/PortNo.
        /// </summary>
        private const string AvailablePortsString = "AvailablePorts";
        private const string annotationSensorString = "Annotation";
        private const string SensorPortNoString = "PortNo";
        private const string ProtocolString = "Protocol";
        private const string sensorIOControlString = "SensorIOControl";
        private const string HWPortManagerString = "HWPortManager";
 
        /// <summary>
        /// The server application name is passed to Subscribe, PollValues and the child dialogs.
        /// NotifyActiveSourceChanged only replaces the stored value, so paramSet uses whatever
        /// value was current when Initialize subscribed it.
        /// </summary>
        private string serverApplicationPrefix = "Local";
        private System.ComponentModel.Container components;
 
        // Screen Services
        private Lornevia.CommonAndInterfaces.Interop.HelpManagement.IHelpMgr helpManager;
 
        /// <summary>
        /// Set in Initialize from the located services and cleared by ReleaseServices when the form
        /// closes. After that, the port setup dialogs get a null integrator.
        /// </summary>
        private Lornevia.CommonAndInterfaces.Interop.ComponentManagement.IComponentIntegrator integrator = null;
        private Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterServer parameterServer = null;
 
        /// <summary>
        /// Taken from the optional second element of Initialize's array, or replaced by LoadState
        /// and SaveState. While it is non-null, Activate loads the position and closing saves it.
        /// </summary>
        private Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage.IStructuredParameterStorage2 stateStorage = null;
 
        // Parameters
        private ParameterProxySet paramSet;
 
        /// <summary>
        /// Each GUI proxy is tied to the value AnnotationManager/&lt;name&gt; and attached to one
        /// control in InitializeParameters.
        /// </summary>
        private GUIStringParameter annotationText = new GUIStringParameter();
        private GUIStringParameter eventCounterText = new GUIStringParameter();
 
        private GUIIntParameter eventCounter = new GUIIntParameter();
        private GUIIntParameter eventCounterDecrease = new GUIIntParameter();
        private GUIIntParameter eventCounterAddNumber = new GUIIntParameter();
        private GUIIntParameter eventCounterAddTime = new GUIIntParameter();
        private GUIIntParameter eventCounterAddPosition = new GUIIntParameter();
        private GUIIntParameter eventCounterAddDistance = new GUIIntParameter();
        private GUIIntParameter eventCounterAddText = new GUIIntParameter();
        private GUIIntParameter timerActive = new GUIIntParameter();
        private GUIIntParameter timerInterval = new GUIIntParameter();
 
        /// <summary>
        /// This proxy is attached to no control. The port combo box is kept in step by hand,
        /// through AnnotationPortChanged and SelectionChangeCommitted.
        /// </summary>
        private StringParameterProxy annotationPort = new GUIStringParameter();        
 
        /// <summary>
        /// Both proxies carry comma-separated lists and only drive the handlers that rebuild the
        /// combo box and the two extra proxy sets.
        /// </summary>
        private StringParameterProxy availablePorts = new StringParameterProxy();
        private StringParameterProxy availableSensors = new StringParameterProxy();
        private String[] availablePortsList;
        /// <summary>
        /// Null until the first port or sensor list arrives. After that, each list change replaces
        /// the set with a new one.
        /// </summary>
        private ParameterProxySet paramSetPortProtocols;
        private ParameterProxySet paramSetSensorPorts;
 
        // Private classes
        private class SerialPortProtocolParameter : StringParameterProxy
        {
            /// <summary>
            /// Keeps the port name with its protocol proxy, so isPortChangeOK can match ports
            /// without parsing the parameter path.
            /// </summary>
            public string port;
        }
 
        private class SensorPortParameter : StringParameterProxy
        {
            /// <summary>
            /// Keeps the sensor name with its PortNo proxy, so a conflict message can name the
            /// sensors that use a port.
            /// </summary>
            public string sensor;
        }
 
        /// <summary>
        /// Only the controls are built here. Services and parameter bindings need Initialize before
        /// the dialog holds live data.
        /// </summary>
        public AnnotationForm()
        {
            InitializeComponent();
        }
 
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
 
        #region IDataSourceObserver Members
 
        /// <summary>
        /// Only stores the name. Subscriptions made earlier are not redone, while later PollValues
        /// calls and child dialogs use the new name.
        /// </summary>
        public void NotifyActiveSourceChanged(string bstrServerApplication)
        {
            serverApplicationPrefix = bstrServerApplication;
        }
 
        #endregion
 
        #region Windows Form Designer generated code
        /// <summary>
        /// Designer controls. Most are bound to GUI proxies in InitializeParameters; the buttons
        /// and combo box are wired to the handlers below.
        /// </summary>
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonHelp;
        private System.Windows.Forms.Button buttonApply;
        private System.Windows.Forms.NumericUpDown numericUpDownEventCounter;
        private System.Windows.Forms.CheckBox checkBoxTimerActive;
        private System.Windows.Forms.Label labelSecond;
        private System.Windows.Forms.NumericUpDown numericUpDownTimerInterval;
        private System.Windows.Forms.CheckBox checkBoxEventCounterDecrease;
        private System.Windows.Forms.CheckBox checkBoxAddTime;
        private System.Windows.Forms.CheckBox checkBoxAddDistance;
        private System.Windows.Forms.GroupBox groupBoxPort;
        private System.Windows.Forms.Button buttonAnnotationPortSetup;
        private System.Windows.Forms.ComboBox comboBoxAnnotationPort;
        private System.Windows.Forms.GroupBox groupBoxTimer;
        private System.Windows.Forms.GroupBox groupBoxEventNumber;
        private System.Windows.Forms.GroupBox groupBoxEventTextAddition;
        private System.Windows.Forms.CheckBox checkBoxAddText;
        private System.Windows.Forms.TextBox textBoxEventText;
        private System.Windows.Forms.TextBox textBoxAnnotationText;
        private System.Windows.Forms.CheckBox checkBoxAddPosition;
        private System.Windows.Forms.Button buttonAnnotationTextInput;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.CheckBox checkBoxAddNumber;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonOK;


        /// <summary>
        /// Every ApplyResources call takes text and layout from the culture's resources. The help
        /// button's Tag names the page passed to the help manager. The combo box starts with one
        /// resource item, which AvailablePortsChanged keeps at index 0. The event counter allows 0
        /// to 10000 and starts at 10000. The timer interval allows 1 to 60 and starts at 3. Closing
        /// is hooked so the position is saved on every way out.
        /// </summary>
        private void InitializeComponent()
        {

            // Component resourece manager to support various laguages
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AnnotationForm));
            this.buttonHelp = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonApply = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.textBoxAnnotationText = new System.Windows.Forms.TextBox();
            this.numericUpDownEventCounter = new System.Windows.Forms.NumericUpDown();
            this.groupBoxEventNumber = new System.Windows.Forms.GroupBox();
            this.checkBoxEventCounterDecrease = new System.Windows.Forms.CheckBox();
            this.checkBoxAddPosition = new System.Windows.Forms.CheckBox();
            this.checkBoxAddTime = new System.Windows.Forms.CheckBox();
            this.checkBoxAddDistance = new System.Windows.Forms.CheckBox();
            this.numericUpDownTimerInterval = new System.Windows.Forms.NumericUpDown();
            this.checkBoxTimerActive = new System.Windows.Forms.CheckBox();
            this.groupBoxTimer = new System.Windows.Forms.GroupBox();
            this.labelSecond = new System.Windows.Forms.Label();
            this.comboBoxAnnotationPort = new System.Windows.Forms.ComboBox();
            this.groupBoxPort = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonAnnotationPortSetup = new System.Windows.Forms.Button();
            this.buttonAnnotationTextInput = new System.Windows.Forms.Button();
            this.groupBoxEventTextAddition = new System.Windows.Forms.GroupBox();
            this.checkBoxAddNumber = new System.Windows.Forms.CheckBox();
            this.textBoxEventText = new System.Windows.Forms.TextBox();
            this.checkBoxAddText = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownEventCounter)).BeginInit();
            this.groupBoxEventNumber.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTimerInterval)).BeginInit();
            this.groupBoxTimer.SuspendLayout();
            this.groupBoxPort.SuspendLayout();
            this.groupBoxEventTextAddition.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();

            // 
            // Help
            //
            resources.ApplyResources(this.buttonHelp, "buttonHelp");
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.Tag = "ek6_para_annotation.html";
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            //
            // Cancel
            //
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            //
            // Apply
            //
            resources.ApplyResources(this.buttonApply, "buttonApply");
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
 
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);

            //
            // textBoxAnnotationText
            //
            resources.ApplyResources(this.textBoxAnnotationText, "textBoxAnnotationText");
            this.textBoxAnnotationText.Name = "textBoxAnnotationText";
            this.textBoxAnnotationText.ReadOnly = true;
            this.textBoxAnnotationText.TabStop = false;
            //
            // numericUpDownEventCounter
            //
            resources.ApplyResources(this.numericUpDownEventCounter, "numericUpDownEventCounter");
            this.numericUpDownEventCounter.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.numericUpDownEventCounter.Name = "numericUpDownEventCounter";
            this.numericUpDownEventCounter.Value = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            //
            // groupBoxEventNumber
            //
            this.groupBoxEventNumber.Controls.Add(this.numericUpDownEventCounter);
            this.groupBoxEventNumber.Controls.Add(this.checkBoxEventCounterDecrease);
            resources.ApplyResources(this.groupBoxEventNumber, "groupBoxEventNumber");
            this.groupBoxEventNumber.Name = "groupBoxEventNumber";
            this.groupBoxEventNumber.TabStop = false;
            //
            // checkBoxEventCounterDecrease
            //
            resources.ApplyResources(this.checkBoxEventCounterDecrease, "checkBoxEventCounterDecrease");
            this.checkBoxEventCounterDecrease.Name = "checkBoxEventCounterDecrease";
            //
            // checkBoxAddPosition
            //
            resources.ApplyResources(this.checkBoxAddPosition, "checkBoxAddPosition");
            this.checkBoxAddPosition.Name = "checkBoxAddPosition";
            //
            // checkBoxAddTime
            //
            resources.ApplyResources(this.checkBoxAddTime, "checkBoxAddTime");
            this.checkBoxAddTime.Name = "checkBoxAddTime";
            //
            // checkBoxAddDistance
            //
            resources.ApplyResources(this.checkBoxAddDistance, "checkBoxAddDistance");
            this.checkBoxAddDistance.Name = "checkBoxAddDistance";
            //
            // numericUpDownTimerInterval
            //
            resources.ApplyResources(this.numericUpDownTimerInterval, "numericUpDownTimerInterval");
            this.numericUpDownTimerInterval.Maximum = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.numericUpDownTimerInterval.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownTimerInterval.Name = "numericUpDownTimerInterval";
            this.numericUpDownTimerInterval.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});
            //
            // checkBoxTimerActive
            //
            resources.ApplyResources(this.checkBoxTimerActive, "checkBoxTimerActive");
            this.checkBoxTimerActive.Name = "checkBoxTimerActive";
            // 
            // groupBoxTimer
            // 
            this.groupBoxTimer.Controls.Add(this.labelSecond);
            this.groupBoxTimer.Controls.Add(this.numericUpDownTimerInterval);
            this.groupBoxTimer.Controls.Add(this.checkBoxTimerActive);
            resources.ApplyResources(this.groupBoxTimer, "groupBoxTimer");
            this.groupBoxTimer.Name = "groupBoxTimer";
            this.groupBoxTimer.TabStop = false;
            //
            // labelSecond
            //
            resources.ApplyResources(this.labelSecond, "labelSecond");
            this.labelSecond.Name = "labelSecond";
            //
            // comboBoxAnnotationPort
            //
            resources.ApplyResources(this.comboBoxAnnotationPort, "comboBoxAnnotationPort");
            this.comboBoxAnnotationPort.Items.AddRange(new object[] {
            resources.GetString("comboBoxAnnotationPort.Items")});
            this.comboBoxAnnotationPort.Name = "comboBoxAnnotationPort";
            this.comboBoxAnnotationPort.SelectionChangeCommitted += new EventHandler(comboBoxAnnotationPort_SelectionChangeCommitted);
            // 
            // groupBoxPort
            // 
            this.groupBoxPort.Controls.Add(this.label1);
            this.groupBoxPort.Controls.Add(this.buttonAnnotationPortSetup);
            this.groupBoxPort.Controls.Add(this.comboBoxAnnotationPort);
 
            resources.ApplyResources(this.groupBoxPort, "groupBoxPort");
            this.groupBoxPort.Name = "groupBoxPort";
            this.groupBoxPort.TabStop = false;
            //
            // label1
            //
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";

 
            //
            // buttonAnnotationPortSetup
            //
            resources.ApplyResources(this.buttonAnnotationPortSetup, "buttonAnnotationPortSetup");
            this.buttonAnnotationPortSetup.Name = "buttonAnnotationPortSetup";
            this.buttonAnnotationPortSetup.Click += new System.EventHandler(this.buttonAnnotationPortSetup_Click);
            //
            // buttonAnnotationTextInput
            //
            resources.ApplyResources(this.buttonAnnotationTextInput, "buttonAnnotationTextInput");
            this.buttonAnnotationTextInput.Name = "buttonAnnotationTextInput";
            this.buttonAnnotationTextInput.Click += new System.EventHandler(buttonAnnotationTextInput_Click);
            //
            // groupBoxEventTextAddition
            //
            this.groupBoxEventTextAddition.Controls.Add(this.checkBoxAddNumber);
            this.groupBoxEventTextAddition.Controls.Add(this.textBoxEventText);
            this.groupBoxEventTextAddition.Controls.Add(this.checkBoxAddText);
            this.groupBoxEventTextAddition.Controls.Add(this.checkBoxAddPosition);
            this.groupBoxEventTextAddition.Controls.Add(this.checkBoxAddTime);
            this.groupBoxEventTextAddition.Controls.Add(this.checkBoxAddDistance);
            resources.ApplyResources(this.groupBoxEventTextAddition, "groupBoxEventTextAddition");
            this.groupBoxEventTextAddition.Name = "groupBoxEventTextAddition";
            this.groupBoxEventTextAddition.TabStop = false;
            //
            // CheckBoxAddNumber
            //
            resources.ApplyResources(this.checkBoxAddNumber, "checkBoxAddNumber");
            this.checkBoxAddNumber.Name = "checkBoxAddNumber";
            //
            // textBoxEventText
            //
            resources.ApplyResources(this.textBoxEventText, "textBoxEventText");
            this.textBoxEventText.Name = "textBoxEventText";
            //
            // checkBoxAddText
            //
            resources.ApplyResources(this.checkBoxAddText, "checkBoxAddText");
            this.checkBoxAddText.Name = "checkBoxAddText";
            //
            // groupBox1
            //
            this.groupBox1.Controls.Add(this.textBoxAnnotationText);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            //
            // groupBox2
            //
            this.groupBox2.Controls.Add(this.buttonAnnotationTextInput);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            //
            // groupBox3
            //
            this.groupBox3.Controls.Add(this.groupBoxTimer);
            this.groupBox3.Controls.Add(this.groupBoxEventNumber);
            this.groupBox3.Controls.Add(this.groupBoxEventTextAddition);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
 
 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.groupBoxPort);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AnnotationForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.AnnotationForm_Closing);
            
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownEventCounter)).EndInit();
            this.groupBoxEventNumber.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTimerInterval)).EndInit();
            this.groupBoxTimer.ResumeLayout(false);
            this.groupBoxPort.ResumeLayout(false);
            this.groupBoxEventTextAddition.ResumeLayout(false);
            this.groupBoxEventTextAddition.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);
 
        }
 
        #endregion
 
        #region IFormControl Members
 
        /// <summary>
        /// p must be an object array. Element 0 goes to ServiceLocator, and an optional element 1
        /// is the state storage. If p is not such an array, indexing throws and the catch swallows
        /// it, so no parameters are bound.
        /// </summary>
        public void Initialize(object p)
        {
            try
            {
                // Connect to services
                object[] initData = p as object[];
                ServiceLocator srvLoc = new ServiceLocator(initData[0]);
 
                integrator = srvLoc.LocateService(typeof(Lornevia.CommonAndInterfaces.Interop.ComponentManagement.IComponentIntegrator)) as Lornevia.CommonAndInterfaces.Interop.ComponentManagement.IComponentIntegrator;
                parameterServer = srvLoc.LocateService(typeof(Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterServer)) as Lornevia.CommonAndInterfaces.Interop.Parameter2.IParameterServer;
 
                helpManager = srvLoc.LocateService(typeof(Lornevia.CommonAndInterfaces.Interop.HelpManagement.IHelpMgr)) as Lornevia.CommonAndInterfaces.Interop.HelpManagement.IHelpMgr;
 
                // Is there any IStructuredParameterStorage interface
                if (initData.Length > 1)
                {
                    // The as-cast leaves stateStorage null when the second element is not that
                    // interface, and loading and saving are then skipped.
                    stateStorage = initData[1] as Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage.IStructuredParameterStorage2;
                }
 
                Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement.IStatusMessageSink3 statusSink = srvLoc.LocateService(typeof(Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement.IStatusMessageSink3)) as Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement.IStatusMessageSink3;
                // The status sink is optional. MsgLog is set up only when the locator returns one.
                if (statusSink != null)
                {
                    MsgLog.Initialize(statusSink);
                }
 
                // Initialize the parameter server
                InitializeParameters(parameterServer);
            }
            catch (Exception)
            {
            }
        }
 
        /// <summary>
        /// Returns 0 for OK and 1 for any other dialog result. It also returns 1 when an exception
        /// is swallowed. LoadState runs before ShowDialog so the saved position applies on show.
        /// </summary>
        public uint Activate(int lModeless)
        {
            try
            {
                // Get the state variables from the IStructuredParameterStorage
                if (stateStorage != null)
                {
                    // LoadState is handed the same storage and assigns it back to stateStorage.
                    LoadState(stateStorage, false, null);
                }
 
                uint returnValue;
 
                // Show the dialog
                if (System.Windows.Forms.DialogResult.OK == ShowDialog())
                {
                    returnValue = 0; // OK
                }
                else
                {
                    returnValue = 1; // Cancel
                }
 
                // Uninitialize Proxy Parameters
                TerminateParameters();
 
                // The proxies are ended after the dialog closes, whether the result was OK or
                // Cancel. Activate does not call InitializeParameters again, so a later Activate
                // would run without live bindings unless Initialize runs first.
                return returnValue;
            }
            catch (Exception)
            {
            }
            // Reached only when an exception was swallowed.
            return 1;
        }
 
        #endregion
 
        /// <summary>
        /// Only Top and Left are read back, each falling back to the current bounds, while the
        /// current size is kept. For example, a stored Top of 120 and Left of 300 give
        /// SetBounds(300, 120, width, height). Any error is swallowed and leaves the form where it
        /// was.
        /// </summary>
        public void LoadState(object pUnkStateContext, bool bPartialLoad, object pIUnkClientsEnum)
        {
            try
            {
                // save reference to state storage
                stateStorage = pUnkStateContext as IStructuredParameterStorage2;
 
                // set up parameter support of stucured storage
                ParamStg stgParams = new ParamStg(pUnkStateContext);
 
                // get form position
                int top = stgParams.GetLongValue("Top", this.Bounds.Top);
                int left = stgParams.GetLongValue("Left", this.Bounds.Left);
                SetBounds(left, top, Bounds.Width, Bounds.Height);
 
            }
            catch (Exception)
            {
            }
        }
 
        /// <summary>
        /// Writes all four bounds values, but LoadState reads back only Top and Left. Any error is
        /// swallowed.
        /// </summary>
        public void SaveState(object pUnkStateContext, bool bPartialSave, object pIUnkClientsEnum)
        {
            try
            {
                stateStorage = pUnkStateContext as IStructuredParameterStorage2;
 
                // set up parameter support of stucured storage
                ParamStg stgParams = new ParamStg(pUnkStateContext);
 
                // save Form position
                stgParams.SetLongValue("Top", this.Bounds.Top);
                stgParams.SetLongValue("Left", this.Bounds.Left);
                stgParams.SetLongValue("Height", this.Bounds.Height);
                stgParams.SetLongValue("Width", this.Bounds.Width);
 
            }
            catch (Exception)
            {
            }
        }
 
        /// <summary>
        /// Each proxy's Initialize(path) result is added to paramSet, and most proxies are then
        /// attached to a control. All handlers, including StateChanged, are hooked before
        /// Subscribe, so changes raised while subscribing reach them.
        /// </summary>
        private void InitializeParameters(object srv)
        {
            paramSet = new ParameterProxySet(srv);
            string moduleRelativePath = "AnnotationManager/";
            string sensorRelativePath = "SensorIOControl/Sensors/";
            // This path is absolute: SensorIOControl/HWPortManager/AvailablePorts.
            paramSet.Add(availablePorts.Initialize("SensorIOControl/HWPortManager/" + AvailablePortsString));
            availablePorts.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(AvailablePortsChanged);
            // The path traces to SensorIOControl/Sensors/Annotation/PortNo.
            paramSet.Add(annotationPort.Initialize(sensorRelativePath + annotationSensorString + "/" + SensorPortNoString));
            annotationPort.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(AnnotationPortChanged);
            paramSet.Add(availableSensors.Initialize("SensorIOControl/AvailableSensors"));
            availableSensors.ValueChangeEvent += new ParameterProxy.ValueChangeEventHandler(AvailableSensorsChanged);
 
            // The rest follow one pattern. For example, TimerInterval becomes
            // AnnotationManager/TimerInterval and is attached to numericUpDownTimerInterval.
            paramSet.Add(annotationText.Initialize(moduleRelativePath + "AnnotationText"));
            annotationText.Attach(this.textBoxAnnotationText);
            paramSet.Add(timerActive.Initialize(moduleRelativePath + "TimerActive"));
            timerActive.Attach(this.checkBoxTimerActive);
            paramSet.Add(timerInterval.Initialize(moduleRelativePath + "TimerInterval"));
            timerInterval.Attach(this.numericUpDownTimerInterval);
            paramSet.Add(eventCounter.Initialize(moduleRelativePath + "EventCounter"));
            eventCounter.Attach(this.numericUpDownEventCounter);
            paramSet.Add(eventCounterDecrease.Initialize(moduleRelativePath + "EventCounterDecrease"));
            eventCounterDecrease.Attach(this.checkBoxEventCounterDecrease);
            paramSet.Add(eventCounterAddNumber.Initialize(moduleRelativePath + "EventCounterAddNumber"));
            eventCounterAddNumber.Attach(this.checkBoxAddNumber);
            paramSet.Add(eventCounterAddTime.Initialize(moduleRelativePath + "EventCounterAddTime"));
            eventCounterAddTime.Attach(this.checkBoxAddTime);
            paramSet.Add(eventCounterAddPosition.Initialize(moduleRelativePath + "EventCounterAddPosition"));
            eventCounterAddPosition.Attach(this.checkBoxAddPosition);
            paramSet.Add(eventCounterAddDistance.Initialize(moduleRelativePath + "EventCounterAddDistance"));
            eventCounterAddDistance.Attach(this.checkBoxAddDistance);
            paramSet.Add(eventCounterAddText.Initialize(moduleRelativePath + "EventCounterAddText"));
            eventCounterAddText.Attach(this.checkBoxAddText);
            paramSet.Add(eventCounterText.Initialize(moduleRelativePath + "EventCounterText"));
            eventCounterText.Attach(this.textBoxEventText);
 
            paramSet.StateChanged += new ParameterProxySet.StateChangeEventHandler(ParameterSetStateChanged);
 
            paramSet.Subscribe(serverApplicationPrefix);
        }
 
        /// <summary>
        /// StateChanged is unhooked before Terminate so that ending the proxies does not touch the
        /// Apply button. paramSet must exist, and the two extra sets are ended only if a list has
        /// already built them.
        /// </summary>
        private void TerminateParameters()
        {
            paramSet.StateChanged -= new ParameterProxySet.StateChangeEventHandler(ParameterSetStateChanged);
            paramSet.Terminate();
            if (paramSetPortProtocols != null)
            {
                paramSetPortProtocols.Terminate();
            }
            if (paramSetSensorPorts != null)
            {
                paramSetSensorPorts.Terminate();
            }
        }
 
        /// <summary>
        /// Called from the Closing handler. After it, Help does nothing and no storage is written.
        /// </summary>
        private void ReleaseServices()
        {
            integrator = null;
            parameterServer = null;
            stateStorage = null;
            helpManager = null;
        }
 
        /// <summary>
        /// Chooses the dialog by prefix: "Serial1" opens the serial setup and "Lan1" opens the LAN
        /// setup. Any other text, including the combo box's first entry, shows a message box with
        /// "Invalid Port" as its text and the port name as its caption.
        /// </summary>
        private void PortSetupForm(String sPort)
        {
            if (sPort.StartsWith("Serial"))
            {
                PortSetup.SerialPortSetupForm dlg = new PortSetup.SerialPortSetupForm(sPort, serverApplicationPrefix, integrator);
                dlg.ShowDialog();
            }
            else if (sPort.StartsWith("Lan"))
            {
                PortSetup.LanPortSetupForm dlg = new PortSetup.LanPortSetupForm(sPort, serverApplicationPrefix, integrator, true, false, null);
                dlg.ShowDialog();
            }
            else
            {
                MessageBox.Show("Invalid Port", sPort);
            }
        }
 
        /// <summary>
        /// The value is split on commas. The combo box lists every port except those whose name
        /// contains "eplay". For example, "Serial1,Lan1,Replay1" adds Serial1 and Lan1.
        /// FindStringExact returns -1 when the current port is not listed, which clears the
        /// selection.
        /// </summary>
        public void AvailablePortsChanged(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            availablePortsList = args.parameterValue.ToString().Split(',');
            if (availablePortsList != null)
            {
                // The ports are listed anew after the designer's "None" entry, and the shown port
                // is selected again.
                while (comboBoxAnnotationPort.Items.Count > 1)
                    comboBoxAnnotationPort.Items.RemoveAt(1);
                foreach (String port in availablePortsList)
                {
                    if (!port.Contains("eplay"))
                    {
                        comboBoxAnnotationPort.Items.Add(port);
                    }
                }
                comboBoxAnnotationPort.SelectedIndex = comboBoxAnnotationPort.FindStringExact(annotationPort.GetValue());
            }
 
            if (availablePortsList != null && availablePortsList.Length > 0)
            {
                // The old protocol set is ended before it is replaced. The new set covers every
                // listed port, including the ones left out of the combo box. An empty list value
                // still splits into one empty entry, so one proxy is created even then.
                if (paramSetPortProtocols == null)
                {
                    paramSetPortProtocols = new ParameterProxySet(parameterServer);
                }
                else
                {
                    paramSetPortProtocols.Terminate();
                    paramSetPortProtocols = new ParameterProxySet(parameterServer);
                }
                foreach (String port in availablePortsList)
                {
                    SerialPortProtocolParameter parameter = new SerialPortProtocolParameter();
                    parameter.port = port;
                    // For port Serial1 the path is SensorIOControl/HWPortManager/Serial1/Protocol.
                    paramSetPortProtocols.Add(parameter.Initialize(sensorIOControlString + "/" + HWPortManagerString + "/" + port + "/" + ProtocolString));
                }
                paramSetPortProtocols.PollValues(serverApplicationPrefix);
            }
        }
 
        /// <summary>
        /// Rebuilds the sensor set in the same way as the port protocol set. For example, the list
        /// "Gps,Annotation" gives proxies for SensorIOControl/Sensors/Gps/PortNo and
        /// SensorIOControl/Sensors/Annotation/PortNo.
        /// </summary>
        public void AvailableSensorsChanged(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            String[] sensorsList = args.parameterValue.ToString().Split(',');
            if (sensorsList != null && sensorsList.Length > 0)
            {
                if (paramSetSensorPorts == null)
                {
                    paramSetSensorPorts = new ParameterProxySet(parameterServer);
                }
                else
                {
                    paramSetSensorPorts.Terminate();
                    paramSetSensorPorts = new ParameterProxySet(parameterServer);
                }
                foreach (String sensor in sensorsList)
                {
                    SensorPortParameter parameter = new SensorPortParameter();
                    parameter.sensor = sensor;
                    paramSetSensorPorts.Add(parameter.Initialize(sensorIOControlString + "/Sensors/" + sensor + "/" + SensorPortNoString));
                }
                paramSetSensorPorts.PollValues(serverApplicationPrefix);
            }
        }
 
        /// <summary>
        /// Depends on the protocol set, and on the sensor set when there is a conflict, both built
        /// by the list handlers. A port that is not in the set, or that has the wanted protocol or
        /// "None", passes at once. Otherwise the user is asked, and OK sets the PortNo of each
        /// sensor on that port to "None".
        /// </summary>
        private bool isPortChangeOK(String port, String protocol)
        {
            foreach (SerialPortProtocolParameter p in paramSetPortProtocols.Parameters)
            {
                if (p.port == port)
                {
                    if (p.GetValue() == protocol || p.GetValue() == "None")
                    {
                        // Change is ok
                        return true;
                    }
                    else
                    {
                        // Collects the names of the sensors on the port, joined by commas, for
                        // example "Gps,Echo". If none match, sensors stays null, and the message
                        // shows an empty list while the change is still allowed.
                        String sensors = null;
                        foreach (SensorPortParameter sp in paramSetSensorPorts.Parameters)
                        {
                            if (sp.GetValue() == port)
                            {
                                if (sensors == null)
                                {
                                    sensors = sp.sensor;
                                }
                                else
                                {
                                    sensors += ",";
                                    sensors += sp.sensor;
                                }
                            }
                        }
                        String message = port + " is already used by the following sensor(s):\r\n\r\n" + sensors + "\r\n\r\n";
                        message += "Continue will release the port from the conflicting sensors(s)";
                        if (System.Windows.Forms.DialogResult.OK == MessageBox.Show(this, message, "Port protocol conflict", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning))
                        {
                            if (sensors != null)
                            {
                                String[] sensorsList = sensors.Split(',');
                                foreach (String sensor in sensorsList)
                                {
                                    String paraname = sensorIOControlString + "/Sensors/" + sensor + "/" + SensorPortNoString;
                                    // Written through the main set, the same way Apply writes the
                                    // protocol. The following AcceptChanges in Apply commits it
                                    // along with the others.
                                    paramSet.SetStr(paraname, "None");
                                }
                            }
                            // Change is ok
                            return true;
                        }
                        else
                        {
                            // Change is not ok
                            return false;
                        }
                    }
                }
            }
            // Change is ok
            return true;
        }
 
        /// <summary>
        /// Apply is enabled only while paramSet holds uncommitted changes.
        /// </summary>
        private void ParameterSetStateChanged(object sender, EventArgs e)
        {
            this.buttonApply.Enabled = paramSet.HasChanges();
        }
        /// <summary>
        /// UpdatedLocal changes are ignored so that SelectionChangeCommitted's own SetValue does
        /// not reset the combo box. A value from elsewhere moves the selection, or clears it when
        /// the port is not listed.
        /// </summary>
        public void AnnotationPortChanged(object sender, ParameterProxy.ValueChangeEventArgs args)
        {
            if (args.changeType != ParameterProxy.ChangeType.UpdatedLocal)
            {
                if (args.parameterValue != null)
                {
                    comboBoxAnnotationPort.SelectedIndex = comboBoxAnnotationPort.FindStringExact(args.parameterValue.ToString());
                }
            }
        }
        #region Event handlers
 
        /// <summary>
        /// Apply runs first. The dialog then closes with OK even if the user declined the port
        /// conflict and nothing was committed.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            buttonApply_Click(sender, e);
            // OK has been pressed
            DialogResult = DialogResult.OK;
            Close();
        }
 
        /// <summary>
        /// Close raises Closing, which saves the position and releases the services.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Cancel has been pressed
            DialogResult = DialogResult.Cancel;
            Close();
        }
 
        /// <summary>
        /// When the port changed to something other than "None", the port must pass the conflict
        /// check for protocol "Nmea". The port's protocol is then set to Nmea and all changes are
        /// committed. If the check is refused, only the port is reverted and polled again, and the
        /// other edits stay pending.
        /// </summary>
        private void buttonApply_Click(object sender, EventArgs e)
        {
            if (annotationPort.HasChanged() && (String.Compare(annotationPort.GetValue(), "None") != 0))
            {
                if (isPortChangeOK(annotationPort.GetValue(), "Nmea"))
                {
                    String paraName = sensorIOControlString + "/" + HWPortManagerString + "/" + annotationPort.GetValue() + "/";
                    paramSet.SetStr(paraName + ProtocolString, "Nmea");
                    paramSet.AcceptChanges();
                    this.buttonApply.Enabled = paramSet.HasChanges();
                }
                else
                {
                    annotationPort.RejectChanges();
                    annotationPort.PollValue();
                }
            }
            else
            {
                // The port is unchanged or set to "None", so no protocol is written and the
                // pending changes are committed directly.
                paramSet.AcceptChanges();
                this.buttonApply.Enabled = paramSet.HasChanges();
            }
        }
 
        private void buttonHelp_Click(object sender, EventArgs e)
        {
            // Show help file
            if (helpManager != null)
            {
                // The sender's Tag, set in InitializeComponent, names the help page. Only
                // buttonHelp is wired to this handler.
                helpManager.ShowHelp(this, ((Button)sender).Tag.ToString());
            }
        }
 
        /// <summary>
        /// The position must be saved before ReleaseServices clears stateStorage; in the other
        /// order nothing would be written. This runs for OK, Cancel and the window's close box.
        /// </summary>
        private void AnnotationForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Save state in state variables
            if (stateStorage != null)
            {
                SaveState(stateStorage, false, null);
            }
            ReleaseServices();
        }
 
        private void buttonAnnotationPortSetup_Click(object sender, EventArgs e)
        {
            // The shown port name is passed on, so the first combo box entry leads to the
            // invalid-port message.
            PortSetupForm(this.comboBoxAnnotationPort.Text);
        }
 
        void comboBoxAnnotationPort_SelectionChangeCommitted(Object sender, EventArgs e)
        {
            // Only a user commit raises this, so SelectedItem is set. The value is recorded
            // locally and committed later by Apply.
            annotationPort.SetValue(comboBoxAnnotationPort.SelectedItem.ToString());
        }

        /// <summary>
        /// The child dialog gets only the integrator, as element 0 with no storage element. The
        /// source name is set before Initialize so its subscription uses the current server. The
        /// dialog is disposed after it returns.
        /// </summary>
        void buttonAnnotationTextInput_Click(Object sender, EventArgs e)
        {
            object[] p = new object[1];
            p[0] = integrator;
            AnnotationTextInputForm form = new AnnotationTextInputForm();
            form.NotifyActiveSourceChanged(serverApplicationPrefix);
            form.Initialize(p);
            form.ShowDialog();
            form.Dispose();
        }
 
        #endregion
    }
}
