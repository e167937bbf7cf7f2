// Stand-in for the POS front host: loads the plug-ins from Get.Front.CraftPayment.dll, gives them
// the host's services on the console and lets a person drive them by typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class Host : ILog, IOperationService, INotificationService, ICashChequePrinting, IIntegrationService, IViewManager, IReceiptPrinter
    {
        private readonly TextWriter _out;
        private readonly string _dataDirectory;
        private readonly List<IFrontPlugin> _plugins = new List<IFrontPlugin>();
        private readonly List<IPaymentProcessor> _paymentSystems = new List<IPaymentProcessor>();
        private readonly List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> _buttons = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        private readonly List<Func<Guid, CashCheque>> _chequeHandlers = new List<Func<Guid, CashCheque>>();
        private readonly Dictionary<Guid, Order> _orders = new Dictionary<Guid, Order>();
        private readonly List<(Order Order, decimal Sum, Guid TransactionId, IPaymentProcessor Processor)> _payments = new List<(Order, decimal, Guid, IPaymentProcessor)>();
        private TextReader _in = TextReader.Null;
        private bool _trialOpen;

        public Host(TextWriter output, string dataDirectory)
        {
            _out = output;
            _dataDirectory = dataDirectory;
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public static void Main()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var host = new Host(Console.Out, Path.Combine(directory, "data"));
            host.Load(Path.Combine(directory, "Get.Front.CraftPayment.dll"));
            host.Run(Console.In);
        }

        // This stand-in has no licence and no running trial; only a test's own call opens one.
        public void OpenTrialPeriod() => _trialOpen = true;

        public void Load(string assemblyPath)
        {
            foreach (var type in Assembly.LoadFrom(assemblyPath).GetExportedTypes().Where(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try
                {
                    _plugins.Add((IFrontPlugin)Activator.CreateInstance(type));
                }
                catch (TargetInvocationException e)
                {
                    _out.WriteLine($"Плагин {type.FullName} не загружен: {e.InnerException.GetType().Name}: {e.InnerException.Message}");
                }
            }
        }

        public void Run(TextReader input)
        {
            _in = input;
            string line;
            while ((line = _in.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Trim().Split(' ');
                try
                {
                    switch (words[0])
                    {
                        case "menu":
                            for (var i = 0; i < _buttons.Count; i++) _out.WriteLine($"{i + 1}. {_buttons[i].Caption}");
                            break;
                        case "button":
                            _buttons[int.Parse(words[1]) - 1].Callback((this, this));
                            break;
                        case "pay":
                            Pay(decimal.Parse(words[1]));
                            break;
                        case "return":
                        case "cancel":
                            var payment = _payments[int.Parse(words[1]) - 1];
                            if (words[0] == "return")
                                payment.Processor.ReturnPayment(payment.Sum, payment.Order.Id, Guid.Empty, payment.TransactionId, payment.Order, payment.Order, this, this, payment.Order);
                            else
                                payment.Processor.EmergencyCancelPayment(payment.Sum, payment.Order.Id, Guid.Empty, payment.TransactionId, payment.Order, payment.Order, this, this, payment.Order);
                            _out.WriteLine($"Оплата {words[1]} отменена");
                            break;
                        default:
                            _out.WriteLine("Команды: menu, button N, pay SUM, return N, cancel N, quit");
                            break;
                    }
                }
                catch (Exception e)
                {
                    _out.WriteLine($"{e.GetType().Name}: {e.Message}");
                }
            }
            if (line != null)
            {
                foreach (var plugin in _plugins) plugin.Dispose();
                _plugins.Clear();
            }
        }

        private void Pay(decimal sum)
        {
            var processor = _paymentSystems.FirstOrDefault() ?? throw new InvalidOperationException("Платёжная система не зарегистрирована");
            var order = new Order();
            _orders[order.Id] = order;
            processor.OnPaymentAdded(order, order, order, this, this, this, order);
            var transactionId = Guid.NewGuid();
            processor.Pay(sum, order, order, transactionId, order, order, this, this, this, order);
            _payments.Add((order, sum, transactionId, processor));
            _out.WriteLine($"Оплата {_payments.Count}: заказ закрыт, {sum:N2}. Кассовый чек:");
            foreach (var handler in _chequeHandlers.ToList()) PrintDoc(handler(order.Id).AfterCheque);
        }

        private void PrintDoc(XElement doc)
        {
            foreach (var element in doc?.Elements() ?? Enumerable.Empty<XElement>()) _out.WriteLine(element.Value);
        }

        private IDisposable Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return Disposable.Create(() => list.Remove(item));
        }

        private string ReadLine() => _in.ReadLine() ?? string.Empty;

        private class Order : IOrder, IPaymentItem, IUser, IPointOfSale, IPaymentDataContext
        {
            public Guid Id { get; } = Guid.NewGuid();
        }

        #region ILog

        public void Info(string message) => _out.WriteLine("INFO  " + message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void Warn(string message) => _out.WriteLine("WARN  " + message);
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void Error(string message, Exception exception = null) => _out.WriteLine("ERROR " + message + (exception == null ? "" : " " + exception));
        // Без аргументов строка выводится как есть: в ней может быть текст исключения со скобками.
        public void ErrorFormat(string format, params object[] args) => Error(args.Length == 0 ? format : string.Format(format, args));

        #endregion

        #region IOperationService

        public void TestPeriodCheck()
        {
            if (!_trialOpen) throw new LicenseRestrictionException("Нет лицензии и пробного периода для модуля плагина");
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool silent) => Add(_paymentSystems, paymentProcessor);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter ReceiptPrinter)> callback) => Add(_buttons, (caption, callback));

        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => _out.WriteLine($"[{source}] {message}");

        public void AddErrorMessage(string message, string source) => _out.WriteLine($"[{source}] ОШИБКА: {message}");

        public IOrder GetOrderById(Guid orderId) => _orders[orderId];

        #endregion

        public ICashChequePrinting CashChequePrinting => this;

        public IDisposable Subscribe(Func<Guid, CashCheque> handler) => Add(_chequeHandlers, handler);

        // With the closing separator, the plug-in's "\CraftData.sdf" file lands inside this folder.
        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(_dataDirectory).FullName + Path.DirectorySeparatorChar;

        public void Print(ReceiptSlip slip) => PrintDoc(slip.Doc);

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type)
        {
            _out.WriteLine(title + ":");
            return new CardInputDialogResult(ReadLine());
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings)
        {
            _out.WriteLine($"{title} ({subtitle}; card ДОРОЖКА, barcode КОД или номер):");
            var line = ReadLine();
            if (line.StartsWith("card ")) return new CardInputDialogResult(line.Substring(5));
            if (line.StartsWith("barcode ")) return new BarcodeInputDialogResult(line.Substring(8));
            return new StringInputDialogResult(line);
        }
    }
}
