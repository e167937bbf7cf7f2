/*
 * Sets up a payment plugin. The constructor attaches two process-wide error handlers that only
 * log, and then runs Start. Start creates the payment processor, registers it and logs the
 * settings. Any exception inside Start's try block is logged as a warning and ends Start early, so
 * the plugin stays loaded without a registered processor. Dispose releases whatever Start added
 * and then detaches the constructor's handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Exceptions;
using Get.Front.CraftPayment.Properties;

namespace Get.Front.CraftPayment
{
    [PluginLicenseModuleId(21016318)]
    public class CraftPaymentPlugin : IFrontPlugin, IDisposable
    {
        private CraftPaymentProcessor _paymentProcessor;
        /// <summary>
        /// Holds the registration handle first and the processor second, and Dispose walks the list
        /// in that order.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();


        public CraftPaymentPlugin()
        {
            // The handlers are attached before Start runs, so unhandled exceptions raised while
            // starting are logged too.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            Start();
        }

        private void Start()
        {
            PluginContext.Log.Info("Initializing CraftPaymentPlugin");
            // This call runs outside the try, so an exception it raises leaves the constructor
            // instead of being logged as a warning.
            PluginContext.Operations.TestPeriodCheck();
            try
            {
                _paymentProcessor = new CraftPaymentProcessor();
                // Регистрация платежной системы на стороне RMS
                _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_paymentProcessor, false));
                // The processor is added only after RegisterPaymentSystem returns, so when
                // registration throws, Dispose never reaches the processor.
                _subscriptions.Add(_paymentProcessor);
                // The secret key and PIN print as *** when set and as empty when not, while the
                // server address and the discount id lists are logged as stored.
                PluginContext.Log.Info("Plugin settings: " + $"\n {nameof(Settings.Default.ShowNumbers)} => {Settings.Default.ShowNumbers}" +
                 $"\n {nameof(Settings.Default.SecretKey)} => {(string.IsNullOrEmpty(Settings.Default.SecretKey) ? string.Empty : "***")}" +
                 $"\n {nameof(Settings.Default.ServerAddr)} => {Settings.Default.ServerAddr}" +
                 $"\n {nameof(Settings.Default.UserPin)} => {(string.IsNullOrEmpty(Settings.Default.UserPin) ? string.Empty : "***")}" +
                 $"\n {nameof(Settings.Default.Disc5PerIds)} => {Settings.Default.Disc5PerIds}" +
                 $"\n {nameof(Settings.Default.Disc10PerIds)} => {Settings.Default.Disc10PerIds}" +
                 $"\n {nameof(Settings.Default.Disc15PerIds)} => {Settings.Default.Disc15PerIds}" +
                 $"\n {nameof(Settings.Default.Disc20PerIds)} => {Settings.Default.Disc20PerIds}");
                // This call stays inside the try, so a failure here is logged as a registration
                // failure even though registration has already succeeded.
                PluginContext.Operations.AddNotificationMessage("CraftPaymentPlugin запустился", "CraftPaymentPlugin", null);
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}", _paymentProcessor.PaymentSystemKey, _paymentProcessor.PaymentSystemName, ex.Message);
                return;
            }
            catch (Exception ex)
            {
                // Reached when the processor's constructor itself throws; _paymentProcessor is
                // then still null, so its key and name are logged empty.
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}", _paymentProcessor?.PaymentSystemKey, _paymentProcessor?.PaymentSystemName, ex.Message);
                return;
            }
            // Reached only when no exception was caught, since every catch above returns.
            PluginContext.Log.InfoFormat("Payment system '{0}': '{1}' was successfully registered on server.", _paymentProcessor.PaymentSystemKey, _paymentProcessor.PaymentSystemName);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Logs the exception without calling SetObserved.
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }

        #region IDisposable

        /// <summary>
        /// Disposes in the order added, then detaches both handlers.
        /// </summary>
        public void Dispose()
        {
            // Очищаем подписки
            foreach (var subscription in _subscriptions) subscription.Dispose();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
        }

        #endregion
    }


}
