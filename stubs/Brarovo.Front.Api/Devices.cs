// Stand-in for the POS host's device API (Brarovo.Front.Api): the members that the plug-in calls.
using System;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IOperationService
    {
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
    }

    public interface IOperationDataContext
    {
    }

    public interface ICafeSession
    {
    }
}

namespace Brarovo.Front.Api.Devices
{
    public interface ICashRegisterFactory
    {
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
        DeviceInfo GetDeviceInfo();
        QueryInfoResult GetQueryInfo();
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        CashRegisterResult GetCashRegisterData();
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
    }

    public interface IFfdCashRegister : ICashRegister
    {
        void DoFfd10Correction(Ffd10CorrectionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoFfd11Correction(Ffd11CorrectionTask task, IUser cashier, IViewManager viewManager);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task, IUser cashier);
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
        string TaxpayerId { get; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public class Document
    {
        public System.Xml.Linq.XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public enum State
    {
        Stopped,
        Starting,
        Started,
        Stopping
    }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }
}
