// Replacement of the host application's library Lornevia.CommonAndInterfaces (provider side of the
// parameters): typed parameters that notify their subscribers, and the provider that serves them to
// the parameter server by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;

namespace Lornevia.CommonAndInterfaces.Utility.Parameter.Provider
{
    /// <summary>
    /// A value with its time stamp and attributes. A write that leaves the value unchanged changes
    /// nothing and notifies nobody; any other write notifies every subscriber.
    /// </summary>
    public abstract class ParameterBase
    {
        private readonly Dictionary<int, IParameterSubscriber2> subscribers = new Dictionary<int, IParameterSubscriber2>();
        private static int nextCookie;
        internal readonly Dictionary<string, object> Attributes = new Dictionary<string, object>();
        protected object value;
        private ulong time;

        public string Name { get; private set; }

        protected void Init(string name, string description, object initialValue)
        {
            Name = name;
            Attributes["Description"] = description;
            Attributes["Default"] = initialValue;
            value = initialValue;
        }

        /// <summary>Converts a written value to the parameter's type; null with the reason if it does not fit.</summary>
        protected internal abstract object Parse(object newValue, out string error);

        protected void Update(object newValue, ulong newTime, bool always)
        {
            KeyValuePair<int, IParameterSubscriber2>[] targets;
            lock (subscribers)
            {
                if (!always && Equals(newValue, value))
                    return;
                value = newValue;
                time = newTime;
                targets = subscribers.ToArray();
            }
            foreach (KeyValuePair<int, IParameterSubscriber2> s in targets)
                s.Value.NotifyValueChanged(s.Key, newValue, newTime, null);
        }

        internal int Write(object newValue, ulong newTime, out string error)
        {
            object parsed = Parse(newValue, out error);
            if (parsed == null)
                return 1;
            Update(parsed, newTime, false);
            return 0;
        }

        internal object Value
        {
            get { return value; }
        }

        internal int Subscribe(IParameterSubscriber2 callback, int cookie)
        {
            lock (subscribers)
            {
                if (cookie == 0)
                    cookie = System.Threading.Interlocked.Increment(ref nextCookie);
                subscribers[cookie] = callback;
                return cookie;
            }
        }

        internal bool CloseSubscription(int cookie)
        {
            lock (subscribers)
                return subscribers.Remove(cookie);
        }

        public void GetValue_r(out object value, out ulong time, out int indicator, out string info)
        {
            lock (subscribers)
            {
                value = this.value;
                time = this.time;
            }
            indicator = 0;
            info = "";
        }

        protected static ulong Now()
        {
            return (ulong)DateTime.Now.ToFileTime();
        }

