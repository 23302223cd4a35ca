// Replacement of the host application's library Lornevia.CommonAndInterfaces (interop interfaces).
// The real library can't be had; these declare only the members that the plug-in and the other
// stand-ins call or implement.
using System;

namespace Lornevia.CommonAndInterfaces.Interop.ComponentManagement
{
    /// <summary>The host's service provider, handed to components as their run context.</summary>
    public interface IComponentIntegrator : IServiceProvider
    {
    }

    public interface IComponentIntegrator2 : IComponentIntegrator
    {
        void GetGlobalConfiguration(out object config);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Object
{
    public interface IObjectRunControl
    {
        void AcquireServices(object pUnkRunContext);
        void Start();
        void Stop();
        void ReleaseServices();
    }

    public interface IObjectRunControl2
    {
        void LoadConfiguration(object pUnkConfigManager);
        void SaveConfiguration(object pUnkConfigManager);
    }

    public interface IObjectInfo
    {
        string Name { get; set; }
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.NotifySensor
{
    public interface ISensorNotify
    {
        void DataReceived(ref object vSensorData, int nDataId);
        void SensorDataTimeout(int nDataId);
    }

    public interface ISensorNotify2
    {
        void SensorDataReceivedTagedNamed(ref object vSensorData, int nDataId, object pIUnkData, uint dwTimeTagLow, uint dwTimeTagHigh, string bstrReceiver);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.OwnShip
{
    /// <summary>The own-ship service as it is looked up; its values are read as IParameterProvider.</summary>
    public interface IOwnShipSubscription
    {
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Parameter
{
    public interface IParameterSubscriber2
    {
        void NotifyValueChanged(int lCookie, object vPar, ulong dwlTime, object pIUnkParam);
    }

    public interface IParameterProvider
    {
        object GetParameter(string parameterName);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.Parameter2
{
    using Lornevia.CommonAndInterfaces.Interop.Parameter;

    /// <summary>Parameters by full name: "application/component/parameter".</summary>
    public interface IParameterServer
    {
        void GetParameter(string parameterName, out object parameterValue, out int result);
        void SetParameter(string parameterName, object parameterValue, out int result);
        void SetParameterByTime(string parameterName, object parameterValue, ulong time, object pUnkCaller, out int result);
        void Subscribe(string parameterName, IParameterSubscriber2 callback, out int cookie, out object parameterValue, out int result);
        void CloseSubscription(string parameterName, int cookie, out int result);
    }

    public interface IParameterServerDN
    {
        void Subscribe_r(string parameterName, object notificationCallback, out int cookie, out int result);
    }

    /// <summary>A component's side of the parameter server; names are relative to the component.</summary>
    public interface IParameterProviderDN
    {
        void GetParameter_r(string parameterName, out object parameterValue, out int result);
        void SetParameter_r(string parameterName, object parameterValue, out int result);
        void GetParameterByTime_r(string parameterName, ulong time, out object parameterValue, out int result);
        void SetParameterByTime_r(string parameterName, object parameterValue, ulong time, out int result);
        void SubscribeEx_r(string parameterName, object notificationCallback, int cookie, out int result);
        void SubscribeEx1_r(string parameterName, object notificationCallback, out int cookie, out object parameterValue, out int result);
        void CloseSubscriptionEx_r(string parameterName, int cookie, out int result);
        void GetParameterAttribute_r(string parameterName, string attributeName, out object attribute, out int result);
        void SetParameterAttribute_r(string parameterName, string attributeName, object attributeValue, out int result);
        void GetParameterCount_r(out int count, out int result);
        void GetFirstParameter_r(out string parameterName, out int result);
        void GetNextParameter_r(out string parameterName, out int result);
        void EnumParameters_r(out object enumerator, out int result);
        void FindParameter_r(string parameterName, out object Parameter, out int result);
        void SerializeParameterInfo_r(string parameterName, object storage, out int result);
        void GetErrorInformation(out string info);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.SensorManagement
{
    public interface ISensorDataManagerSubscriber3
    {
        void SubscribeAdvanced(string dataName, object subscriber, out int returnCode, out object subscriberCookie);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.SounderOperationManagement
{
    /// <summary>Called by the host for its Event key.</summary>
    public interface IAnnotationManager
    {
        void Event();
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.StatusMessageManagement
{
    public interface IStatusMessageSink3
    {
        void PostMessage(string severity, string message);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage
{
    /// <summary>Named values kept as text; GetStrValue gives null for a name not held.</summary>
    public interface IStructuredParameterStorage
    {
        string GetStrValue(string name);
        void SetStrValue(string name, string value);
    }

    public interface IStructuredParameterStorage2 : IStructuredParameterStorage
    {
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.HelpManagement
{
    public interface IHelpMgr
    {
        void ShowHelp(object owner, string helpPage);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.MmiManagement
{
    public interface IFormControl
    {
        void Initialize(object p);
        uint Activate(int lModeless);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.RemoteCommandManagement
{
    public interface IDataSourceObserver
    {
        void NotifyActiveSourceChanged(string bstrServerApplication);
    }
}

namespace Lornevia.CommonAndInterfaces.Interop.PersistState
{
    public interface IPersistState
    {
        void LoadState(object pUnkStateContext, bool bPartialLoad, object pIUnkClientsEnum);
        void SaveState(object pUnkStateContext, bool bPartialSave, object pIUnkClientsEnum);
    }
}
