// Stand-in for the POS host's plug-in API (Resto.Front.Api), which no registry serves:
// only the types and members that the plug-in uses, written from its calls.
using System;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    // Set by the host before it creates the plug-ins.
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message, Exception exception = null);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IOperationService
    {
        void TestPeriodCheck();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool silent);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string source);
        IOrder GetOrderById(Guid orderId);
    }

    public interface INotificationService
    {
        ICashChequePrinting CashChequePrinting { get; }
    }

    public interface ICashChequePrinting
    {
        IDisposable Subscribe(Func<Guid, CashCheque> handler);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Card
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;
        public string Track2 { get; }
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public BarcodeInputDialogResult(string barcode) => Barcode = barcode;
        public string Barcode { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
        IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings);
    }
}
