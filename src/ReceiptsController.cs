/*
 * Turns a posted order into printer command bytes and sends them to a receipt printer, optionally
 * sounding an alert first. Print is the HTTP entry point: it reads the is-thermal setting, has
 * BuildReceipt lay out the whole receipt with a StarIO Extension command builder, then hands the
 * bytes to one of two senders. PrintStar writes through a StarIO port inside a checked block that
 * reports offline status, while PrintThermal passes the bytes to RawPrinterHelper through
 * unmanaged memory. Both senders read the printer-name setting, and their bool becomes Print's
 * result.
 */
using order_hub_ionic_windows_app.Models;
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using AudioSwitcher.AudioApi.CoreAudio;
using StarMicronics.StarIO;
using StarMicronics.StarIOExtension;

namespace order_hub_ionic_windows_app.Controllers
{
    public class ReceiptsController : ApiController
    {
        /// <summary>
        /// Web API binds the complex BrandbankResponse parameter from the POST body, and the
        /// returned bool is serialized as the response.
        /// </summary>
        [Route("print")]
        [HttpPost]
        public bool Print(BrandbankResponse response)
        {

            // Convert.ToBoolean returns false for a missing setting and throws FormatException for
            // text other than true or false. The flag picks both the builder emulation and the
            // sender, so the two always agree.
            var isThermal = Convert.ToBoolean(ConfigurationManager.AppSettings["is-thermal"]);
            var templateType = isThermal ? StarMicronics.StarIOExtension.Emulation.StarGraphic : StarMicronics.StarIOExtension.Emulation.EscPosMobile;
            // The receipt is built before any sound or printing, so an order with no printable
            // items throws here, with no alert played and nothing sent to the printer.
            var receipt = BuildReceipt(response, templateType);

            // Orders not flagged for auto printing skip the audio alert and print straight away,
            // using the same sender choice as the end of the method.
            if (!response.autoPrint)
            {
                if (!isThermal)
                {
                    return PrintStar(receipt);
                }
                return PrintThermal(receipt);
            }

            // Audio setup failures are only logged, so a missing or failing sound device does not
            // stop the receipt from printing.
            try
            {
                //play audio
                var defaultPlaybackDevice = new AudioSwitcher.AudioApi.CoreAudio.CoreAudioController().DefaultPlaybackDevice;

                // Unmuting and forcing full volume make the alert audible whatever level the
                // system mixer was left at.
                if (defaultPlaybackDevice.IsMuted)
                {
                    defaultPlaybackDevice.Mute(false);
                }

                defaultPlaybackDevice.Volume = 100;

                // The wav loop sleeps between plays, so it runs on its own task and the print
                // below does not wait for it; the surrounding catch covers only device setup and
                // starting the task, not exceptions thrown inside it.
                var playWaveTask = new Task(() => { PlayWav(3); });
                
                playWaveTask.Start();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());

            }

            //print receipt
            if (!isThermal)
            {
                return PrintStar(receipt);
            }
            return PrintThermal(receipt);
        }

        /// <summary>
        /// SendBytesToPrinter takes a pointer and a length, so the bytes are copied into an HGlobal
        /// block that is freed after the call returns; the helper's bool is passed back unchanged.
        /// </summary>
        private bool PrintThermal(byte[] printCommands)
        {
            //thermal printer
            var pBytes = Marshal.AllocHGlobal(printCommands.Length);
            Marshal.Copy(printCommands, 0, pBytes, printCommands.Length);

            var printed = RawPrinterHelper.SendBytesToPrinter(ConfigurationManager.AppSettings["printer-name"], pBytes, printCommands.Length);

            Marshal.FreeHGlobal(pBytes);
            return printed;
        }

