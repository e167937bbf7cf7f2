/*
 * Implements a card-based deposit payment type for the front-office host: a card is read through a
 * dialog, the owner, discount tier and deposit balance are fetched over HTTP, payments are posted
 * as negative deposit adjustments, and refunds delete that adjustment. The last card read is kept
 * in _userCraftCard and shared by the balance-check menu button, Pay and the cheque-printing hook,
 * which prints the owner and balance under the cheque and then clears the card. Each request is
 * signed with an MD5 hex of its parameters followed by the secret key. A local SQL Server Compact
 * file maps each host transaction id to the server document id, so ReturnPayment can find the
 * adjustment to cancel.
 */
using System;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Get.Front.CraftPayment.Properties;
using Newtonsoft.Json;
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

// ReSharper disable once CheckNamespace
namespace Get.Front.CraftPayment
{
    /// <summary>
    /// Registered with the host as a payment processor; besides the IPaymentProcessor callbacks it
    /// owns a plugin menu button and a cheque-printing subscription, all released in Dispose.
    /// </summary>
    internal class CraftPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Holds the menu button and the cheque notification subscription so that one Dispose call
        /// removes both.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        /// <summary>
        /// Created once in OpenDatabase and kept closed between uses; Pay and ReturnPayment each
        /// call Open and then Close it in a finally block.
        /// </summary>
        private SqlCeConnection _sqlCon;
        /// <summary>
        /// Card from the most recent successful lookup, or null when none is pending; CardInfo sets
        /// it, Pay refreshes it, and AddCashChequeExtensions consumes and clears it.
        /// </summary>
        private CraftCard _userCraftCard;

        public string PaymentSystemKey => "CraftPaymentType";
        public string PaymentSystemName => "Craft Payment";

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so the host-side proxy does
        /// not expire while the plugin runs.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Открывает БД
        /// </summary>
        /// <param name="basePath">Путь к папке с БД</param>
        private void OpenDatabase(string basePath)
        {
            // The same file path is used for the engine, the existence check and the connection
            // string, so all three must stay in step.
            var engine = new SqlCeEngine("Data Source = " + basePath + @"\CraftData.sdf");

            // A missing file, or one that fails SqlCeEngine.Verify, is replaced with a new empty
            // database; a damaged file therefore loses every stored transaction mapping.
            if (!File.Exists(basePath + @"\CraftData.sdf") || !engine.Verify())
            {
                File.Delete(basePath + @"\CraftData.sdf");
                engine.CreateDatabase();
            }

            // Opened only long enough to make sure the table exists, then closed again at the end
            // of the method.
            _sqlCon = new SqlCeConnection { ConnectionString = "Data Source = " + basePath + @"\CraftData.sdf;Persist Security Info=False" };
            _sqlCon.Open();
            SqlCeCommand sqlCmd = _sqlCon.CreateCommand();

            // The count query serves only as a probe: a SqlCeException is taken to mean the table
            // is absent, and the catch creates it with two NVARCHAR(50) columns.
            try
            {
                sqlCmd.CommandText = "select count(CraftId) from CraftTransactions";
                sqlCmd.ExecuteNonQuery();
            }
            catch (SqlCeException)
            {
                sqlCmd.CommandText = "CREATE TABLE CraftTransactions(CraftId NVARCHAR(50), iikoId NVARCHAR(50))";
                sqlCmd.ExecuteNonQuery();
            }

            _sqlCon.Close();
        }

        /// <summary>
        /// Supplies ShowNumbers, ServerAddr, SecretKey and the four semicolon-separated discount id
        /// lists read by the lookup and payment code.
        /// </summary>
        private readonly Settings _settings = new Settings();

        public CraftPaymentProcessor()
        {
            // The menu button and the cheque hook are registered before the database is opened, so
            // if OpenDatabase throws, the constructor fails with these already subscribed.
            _subscriptions = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToPluginsMenu("Проверка баланса", CardInfoFromButton),
                PluginContext.Notifications.CashChequePrinting.Subscribe(AddCashChequeExtensions),
            };

