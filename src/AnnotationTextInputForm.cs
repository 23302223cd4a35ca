/*
 * A modal dialog where the operator types an annotation text and sends it, on Apply or OK, to the
 * annotation manager's AnnotationText parameter through the parameter server, stamped with the
 * current file time. Initialize must run first, with an object array whose first element is the
 * run context; it locates the parameter server, the help manager and the status-message sink.
 * NotifyActiveSourceChanged sets the application prefix of the parameter path, and Activate shows
 * the dialog and maps its result.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Lornevia.CommonAndInterfaces.Interop;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.HelpManagement;
using Lornevia.CommonAndInterfaces.Interop.MmiManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.CommonAndInterfaces.Interop.SounderOperationManagement;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.Utility.Logging;

namespace Lornevia.EchoSounderViews.Annotation
{
	[ComVisible(true)]
	[Guid("F8AF85FB-BDD5-436e-9C79-4C7BE1D2191B")]
	[ProgId("Lornevia.Annotation.AnnotationTextInputForm")]
	public class AnnotationTextInputForm : System.Windows.Forms.Form, IFormControl, IDataSourceObserver
	{

		#region Member variables
		private System.ComponentModel.Container components;

		private IHelpMgr helpManager;
		private IComponentIntegrator integrator;
		private IParameterServer parameterServer;
    	/// <summary>
    	/// Replaced by NotifyActiveSourceChanged, so the next send targets that server
    	/// application's AnnotationManager/AnnotationText.
    	/// </summary>
    	private String serverApplicationPrefix = "Local";
    
		private System.Windows.Forms.TextBox textBoxAnnotationTextInput;
		private System.Windows.Forms.Button buttonHelp;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonApply;
		private System.Windows.Forms.Button buttonOK;
		#endregion

		#region Construction
		public AnnotationTextInputForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
	
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support 
		/// DO NOT modify the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AnnotationTextInputForm));
			this.textBoxAnnotationTextInput = new System.Windows.Forms.TextBox();
			this.buttonHelp = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonApply = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// textBoxAnnotationTextInput
			// 
			resources.ApplyResources(this.textBoxAnnotationTextInput, "textBoxAnnotationTextInput");
			this.textBoxAnnotationTextInput.Name = "textBoxAnnotationTextInput";
			// 
			// buttonHelp
			// 
			resources.ApplyResources(this.buttonHelp, "buttonHelp");
			this.buttonHelp.Name = "buttonHelp";
			this.buttonHelp.Tag = "ek6_para_annotation_text.html";
			this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
			// 
			// buttonCancel
			// 
			resources.ApplyResources(this.buttonCancel, "buttonCancel");
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// buttonApply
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
			// AnnotationTextInputForm
			// 
			resources.ApplyResources(this, "$this");
			this.Controls.Add(this.buttonHelp);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonApply);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.textBoxAnnotationTextInput);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AnnotationTextInputForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#region IFormControl Members

		/// <summary>
		/// If the argument is not an array or a lookup fails, the exception is swallowed and the
		/// services stay null. Apply then sends nothing and Help shows nothing.
		/// </summary>
		public void Initialize(object p)
		{
			try
			{
				object[] parameters = p as object[];

				ServiceLocator sl = new ServiceLocator(parameters[0]);
				integrator = sl.LocateService(typeof(IComponentIntegrator)) as IComponentIntegrator;
			
				parameterServer = sl.LocateService(typeof(IParameterServer)) as IParameterServer;
				helpManager = sl.LocateService(typeof(IHelpMgr)) as IHelpMgr;

				IStatusMessageSink3 statusMessageSink = sl.LocateService(typeof(IStatusMessageSink3)) as IStatusMessageSink3;
				if (statusMessageSink != null)
					MsgLog.Initialize(statusMessageSink);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Always shown modally, whatever lModeless says. Returns 0 for OK and 1 otherwise, also
		/// if showing the dialog throws.
		/// </summary>
		public uint Activate(int lModeless)
		{
			try
			{
				if (ShowDialog() == DialogResult.OK)
					return(0);
				else
					return(1);
			}
			catch (Exception)
			{
			}
			return(1);
		}

		#endregion

		#region IDataSourceObserver Members

		public void NotifyActiveSourceChanged(string bstrServerApplication)
		{
			 serverApplicationPrefix = bstrServerApplication;
		}

		#endregion

		private void buttonApply_Click(object sender, System.EventArgs e)
		{
			if (parameterServer != null)
			{
				UInt64 time = (UInt64)DateTime.Now.ToFileTime();
				int result = 0;
				// The full path is the prefix followed by AnnotationManager/AnnotationText, for
				// example Local/AnnotationManager/AnnotationText.
				String parameterName = serverApplicationPrefix + "/AnnotationManager/AnnotationText";
				parameterServer.SetParameterByTime(parameterName, textBoxAnnotationTextInput.Text, time, this, out result);
			}
		}

		/// <summary>
		/// Sends the text, then closes with OK, so Activate returns 0.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			buttonApply_Click(sender, e);
			this.DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// The button's Tag holds the help topic that is passed to the help manager.
		/// </summary>
		private void buttonHelp_Click(object sender, System.EventArgs e)
		{
			if (helpManager != null)
				helpManager.ShowHelp(this, ((Button)sender).Tag.ToString());
		}

		/// <summary>
		/// Closes with Cancel, so Activate returns 1; text from earlier Apply clicks has already
		/// been sent.
		/// </summary>
		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