        /// <summary>
        /// Returns false when the printer is offline before or after the write, or when the port
        /// raises a PortException. The finally block releases the port on every path, including the
        /// early offline return.
        /// </summary>
        private static bool PrintStar(byte[] printCommands)
        {
            IPort port = null;

            var portname = ConfigurationManager.AppSettings["printer-name"];

            try
            {
                // The empty string is the port settings and 10000 is the timeout in milliseconds
                // for opening the port.
                port = Factory.I.GetPort(portname, "", 10000);

                // BeginCheckedBlock reports status before any data is sent and EndCheckedBlock
                // waits for the printer to confirm the block, so an offline result after the write
                // means the receipt may not have printed.
                var status = port.BeginCheckedBlock();

                if (status.Offline)
                {
                    // The message box is modal on the request thread, so the HTTP call does not
                    // return until the operator dismisses it.
                    System.Windows.MessageBox.Show("Please make sure the printer is online and try again", "Printer Offline",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return false;
                }

                port.WritePort(printCommands, 0, (uint)printCommands.Length);

                var result = port.EndCheckedBlock();
                if (result.Offline)
                {
                    return false;
                }
                
            }
            catch (PortException)
            {
                return false;
            }
            finally
            {
                Factory.I.ReleasePort(port);
            }

            return true;
        }

        /// <summary>
        /// Items are printed in three sections: those with a comm_group under their group heading,
        /// then ungrouped items that carry components, then the remaining ungrouped items under
        /// OTHER. All text is ASCII encoded, so a non-ASCII character such as an accented letter
        /// prints as a question mark.
        /// </summary>
        private static byte[] BuildReceipt(BrandbankResponse response, Emulation emulation)
        {
            var builder = StarIoExt.CreateCommandBuilder(emulation);
            // Null items and items without a bdotItem or comm_group are dropped; the remaining
            // names are sorted and de-duplicated, giving one heading per distinct group.
            var groups = response.purchaseItems.Select(x => x?.bdotItem?.comm_group).Where(x => !string.IsNullOrEmpty(x)).OrderBy(x => x).Distinct();

            var encoding = "ASCII";
            var newLine = "\n";

            builder.AppendCodePage(CodePageType.CP998);
            builder.BeginDocument();
            // Under the UK international character set the '#' byte prints as a pound sign, which
            // is why prices below are prefixed with '#'.
            builder.AppendInternational(InternationalType.UK);
            builder.AppendCharacterSpace(0);

            builder.AppendAlignment(AlignmentPosition.Center);

            // The centred header is double height: store name and phone, purchase type, due time
            // in the pattern dd-MMM At HH:mm, and the order number.
            builder.AppendMultipleHeight(Encoding.GetEncoding(encoding).GetBytes(newLine + response.store.name + newLine + "tel: " + response.store.phoneNumber + newLine), 2);

            builder.AppendMultipleHeight(Encoding.GetEncoding(encoding).GetBytes(response.purchaseType + newLine), 2);
            builder.AppendMultipleHeight(Encoding.GetEncoding(encoding).GetBytes("Due " + response.due.ToString("dd-MMM") + " At " + response.due.ToString("HH:mm") + newLine), 2);
            builder.AppendMultipleHeight(Encoding.GetEncoding(encoding).GetBytes(String.Format("Order number: {0}{1}", response.id, newLine)), 2);

            builder.AppendAlignment(AlignmentPosition.Left);
            builder.Append(Encoding.GetEncoding(encoding).GetBytes(newLine));

            var itemsPrinted = 0;

            foreach (var group in groups)
            {
                builder.Append(Encoding.GetEncoding(encoding).GetBytes(newLine));
                
                
                // The heading is the text after the last hyphen with the VAT markers removed; for
                // example "12-Frozen IMP VAT" prints as "FROZEN " with a trailing space, and a
                // name with no hyphen is kept whole because LastIndexOf returns -1.
                var groupForPrint = group.Substring(group.LastIndexOf('-') + 1).Replace("IMP VAT", string.Empty).Replace("TH VAT", string.Empty);
                
                var items = response.purchaseItems.Where(x => x?.bdotItem?.comm_group == group);
                builder.AppendEmphasis(Encoding.GetEncoding(encoding).GetBytes(groupForPrint.ToUpper() + newLine));

                foreach (var item in items)
                {
                    itemsPrinted++;
                    // The brandbank description is preferred, falling back to displayName when any
                    // link in that chain is null.
                    var itemName = item?.warehouse?.brandbank_information?.description ?? item.displayName;
                    // Each item prints as an inverted quantity, then name and two-decimal price,
                    // then the EAN indented; quantity 2 of "Milk" at 1.5 gives "2 x" then " Milk
                    // #1.50".
                    builder.AppendInvert(Encoding.GetEncoding(encoding).GetBytes(String.Format("{0} x", item.quantity)));
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes(" "));
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes(itemName + "  #" + item.price.ToString("0.00") + newLine));
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes("    " + item.ean + newLine));
                }
               
            }

            // Ungrouped items are split by whether they have components, so together with the
            // group loop each non-null item lands in exactly one section; null items fail the
            // component check and never appear here.
            var otherBrandBank = response.purchaseItems.Where(x => x?.bdotItem == null || string.IsNullOrEmpty(x?.bdotItem?.comm_group)).Where(x => x?.purchaseItemComponents != null && x.purchaseItemComponents.Length > 0).OrderBy(x => x.name).ToList();
            if (otherBrandBank.Any())
            {
                foreach (var item in otherBrandBank)
                {
                    itemsPrinted++;
                    builder.AppendInvert(Encoding.GetEncoding(encoding).GetBytes(String.Format("{0}{1} x", newLine , item.quantity)));
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes(" "));
                    var itemName = item?.warehouse?.brandbank_information?.description ?? item.displayName;
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes(itemName + "  #" + item.price.ToString("0.00") + newLine));
                    // Unlike the other sections, the EAN line is skipped when the item has none.
                    if (!string.IsNullOrEmpty(item.ean))
                    {
                        builder.Append(Encoding.GetEncoding(encoding).GetBytes("    " + item.ean + newLine));
                    }

                    // Components are listed under each distinct grouping name in sorted order, the
                    // grouping emphasized and its component names indented beneath it.
                    foreach (var g in item.purchaseItemComponents.Select(x => x.grouping).Distinct().OrderBy(x => x))
                    {
                        var components = item.purchaseItemComponents.Where(x => x.grouping == g);

                        builder.AppendEmphasis(Encoding.GetEncoding(encoding).GetBytes("    " + g + newLine));

                        foreach (var component in components)
                        {
                            builder.Append(Encoding.GetEncoding(encoding).GetBytes("    " + component.name + newLine));
                        }
                    }
                }
            }

            var otherItems = response.purchaseItems.Where(x => x?.bdotItem == null || string.IsNullOrEmpty(x?.bdotItem?.comm_group))
                .Where(x => x?.purchaseItemComponents == null || x.purchaseItemComponents.Length == 0).OrderBy(x => x.name).ToList();
            if (otherItems.Any())
            {
                builder.AppendEmphasis(Encoding.GetEncoding(encoding).GetBytes("OTHER" + newLine));

                foreach (var item in otherItems)
                {

                    itemsPrinted++;
                    builder.AppendInvert(Encoding.GetEncoding(encoding).GetBytes(String.Format("{0} x", item.quantity)));
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes(" "));
                    var itemName = item?.warehouse?.brandbank_information?.description ?? item.displayName;
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes(itemName + "  #" + item.price.ToString("0.00") + newLine));
                    builder.Append(Encoding.GetEncoding(encoding).GetBytes("    " + item.ean + newLine));
                }
            }

            // The count covers all three sections, so an order that produced no item lines throws
            // instead of printing only a header and totals; the exception propagates out of Print.
            if (itemsPrinted == 0)
            {
                throw new Exception("No Items found on order");
            }

            builder.Append(Encoding.GetEncoding(encoding).GetBytes(newLine));
            // The total is the order's totalPrice, not a sum of the printed item prices.
            builder.Append(Encoding.GetEncoding(encoding).GetBytes("------------------------------------------" +newLine+ "Total                               #" + response.totalPrice.ToString("0.00")+ newLine + "------------------------------------------" + newLine));
            builder.AppendAlignment(AlignmentPosition.Center);
            // This height stays in force for the status line and is reset to single height right
            // after it.
            builder.AppendMultipleHeight(2);
            // A missing charge shows PAYMENT DUE and a FAILED status PAYMENT FAILED, both inverted
            // to stand out; any other status prints as its raw text.
            if (response.charge == null)
            {
                builder.AppendInvert(Encoding.GetEncoding(encoding).GetBytes("PAYMENT DUE" + newLine));
            }
            else if (response.charge.chargeStatus == "FAILED")
            {
                builder.AppendInvert(Encoding.GetEncoding(encoding).GetBytes("PAYMENT FAILED" + newLine));
            }
            else
            {
                builder.Append(Encoding.GetEncoding(encoding).GetBytes(response.charge.chargeStatus + newLine));
            }
            builder.AppendMultipleHeight(1);

            builder.AppendAlignment(AlignmentPosition.Left);
            builder.Append(Encoding.GetEncoding(encoding).GetBytes("------------------------------------------" + newLine));
            builder.Append(Encoding.GetEncoding(encoding).GetBytes("Customer details:" + newLine));
            builder.AppendMultipleHeight(Encoding.GetEncoding(encoding).GetBytes(response.customerUser.firstName + " " + response.customerUser.lastName + " " + newLine), 2);

            builder.Append(Encoding.GetEncoding(encoding).GetBytes("To contact customer call:" + newLine));
            builder.AppendMultipleHeight(Encoding.GetEncoding(encoding).GetBytes(response.customerUser.customerUser.phone + " " + newLine + newLine), 2);
            builder.Append(Encoding.GetEncoding(encoding).GetBytes(String.Format("Customer ID {0}{1}", response.customerUser.id, newLine)));
            // The s format prints a sortable timestamp in the pattern yyyy-MM-ddTHH:mm:ss.
            builder.Append(Encoding.GetEncoding(encoding).GetBytes(String.Format("Ordered at {0:s}{1}{2}", response.orderTime, newLine, newLine)));
            if (!string.IsNullOrEmpty(response.note))
            {
                builder.Append(Encoding.GetEncoding(encoding).GetBytes("------------------------------------------" + newLine));
                builder.Append(Encoding.GetEncoding(encoding).GetBytes(response.note + newLine));
            }
            builder.Append(Encoding.GetEncoding(encoding).GetBytes("------------------------------------------" + newLine));
            // The transaction line appears only when a charge exists and carries a non-empty
            // transactionId.
            if (response.charge != null && !string.IsNullOrEmpty(response.charge.transactionId))
            {
                builder.Append(Encoding.GetEncoding(encoding).GetBytes("TXN: " + response.charge.transactionId+ newLine));
            }

            builder.AppendCutPaper(CutPaperAction.PartialCutWithFeed);
            builder.EndDocument();
            return builder.Commands;
        }

        /// <summary>
        /// SoundPlayer.Play returns at once and restarts any sound already playing, so the 1100 ms
        /// sleep spaces the plays; the file path is resolved against the current working directory,
        /// and three plays keep the task busy for about 3.3 seconds.
        /// </summary>
        private void PlayWav(int timesToPlay)
        {
            var player = new System.Media.SoundPlayer("AppNotification.wav");
            for (int i = 0; i < timesToPlay; i++)
            {
                player.Play();
                Thread.Sleep(1100);
            }
        }

        /// <summary>
        /// Lowercasing first matters because ToTitleCase leaves all-uppercase words unchanged; with
        /// it, "PAYMENT_FAILED" becomes "Payment Failed". A null status throws.
        /// </summary>
        private static string CleanupStatus(string status)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(status.Replace("_", " ").ToLower());
        }
    }
}
