// Stand-ins for the host application's services, which can't be had: the component integrator,
// the parameter server, the status message sink, the structured parameter storage, the sensor data
// manager, the own-ship service and the help manager. Each does its plain work in memory (the
// storage also as a name=value file) so that the plug-in can run in the example host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.HelpManagement;
using Lornevia.CommonAndInterfaces.Interop.NotifySensor;
using Lornevia.CommonAndInterfaces.Interop.OwnShip;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Interop.Parameter2;
using Lornevia.CommonAndInterfaces.Interop.SensorManagement;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;

namespace HostStandIns
{
    /// <summary>Service provider for the given services and itself.</summary>
    public class ComponentIntegrator : IComponentIntegrator2
    {
        private readonly object globalConfiguration;
        private readonly object[] services;

        public ComponentIntegrator(object globalConfiguration, params object[] services)
        {
            this.globalConfiguration = globalConfiguration;
            this.services = services;
        }

        public object GetService(Type serviceType)
        {
            return serviceType.IsInstanceOfType(this) ? this : services.FirstOrDefault(serviceType.IsInstanceOfType);
        }

        public void GetGlobalConfiguration(out object config)
        {
            config = globalConfiguration;
        }
    }

    /// <summary>
    /// Full names are "application/component/parameter". A name whose "application/component" is
    /// registered goes to that provider with the rest of the name; any other name is held in the
    /// server's own store, which stands in for the host's other components.
    /// </summary>
    public class ParameterServer : IParameterServer, IParameterServerDN
    {
        private readonly Dictionary<string, IParameterProviderDN> providers = new Dictionary<string, IParameterProviderDN>();
        private readonly Dictionary<string, object> store = new Dictionary<string, object>();
        private readonly Dictionary<int, KeyValuePair<string, IParameterSubscriber2>> storeSubscribers = new Dictionary<int, KeyValuePair<string, IParameterSubscriber2>>();
        private int nextCookie;

        public void RegisterProvider(string componentPath, IParameterProviderDN provider)
        {
            providers[componentPath] = provider;
        }

        private IParameterProviderDN Route(string parameterName, out string rest)
        {
            string[] parts = parameterName.Split(new[] { '/' }, 3);
            IParameterProviderDN provider;
            rest = parts.Length == 3 ? parts[2] : null;
            return rest != null && providers.TryGetValue(parts[0] + "/" + parts[1], out provider) ? provider : null;
        }

        public void GetParameter(string parameterName, out object parameterValue, out int result)
        {
            string rest;
            IParameterProviderDN provider = Route(parameterName, out rest);
            if (provider != null)
            {
                provider.GetParameter_r(rest, out parameterValue, out result);
                return;
            }
            lock (store)
                result = store.TryGetValue(parameterName, out parameterValue) ? 0 : 1;
        }

        public void SetParameter(string parameterName, object parameterValue, out int result)
        {
            string rest;
            IParameterProviderDN provider = Route(parameterName, out rest);
            if (provider != null)
                provider.SetParameter_r(rest, parameterValue, out result);
            else
                result = StoreWrite(parameterName, parameterValue, (ulong)DateTime.Now.ToFileTime());
        }

        public void SetParameterByTime(string parameterName, object parameterValue, ulong time, object pUnkCaller, out int result)
        {
            string rest;
            IParameterProviderDN provider = Route(parameterName, out rest);
            if (provider != null)
                provider.SetParameterByTime_r(rest, parameterValue, time, out result);
            else
                result = StoreWrite(parameterName, parameterValue, time);
        }

        /// <summary>Stores the value and notifies the store's subscribers of a change.</summary>
        private int StoreWrite(string parameterName, object parameterValue, ulong time)
        {
            KeyValuePair<int, KeyValuePair<string, IParameterSubscriber2>>[] targets;
            lock (store)
            {
                object old;
                if (store.TryGetValue(parameterName, out old) && Equals(old, parameterValue))
                    return 0;
                store[parameterName] = parameterValue;
                targets = storeSubscribers.Where(s => s.Value.Key == parameterName).ToArray();
            }
            foreach (KeyValuePair<int, KeyValuePair<string, IParameterSubscriber2>> s in targets)
                s.Value.Value.NotifyValueChanged(s.Key, parameterValue, time, null);
            return 0;
        }

