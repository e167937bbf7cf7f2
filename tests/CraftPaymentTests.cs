using System;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Threading;
using FrontHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Front.CraftPayment.Tests
{
    // Drives the plug-in through FrontHost's own loading, against the Craft server stand-in
    // on the port that App.config points at.
    public class CraftPaymentTests
    {
        private static readonly string Directory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Cards holds the same JObjects that the server edits on each debit, so reading it shows
        /// the server's current deposit.
        /// </summary>
        private static CraftServer.Server Server;

        static CraftPaymentTests()
        {
            // The secret must match the one the plug-in signs with, or every call is refused with
            // code 1.
            Server = new CraftServer.Server(Path.Combine(Directory, "cards.json"), "secret", 18555);
        }

        // A restarted server has forgotten its documents and has the cards file's deposits again.
        private static void RestartServer()
        {
            // Closing the listener frees the port for the new server and makes the old serving
            // thread's GetContext throw, which ends that thread.
            Server.Dispose();
            Server = new CraftServer.Server(Path.Combine(Directory, "cards.json"), "secret", 18555);
        }

        private static (Host Host, StringWriter Output, string Database) Start(bool openTrial = true, string dataDirectory = null)
        {
            dataDirectory = dataDirectory ?? System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var output = new StringWriter();
            var host = new Host(output, dataDirectory);
            // The trial has to be opened before Load: without it the plug-in's constructor is
            // refused with LicenseRestrictionException, and Load reports the plug-in as not
            // loaded.
            if (openTrial) host.OpenTrialPeriod();
            host.Load(Path.Combine(Directory, "Get.Front.CraftPayment.dll"));
            // Works with either separator: Windows reads both / and \ as separators, while on Unix
            // the backslash stays part of the file name, as in the name the plug-in creates.
            return (host, output, dataDirectory + "/\\CraftData.sdf");
        }

        private static string Run(string commands)
        {
            var (host, output, _) = Start();
            // The added quit line makes Run dispose the plug-ins; running out of input alone would
            // leave them registered.
            host.Run(new StringReader(commands + "\nquit"));
            return output.ToString();
        }

        private static decimal Deposit(string card) => decimal.Parse((string)Server.Cards[card]["deposit"], CultureInfo.InvariantCulture);

        private static long Rows(string database)
        {
            var connection = new SqlCeConnection { ConnectionString = "Data Source = " + database };
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "select count(*) from CraftTransactions";
            var rows = (long)command.ExecuteScalar();
            connection.Close();
            return rows;
        }

        [Fact]
        public void StartRegistersPaymentSystemButtonAndDatabase()
        {
            var (host, output, database) = Start();
            host.Run(new StringReader("menu\nquit"));

            var log = output.ToString();
            Assert.Contains("SecretKey => ***", log);
            Assert.Contains("UserPin => ***", log);
            Assert.Contains("[CraftPaymentPlugin] CraftPaymentPlugin запустился", log);
            Assert.Contains("Payment system 'CraftPaymentType': 'Craft Payment' was successfully registered on server.", log);
            Assert.Contains("1. Проверка баланса", log);
            // Zero rather than an exception shows that the table was created at start and is still
            // empty.
            Assert.Equal(0, Rows(database));
        }

        [Fact]
        public void StartRefusedAtTrialCheckRegistersNothing()
        {
            var (host, output, database) = Start(openTrial: false);
            // With no plug-in loaded, pay throws inside Run, which prints the message and goes on.
            host.Run(new StringReader("menu\npay 10"));

            Assert.Contains("не загружен: LicenseRestrictionException", output.ToString());
            Assert.DoesNotContain("Проверка баланса", output.ToString());
            Assert.Contains("Платёжная система не зарегистрирована", output.ToString());
            Assert.False(File.Exists(database));
        }

        [Fact]
        public void ProcessorFailingAtStartIsLoggedWithoutCrash()
        {
            // GetTempFileName creates a file, so the host's Directory.CreateDirectory on this path
            // throws when the plug-in asks for its data folder.
            var notADirectory = Path.GetTempFileName();
            var (host, output, _) = Start(dataDirectory: notADirectory);
            host.Run(new StringReader("pay 10"));

            Assert.Contains("WARN  Payment system '': '' wasn't registered. Reason:", output.ToString());
            Assert.DoesNotContain("не загружен", output.ToString());
            Assert.Contains("Платёжная система не зарегистрирована", output.ToString());
        }

        [Fact]
        public void StopReleasesEverything()
        {
            var (host, output, _) = Start();
            // quit disposes the plug-ins, so the second Run must find neither their button nor
            // their payment system.
            host.Run(new StringReader("quit"));
            host.Run(new StringReader("menu\npay 10"));

            Assert.Contains("CraftPaymentPlugin stopped", output.ToString());
            Assert.DoesNotContain("Проверка баланса", output.ToString());
            Assert.Contains("Платёжная система не зарегистрирована", output.ToString());
        }

        [Theory]
        [InlineData("ru-RU", "50,00")]
        [InlineData("en-US", "50.00")]
        public void BalanceCheckShowsGuestDiscountAndBalance(string culture, string balance)
        {
            var (host, output, _) = Start();
            // This is set after Start because the Host constructor puts ru-RU on the thread. The
            // balance text follows this culture, so 50 prints as 50,00 or as 50.00. No test debits
            // card 1003, so it keeps its cards-file deposit.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            host.Run(new StringReader("button 1\n1003\nquit"));
            Assert.Contains("[Craft Payment] Найден гость Сидоров Олег Петрович. Без скидки. Баланс счета " + balance, output.ToString());
        }

        [Theory]
        [InlineData("1001", "Скидка 10%")]
        [InlineData("1002", "Скидка 20%")]
        public void DiscountComesFromTemplateElseDiscountId(string card, string discount)
        {
            Assert.Contains($". {discount}. Баланс счета", Run("button 1\n" + card));
        }

        [Theory]
        [InlineData("card %[1002]?")]
        [InlineData("barcode ;[1002]?")]
        [InlineData("barcode 1002")]
        [InlineData("1002")]
        public void CardNumberTakenFromSwipeBarcodeOrTypedText(string input)
        {
            // Each input must come down to the number 1002. The swipe and the first barcode carry
            // it between brackets; the other two give it as plain text.
            Assert.Contains("Найден гость Петрова Анна Сергеевна", Run("button 1\n" + input));
        }

        [Theory]
        [InlineData("")]
        [InlineData("card 1002")]
        public void EmptyOrBracketlessInputEndsQuietly(string input)
        {
            // An empty line, or a swipe with no bracketed number, must end the check before any
            // server request is logged and without an error notice.
            var output = Run("button 1\n" + input);
            Assert.DoesNotContain("getDepositByCard", output);
            Assert.DoesNotContain("ОШИБКА", output);
        }

        [Fact]
        public void RefusalGivesErrorMessageAndSlip()
        {
            // 9999 is not in cards.json, so the server answers code 2. PrintDoc writes each slip
            // element on its own line, which is why newlines surround the text.
            var output = Run("button 1\n9999");
            Assert.Contains("[Craft Payment] ОШИБКА: Во время операции произошла ошибка: \"Карта не найдена\"", output);
            Assert.Contains(Environment.NewLine + "Во время операции произошла ошибка: \"Карта не найдена\"" + Environment.NewLine, output);
        }

        [Theory]
        [InlineData("9999", "Карта не найдена")]
        [InlineData("\n", "Карта не считана")]
        public void PaymentWithUnknownOrNoCardFails(string input, string message)
        {
            // The line after pay is the card entry; in the second case it is empty. Run prints the
            // exception's type name and message.
            Assert.Contains("PaymentActionFailedException: " + message, Run("pay 10\n" + input));
        }

        [Fact]
        public void PayAdjustsDepositAndStoresDocument()
        {
            var before = Deposit("1001");
            var (host, _, database) = Start();
            // The Host's ru-RU culture reads the comma as the decimal mark, so 150,50 becomes
            // 150.50.
            host.Run(new StringReader("pay 150,50\n1001\nquit"));

            Assert.Equal(before - 150.50m, Deposit("1001"));
            Assert.Equal(1, Rows(database));
        }

        [Fact]
        public void PayRereadsCardWhenKnownBalanceIsShort()
        {
            var before = Deposit("1002");
            // After Run adds its line, pay 250 is followed by an empty line, so the debit lands on
            // card 1002, which this host already read. After return 1 the server is back at
            // before, while the balance the plug-in last saw is before − 200. Ending at before −
            // 250 shows that the payment was not refused on that older figure.
            Run("pay 200\n1002\nbutton 1\n1002\nreturn 1\npay 250\n");
            Assert.Equal(before - 250, Deposit("1002"));
        }

        [Fact]
        public void PayStoresDocumentWhenCardRereadFails()
        {
            var (host, _, database) = Start();
            // These runs have no quit, so the plug-in stays loaded, and the pay 10 below, with an
            // empty card line, still works on card 1002.
            host.Run(new StringReader("button 1\n1002"));
            // Without templates the card's re-read after the debit fails.
            var templates = Server.Cards["1002"]["templatesID"];
            Server.Cards["1002"].Remove("templatesID");
            host.Run(new StringReader("pay 10\n"));
            // The value is put back at once because Server.Cards is shared with every later test.
            Server.Cards["1002"]["templatesID"] = templates;
            host.Run(new StringReader("pay 10\n1002\nquit"));

            Assert.Equal(2, Rows(database));
        }

        [Fact]
        public void ShortBalanceIsRefused()
        {
            var before = Deposit("1003");
            // Card 1003 holds 50, which is short of 60; the refusal shows the balance in ru-RU
            // format.
            Assert.Contains("PaymentActionFailedException: На карте недостаточно средств - 50,00p", Run("pay 60\n1003"));
            Assert.Equal(before, Deposit("1003"));
        }

        [Fact]
        public void CashChequeShowsOwnerAndRemainingBalance()
        {
            var output = Run("pay 10\n1001");
            // The deposit is stored with two decimals, so the parsed decimal keeps scale 2 and
            // ru-RU prints, for example, 990.00 as 990,00.
            var expected = Deposit("1001").ToString(CultureInfo.GetCultureInfo("ru-RU"));
            // Removing \r lets the expected text use \n whatever Environment.NewLine is.
            Assert.Contains("Кассовый чек:\nИванов Иван Иванович\nОстаток на счете: " + expected + "\n", output.Replace("\r", ""));
        }

        [Theory]
        [InlineData("return")]
        [InlineData("cancel")]
        public void ReturnAndEmergencyCancelGiveDepositBackAndDeleteRow(string command)
        {
            var before = Deposit("1001");
            var (host, output, database) = Start();
            // Both commands pass the sum and transaction id that were stored when payment 1 was
            // made.
            host.Run(new StringReader($"pay 100\n1001\n{command} 1\nquit"));

            Assert.Contains("Оплата 1 отменена", output.ToString());
            Assert.Equal(before, Deposit("1001"));
            Assert.Equal(0, Rows(database));
        }

        [Fact]
        public void FailedReturnsKeepLaterPayments()
        {
            var (host, output, database) = Start();
            // The first return of payment 1 deletes its server document and its row, so the second
            // return finds no row. Payment 2 (50) stays stored.
            host.Run(new StringReader("pay 100\n1001\nreturn 1\nreturn 1\npay 50\n1001"));
            // The restarted server no longer knows payment 2's document, so return 2 is refused
            // and its row must stay.
            RestartServer();
            host.Run(new StringReader("return 2\npay 10\n1001\nquit"));

            Assert.Contains("PaymentActionFailedException: Документ оплаты не найден в базе", output.ToString());
            Assert.Contains("Exception: Документ не найден", output.ToString());
            // The two rows are payment 2 and payment 3 (pay 10).
            Assert.Equal(2, Rows(database));
        }

        [Fact]
        public void CorruptDatabaseIsRecreatedAtStart()
        {
            var dataDirectory = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // 2048 bytes of text are not a valid SQLite file, so Rows can read an empty table only
            // if the plug-in replaced the file at start.
            File.WriteAllText(dataDirectory + "/\\CraftData.sdf", new string('x', 2048));
            var (host, _, database) = Start(dataDirectory: dataDirectory);
            host.Run(new StringReader("quit"));

            Assert.Equal(0, Rows(database));
        }
    }
}
