/*
 * Code-behind for the annotation window. It creates its view model, shows it in the bottom line
 * and routes the port setup button to the view model. It can also start the system on-screen
 * keyboard, closes that keyboard's window when the form closes, and commits typed text through the
 * view model when Return is pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using Lornevia.ScreenManagement.WindowManager.FormBase;
using Lornevia.CommonAndInterfaces.Utility;
using Lornevia.CommonAndInterfaces.PersistStateInterfaces;
using Lornevia.CommonAndInterfaces.MainUserInterfaces;

namespace Lornevia.EchoSounderViews.Annotation
{
	public partial class AnnotationForm2 : FormBase2
	{
		private Process oskProcess;

		public AnnotationForm2()
		{
			InitializeComponent();
			this.ViewModel = new AnnotationForm2ViewModel();
			this.formBottomLine.Content = ViewModel;

			portSetup.Click += new RoutedEventHandler(((AnnotationForm2ViewModel)ViewModel).portSetup_Click);
		}

		private void OSK_Click(object sender, RoutedEventArgs e)
		{
			oskProcess = ProcessUtilities.RunApplication(Environment.SystemDirectory + "\\osk.exe", "", ProcessWindowStyle.Normal, false);
			// Puts the text box back as the focused element of the grid's focus scope after the
			// keyboard starts.
			FocusManager.SetFocusedElement(Grid_1, textInput);
		}

		override protected void OnClosed(EventArgs e)
		{
			if (oskProcess != null && !oskProcess.HasExited)
			{
				oskProcess.CloseMainWindow();
			}
			base.OnClosed(e);
		}

		private void TextInputKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Return on an empty box does nothing. ManualText is set first so the text is already
			// in the view model when OK runs.
			if (e.Key == Key.Return && ((TextBox)sender).Text.Length > 0)
			{
				((AnnotationForm2ViewModel)ViewModel).ManualText = ((TextBox)sender).Text;
				ViewModel.OK();
			}
		}
	}
}
