// Replacement of the host application's library Lornevia.CommonAndInterfaces (user side of the
// parameters): proxies that mirror parameters of the parameter server, hold local changes until
// they are accepted, and bind WinForms controls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.User
{
    /// <summary>
    /// One parameter of the server. SetValue is a pending local change until AcceptChanges writes
    /// it; values from the server are raised as ChangeType.valueChanged.
    /// </summary>
    public abstract class ParameterProxy : IParameterSubscriber2
    {
        public enum ChangeType
        {
            valueChanged,
            UpdatedLocal
        }

        public class ValueChangeEventArgs : EventArgs
        {
            public object parameterValue;
            public ChangeType changeType;
        }

        public delegate void ValueChangeEventHandler(object sender, ValueChangeEventArgs args);

        public event ValueChangeEventHandler ValueChangeEvent;

        private object serverValue;
        private object pendingValue;
        private bool changed;
        private IParameterServer server;
        private string fullName;
        private int cookie;
        internal ParameterProxySet Set;
        internal ControlBinding Binding;

        public string Name { get; private set; }

        public ParameterProxy Initialize(string name)
        {
            Name = name;
            return this;
        }

        protected object RawValue
        {
            get { return changed ? pendingValue : serverValue; }
        }

        protected void SetRawValue(object value)
        {
            pendingValue = value;
            changed = true;
            Raise(value, ChangeType.UpdatedLocal);
            Set?.OnStateChanged();
        }

        public bool HasChanged()
        {
            return changed;
        }

        public void RejectChanges()
        {
            changed = false;
            pendingValue = null;
            Set?.OnStateChanged();
        }

        internal void Connect(IParameterServer parameterServer, string name)
        {
            server = parameterServer;
            fullName = name;
        }

        internal void Subscribe()
        {
            object value;
            int result;
            server.Subscribe(fullName, this, out cookie, out value, out result);
            if (result == 0 && value != null)
                ServerValue(value);
        }

        internal void CloseSubscription()
        {
            int result;
            if (cookie != 0)
                server.CloseSubscription(fullName, cookie, out result);
            cookie = 0;
        }

        /// <summary>Reads the server once and raises the value as a server value.</summary>
        public void PollValue()
        {
            object value;
            int result;
            server.GetParameter(fullName, out value, out result);
            if (result == 0)
                ServerValue(value);
        }

        internal void Accept()
        {
            int result;
            if (!changed)
                return;
            changed = false;
            server.SetParameter(fullName, pendingValue, out result);
        }

        public void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam)
        {
            ServerValue(vPar);
        }

        private void ServerValue(object value)
        {
            Binding?.Show(value);
            serverValue = value;
            Raise(value, ChangeType.valueChanged);
        }

        private void Raise(object value, ChangeType changeType)
        {
            ValueChangeEvent?.Invoke(this, new ValueChangeEventArgs { parameterValue = value, changeType = changeType });
        }
    }

    public class StringParameterProxy : ParameterProxy
    {
        public string GetValue()
        {
            return Convert.ToString(RawValue, CultureInfo.InvariantCulture);
        }

        public void SetValue(string value)
        {
            SetRawValue(value);
        }
    }

    /// <summary>Reads the server's int and bool values as numbers (true is 1).</summary>
    public class IntParameterProxy : ParameterProxy
    {
        public int GetValue()
        {
            return ToInt(RawValue);
        }

        public void SetValue(int value)
        {
            SetRawValue(value);
        }

        protected static int ToInt(object value)
        {
            bool flag;
            if (value is bool || bool.TryParse(Convert.ToString(value), out flag))
                return Convert.ToBoolean(value) ? 1 : 0;
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Shows server values in the attached control on the control's own thread; a user edit of the
    /// control becomes SetValue.
    /// </summary>
    internal class ControlBinding
    {
        private readonly Control control;
        private readonly Action<object> show;
        private bool showing;

        public ControlBinding(Control control, Action<object> show)
        {
            this.control = control;
            this.show = show;
        }

        public bool Showing
        {
            get { return showing; }
        }

        public void Show(object value)
        {
            if (control.InvokeRequired)
            {
                control.BeginInvoke(new Action<object>(Show), value);
                return;
            }
            showing = true;
            try
            {
                show(value);
            }
            finally
            {
                showing = false;
            }
        }
    }

    public class GUIStringParameter : StringParameterProxy
    {
        public void Attach(TextBox textBox)
        {
            Binding = new ControlBinding(textBox, value => textBox.Text = Convert.ToString(value, CultureInfo.InvariantCulture));
            textBox.TextChanged += (sender, e) =>
            {
                if (!Binding.Showing)
                    SetValue(textBox.Text);
            };
        }
    }

    public class GUIIntParameter : IntParameterProxy
    {
        public void Attach(CheckBox checkBox)
        {
            Binding = new ControlBinding(checkBox, value => checkBox.Checked = ToInt(value) != 0);
            checkBox.CheckedChanged += (sender, e) =>
            {
                if (!Binding.Showing)
                    SetValue(checkBox.Checked ? 1 : 0);
            };
        }

        /// <summary>A server value outside the control's range is shown held to that range.</summary>
        public void Attach(NumericUpDown numericUpDown)
        {
            Binding = new ControlBinding(numericUpDown, value => numericUpDown.Value = Math.Min(numericUpDown.Maximum, Math.Max(numericUpDown.Minimum, ToInt(value))));
            numericUpDown.ValueChanged += (sender, e) =>
            {
                if (!Binding.Showing)
                    SetValue((int)numericUpDown.Value);
            };
        }
    }

    /// <summary>
    /// A set of proxies on one server, named relative to the prefix given to Subscribe or
    /// PollValues ("prefix/name"). StateChanged is raised whenever HasChanges may have changed.
    /// </summary>
    public class ParameterProxySet
    {
        public delegate void StateChangeEventHandler(object sender, EventArgs e);

        public event StateChangeEventHandler StateChanged;

        private readonly List<ParameterProxy> parameters = new List<ParameterProxy>();
        private readonly IParameterServer server;
        private string prefix = "";

        public ParameterProxySet(object parameterServer)
        {
            server = parameterServer as IParameterServer;
        }

        public IEnumerable<ParameterProxy> Parameters
        {
            get { return parameters; }
        }

        public void Add(ParameterProxy parameter)
        {
            parameters.Add(parameter);
            parameter.Set = this;
        }

        private void Connect(string serverPrefix)
        {
            prefix = serverPrefix;
            foreach (ParameterProxy parameter in parameters)
                parameter.Connect(server, prefix + "/" + parameter.Name);
        }

        /// <summary>Subscribes each proxy and gives it the current value.</summary>
        public void Subscribe(string serverPrefix)
        {
            Connect(serverPrefix);
            foreach (ParameterProxy parameter in parameters)
                parameter.Subscribe();
            OnStateChanged();
        }

        /// <summary>Reads each proxy's value once, with no subscription.</summary>
        public void PollValues(string serverPrefix)
        {
            Connect(serverPrefix);
            foreach (ParameterProxy parameter in parameters)
                parameter.PollValue();
        }

        /// <summary>Writes a value at once, outside the set's pending changes.</summary>
        public void SetStr(string name, string value)
        {
            int result;
            server.SetParameter(prefix + "/" + name, value, out result);
        }

        public void AcceptChanges()
        {
            foreach (ParameterProxy parameter in parameters)
                parameter.Accept();
            OnStateChanged();
        }

        public bool HasChanges()
        {
            return parameters.Any(p => p.HasChanged());
        }

        public void Terminate()
        {
            foreach (ParameterProxy parameter in parameters)
                parameter.CloseSubscription();
        }

        internal void OnStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
