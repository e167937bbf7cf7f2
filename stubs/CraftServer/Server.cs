// Stand-in for the Craft deposit server: the three calls the plug-in makes, signed with MD5,
// answered from the cards file, with deposits and adjustments kept in memory while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CraftServer
{
    public class Server : IDisposable
    {
        private const string Prefix = "/frontend/iiko/5/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _secret;
        private readonly Dictionary<string, (JObject Card, decimal Sum)> _documents = new Dictionary<string, (JObject, decimal)>();
        private int _lastDocumentId;

        public Server(string cardsPath, string secret, int port)
        {
            Cards = JArray.Parse(File.ReadAllText(cardsPath)).Cast<JObject>().ToDictionary(c => (string)c["card"]);
            _secret = secret;
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Dictionary<string, JObject> Cards { get; }

        public static void Main(string[] args)
        {
            using (new Server(args[0], args.Length > 1 ? args[1] : string.Empty, args.Length > 2 ? int.Parse(args[2]) : 555))
            {
                Console.WriteLine("Craft server stand-in is listening");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var body = Encoding.UTF8.GetBytes(new JObject { ["return"] = Answer(context.Request) }.ToString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(HttpListenerRequest request)
        {
            var query = request.QueryString;
            var signed = string.Concat(query.AllKeys.Where(k => k != "signature").Select(k => query[k])) + _secret;
            var hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(signed));
            if (string.Concat(hash.Select(b => b.ToString("x2"))) != query["signature"])
                return Refusal("1", "Неверная подпись запроса");

            JObject card = null;
            if (query["card"] != null && !Cards.TryGetValue(query["card"], out card))
                return Refusal("2", "Карта не найдена");

            switch (request.Url.AbsolutePath)
            {
                case Prefix + "getDepositByCard":
                    var answer = (JObject)card.DeepClone();
                    answer.Remove("card");
                    answer.AddFirst(new JProperty("desc", "Карта найдена"));
                    answer.AddFirst(new JProperty("code", "0"));
                    return answer;
                case Prefix + "depositAdjustByCard":
                    var sum = decimal.Parse(query["sum"], CultureInfo.InvariantCulture);
                    if (Deposit(card) + sum < 0)
                        return Refusal("3", "Недостаточно средств на депозите");
                    SetDeposit(card, Deposit(card) + sum);
                    var documentId = (++_lastDocumentId).ToString(CultureInfo.InvariantCulture);
                    _documents[documentId] = (card, sum);
                    return new JObject { ["code"] = "0", ["desc"] = "Депозит изменён", ["documentID"] = documentId };
                case Prefix + "deleteDepositAdjust":
                    if (!_documents.TryGetValue(query["documentID"] ?? string.Empty, out var document))
                        return Refusal("4", "Документ не найден");
                    SetDeposit(document.Card, Deposit(document.Card) - document.Sum);
                    _documents.Remove(query["documentID"]);
                    return new JObject { ["code"] = "0", ["desc"] = "Документ удалён" };
                default:
                    return Refusal("5", "Неизвестный метод");
            }
        }

        private static decimal Deposit(JObject card) => decimal.Parse((string)card["deposit"], CultureInfo.InvariantCulture);

        private static void SetDeposit(JObject card, decimal deposit) => card["deposit"] = deposit.ToString("0.00", CultureInfo.InvariantCulture);

        private static JObject Refusal(string code, string reason) => new JObject { ["code"] = code, ["desc"] = reason };
    }
}
