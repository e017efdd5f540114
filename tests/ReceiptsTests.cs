/*
 * Runs the server in-process and checks end to end what it prints. Each test posts the order from
 * order.json, sometimes altered, to the print route. It then checks the HTTP status or the answer
 * body ("true" or "false"), and the bytes the StarIO stub appended to the printer-name file, read
 * as ASCII. The tests share the listener, the printer file, and the stub's static Offline flag and
 * audio device.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using AudioSwitcher.AudioApi.CoreAudio;
using Newtonsoft.Json.Linq;
using StarMicronics.StarIO;
using Xunit;

namespace order_hub_ionic_windows_app.Tests
{
    public class ReceiptsTests
    {
        /// <summary>
        /// Init and Cut are the bytes the stub CommandBuilder emits for BeginDocument (ESC @) and
        /// AppendCutPaper with PartialCutWithFeed (GS V 66 0, where 66 is 'B'). Line is 42 dashes
        /// and a newline.
        /// </summary>
        private const string Init = "\u001b@", Cut = "\u001dVB\0", Line = "------------------------------------------\n";
        /// <summary>
        /// Because this is static, the listener starts once, when the class is first used, and
        /// every test posts to that one address.
        /// </summary>
        private static readonly string Address = Program.Start();
        private static readonly string Printer = ConfigurationManager.AppSettings["printer-name"];

        private static JObject Order() => JObject.Parse(File.ReadAllText("order.json"));

        private static HttpResponseMessage Post(JObject order, string address = null)
        {
            return new HttpClient().PostAsync((address ?? Address) + "print", new StringContent(order.ToString(), Encoding.UTF8, "application/json")).Result;
        }

        private static string Answer(JObject order, string address = null) => Post(order, address).Content.ReadAsStringAsync().Result;

        private static string AnswerWhenPrinterCannotBeOpened(string address = null)
        {
            File.Delete(Printer);
            // A directory at the printer path makes the stub's FileStream open fail, so the server
            // meets an unreachable printer. The directory is removed afterwards.
            Directory.CreateDirectory(Printer);
            var answer = Answer(Order(), address);
            Directory.Delete(Printer);
            return answer;
        }

        private static string Print(JObject order, string address = null)
        {
            // The stub appends, so the file is deleted first so that it holds only this order's
            // output.
            File.Delete(Printer);
            Assert.Equal("true", Answer(order, address));
            return Encoding.ASCII.GetString(File.ReadAllBytes(Printer));
        }

        private static void AssertInOrder(string text, params string[] parts)
        {
            // Each part is searched for from just past the previous match, so the parts must
            // appear in order without overlapping. For example, in "ab-cd" with parts "ab" and
            // "cd", at goes 0, then 2, then finds "cd" at 3.
            var at = 0;
            foreach (var part in parts)
            {
                at = text.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(at >= 0, part + " not found in order in:\n" + text);
                at += part.Length;
            }
        }

        [Fact]
        public void PrintsOrderOnStarPrinter()
        {
            var text = Print(Order());

            AssertInOrder(text, Init, "Corner Shop\ntel: 01632 960123\n", "COLLECTION\n", "Due 12-Dec At 18:30\n", "Order number: 1001\n",
                "BAKERY\n", "1 x", " White Loaf  #1.50\n    5010044\n", "SOFT \n", "2 x", " Cola  #1.20\n    5000112\n", "3 x", " Water  #0.50\n",
                "1 x", " Pizza  #6.90\n", "    Base\n", "    Thin\n", "    Toppings\n", "    Ham\n", "OTHER\n", "1 x", " Bag  #0.10\n    000\n",
                "Total                               #12.50\n", "PAID\n", "Ada Lovelace \n", "07700 900123 \n", "Customer ID 77\n",
                "Ordered at 2026-12-11T17:45:00\n\n" + Line + "Ring the bell\n" + Line + "TXN: tx_42\n" + Cut);
            // The SOFT group header appears only once, although both Cola and Water sit under it.
            Assert.Equal(text.IndexOf("SOFT"), text.LastIndexOf("SOFT"));
        }

        [Fact]
        public void OrderWithNoItemsAnswers500AndPrintsNothing()
        {
            var order = Order();
            order["purchaseItems"] = new JArray();
            File.Delete(Printer);

            Assert.Equal(HttpStatusCode.InternalServerError, Post(order).StatusCode);
            Assert.False(File.Exists(Printer));
        }

        [Fact]
        public void StarPrinterThatIsOfflineOrCannotBeOpenedAnswersFalse()
        {
            Factory.I.Offline = true;
            var offline = Answer(Order());
            // The shared flag is reset before asserting, so a failed assertion cannot leave later
            // tests with an offline printer.
            Factory.I.Offline = false;

            Assert.Equal("false", offline);
            Assert.Equal("false", AnswerWhenPrinterCannotBeOpened());
        }

        [Theory]
        [InlineData(null, "\u001dB\u0001PAYMENT DUE\n")]
        [InlineData("FAILED", "\u001dB\u0001PAYMENT FAILED\n")]
        [InlineData("CAPTURED", "CAPTURED\n")]
        public void PrintsPaymentLineAndNoNoteOrTransactionWhenThereIsNone(string chargeStatus, string paymentLine)
        {
            var order = Order();
            order["charge"] = chargeStatus == null ? null : new JObject { ["chargeStatus"] = chargeStatus };
            order.Remove("note");

            var text = Print(order);

            AssertInOrder(text, "#12.50\n", paymentLine, "Customer details:\n");
            // With no note and no transaction id, the closing line runs straight into the cut.
            Assert.EndsWith("Ordered at 2026-12-11T17:45:00\n\n" + Line + Cut, text);
        }

        [Fact]
        public void AutoPrintUnmutesDevicePlaysAlertAndPrints()
        {
            // The stub keeps one static device, so this is the same device the server changes.
            var device = new CoreAudioController().DefaultPlaybackDevice;
            device.Mute(true);
            device.Volume = 10;
            var order = Order();
            order["autoPrint"] = true;

            AssertInOrder(Print(order), Init, "Corner Shop\n", "Total", Cut);
            Assert.False(device.IsMuted);
            Assert.Equal(100, device.Volume);
            Assert.True(File.Exists("AppNotification.wav"));
        }

        [Fact]
        public void PrintsOrderRawOnThermalPrinter()
        {
            // Configuration files are set per application domain, so a second domain is created
            // with a copied config that sets is-thermal and port 9001. Program.Start runs inside
            // that domain and starts a second listener, and its address comes back through the
            // domain's data slots.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["is-thermal"].Value = "true";
            config.AppSettings.Settings["address"].Value = "http://localhost:9001/";
            config.SaveAs("thermal.config");
            var thermal = AppDomain.CreateDomain("thermal", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = "thermal.config" });
            thermal.DoCallBack(() => AppDomain.CurrentDomain.SetData("address", Program.Start()));

            var address = (string)thermal.GetData("address");

            Assert.Equal("false", AnswerWhenPrinterCannotBeOpened(address));
            AssertInOrder(Print(Order(), address), Init, "Corner Shop\n", "Cola  #1.20\n", "#12.50\n", "PAID\n", "Ada Lovelace", Cut);
        }
    }
}