            // The database lives in the plugin data directory supplied by the host.
            OpenDatabase(PluginContext.Integration.GetDataStorageDirectoryPath());
            PluginContext.Log.Info("Base created");
        }

        /// <summary>
        /// Entry point for the "Проверка баланса" menu button; any exception from the lookup,
        /// including the one CardInfo rethrows, is logged here and not passed on to the host.
        /// </summary>
        private void CardInfoFromButton((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) obj)
        {
            try
            {
                CardInfo(obj.ViewManager, obj.ReceiptPrinter);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
            }
        }

        /// <summary>
        /// Reads a card and loads it into _userCraftCard. An empty or unparsed track returns
        /// quietly and leaves the previous card in place; a failed server lookup shows an error,
        /// prints an error slip and rethrows.
        /// </summary>
        private void CardInfo(IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            PluginContext.Operations.TestPeriodCheck();

            var dialogSettings = new ExtendedInputDialogSettings()
            {
                EnableCardSlider = true,
                EnableBarcode = true,
                TabTitleBarcode = "Номер карты"
            };

            // With ShowNumbers off, only a swiped card is accepted; with it on, the extended
            // dialog also allows typed numbers and barcodes.
            IInputDialogResult inputResult = !_settings.ShowNumbers
                ? viewManager.ShowInputDialog("Прокатайте карту", InputDialogTypes.Card)
                : viewManager.ShowExtendedInputDialog("Введите номер карты", "Введите номер карты или прокатайте карту", dialogSettings);

            string cardTrack = string.Empty;
            PluginContext.Log.Info($"Input result: {JsonConvert.SerializeObject(inputResult)}");

            switch (inputResult)
            {
                // For a swiped card, the number is the text between the first '[' and the first
                // ']' of the trimmed Track2, so ";[12345]?" gives "12345"; a track without such a
                // pair gives an empty string and the method returns.
                case CardInputDialogResult card:
                    var track2 = card.Track2.Trim();

                    var startIndex = track2.IndexOf("[");
                    var endIndex = track2.IndexOf("]");

                    if (startIndex >= 0 && endIndex >= 0 && endIndex > startIndex)
                    {
                        cardTrack = track2.Substring(startIndex + 1, endIndex - startIndex - 1);
                    }
                    else
                    {
                        cardTrack = string.Empty;
                    }

                    break;
                // Typed input is used exactly as entered, without trimming or bracket extraction.
                case StringInputDialogResult stringInputDialogResult:
                    cardTrack = stringInputDialogResult.Result;
                    break;
                // A barcode containing both brackets is cut the same way as a card track; a
                // barcode without them is used whole, so "12345" stays "12345".
                case BarcodeInputDialogResult barcodeInputDialogResult:
                    var barcode = barcodeInputDialogResult.Barcode.Trim();

                    if (barcode.Contains("[") && barcode.Contains("]"))
                    {
                        var startInd = barcode.IndexOf("[");
                        var endInd = barcode.IndexOf("]");

                        if (startInd >= 0 && endInd >= 0 && endInd > startInd)
                        {
                            cardTrack = barcode.Substring(startInd + 1, endInd - startInd - 1);
                        }
                        else
                        {
                            cardTrack = string.Empty;
                        }
                    }
                    else
                    {
                        cardTrack = barcode;
                    }
                    break;
                // Any other result type leaves cardTrack empty, so the check below ends the method
                // without a lookup.
                default:
                    PluginContext.Log.Warn($"Unsupported input dialog result - {inputResult.GetType()}");
                    break;
            }

            if (cardTrack == string.Empty)
            {
                return;
            }
            

            // On success the card replaces any earlier one in _userCraftCard, and the host shows
            // the owner, discount text and balance formatted N2.
            try
            {
                _userCraftCard = GetCardInfo(cardTrack);
                PluginContext.Log.InfoFormat("Найден гость {0}. {1}. Баланс счета {2:N2}", _userCraftCard.Owner, _userCraftCard.DiscType, _userCraftCard.PaymentsLimit);
                PluginContext.Operations.AddNotificationMessage($"Найден гость {_userCraftCard.Owner}. {_userCraftCard.DiscType}. Баланс счета {_userCraftCard.PaymentsLimit:N2}", "Craft Payment");
            }
            catch (Exception e)
            {
                // The error is both shown on screen and printed, then rethrown so that callers
                // such as Pay and OnPaymentAdded can turn it into a PaymentActionFailedException.
                PluginContext.Operations.AddErrorMessage("Во время операции произошла ошибка: \"" + e.Message + "\"", PaymentSystemName);

                var errorSlip = new ReceiptSlip
                {
                    Doc = new XElement("doc",
                        new XElement("center", "Во время операции произошла ошибка: \"" + e.Message + "\"")
                    )
                };

                receiptPrinter.Print(errorSlip);
                throw;
            }
        }

        /// <summary>
        /// Prints a slip with the owner and deposit balance and also shows the same text as a
        /// notification.
        /// </summary>
        private void PrintCardInfo(CraftCard craftCard, IReceiptPrinter printer)
        {
            var infoSlip = new ReceiptSlip
            {
                Doc =
                    new XElement("doc",
                        new XElement("center", "Отплата с депозита"),
                        new XElement("pair", "Владелец: ", craftCard.Owner),
                        new XElement("pair", "Баланc депозита: ", craftCard.PaymentsLimit.ToString())
                    )
            };
            PluginContext.Operations.AddNotificationMessage(
                $"Владелец: {craftCard.Owner}. Баланc депозита: {craftCard.PaymentsLimit}", PaymentSystemName);
            printer.Print(infoSlip);
        }

        /// <summary>
        /// Calls getDepositByCard for the given track and builds a CraftCard from the "return"
        /// object. It throws a plain Exception on any transport or JSON failure, and also when
        /// return.code is not "0", using the server's desc as the message.
        /// </summary>
        private CraftCard GetCardInfo(string cardTrack)
        {
            #region Получение информации о карте
            // Seconds elapsed since DateTime.MinValue in local time, rounded and formatted with
            // the invariant culture so the string is plain digits; the same string is both signed
            // and sent.
            string timestamp = Math.Round((DateTime.Now - DateTime.MinValue).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            // Signature input order is timestamp, card, then secret key; the server is expected to
            // concatenate the parameters in this same order.
            string[] values = { timestamp, cardTrack, _settings.SecretKey };
            string signature = GetHashValue(values);

            // ServerAddr is joined directly to the path, so it must already contain the scheme,
            // host and whatever comes before "555".
            string url = _settings.ServerAddr + "555/frontend/iiko/5/getDepositByCard?" +
                            $"timestamp={timestamp}" +
                            $"&card={cardTrack}" +
                            $"&signature={signature}";

            PluginContext.Log.Info(url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            dynamic response;
            try
            {
                using (var httpWebResponse = (HttpWebResponse)request.GetResponse())
                {
                    var responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                    response = JsonConvert.DeserializeObject(responseString);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat($"{e}");
                throw new Exception("Плохой ответ от сервера craft - " + e.Message);
            }

            if (response?["return"].code != "0")
            {
                PluginContext.Log.ErrorFormat("Ошибка при получении инфорации о карте: \"{0}\"", response?["return"].desc);
                throw new Exception(response?["return"].desc.ToString());
            }
            PluginContext.Log.InfoFormat("{0}", response["return"].desc);

            decimal balance;
            // The deposit text has '.' turned into ',' so that the ru-RU culture, whose decimal
            // separator is ',', parses it: "1234.50" becomes "1234,50" and then 1234.50m.
            string strBalance = response["return"].deposit.ToString().Trim().Replace('.', ',');
            PluginContext.Log.Info(strBalance);
            // TryParse's result is ignored, so an unparseable deposit gives a balance of 0 and no
            // error.
            decimal.TryParse(strBalance, NumberStyles.Number, CultureInfo.GetCultureInfo("ru-RU"), out balance);
            // Owner is last name, first name and patronymic joined by single spaces.
            string owner = string.Format("{0} {1} {2}", response["return"].lname.ToString(), response["return"].fname.ToString(), response["return"].pname.ToString());
            // Only the first entry of templatesID is looked at; any further entries are not used.
            string discount = response["return"].templatesID[0].ToString();

            // Each setting is a ';'-separated list of ids. The first list containing the id wins,
            // checked in the order 5, 10, 15, 20; for example, with Disc10PerIds "7;9", an id of
            // "9" yields "Скидка 10%".
            var disc5Ids = _settings.Disc5PerIds.Split(';');
            var disc10Ids = _settings.Disc10PerIds.Split(';');
            var disc15Ids = _settings.Disc15PerIds.Split(';');
            var disc20Ids = _settings.Disc20PerIds.Split(';');
            if(disc5Ids.Contains(discount))
            {
                discount = "Скидка 5%";
            }
            else if(disc10Ids.Contains(discount))
            {
                discount = "Скидка 10%";
            }
            else if(disc15Ids.Contains(discount))
            {
                discount = "Скидка 15%";
            }
            else if(disc20Ids.Contains(discount))
            {
                discount = "Скидка 20%";
            }
            else
            {
                // When the template id is in no list, discountID is checked against the same lists
                // in the same order, and "Без скидки" is used if it matches none of them.
                discount = response["return"].discountID.ToString();
                discount = disc5Ids.Contains(discount) ? "Скидка 5%"
                    : disc10Ids.Contains(discount) ? "Скидка 10%"
                    : disc15Ids.Contains(discount) ? "Скидка 15%"
                    : disc20Ids.Contains(discount) ? "Скидка 20%"
                    : "Без скидки";
            }

            var craftCard = new CraftCard(cardTrack, owner, balance, discount);
            PluginContext.Log.Info(response.ToString());
            #endregion

            return craftCard;
        }

        /// <summary>
        /// Runs when the host prints a cash cheque. With a pending card it adds an after-cheque
        /// block showing the owner and remaining balance; otherwise it returns an empty CashCheque.
        /// </summary>
        private CashCheque AddCashChequeExtensions(Guid orderId)
        {
            if (_userCraftCard == null)
            {
                return new CashCheque();
            }
            PluginContext.Operations.GetOrderById(orderId);

            // The balance printed is the one stored on the card, which Pay refreshes from the
            // server after a successful debit.
            var cash = new CashCheque
            {
                AfterCheque =
                    new XElement("doc",
                        new XElement("center", _userCraftCard.Owner),
                                new XElement("pair", "Остаток на счете: ", _userCraftCard.PaymentsLimit.ToString())
                    )
            };
            // Clearing the card means the block appears on one cheque only, and the next payment
            // has to read a card again.
            _userCraftCard = null;
            return cash;
        }

        #region IPaymentProcessor

        /// <summary>
        /// Always false, so the host never uses PaySilently, which throws NotSupportedException.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Left empty: card data is gathered during OnPaymentAdded and Pay rather than here.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Removes the menu button and cheque subscription, then closes the database connection.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.Dispose();
            _sqlCon.Close();
            PluginContext.Log.Info("CraftPaymentPlugin stopped");
        }

        /// <summary>
        /// Emergency cancellation with UI is a normal refund, so it relies on the same stored
        /// transaction mapping.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reading the card as soon as the payment is added means Pay usually finds _userCraftCard
        /// already set; lookup failures become PaymentActionFailedException so the host can show
        /// the message.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                CardInfo(viewManager, printer);
            }
            catch (Exception e)
            {
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Immutable snapshot of one lookup; Track is kept so Pay and the post-payment refresh can
        /// query the server again.
        /// </summary>
        public sealed class CraftCard
        {
            public const string Type = "craftCard";

            public string Owner { get; }
            public decimal? PaymentsLimit { get; }
            public string Track { get; }
            public string DiscType  { get; }

            private CraftCard(string discType)
            {
                this.DiscType = discType;
            }
            private CraftCard() { }

            public CraftCard(string track, string owner, decimal? paymentsLimit, string discType)
            {
                Track = track;
                Owner = owner;
                PaymentsLimit = paymentsLimit;
                DiscType = discType;
            }

            /// <summary>
            /// Gives "Owner(Track)" when an owner is set, for example "X(123)", and just the track
            /// otherwise.
            /// </summary>
            public override string ToString() => string.Format(!string.IsNullOrEmpty(Owner) ? Owner + "({0})" : "{0}", Track);
        }

        /// <summary>
        /// Debits the card by sum. It reads a card if none is pending, checks the balance, posts a
        /// negative adjustment, stores the returned documentID against transactionId, and then
        /// refreshes the card balance.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Operations.TestPeriodCheck();

            dynamic response;

            // When no card is pending, the dialog is shown. A cancelled or unparsed read leaves
            // the card null, which the second check reports as "Карта не считана".
            if (_userCraftCard == null)
            {
                try
                {
                    CardInfo(viewManager, printer);
                }
                catch (Exception e)
                {
                    throw new PaymentActionFailedException(e.Message);
                }

                if (_userCraftCard == null)
                {
                    throw new PaymentActionFailedException("Карта не считана");
                }
            }
            // A cached balance below sum is re-fetched once before failing, because the stored
            // value may be out of date.
            if (_userCraftCard.PaymentsLimit < sum)
            {
                _userCraftCard = GetCardInfo(_userCraftCard.Track);

                if (_userCraftCard.PaymentsLimit < sum)
                {
                    throw new PaymentActionFailedException(
                        $"На карте недостаточно средств - {_userCraftCard.PaymentsLimit}p");
                }
            }

            #region Формирование ответа
            string timestamp = Math.Round((DateTime.Now - DateTime.MinValue).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            // The literal '-' in the format turns the amount into a debit, and ',' is replaced so
            // the decimal separator is always '.': 150.5 becomes "-150.5", and 150 becomes "-150".
            string sumStr = sum.ToString("-#.##").Replace(',', '.');
            // The sum is signed in exactly the form sent in the URL, placed between the timestamp
            // and the card.
            string[] values = { timestamp, sumStr, _userCraftCard.Track, _settings.SecretKey };
            string signature = GetHashValue(values);

            string url = _settings.ServerAddr + "555/frontend/iiko/5/depositAdjustByCard?" +
                            $"timestamp={timestamp}" +
                            $"&sum={sumStr}" +
                            $"&card={_userCraftCard.Track}" +
                            $"&signature={signature}";

            PluginContext.Log.Info(url);

            var request = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                using (var httpWebResponse = (HttpWebResponse)request.GetResponse())
                {
                    var responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                    response = JsonConvert.DeserializeObject(responseString);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat($"Ошибка при получении инфорации о карте\n{e}");
                throw new Exception("Плохой ответ от сервера craft - " + e.Message);
            }

            // A non-"0" code aborts before anything is written locally, so no mapping exists for a
            // debit the server rejected.
            if (response?["return"].code != "0")
            {
                PluginContext.Log.ErrorFormat("Ошибка при получении инфорации о карте: \"{0}\"", response?["return"].desc);
                throw new Exception(response?["return"].desc.ToString());
            }
            PluginContext.Log.InfoFormat("{0}", response["return"].desc);

            // documentID is the key ReturnPayment later sends to deleteDepositAdjust, so it is
            // stored trimmed.
            string documentId = response["return"].documentID.ToString().Trim();
            PluginContext.Log.InfoFormat("documentID - {0}", documentId);
            #endregion

            _sqlCon.Open();
            SqlCeCommand sqlCmd = _sqlCon.CreateCommand();

            // If the insert fails after the server has already accepted the debit, the payment is
            // reported as failed, but the server-side adjustment stays in place.
            try
            {
                sqlCmd.CommandText = "INSERT INTO CraftTransactions (CraftId, iikoId) VALUES\t(@craftId, @iikoId)";
                sqlCmd.Parameters.AddWithValue("@craftId", documentId);
                sqlCmd.Parameters.AddWithValue("@iikoId", transactionId.ToString());
                sqlCmd.ExecuteNonQuery();
            }
            catch (SqlCeException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw new PaymentActionFailedException("Ошибка сохранения документа в базу");
            }
            finally
            {
                _sqlCon.Close();
            }
            // Refreshed after the debit so the balance printed on the cheque by
            // AddCashChequeExtensions reflects this payment.
            _userCraftCard = GetCardInfo(_userCraftCard.Track);
            PluginContext.Log.Info(response.ToString());
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Cancels a payment by finding the server document stored for transactionId, asking the
        /// server to delete that adjustment, and then removing the local row; the connection is
        /// closed in the outer finally on every path.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Operations.TestPeriodCheck();
            PluginContext.Log.InfoFormat("Cancel {0}", sum);
            PluginContext.Log.InfoFormat("Order id  {0}", orderId);

            _sqlCon.Open();
            try
            {
                SqlCeCommand sqlCmd = _sqlCon.CreateCommand();

                string craftDoc;        // Id craft документа, создавшего платеж.

                try
                {
                    // Looks up by transaction id only; if several rows share the id, ExecuteScalar
                    // returns the first column of the first row.
                    sqlCmd.CommandText = "Select CraftId from CraftTransactions where iikoId = @iikoId";
                    sqlCmd.Parameters.AddWithValue("@iikoId", transactionId.ToString());
                    PluginContext.Log.Info(sqlCmd.CommandText);
                    // No stored row makes ExecuteScalar return null, which is turned into
                    // "Документ оплаты не найден в базе" before any server call.
                    craftDoc = sqlCmd.ExecuteScalar()?.ToString() ?? throw new PaymentActionFailedException("Документ оплаты не найден в базе");
                    sqlCmd.CommandText = "craftDoc = '" + craftDoc + "'";
                }
                catch (SqlCeException ex)
                {
                    PluginContext.Log.Error(ex.Message);
                    throw new PaymentActionFailedException("Ошибка чтения документа из базы");
                }

                #region Формирование ответа
                // The timestamp and document id are kept in values so the URL sends exactly the
                // strings that were signed.
                double totalSeconds = (DateTime.Now - DateTime.MinValue).TotalSeconds;
                string[] values = { Math.Round(totalSeconds).ToString(CultureInfo.InvariantCulture), craftDoc, _settings.SecretKey };
                string signature = GetHashValue(values);

                string url = $"{_settings.ServerAddr}555/frontend/iiko/5/deleteDepositAdjust?" +
                                          $"timestamp={values[0]}" +
                                          $"&documentID={values[1]}" +
                                          $"&signature={signature}";
                PluginContext.Log.Info(url);

                var request = (HttpWebRequest)WebRequest.Create(url);

                dynamic response;
                try
                {
                    using (var httpWebResponse = (HttpWebResponse)request.GetResponse())
                    {
                        var responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                        response = JsonConvert.DeserializeObject(responseString);
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.ErrorFormat("Ошибка при оформлении возврата - {0}", e.Message);
                    throw new Exception("Плохой ответ от сервера craft - " + e.Message);
                }

                // The local row is deleted only after the server confirms with code "0", so a
                // failed server cancel can be retried with the mapping intact.
                if (response?["return"].code != "0")
                {
                    PluginContext.Log.ErrorFormat("Ошибка при оформлении возврата: \"{0}\"", response?["return"].desc);
                    throw new Exception(response?["return"].desc.ToString());
                }
                PluginContext.Log.InfoFormat("{0}", response["return"].desc);
                PluginContext.Log.Info(response.ToString());
                #endregion

                #region Удаление строки из базы подтверждения списания
                try
                {
                    // The @iikoId parameter added for the select is still attached to sqlCmd, so
                    // this delete binds the same transaction id.
                    sqlCmd.CommandText = "delete from CraftTransactions where iikoId = @iikoId";
                    PluginContext.Log.Info(sqlCmd.CommandText);
                    sqlCmd.ExecuteNonQuery();
                }
                catch (SqlCeException ex)
                {
                    PluginContext.Log.Error(ex.Message);
                    throw new PaymentActionFailedException("Ошибка обновления документа в базе");
                }
                #endregion
            }
            finally
            {
                _sqlCon.Close();
            }
        }

        /// <summary>
        /// Refunds without an order are not supported, because stored mappings are keyed by
        /// transaction id.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Gets the hash value for list of strings based on MD5 algorithm
        /// </summary>
        /// <param name="values"> List of values to calculate hash </param>
        /// <returns> Hash value </returns>
        private string GetHashValue(string[] values)
        {
            // Values are joined with no separator, so {"10","abc","k"} is hashed as "10abck"; the
            // order of the array decides the signature.
            string concatenatedString = values.Aggregate("", (current, val) => current + val);
            byte[] concatenatedBytes = Encoding.UTF8.GetBytes(concatenatedString);
            MD5 md5 = MD5.Create();
            byte[] hashBytes = md5.ComputeHash(concatenatedBytes);
            // Each byte becomes two lowercase hex digits, giving a 32-character signature.
            return hashBytes.Aggregate("", (current, val) => current + val.ToString("x2"));
        }
    }
}
