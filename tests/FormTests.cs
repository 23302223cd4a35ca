/*
 * Tests that drive the annotation settings dialog and the text input dialog the way a user would,
 * through a Host that opens them. Each test first schedules a WinForms timer with WhenOpen and
 * then opens a dialog. The timer fires inside the message loop that runs while the dialog is
 * shown, so the test's action runs against the live form. The tests expect host.Open and Activate
 * to return only after the dialog has closed. After that, they read parameter values back through
 * host.Server and search the host's text output.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AnnotationHost;
using Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement;
using Lornevia.EchoSounderViews.Annotation;
using Xunit;

namespace AnnotationTests
{
    /// <summary>Drives the dialogs as a user would, through the host that opens them.</summary>
    public class FormTests
    {
        /// <summary>
        /// Collects everything the host writes. The tests search it for "Help:" lines and for
        /// annotation text that has been sent.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly Host host;

        public FormTests()
        {
            // Path.GetTempFileName creates a new empty file. xUnit builds a new FormTests for
            // every test, so each test gets its own host and file. TextWriter.Synchronized
            // serialises writes that might come from other threads.
            host = new Host("EchoSounder", Path.GetTempFileName(), TextWriter.Synchronized(output));
        }

        /// <summary>Runs the action on the first visible form that matches, once it is open.</summary>
        private static Timer WhenOpen(Func<Form, bool> match, Action<Form> action)
        {
            // This is a System.Windows.Forms.Timer, so Tick runs on the UI thread and also fires
            // inside a modal dialog's loop. It polls every 100 ms until the form appears.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The Visible check skips forms that have been created but not shown yet. The
                // match predicate lets callers pick a dialog by type, caption or reference.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null)
                    return;
                // The timer is disposed before the action runs, so the action runs only once.
                // Without this, an action that opens another modal dialog would let this timer
                // fire again inside that dialog's loop.
                timer.Dispose();
                action(form);
            };
            timer.Start();
            // The timer is returned so a caller can dispose a watcher that may never fire, as the
            // port test does with its guard.
            return timer;
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // searchAllChildren is true, so controls nested in panels or group boxes are found. A
            // missing name throws IndexOutOfRangeException and a wrong type throws
            // InvalidCastException, and either one fails the test.
            return (T)form.Controls.Find(name, true)[0];
        }

        private static void Click(Form form, string button)
        {
            Find<Button>(form, button).PerformClick();
        }

        /// <summary>Picks an item as the user does, which raises SelectionChangeCommitted.</summary>
        private static void Choose(ComboBox comboBox, string item)
        {
            comboBox.SelectedItem = item;
            // Setting SelectedItem from code raises SelectedIndexChanged but not
            // SelectionChangeCommitted, which WinForms raises only for user changes. So the
            // protected OnSelectionChangeCommitted is invoked through reflection.
            typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(comboBox, new object[] { EventArgs.Empty });
        }

        /// <summary>The text of a message box, which Mono draws instead of showing it in a control.</summary>
        private static string MessageText(Form form)
        {
            // Joins each non-public instance string field of the form's runtime type, with "|"
            // before each one. A caller can then use Contains to test for the message text.
            return string.Concat(form.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => "|" + f.GetValue(form)));
        }

        private static Timer Answer(string caption, DialogResult answer)
        {
            // Setting DialogResult on a modal form closes it and makes its ShowDialog return that
            // answer.
            return WhenOpen(f => f.Text == caption, f => f.DialogResult = answer);
        }

        private uint OpenSettings(Action<Form> action)
        {
            // The action is scheduled before Open because Open does not return while the dialog is
            // up. Passing host.StateStorage lets the dialog keep its position between openings.
            WhenOpen(f => f is AnnotationForm, action);
            return host.Open(new AnnotationForm(), host.StateStorage);
        }

        private object Get(string name)
        {
            object value;
            int result;
            // "Local" is the host's own source. The remote test uses "Remote1" instead.
            host.Server.GetParameter("Local/" + name, out value, out result);
            return value;
        }

        [Fact]
        public void SettingsDialogShowsLiveValuesAndAppliesOnlyPendingEdits()
        {
            // The counter is set to 41 and then the event command raises it. The dialog must
            // therefore show 42 when it opens.
            host.Run("set AnnotationManager/EventCounter 41");
            host.Run("event");
            uint returned = OpenSettings(form =>
            {
                Assert.Equal(42m, Find<NumericUpDown>(form, "numericUpDownEventCounter").Value);
                // With "add number" checked and no event text, the annotation text is the counter
                // followed by a space: "42 ".
                Assert.Equal("42 ", Find<TextBox>(form, "textBoxAnnotationText").Text);
                Assert.True(Find<CheckBox>(form, "checkBoxAddNumber").Checked);
                // Apply stays disabled because nothing has been edited yet.
                Assert.False(Find<Button>(form, "buttonApply").Enabled);

                host.Manager.Event();
                // DoEvents processes the update that the binding posted to the control's thread.
                // The new value 43 appears, but Apply stays disabled because server values are not
                // pending edits.
                Application.DoEvents();
                Assert.Equal("43 ", Find<TextBox>(form, "textBoxAnnotationText").Text);
                Assert.False(Find<Button>(form, "buttonApply").Enabled);

                Find<CheckBox>(form, "checkBoxAddText").Checked = true;
                Find<TextBox>(form, "textBoxEventText").Text = "Wreck";
                Find<NumericUpDown>(form, "numericUpDownTimerInterval").Value = 5;
                Assert.True(Find<Button>(form, "buttonApply").Enabled);
                // The three edits are pending only, so the server still holds false until Apply is
                // clicked.
                Assert.Equal(false, Get("AnnotationManager/EventCounterAddText"));
                Click(form, "buttonApply");
                Assert.Equal(true, Get("AnnotationManager/EventCounterAddText"));
                Assert.Equal("Wreck", Get("AnnotationManager/EventCounterText"));
                Assert.Equal(5, Get("AnnotationManager/TimerInterval"));
                Assert.False(Find<Button>(form, "buttonApply").Enabled);

                // This edit is pending when Cancel is clicked, so it is discarded and TimerActive
                // remains false on the server.
                Find<CheckBox>(form, "checkBoxTimerActive").Checked = true;
                Click(form, "buttonCancel");
            });
            // The dialog returns 1 after Cancel and, as checked below, 0 after OK.
            Assert.Equal(1u, returned);
            Assert.Equal(false, Get("AnnotationManager/TimerActive"));

            returned = OpenSettings(form =>
            {
                Find<CheckBox>(form, "checkBoxEventCounterDecrease").Checked = true;
                Click(form, "buttonOK");
            });
            Assert.Equal(0u, returned);
            Assert.Equal(true, Get("AnnotationManager/EventCounterDecrease"));
        }

        [Fact]
        public void PortChoiceListsPortsAndAsksBeforeFreeingSensors()
        {
            OpenSettings(form =>
            {
                ComboBox ports = Find<ComboBox>(form, "comboBoxAnnotationPort");
                Assert.Equal(new[] { "None", "Serial1", "Serial2", "Lan1" }, ports.Items.Cast<string>());
                Assert.Equal("None", ports.Text);

                // The guard answers a conflict box with Cancel in case one appears for Lan1, so
                // the test cannot hang. It is disposed afterwards so that it cannot answer the
                // later conflict.
                Timer guard = Answer("Port protocol conflict", DialogResult.Cancel);
                Choose(ports, "Lan1");
                Click(form, "buttonApply");
                guard.Dispose();
                Assert.Equal("Lan1", Get("SensorIOControl/Sensors/Annotation/PortNo"));
                // Picking Lan1 for annotation also sets that port's protocol to Nmea.
                Assert.Equal("Nmea", Get("SensorIOControl/HWPortManager/Lan1/Protocol"));

                Choose(ports, "Serial2");
                Answer("Port protocol conflict", DialogResult.Cancel);
                Click(form, "buttonApply");
                // Serial2 is taken by the Motion sensor with protocol Tss1. Answering Cancel keeps
                // Lan1 in the combo box and leaves the Motion settings untouched.
                Assert.Equal("Lan1", ports.Text);
                Assert.Equal("Serial2", Get("SensorIOControl/Sensors/Motion/PortNo"));
                Assert.Equal("Tss1", Get("SensorIOControl/HWPortManager/Serial2/Protocol"));

                Choose(ports, "Serial2");
                Answer("Port protocol conflict", DialogResult.OK);
                // Answering OK frees Serial2: Motion's port becomes None, the protocol becomes
                // Nmea and annotation moves to Serial2.
                Click(form, "buttonOK");
            });
            Assert.Equal("None", Get("SensorIOControl/Sensors/Motion/PortNo"));
            Assert.Equal("Nmea", Get("SensorIOControl/HWPortManager/Serial2/Protocol"));
            Assert.Equal("Serial2", Get("SensorIOControl/Sensors/Annotation/PortNo"));
        }

        [Fact]
        public void SetupOpensTheDialogForThePortKindAndHelpAsksForThePage()
        {
            string[] captions = new string[3];
            OpenSettings(form =>
            {
                ComboBox ports = Find<ComboBox>(form, "comboBoxAnnotationPort");
                string[] choices = { "Serial1", "Lan1", "None" };
                for (int i = 0; i < choices.Length; i++)
                {
                    // Copies the loop variable because the lambda runs later, from the timer. By
                    // then i could already be 3, past the end of choices.
                    int index = i;
                    ports.SelectedItem = choices[i];
                    // Matches whichever other form opens, records its caption, its controls' text
                    // and any message-box text, then closes it so the Setup click returns.
                    WhenOpen(f => f != form, f => { captions[index] = f.Text + "|" + string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text)) + MessageText(f); f.Close(); });
                    Click(form, "buttonAnnotationPortSetup");
                }
                Click(form, "buttonHelp");
                Click(form, "buttonCancel");
            });
            // The port dialogs show the protocol read from the server: Nmea for Serial1 and None
            // for Lan1.
            Assert.Equal("Serial port setup: Serial1|Protocol: Nmea|Close", captions[0]);
            Assert.Equal("LAN port setup: Lan1|Protocol: None|Close", captions[1]);
            // With no port chosen, Setup shows a message box whose caption is "None" and whose
            // text mentions an invalid port.
            Assert.StartsWith("None|", captions[2]);
            Assert.Contains("|Invalid Port", captions[2]);
            // Help writes the page name to the host output.
            Assert.Contains("Help: ek6_para_annotation.html", output.ToString());
        }

        [Fact]
        public void DialogPositionIsKeptInTheStateStorage()
        {
            OpenSettings(form =>
            {
                form.Location = new Point(123, 145);
                Click(form, "buttonCancel");
            });
            Point shown = Point.Empty;
            OpenSettings(form =>
            {
                // On the second opening the dialog should come back at the position stored by the
                // first.
                shown = form.Location;
                Click(form, "buttonCancel");
            });
            Assert.Equal(new Point(123, 145), shown);
        }

        private uint OpenTextInput(Action<Form> action)
        {
            WhenOpen(f => f is AnnotationTextInputForm, action);
            // The text input dialog is opened without a state storage.
            return host.Open(new AnnotationTextInputForm(), null);
        }

        [Fact]
        public void TextInputSendsTheTypedTextOnApplyAndOkButNotOnCancel()
        {
            uint returned = OpenTextInput(form =>
            {
                Find<TextBox>(form, "textBoxAnnotationTextInput").Text = "Buoy 7";
                Click(form, "buttonApply");
                Assert.Contains("UTC: Buoy 7", output.ToString());
                System.Threading.Thread.Sleep(20);
                Click(form, "buttonOK");
            });
            Assert.Equal(0u, returned);
            // Apply and OK each send the text once, so two lines end with it. The line may end
            // with or without "\r", because Split('\n') leaves a "\r" behind on CRLF line endings.
            Assert.Equal(2, output.ToString().Split('\n').Count(l => l.EndsWith("UTC: Buoy 7\r") || l.EndsWith("UTC: Buoy 7")));

            returned = OpenTextInput(form =>
            {
                Find<TextBox>(form, "textBoxAnnotationTextInput").Text = "never";
                Click(form, "buttonHelp");
                Click(form, "buttonCancel");
            });
            Assert.Equal(1u, returned);
            // Cancel sends nothing, so the text typed before it never reaches the output.
            Assert.DoesNotContain("never", output.ToString());
            Assert.Contains("Help: ek6_para_annotation_text.html", output.ToString());

            OpenTextInput(form =>
            {
                Click(form, "buttonApply");
                Click(form, "buttonCancel");
            });
            // After an Apply with an empty box and then Cancel, the Local annotation text reads as
            // empty.
            Assert.Equal("", Get("AnnotationManager/AnnotationText"));
        }

        [Fact]
        public void TextInputFromTheSettingsDialogShowsInItsAnnotationText()
        {
            string shown = null;
            OpenSettings(form =>
            {
                // This nested watcher fires inside the loop of the input dialog, which the button
                // click below opens modally. The click returns once OK has closed that dialog.
                WhenOpen(f => f is AnnotationTextInputForm, input =>
                {
                    Find<TextBox>(input, "textBoxAnnotationTextInput").Text = "Buoy 8";
                    Click(input, "buttonOK");
                });
                Click(form, "buttonAnnotationTextInput");
                // Read after the input dialog has closed, this shows the text that was typed
                // there.
                shown = Find<TextBox>(form, "textBoxAnnotationText").Text;
                Click(form, "buttonCancel");
            });
            Assert.Equal("Buoy 8", shown);
        }

        [Fact]
        public void DialogsTalkToTheSourceChosenBeforeInitialize()
        {
            AnnotationManager remote = new AnnotationManager();
            host.Server.RegisterProvider("Remote1/AnnotationManager", remote);
            int result;
            // The counter is set directly on the remote manager. Reading 77 in the dialog
            // therefore proves that the dialog reads from Remote1.
            remote.SetParameter_r("EventCounter", 77, out result);

            AnnotationForm settings = new AnnotationForm();
            decimal counter = 0;
            WhenOpen(f => f == settings, form =>
            {
                counter = Find<NumericUpDown>(form, "numericUpDownEventCounter").Value;
                Click(form, "buttonCancel");
            });
            ((IDataSourceObserver)settings).NotifyActiveSourceChanged("Remote1");
            settings.Initialize(new object[] { host.Integrator, host.StateStorage });
            settings.Activate(0);
            Assert.Equal(77m, counter);

            AnnotationTextInputForm input = new AnnotationTextInputForm();
            WhenOpen(f => f == input, form =>
            {
                Find<TextBox>(form, "textBoxAnnotationTextInput").Text = "Remote text";
                Click(form, "buttonOK");
            });
            input.NotifyActiveSourceChanged("Remote1");
            input.Initialize(new object[] { host.Integrator });
            input.Activate(0);
            object value;
            remote.GetParameter_r("AnnotationText", out value, out result);
            Assert.Equal("Remote text", value);
            // The Local value is unchanged, which shows that OK wrote only to the remote manager.
            Assert.Equal("", Get("AnnotationManager/AnnotationText"));
        }
    }
}