        /// <summary>Later changes are notified; the current value is returned, not notified.</summary>
        public void Subscribe(string parameterName, IParameterSubscriber2 callback, out int cookie, out object parameterValue, out int result)
        {
            string rest;
            IParameterProviderDN provider = Route(parameterName, out rest);
            if (provider != null)
            {
                provider.SubscribeEx1_r(rest, callback, out cookie, out parameterValue, out result);
                return;
            }
            lock (store)
            {
                cookie = --nextCookie;
                storeSubscribers[cookie] = new KeyValuePair<string, IParameterSubscriber2>(parameterName, callback);
                store.TryGetValue(parameterName, out parameterValue);
            }
            result = 0;
        }

        public void Subscribe_r(string parameterName, object notificationCallback, out int cookie, out int result)
        {
            object value;
            Subscribe(parameterName, notificationCallback as IParameterSubscriber2, out cookie, out value, out result);
        }

        public void CloseSubscription(string parameterName, int cookie, out int result)
        {
            string rest;
            IParameterProviderDN provider = Route(parameterName, out rest);
            if (provider != null)
            {
                provider.CloseSubscriptionEx_r(rest, cookie, out result);
                return;
            }
            lock (store)
                result = storeSubscribers.Remove(cookie) ? 0 : 1;
        }
    }

    /// <summary>Prints each status message.</summary>
    public class StatusMessageSink : IStatusMessageSink3
    {
        private readonly TextWriter output;

        public StatusMessageSink(TextWriter output)
        {
            this.output = output;
        }

        public void PostMessage(string severity, string message)
        {
            output.WriteLine(severity + ": " + message);
        }
    }

    /// <summary>Named text values, loaded from and saved to a plain name=value file.</summary>
    public class StructuredParameterStorage : IStructuredParameterStorage2
    {
        private readonly SortedDictionary<string, string> values = new SortedDictionary<string, string>();

        public string GetStrValue(string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        public void SetStrValue(string name, string value)
        {
            values[name] = value;
        }

        /// <summary>A missing file gives an empty storage.</summary>
        public static StructuredParameterStorage Load(string path)
        {
            StructuredParameterStorage storage = new StructuredParameterStorage();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                        storage.values[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            return storage;
        }

        public void Save(string path)
        {
            File.WriteAllLines(path, values.Select(v => v.Key + "=" + v.Value));
        }
    }

    /// <summary>Keeps subscribers per data name and hands each delivered text to them.</summary>
    public class SensorDataManager : ISensorDataManagerSubscriber3
    {
        private readonly Dictionary<string, List<ISensorNotify2>> subscribers = new Dictionary<string, List<ISensorNotify2>>();

        public void SubscribeAdvanced(string dataName, object subscriber, out int returnCode, out object subscriberCookie)
        {
            ISensorNotify2 notify = subscriber as ISensorNotify2;
            List<ISensorNotify2> list;
            subscriberCookie = notify;
            returnCode = notify == null ? 1 : 0;
            if (notify == null)
                return;
            if (!subscribers.TryGetValue(dataName, out list))
                subscribers[dataName] = list = new List<ISensorNotify2>();
            list.Add(notify);
        }

        /// <summary>The text goes as the first element of an object array, the time as a file time in two halves.</summary>
        public void Deliver(string dataName, string text, DateTime time)
        {
            List<ISensorNotify2> list;
            ulong fileTime = (ulong)time.ToFileTimeUtc();
            if (!subscribers.TryGetValue(dataName, out list))
                return;
            foreach (ISensorNotify2 subscriber in list.ToArray())
            {
                object data = new object[] { text };
                subscriber.SensorDataReceivedTagedNamed(ref data, 0, null, (uint)fileTime, (uint)(fileTime >> 32), dataName);
            }
        }
    }

    /// <summary>Reports Latitude, Longitude (decimal degrees) and VesselDistance as last set.</summary>
    public class OwnShip : IOwnShipSubscription, IParameterProvider
    {
        private readonly Dictionary<string, double> values = new Dictionary<string, double> { { "Latitude", 0.0 }, { "Longitude", 0.0 }, { "VesselDistance", 0.0 } };

        public void Set(double latitude, double longitude, double vesselDistance)
        {
            values["Latitude"] = latitude;
            values["Longitude"] = longitude;
            values["VesselDistance"] = vesselDistance;
        }

        public object GetParameter(string parameterName)
        {
            double value;
            return values.TryGetValue(parameterName, out value) ? (object)value : null;
        }
    }

    /// <summary>Help pages are not part of this project: the requested page is printed.</summary>
    public class HelpManager : IHelpMgr
    {
        private readonly TextWriter output;

        public HelpManager(TextWriter output)
        {
            this.output = output;
        }

        public void ShowHelp(object owner, string helpPage)
        {
            output.WriteLine("Help: " + helpPage);
        }
    }
}