        public override string ToString()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class IntParameter : ParameterBase
    {
        private int minimum = int.MinValue;
        private int maximum = int.MaxValue;

        public IntParameter Initialize(string name, string description, int value)
        {
            return Initialize(name, description, value, int.MinValue, int.MaxValue, value);
        }

        public IntParameter Initialize(string name, string description, int value, int minimum, int maximum, int defaultValue)
        {
            Init(name, description, value);
            this.minimum = minimum;
            this.maximum = maximum;
            Attributes["Minimum"] = minimum;
            Attributes["Maximum"] = maximum;
            Attributes["Default"] = defaultValue;
            return this;
        }

        public void Set(int newValue)
        {
            Update(newValue, Now(), false);
        }

        public void SetValue(int newValue, ulong newTime)
        {
            Update(newValue, newTime, false);
        }

        protected internal override object Parse(object newValue, out string error)
        {
            int number;
            if (!int.TryParse(Convert.ToString(newValue, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                error = Name + ": not a whole number: " + newValue;
                return null;
            }
            if (number < minimum || number > maximum)
            {
                error = Name + ": " + number + " is outside " + minimum + ".." + maximum;
                return null;
            }
            error = null;
            return number;
        }

        public static implicit operator int(IntParameter parameter)
        {
            return (int)parameter.value;
        }

        /// <summary>A flag kept as a number: non-zero is true.</summary>
        public static explicit operator bool(IntParameter parameter)
        {
            return (int)parameter.value != 0;
        }
    }

    public class StringParameter : ParameterBase
    {
        public StringParameter Initialize(string name, string description, string value)
        {
            Init(name, description, value);
            return this;
        }

        public void Set(string newValue)
        {
            Update(newValue, Now(), false);
        }

        public void SetValue(string newValue, ulong newTime)
        {
            Update(newValue, newTime, false);
        }

        /// <summary>Stores the new time and notifies even when the text is unchanged.</summary>
        public void TimedUpdate(string newValue, ulong newTime)
        {
            Update(newValue, newTime, true);
        }

        protected internal override object Parse(object newValue, out string error)
        {
            error = null;
            return Convert.ToString(newValue, CultureInfo.InvariantCulture) ?? "";
        }

        public static implicit operator string(StringParameter parameter)
        {
            return (string)parameter.value;
        }
    }

    /// <summary>Takes true/false as well as 1/0 (any other whole number is true).</summary>
    public class BoolParameter : ParameterBase
    {
        public BoolParameter Initialize(string name, string description, bool value)
        {
            Init(name, description, value);
            return this;
        }

        public void Set(bool newValue)
        {
            Update(newValue, Now(), false);
        }

        protected internal override object Parse(object newValue, out string error)
        {
            string text = Convert.ToString(newValue, CultureInfo.InvariantCulture);
            bool flag;
            int number;
            error = null;
            if (bool.TryParse(text, out flag))
                return flag;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number != 0;
            error = Name + ": not a boolean: " + newValue;
            return null;
        }

        public static implicit operator bool(BoolParameter parameter)
        {
            return (bool)parameter.value;
        }
    }

    /// <summary>
    /// Serves the added parameter objects themselves, so changes made through them and through the
    /// provider reach the same subscribers. A failed call returns a non-zero result, and
    /// GetErrorInformation tells why.
    /// </summary>
    public class ParameterProvider : IParameterProviderDN
    {
        private readonly List<ParameterBase> parameters = new List<ParameterBase>();
        private int nextIndex;
        private string errorInformation = "";

        public void Add(ParameterBase parameter)
        {
            parameters.Add(parameter);
        }

        private ParameterBase Find(string parameterName, out int result)
        {
            ParameterBase parameter = parameters.Find(p => p.Name == parameterName);
            result = parameter == null ? Fail("Unknown parameter: " + parameterName) : 0;
            return parameter;
        }

        private int Fail(string info)
        {
            errorInformation = info;
            return 1;
        }

        public void GetParameter_r(string parameterName, out object parameterValue, out int result)
        {
            parameterValue = Find(parameterName, out result)?.Value;
        }

        public void GetParameterByTime_r(string parameterName, ulong time, out object parameterValue, out int result)
        {
            GetParameter_r(parameterName, out parameterValue, out result);
        }

        public void SetParameter_r(string parameterName, object parameterValue, out int result)
        {
            SetParameterByTime_r(parameterName, parameterValue, (ulong)DateTime.Now.ToFileTime(), out result);
        }

        public void SetParameterByTime_r(string parameterName, object parameterValue, ulong time, out int result)
        {
            ParameterBase parameter = Find(parameterName, out result);
            string error;
            if (parameter != null && parameter.Write(parameterValue, time, out error) != 0)
                result = Fail(error);
        }

        public void SubscribeEx_r(string parameterName, object notificationCallback, int cookie, out int result)
        {
            object value;
            Subscribe(parameterName, notificationCallback, cookie, out value, out result);
        }

        public void SubscribeEx1_r(string parameterName, object notificationCallback, out int cookie, out object parameterValue, out int result)
        {
            cookie = Subscribe(parameterName, notificationCallback, 0, out parameterValue, out result);
        }

        /// <summary>Returns the cookie: the given one, or a new one for 0.</summary>
        private int Subscribe(string parameterName, object notificationCallback, int givenCookie, out object parameterValue, out int result)
        {
            ParameterBase parameter = Find(parameterName, out result);
            IParameterSubscriber2 callback = notificationCallback as IParameterSubscriber2;
            parameterValue = null;
            if (parameter == null)
                return 0;
            if (callback == null)
            {
                result = Fail("The callback is no IParameterSubscriber2");
                return 0;
            }
            parameterValue = parameter.Value;
            return parameter.Subscribe(callback, givenCookie);
        }

        public void CloseSubscriptionEx_r(string parameterName, int cookie, out int result)
        {
            ParameterBase parameter = Find(parameterName, out result);
            if (parameter != null && !parameter.CloseSubscription(cookie))
                result = Fail("No subscription " + cookie + " on " + parameterName);
        }

        public void GetParameterAttribute_r(string parameterName, string attributeName, out object attribute, out int result)
        {
            ParameterBase parameter = Find(parameterName, out result);
            attribute = null;
            if (parameter != null && !parameter.Attributes.TryGetValue(attributeName, out attribute))
                result = Fail(parameterName + " has no attribute " + attributeName);
        }

        /// <summary>Only the description can be changed; the range and default are fixed.</summary>
        public void SetParameterAttribute_r(string parameterName, string attributeName, object attributeValue, out int result)
        {
            ParameterBase parameter = Find(parameterName, out result);
            if (parameter == null)
                return;
            if (attributeName == "Description")
                parameter.Attributes[attributeName] = Convert.ToString(attributeValue);
            else
                result = Fail("The attribute " + attributeName + " can't be set");
        }

        public void GetParameterCount_r(out int count, out int result)
        {
            count = parameters.Count;
            result = 0;
        }

        public void GetFirstParameter_r(out string parameterName, out int result)
        {
            nextIndex = 0;
            GetNextParameter_r(out parameterName, out result);
        }

        public void GetNextParameter_r(out string parameterName, out int result)
        {
            parameterName = nextIndex < parameters.Count ? parameters[nextIndex++].Name : null;
            result = parameterName == null ? Fail("No more parameters") : 0;
        }

        public void EnumParameters_r(out object enumerator, out int result)
        {
            enumerator = parameters.Select(p => p.Name).ToList().GetEnumerator();
            result = 0;
        }

        public void FindParameter_r(string parameterName, out object Parameter, out int result)
        {
            Parameter = Find(parameterName, out result);
        }

        /// <summary>Writes the parameter's name, value and attributes into the storage.</summary>
        public void SerializeParameterInfo_r(string parameterName, object storage, out int result)
        {
            ParameterBase parameter = Find(parameterName, out result);
            IStructuredParameterStorage target = storage as IStructuredParameterStorage;
            if (parameter == null)
                return;
            if (target == null)
            {
                result = Fail("No storage to serialize into");
                return;
            }
            target.SetStrValue("Name", parameter.Name);
            target.SetStrValue("Value", parameter.ToString());
            foreach (KeyValuePair<string, object> attribute in parameter.Attributes)
                target.SetStrValue(attribute.Key, Convert.ToString(attribute.Value, CultureInfo.InvariantCulture));
        }

        public void GetErrorInformation(out string info)
        {
            info = errorInformation;
        }
    }
}
