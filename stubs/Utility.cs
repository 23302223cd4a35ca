// Replacement of the host application's library Lornevia.CommonAndInterfaces (utilities): service
// lookup, status message logging and typed access to a structured parameter storage.
using System;
using System.Globalization;
using Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;

namespace Lornevia.CommonAndInterfaces.Utility
{
    /// <summary>Looks services up in the run context, which is a System.IServiceProvider.</summary>
    public class ServiceLocator
    {
        private readonly IServiceProvider provider;

        public ServiceLocator(object runContext)
        {
            provider = runContext as IServiceProvider;
        }

        public object LocateService(Type serviceType)
        {
            return provider?.GetService(serviceType);
        }
    }

    /// <summary>
    /// Typed values with defaults over an IStructuredParameterStorage. A value that is missing or
    /// does not parse gives the default.
    /// </summary>
    public class ParamStg
    {
        private readonly IStructuredParameterStorage storage;

        public ParamStg(object storage)
        {
            this.storage = storage as IStructuredParameterStorage;
        }

        public string GetStrValue(string name, string defaultValue)
        {
            return storage?.GetStrValue(name) ?? defaultValue;
        }

        public int GetLongValue(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetStrValue(name, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public bool GetBoolValue(string name, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetStrValue(name, null), out value) ? value : defaultValue;
        }

        public void SetStrValue(string name, string value)
        {
            storage?.SetStrValue(name, value);
        }

        public void SetLongValue(string name, int value)
        {
            SetStrValue(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetBoolValue(string name, bool value)
        {
            SetStrValue(name, value.ToString());
        }
    }
}

namespace Lornevia.CommonAndInterfaces.Utility.Logging
{
    /// <summary>Forwards messages to the status message sink it was given; drops them before that.</summary>
    public static class MsgLog
    {
        private static IStatusMessageSink3 sink;

        public static void Initialize(IStatusMessageSink3 statusMessageSink)
        {
            sink = statusMessageSink;
        }

        public static void LogDebugMessage(string message)
        {
            sink?.PostMessage("Debug", message);
        }

        public static void LogWarningMessage(string message)
        {
            sink?.PostMessage("Warning", message);
        }
    }
}
