/*
 * Prints address labels on a Zebra printer reached over Bluetooth through the LinkOS plugin, and
 * keeps the chosen printer in the local database and app settings. PrintLabel runs the main path:
 * it waits on semaphorePrint, calls Connect, which fills the shared connection and zebraPrinter
 * fields through GetConnection, then builds command text with GetTemplate, fills its {name}
 * placeholders in ReplaceTemplateVariables and sends the bytes with Write. Connection failures are
 * logged, not thrown, and are recorded in LastPrintResult. ResetConnection and Disconnect change
 * the shared fields under semaphoreConnect, and a write failure triggers ResetConnection so that
 * the next print builds a new connection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using FensaZo.Shared.BL.Models;
using FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.BL
{
    public class PrintManager
    {
        /// <summary>
        /// Created on first read of Current and reused afterwards, so the connection fields below
        /// are shared by every caller in the process.
        /// </summary>
        private static PrintManager current = null;
        private Printer _selectedPrinter;

        /// <summary>
        /// Each semaphore has a count of one. semaphorePrint lets only one PrintLabel run at a
        /// time, and semaphoreConnect is held by Connect, ResetConnection and Disconnect while they
        /// change connection and zebraPrinter.
        /// </summary>
        private static SemaphoreSlim semaphorePrint = new SemaphoreSlim(1, 1);
        private static SemaphoreSlim semaphoreConnect = new SemaphoreSlim(1, 1);

        private static Data g => Data.Instance;

        public static PrintManager Current
        {
            get
            {
                if (current == null) current = new PrintManager();
                return current;
            }
        }

        public Printer SelectedPrinter
        {
            get => _selectedPrinter;
            // Every assignment also stores the address in settings and saves them, which is how
            // the constructor finds this printer again on the next start.
            set
            {
                _selectedPrinter = value;
                g.Settings.SelectedPrinterAddress = value.Address;
                g.SaveSettings();
            }
        }

        private IConnection connection = null;
        private IZebraPrinter zebraPrinter = null;
        public IPrinterStatus Status { get; private set; }
        public PrintResult LastPrintResult { get; set; }

        /// <summary>
        /// Looks up the printer record whose Address matches the saved setting. With no match
        /// SelectedPrinter stays null, and GetConnection then reports ERROR_NO_PRINTER_SELECTED.
        /// </summary>
        private PrintManager()
        {
            var printers = LocalDatabase.GetItemsByFilterSort<Printer>(
                "Address=?", new object[] { g.Settings.SelectedPrinterAddress }, null, "asc");

            if (printers.Any())
            {
                // Assigning through the property rewrites the same address into settings and saves
                // them again.
                SelectedPrinter = printers.First();
            }
        }

        /// <summary>
        /// Persists the selected printer record, for example its LastPrintDate after a successful
        /// print.
        /// </summary>
        public void SaveSelectedPrinter()
        {
            LocalDatabase.SaveItem(SelectedPrinter);
        }

        /// <summary>
        /// Returns the first record with a matching Address, or null when there is none.
        /// </summary>
        public Printer GetPrinterByAddress(string address)
        {
            Printer result = null;
            var printers = LocalDatabase.GetItemsByFilterSort<Printer>(
                "Address=?", new object[] { address }, null, "asc");

            if (printers.Any())
            {
                result = printers.First();
            }
            return result;
        }

        /// <summary>
        /// Returns false without touching LastPrintResult when no printer is selected or no
        /// connection is held. Call Connect first.
        /// </summary>
        private async Task<bool> Write(string content)
        {
            bool success = false;

            var bluetoothAddress = SelectedPrinter?.Address;
            if (bluetoothAddress != null)
            {
                // success is set inside the closure, and the awaited task finishes before it is
                // returned.
                await Task.Run(async () =>
                {
                    if (connection != null)
                    {
                        // Convert content string to bytes
                        var bytesToSend = Util.StringToBytes(content);
                        try
                        {
                            // Send bytes to printer.
                            connection.Write(bytesToSend);
                            success = true;
                            LastPrintResult = PrintResult.SUCCESS;
                        }
                        catch (Exception e)
                        {
                            LastPrintResult = PrintResult.ERROR_CANNOT_WRITE;
                            // Dropping the connection here makes the next Connect build and open a
                            // fresh one rather than reuse the failed one.
                            await ResetConnection();
                            Logger.Log(LogSeverity.Error, "Error writing to printer " + bluetoothAddress, e);
                        }
                    }
                });
            }
            return success;
        }

        /// <summary>
        /// Reads the printer's live status on a worker thread. It reports false when no printer
        /// object exists yet or when the status read throws.
        /// </summary>
        public async Task<bool> IsReadyToPrint()
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            DateTime startTime = DateTime.Now;
            bool result = await Task.Run(() =>
            {
                bool isReady = false;
                try
                {
                    if (zebraPrinter != null)
                    {
                        var status = zebraPrinter.CurrentStatus;
                        isReady = status.IsReadyToPrint;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(LogSeverity.Error, e.Message, e);
                }

                return isReady;
            });
            Logger.LogTimeTaken(startTime, $"isReady: {result}");

            return result;
        }

        /// <summary>
        /// Clears connection and zebraPrinter under semaphoreConnect, so the next Connect creates
        /// both again.
        /// </summary>
        public async Task ResetConnection()
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            Logger.Log(LogSeverity.Verbose, "Acquiring semaphoreConnect...");
            await semaphoreConnect.WaitAsync();
            Logger.Log(LogSeverity.Verbose, "Acquired semaphoreConnect");
            try
            {
                await Task.Run(() =>
                {
                    if (connection is { IsConnected: true })
                    {
                        Logger.Log(LogSeverity.Verbose, "Closing connection");

                        var t = DateTime.Now;
                        // close the old connection in background
                        var connForReset = connection;
                        connection = null;
                        zebraPrinter = null;
                        Task.Run(() =>
                        {
                            connForReset?.Close();
                            Logger.Log(LogSeverity.Verbose, "Connection Closed");
                        });
                    }

                    // Also clears both fields when the connection exists but is no longer
                    // connected.
                    connection = null;
                    zebraPrinter = null;
                });
            }
            finally
            {
                semaphoreConnect.Release();
                Logger.Log(LogSeverity.Verbose, "Released semaphoreConnect");
            }
            Logger.Log(LogSeverity.Verbose, "Finish");
        }

        /// <summary>
        /// Closes the link but keeps the connection and zebraPrinter objects. A later GetConnection
        /// that finds the connection not connected reopens it and creates a new printer object.
        /// </summary>
        public async Task Disconnect()
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            Logger.Log(LogSeverity.Verbose, "Acquiring semaphoreConnect...");
            await semaphoreConnect.WaitAsync();
            Logger.Log(LogSeverity.Verbose, "Acquired semaphoreConnect");
            try
            {
                if (connection is { IsConnected: true })
                {
                    Logger.Log(LogSeverity.Verbose, "Closing connection");

                    DateTime startTime = DateTime.Now;

                    connection?.Close();

                    Logger.Log(LogSeverity.Verbose, "Connection Closed");
                }
            }
            finally
            {
                semaphoreConnect.Release();
                Logger.Log(LogSeverity.Verbose, "Released semaphoreConnect");
            }
            Logger.Log(LogSeverity.Verbose, "Finish");
        }

        /// <summary>
        /// The result depends on zebraPrinter, not on the returned connection. It is true only when
        /// GetConnection created one now or one is still held from an earlier open.
        /// </summary>
        public async Task<bool> Connect()
        {
            bool result = await Task.Run(async () =>
            {
                Logger.Log(LogSeverity.Verbose, "Acquiring semaphoreConnect...");
                await semaphoreConnect.WaitAsync();
                Logger.Log(LogSeverity.Verbose, "Acquired semaphoreConnect");
                try
                {
                    connection = GetConnection();
                }
                finally
                {
                    semaphoreConnect.Release();
                    Logger.Log(LogSeverity.Verbose, "Released semaphoreConnect");
                }
                return zebraPrinter != null;
            });
            return result;
        }

        /// <summary>
        /// Builds a connection from the string "BT:" plus the printer address only when none is
        /// held, and opens it only when it is not connected. zebraPrinter is created only right
        /// after a successful Open, so an already open connection keeps its existing printer
        /// object. Errors set LastPrintResult and are logged, so the caller must check the returned
        /// value and zebraPrinter.
        /// </summary>
        private IConnection GetConnection()
        {
            if (SelectedPrinter == null)
            {
                LastPrintResult = PrintResult.ERROR_NO_PRINTER_SELECTED;
                // Clearing both fields makes Connect report false when no printer is selected.
                connection = null;
                zebraPrinter = null;
            }
            else
            {
                string btConnection = "BT:" + SelectedPrinter.Address;
                if (connection == null)
                {
                    try
                    {
                        // If building throws, connection stays null and null is returned.
                        connection = ConnectionBuilder.Current.Build(btConnection);
                    }
                    catch (Exception e)
                    {
                        LastPrintResult = PrintResult.ERROR_CANNOT_OPEN_CONNECTION;
                        Logger.Log(LogSeverity.Error, "Error creating connection to " + btConnection, e);
                    }
                }

                if (connection != null)
                {
                    if (!connection.IsConnected)
                    {
                        try
                        {
                            connection.Open();
                            zebraPrinter = ZebraPrinterFactory.Current.GetInstance(PrinterLanguage.ZPL, connection);
                        }
                        catch (Exception e)
                        {
                            LastPrintResult = PrintResult.ERROR_CANNOT_OPEN_CONNECTION;
                            Logger.Log(LogSeverity.Error, "Error opening connection to " + btConnection, e);
                        }
                    }
                }
            }

            return connection;
        }

        /// <summary>
        /// Copies an embedded template to a file of the same name in the documents folder and
        /// returns its full path. If the resource is missing, GetStream returns null and CopyTo
        /// throws to the caller.
        /// </summary>
        private string SaveResourceToDocuments(string resourceName)
        {
            string filePath = null;
            var stream = GetStream(resourceName);
            var fileName = $"{resourceName}";
            filePath = g.FileService.GetDocumentsFullPath(fileName);
            var fsWoff = File.OpenWrite(filePath);
            stream.CopyTo(fsWoff);
            fsWoff.Flush();
            fsWoff.Close();

            return filePath;
        }

        /// <summary>
        /// Runs synchronously. The resource copy happens before the try block, so its exceptions
        /// reach the caller. Connection and send errors, including a null zebraPrinter, are logged
        /// and give false.
        /// </summary>
        public bool SendTemplateToPrinter(string selectedTemplate)
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            bool success = false;
            // Dump the template to Documents, because printer.SendFileContents only likes paths
            var fileName = SaveResourceToDocuments(selectedTemplate);

            try
            {
                connection = GetConnection();
                Logger.Log(LogSeverity.Verbose, "SendFileContents " + fileName);
                zebraPrinter.SendFileContents(fileName);
                success = true;
            }
            catch (Exception e)
            {
                if (e.Message.ToLower().Contains("pipe broken"))
                {
                    // A broken-pipe message drops only the connection field, so the next
                    // GetConnection builds a new one.
                    connection = null;
                }
                Logger.Log(LogSeverity.Error, "Sending template to printer " + selectedTemplate, e);
            }
            Logger.Log(LogSeverity.Verbose, "Finish");

            return success;
        }

        /// <summary>
        /// Status keeps its previous value when the read fails. A "pipe broken" error drops the
        /// connection just as in SendTemplateToPrinter.
        /// </summary>
        public void CheckStatus()
        {
            try
            {
                Status = zebraPrinter.CurrentStatus;
            }
            catch (Exception ex)
            {
                if (ex.Message.ToLower().Contains("pipe broken"))
                {
                    connection = null;
                }
                Logger.Log(LogSeverity.Error, "Error Checking Status", ex);
            }
        }

        /// <summary>
        /// Example: with a printer selected and a "three_by_two" setting, size is 3, so the
        /// template is 609 dots long, its tracking text is limited to 30 characters, and the filled
        /// text is written in one call.
        /// </summary>
        public async Task<bool> PrintLabel(Asset asset)
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            bool success = false;
            await semaphorePrint.WaitAsync();
            DateTime startTime = DateTime.Now;

            // Layout name and print mode are read before connecting and are used only in the
            // tracking event.
            string layout = g.CurrentLayout?.Name;
            string printMode = g.CurrentLayout?.PrintLabel.ToString().ToLower();

            try
            {
                bool isConnected = await Connect();
                if (isConnected)
                {
                    int templateSize = GetTemplateSize(g.Settings.MobilePrintLabelSize);
                    string template = GetTemplate(templateSize, SelectedPrinter.IsDieCut, SelectedPrinter.UseGapSense, SelectedPrinter.PauseToPeel);
                    string finalContent = ReplaceTemplateVariables(template, templateSize, asset);
                    success = await Write(finalContent);

                    if (success)
                    {
                        // Stored in UTC and saved to the printer record only after a successful
                        // write.
                        SelectedPrinter.LastPrintDate = DateTime.UtcNow;
                        SaveSelectedPrinter();
                        Logger.Track("PrintLabel", new NameValue("labelSize", g.Settings.MobilePrintLabelSize), new NameValue("labelType", SelectedPrinter?.IsDieCut == true ? "die-cut" : "continuous"), new NameValue("printerName", SelectedPrinter?.Name), new NameValue("layout", layout), new NameValue("mode", printMode), startTime);
                    }
                    else
                    {
                        Logger.Track("PrintLabel.Error.Write", new NameValue("printerName", SelectedPrinter?.Name), null, null, null, null, startTime);
                    }
                }
                else
                {
                    Logger.Track("PrintLabel.Error.Connect", new NameValue("printerName", SelectedPrinter?.Name), null, null, null, null, startTime);
                }
            }
            catch (Exception e)
            {
                // This generic failure event carries no printer details, unlike the connect and
                // write events above.
                Logger.Track("PrintLabel.Error", null, null, null, null, null, null);
                Logger.Log(LogSeverity.Error, e.Message, e);
            }
            finally
            {
                // Released in finally so that an exception cannot block all later prints.
                semaphorePrint.Release();
            }
            Logger.LogTimeTaken(startTime);

            return success;
        }

        /// <summary>
        /// Fills an asset with localized sample text and gives it a sample value for every custom
        /// field that is not deleted, then prints it through the normal PrintLabel path.
        /// </summary>
        public async Task<bool> PrintTestLabel()
        {
            Asset asset = new Asset();
            asset.TrackingNumber = "1Z123456789398879992773283129822032";
            asset.RecipientName = TextResources.label_sample_recipient_name;
            // ReplaceTemplateVariables checks for this LocationID to add the watermark and the
            // sample recipient location.
            asset.LocationID = -99999999;
            asset.CarrierName = TextResources.label_sample_carrier_name;
            asset.SenderName = TextResources.label_sample_sender_name;
            asset.Comments = TextResources.label_sample_comments;
            asset.CustomProperties = new System.Collections.Generic.List<CustomProperty>();
            foreach (CustomField customfield in g.CustomFields.FindAll(o => !o.IsDeleted))
            {
                CustomProperty customProperty = new CustomProperty(customfield.FieldId, TextResources.label_sample_custom_field_value);
                asset.CustomProperties.Add(customProperty);
            }

            var result = await Current.PrintLabel(asset);
            return result;
        }

        /// <summary>
        /// Returns the template with every placeholder that GetTemplate writes filled from the
        /// asset, the settings and the recipient contact.
        /// </summary>
        private string ReplaceTemplateVariables(string template, int size, Asset asset)
        {
            // Resolve the recipient contact
            var recipient = ContactManager.GetContact(asset.RecipientID);

            string recipientLocationText = recipient?.LocationFullName;
            string watermark = string.Empty;
            // This is the Test Page
            if (asset.LocationID == -99999999)
            {
                watermark = TextResources.label_sample_watermark;
                recipientLocationText = TextResources.label_sample_recipient_location;
            }


            // Replace Recipient Variables
            string recipientPrimaryValue = null;
            string recipientSecondaryValue = null;

            // With the location feature on and "recipient_location" as the primary field, the
            // location goes first and the name second. Otherwise the name goes first, and the
            // location is second only when the feature is on. If it is off, the secondary value is
            // null, and string.Replace then removes that placeholder.
            if (g.Settings.RecipientLocationEnabled && g.Settings.MobilePrintLabelPrimaryField == "recipient_location")
            {
                recipientPrimaryValue = recipientLocationText;
                recipientSecondaryValue = asset.RecipientName;
            }
            else
            {
                recipientPrimaryValue = asset.RecipientName;
                if (g.Settings.RecipientLocationEnabled)
                    recipientSecondaryValue = recipientLocationText;
            }

            // Truncate Tracking Number
            var trackingNumber = asset.TrackingNumber ?? string.Empty;
            // Example: size 2 gives a 20-character limit, so a 35-character number is printed as
            // its left and right ten characters joined by "...". At size 4 the limit is 40 and the
            // number prints whole.
            var maxLength = size * 10;
            if (trackingNumber.Length > maxLength)
            {
#pragma warning disable SA1515
                trackingNumber = Util.Left(trackingNumber, maxLength / 2, false)
                     + "..." + Util.Right(trackingNumber, maxLength / 2);
#pragma warning restore SA1515
            }

            template = ReplaceTemplateVariable(template, "sample_watermark", watermark);
            // "{tracking_number}" cannot match inside "{tracking_number_qrcode}" because of the
            // closing brace, so the two replacements do not interfere.
            template = ReplaceTemplateVariable(template, "tracking_number", trackingNumber);
            template = ReplaceTemplateVariable(template, "recipient_primary", recipientPrimaryValue);
            template = ReplaceTemplateVariable(template, "recipient_secondary", recipientSecondaryValue);
            // The QR code gets the full, untruncated tracking number.
            template = ReplaceTemplateVariable(template, "tracking_number_qrcode", asset.TrackingNumber);
            template = ReplaceTemplateVariable(template, "sender_name", asset.SenderName);
            template = ReplaceTemplateVariable(template, "carrier_name", asset.CarrierName);

            // Replace Custom Fields
            int templateIndex = 1;
            // Each selected field fills the next slot from custom1 to custom4. The slot counter
            // advances only when printValue is not null, so a field id with no matching field
            // still takes a slot, printed empty. Fields beyond the fourth target placeholders that
            // do not exist, so they change nothing.
            foreach (var selectedFieldId in g.Settings.MobilePrintLabelCustomFields)
            {
                string selectedField = null;
                string customValue = null;
                var field = g.CustomFields.Find(o => o.FieldId == selectedFieldId && !o.IsDeleted);
                if (field != null)
                {
                    selectedField = field.Name;
                    var fieldName = LayoutManager.GetCustomFieldName(field.FieldId);
                    customValue = asset.GetCustomFieldValue(fieldName);
                }

                var printValue = string.Empty;
                var printField = string.Format("custom{0}", templateIndex);
                // Id 999 prints the comments. If a non-deleted custom field has that id, the
                // else-if branch below replaces them with that field's name and value. Null
                // comments leave the slot free for the next field.
                if (selectedFieldId == 999)
                {
                    printValue = asset.Comments;
                }

                // Id 983 prints the recipient's unique id, or a dash filler when no contact is
                // found.
                if (selectedFieldId == 983)
                {
                    customValue = recipient != null ? recipient.UniqueID : " --  ";
                    printValue = TextResources.unique_id_lbl + TextResources.label_separator + customValue;
                }
                else if (selectedField != null)
                {
                    printValue = selectedField + TextResources.label_separator + customValue;
                }

                if (printValue != null)
                {
                    if (templateIndex == 4)
                    {
                        // Only the fourth slot is shortened, to (size - 1) * 16 characters: 16 for
                        // size 2 and 48 for size 4.
                        var maxCustomLength = (size - 1) * 16;
                        printValue = Util.Left(printValue, maxCustomLength, false);
                    }

                    template = ReplaceTemplateVariable(template, printField, printValue);
                    templateIndex++;
                }
            }

            // Blanks any slots left unfilled, so no literal "{customN}" text reaches the printer.
            while (templateIndex <= 4)
            {
                string printField = $"custom{templateIndex}";
                template = ReplaceTemplateVariable(template, printField, string.Empty);
                templateIndex++;
            }

            // Replace Timestamp
            string formattedUtcNow = Util.GetFormattedDateTime(DateTime.Now, false, false, true, false);
            template = ReplaceTemplateVariable(template, "timestamp", formattedUtcNow);

            return template;
        }

        /// <summary>
        /// Replaces every "{variable}" occurrence. A null value removes the placeholder.
        /// </summary>
        private string ReplaceTemplateVariable(string template, string variable, string value)
        {
            string customTemplate = template.Replace("{" + variable + "}", value);
            return customTemplate;
        }

        /// <summary>
        /// Returns the first file name on the printer that contains fileName anywhere within it. It
        /// returns null when there is no match or when listing fails, which includes having no
        /// printer object.
        /// </summary>
        public string LookupFileOnPrinter(string fileName)
        {
            Logger.Log(LogSeverity.Verbose, "Start");
            connection = GetConnection();
            string templateName = null;

            try
            {
                string[] fileNames = zebraPrinter.RetrieveFileNames();

                templateName = fileNames.FirstOrDefault(o => o.Contains(fileName));
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "Error RetrieveFileNames", ex);
            }
            Logger.Log(LogSeverity.Verbose, "Finish");

            return templateName;
        }

        /// <summary>
        /// Embedded templates are addressed as "FensaZo.Shared.BL.LabelTemplates." plus the name. A
        /// missing resource gives null.
        /// </summary>
        public Stream GetStream(string resourceName)
        {
            var assembly = typeof(PrintManager).Assembly;
            var assemblyName = "FensaZo.Shared.BL.LabelTemplates";
            var resourcePath = $"{assemblyName}.{resourceName}";
            var stream = assembly.GetManifestResourceStream(resourcePath);
            return stream;
        }

        /// <summary>
        /// Builds the label program line by line with CRLF endings. Length is size * 203, so 406
        /// for size 2 and 609 for size 3.
        /// </summary>
        private string GetTemplate(int size, bool isDieCut, bool useGapSense, bool pauseToPeel)
        {
            StringBuilder s = new StringBuilder();
            string n = "\r\n";
            int labelHeight = 203;
            int labelWidth = 383;
            int labelLength = size * labelHeight;

#pragma warning disable SA1501
            s.Append(string.Format("! 0 200 200 {0} 1{1}", labelLength, n));
#pragma warning restore SA1501

            // ENCODING UTF-8 changes the code page to UTF8, because android uses UTF8 to encode asset data
            // This removes some ascii encoding issue with japanese/korean characters on android
            s.Append("ENCODING UTF-8" + n);
#pragma warning disable SA1501
            s.Append(string.Format("PAGE-WIDTH {0}{1}", labelWidth, n));
#pragma warning restore SA1501
            s.Append("TONE 100" + n + "SPEED 3" + n + "ON-FEED FEED" + n);
            // Pause-to-peel chooses AUTO-PACE over NO-PACE, and gap sensing chooses GAP-SENSE over
            // BAR-SENSE.
            s.Append(pauseToPeel ? "AUTO-PACE" + n : "NO-PACE" + n);
            s.Append(useGapSense ? "GAP-SENSE" + n : "BAR-SENSE" + n);

            // Layout start
            s.Append("ROTATE 90" + n);
            // Under ROTATE 90, x steps from one text row to the next while xx stays fixed. For
            // size 2, xx is 320. Traced through the steps below, the rows land at x = 40 sender,
            // 80 "To", 85 primary, 115 secondary, 155/185/215/245 custom1–4, 285 timestamp, 315
            // carrier and 355 tracking.
            int x = 40;
            int xx = labelLength - 86;
            int line = 30;
            string f1 = "ST TT0003M_.TTF 8 8";
            string f2 = "ST TT0003M_.TTF 9 9";
            string f3 = "ST TT0003M_.TTF 10 10";
            string f4 = "ST TT0003M_.TTF 12 12";
            string f5 = "ST TT0003M_.TTF 14 18";
#pragma warning disable SA1501
            // Doubled braces make string.Format emit a literal "{sender_name}" placeholder for
            // ReplaceTemplateVariables to fill.
            s.Append(string.Format("{0} {1} {2} {{sender_name}}{3}", f2, x, xx, n));
            x += line;
            x += 10;
            s.Append(string.Format("{0} {1} {2} {3}{4}", f2, x, xx, TextResources.label_to, n));
            x += 5;

            // The larger primary line starts 70 dots short of xx, and the secondary line starts 60
            // dots short.
            s.Append(string.Format("{0} {1} {2} {{recipient_primary}}{3}", f4, x, (xx - 70), n));
            x += line;
            s.Append(string.Format("{0} {1} {2} {{recipient_secondary}}{3}", f2, x, (xx - 60), n));
            x += line;
            x += 10;

            s.Append(string.Format("{0} {1} {2} {{custom1}}{3}", f2, x, xx, n));
            x += line;
            s.Append(string.Format("{0} {1} {2} {{custom2}}{3}", f2, x, xx, n));
            x += line;
            s.Append(string.Format("{0} {1} {2} {{custom3}}{3}", f2, x, xx, n));
            x += line;
            s.Append(string.Format("{0} {1} {2} {{custom4}}{3}", f2, x, xx, n));
            x += line;
            x += 10;

            s.Append(string.Format("{0} {1} {2} {{timestamp}}{3}", f1, x, xx, n));
            x += line;
            s.Append(string.Format("{0} {1} {2} {{carrier_name}}{3}", f1, x, xx, n));
            x += line;
            x += 10;

            s.Append(string.Format("{0} {1} {2} {{tracking_number}}{3}", f3, x, xx, n));

            s.Append("ROTATE 135" + n);
            // The watermark is drawn at 135 degrees, offset from the last text row. For size 2 it
            // sits at 255, 180.
            s.Append(string.Format("{0} {1} {2} {{sample_watermark}}{3}", f5, x - 100, xx - 140, n));

            s.Append("VBARCODE QR 225 110 M 2 U 4" + n);
            // This line is plain text, not formatted, so its single braces already form the
            // placeholder.
            s.Append("MA,{tracking_number_qrcode}" + n);
            s.Append("ENDQR" + n);
#pragma warning restore SA1501

            // FORM is added only for die-cut labels, before the final PRINT.
            if (isDieCut) s.Append("FORM" + n);
            s.Append("PRINT" + n);

            return s.ToString();
        }

        /// <summary>
        /// Maps the label size setting to a length multiplier: "three_by_two" gives 3,
        /// "four_by_two" gives 4, and any other value, including null, gives 2.
        /// </summary>
        private static int GetTemplateSize(string selectedTemplate)
        {
            int size = 2;
            if (selectedTemplate == "three_by_two")
            {
                size = 3;
            }
            else if (selectedTemplate == "four_by_two")
            {
                size = 4;
            }

            return size;
        }
    }
}
