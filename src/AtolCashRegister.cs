/*
 * Controls an Atol fiscal cash register through the Atol driver's IFptr interface: it prints
 * fiscal and nonfiscal documents, runs shift and cash operations, validates marking codes and
 * reports device status. Start creates the driver, applies the connection settings and reads the
 * firmware version, font widths and payment type names. It also records which optional tags and
 * VAT rates the driver and firmware versions allow. Most device operations run inside
 * ExecuteWithConnect, and driver calls usually go through ExecuteWithHandling or
 * ExecuteWithCheckDocumentClose, which turn a non-OK result into a DeviceException and may cancel
 * the open receipt. Receipt requisites are collected as FiscalTag lists by the Add helpers and
 * written into driver parameters by WriteTagsFromBuffer, while text documents arrive as XML markup
 * whose child elements map to print calls. The driver keeps its parameters between calls, so every
 * setParam must stay directly ahead of the driver call that consumes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Atol.Drivers10.Fptr;

using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;


namespace Brarovo.Front.Api.AtolFiscalRegister
{
    sealed internal partial class AtolCashRegister : IFfdCashRegister
    {
        #region fields

        /// <summary>
        /// Format for correction-document dates given as strings; both correction paths parse with
        /// DateTime.ParseExact, so any other layout throws FormatException before anything is sent
        /// to the register.
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        // Driver version constraints
        private const string ConfigurableFontsDriverMinVersion = "10.6.3.0";
        /// <summary>
        /// Driver-side minimums are compared in Start through IsAtLeastVersion, and the results are
        /// cached in the isDriver flags that gate tag 1011, tag 1125 and the 22 % VAT ids.
        /// </summary>
        private const string Tag1011DriverMinVersion = "10.10.7.0";
        private const string Tag1125DriverMinVersion = "10.10.7.0";
        private const string Vat22DriverMinVersion = "10.10.8.0";

        // Firmware version constraints
        private const string Tag1011FirmwareMinVersion = "5.16";
        /// <summary>
        /// Firmware minimums are checked once the configuration version has been read in Start.
        /// Version compares each part as a number, so firmware "5.9" counts as lower than "5.16",
        /// because 9 &lt; 16.
        /// </summary>
        private const string Tag1125FirmwareMinVersion = "5.16";
        private const string Vat22FirmwareMinVersion = "5.17";

        /// <summary>
        /// Compared with the first dot-separated part of the firmware version. On a match,
        /// ReadCommonSettings derives font widths from settings instead of asking the device.
        /// </summary>
        private const string OldPlatformVersion = "3";

        /// <summary>
        /// Written only through SetState, together with state. GetDeviceInfo shows this text in
        /// place of the stock state description whenever it is not blank.
        /// </summary>
        private string statusMessage = "";
        private State state = State.Stopped;

        /// <summary>
        /// Command codes that GetQueryInfo advertises. Each code string must match one of the
        /// literals that DirectIo compares against, or the command fails as unknown.
        /// </summary>
        private readonly List<SupportedCommand> supportedCommands = new List<SupportedCommand>
        {
            new SupportedCommand("OfdExchangeStatusReport", AtolResources.OfdExchangeStatusReport),
            new SupportedCommand("GetFnLastDocument", AtolResources.GetFnLastDocument),
            new SupportedCommand("PrintDocumentByNumber", AtolResources.PrintDocumentByNumber),
            new SupportedCommand("PrintLastDocumentCopy", AtolResources.PrintLastDocumentCopy)
        };

        /// <summary>
        /// Null until Start and again after Stop. Helpers dereference it without checks, so every
        /// device operation requires a prior successful Start.
        /// </summary>
        private IFptr driver;
        /// <summary>
        /// Both version strings feed IsAtLeastVersion and appear in the warnings and error texts
        /// that explain why a tag or VAT rate is refused.
        /// </summary>
        private string driverVersion ;
        private string firmwareVersion;
        /// <summary>
        /// True when the firmware major version equals OldPlatformVersion; it chooses how
        /// ReadCommonSettings obtains the line widths.
        /// </summary>
        private bool isPlatform3;
        /// <summary>
        /// Name of the default OfdProtocolVersion value, taken in UpdatePrintParams. The two flags
        /// below are derived from it only in Start, so a changed protocol takes effect on the next
        /// Start.
        /// </summary>
        private string ofdProtocolVersion;
        /// <summary>
        /// True for "1.05", "1.1" and "1.2" exactly; it decides payment-type default names and
        /// which payment sums GetCashRegisterData adds up.
        /// </summary>
        private bool isOfd105OrHigher;
        /// <summary>
        /// True only for "1.2"; it gates marking-code handling, tag 1125, the customer-details TLV
        /// and the cancelMarkingCodeValidation call in ResetDeviceState.
        /// </summary>
        private bool isOfd120OrHigher;
        /// <summary>
        /// The driver and firmware flags are combined with AND before a tag is sent, and a warning
        /// is logged for each side that falls short.
        /// </summary>
        private bool isDriverTag1011Supported;
        private bool isDriverTag1125Supported;
        private bool isDriverVat22Supported;
        private bool isFirmwareTag1011Supported;
        private bool isFirmwareTag1125Supported;
        private bool isFirmwareVat22Supported;
        /// <summary>
        /// Reset to true on every Start and turned off for the rest of the run when the
        /// cash-in-drawer query fails with driver error code 184, so the query is not repeated.
        /// </summary>
        private bool isCashSumSupported;

        /// <summary>
        /// One group of settings per markup font tag (f0, f1, f2): the number and double flags come
        /// from UpdatePrintParams, and the widths come from the constructor or ReadCommonSettings.
        /// </summary>
        private int f0FontNumber;
        private bool f0IsDoubleWidth;
        private bool f0IsDoubleHeight;
        private int f0Width;

        private int f1FontNumber;
        private bool f1IsDoubleWidth;
        private bool f1IsDoubleHeight;
        private int f1Width;

        private int f2FontNumber;
        private bool f2IsDoubleWidth;
        private bool f2IsDoubleHeight;
        private int f2Width;

        /// <summary>
        /// Widths in characters that are reported before Start has queried the device; f0 may be
        /// overridden by the Font0Width setting.
        /// </summary>
        private const int DefaultFont0Width = 48;
        private const int DefaultFont1Width = 24;
        private const int DefaultFont2Width = 24;

        /// <summary>
        /// Device setting id and values that Start writes when the OFD connection setting is
        /// anything other than Default, with one value per channel type.
        /// </summary>
        private const int ParamOfdChannel = 276;
        private const int OfdChannelUsb = 1;
        private const int OfdChannelEthernet = 2;
        private const int OfdChannelWifi = 3;
        private const int OfdChannelGsm = 4;
        private const int OfdChannelEot = 5;

        /// <summary>
        /// Requisite numbers used directly as driver parameter ids, whether through setParam or the
        /// FiscalTag buffer written by WriteTagsFromBuffer.
        /// </summary>
        private const int RegTimeZone = 1011;
        private const int RegMeasurementUnit = 2108;
        private const int RegStatus = 2110;
        private const int RegAmount = 2103;
        private const int RegMarkingCode = 2000;
        private const int RegCustomerAddress = 1008;
        private const int RegCustomerDetails = 1256;
        private const int RegCustomerName = 1227;
        private const int RegCustomerTin = 1228;
        private const int RegOperatorIdentity = 1021;
        private const int RegOperatorTin = 1203;
        private const int RegContractorTin = 1226;
        private const int RegAgentIdentityByType = 1222;
        private const int RegContractorData = 1224;
        private const int RegSettlementAddress = 1187;
        private const int RegItemCategory = 1212;		// Признак предмета расчета
        private const int RegTransferType = 1214;		// Признак агента
        private const int RegInternetPayment = 1125;    // Признак расчётов в сети «Интернет»
        private const int RegTaxationSystem = 1055;
        private const int RegCommodityCode = 1162;
        private const int RegAdditionalChequeAttribute = 1192;
        private const int RegCorrectionReason = 1173;
        private const int RegCorrectionDocumentTlv = 1174;
        private const int RegCorrectionDocumentDateTime = 1178;
        private const int RegCorrectionDocumentNumber = 1179;

        /// <summary>
        /// Shared by all instances. When a sale or VAT entry has no explicit TaxId, GetTaxIdOrThrow
        /// takes the first entry whose IsTaxable, TaxPercent and IsCalculated all match, and uses
        /// its TaxId string as the driver tax type.
        /// </summary>
        public static readonly List<FiscalRegisterTaxItem> Taxes = new List<FiscalRegisterTaxItem>
        {
            new FiscalRegisterTaxItem("1",  true,  false, 18.0m,  AtolResources.Vat18Name),
            new FiscalRegisterTaxItem("2",  true,  false, 10.0m,  AtolResources.Vat10Name),
            new FiscalRegisterTaxItem("3",  true,  true,  18.0m,  AtolResources.Vat118Name),
            new FiscalRegisterTaxItem("4",  true,  true,  10.0m,  AtolResources.Vat110Name),
            new FiscalRegisterTaxItem("5",  true,  false, 0.0m,   AtolResources.Vat0Name),
            new FiscalRegisterTaxItem("6",  false, false, 0.0m,   AtolResources.ExtemptedVatName),

            new FiscalRegisterTaxItem("7",  true, false, 20.0m,  AtolResources.Vat20Name),
            new FiscalRegisterTaxItem("8",  true, true,  20.0m,  AtolResources.Vat120Name),

            new FiscalRegisterTaxItem("9",  true, false, 5.0m,   AtolResources.Vat5Name),
            new FiscalRegisterTaxItem("11", true, true,  5.0m,   AtolResources.Vat105Name),
            new FiscalRegisterTaxItem("10", true, false, 7.0m,   AtolResources.Vat7Name),
            new FiscalRegisterTaxItem("12", true, true,  7.0m,   AtolResources.Vat107Name),
            new FiscalRegisterTaxItem("13", true, false, 22.0m,  AtolResources.Vat22Name),
            new FiscalRegisterTaxItem("14", true, true,  22.0m,  AtolResources.Vat122Name)
        };

        /// <summary>
        /// Driver codes are single-bit values (1, 2, 4, 8, 16, 32). An enum value missing here
        /// makes AddTaxationSystem throw DeviceException and GetTaxationSystem throw
        /// ArgumentException.
        /// </summary>
        private static readonly Dictionary<TaxationSystem, int> TaxationSystems = new Dictionary<TaxationSystem, int>
        {
            {TaxationSystem.Osn, 1},
            {TaxationSystem.Usn_Income, 2},
            {TaxationSystem.Usn_IncomeOutcome, 4},
            {TaxationSystem.Esn, 16},
            {TaxationSystem.Psn, 32},
            {TaxationSystem.Nd, 8}
        };

        /// <summary>
        /// Looked up by GetTransferType for every sale; any ChequeTransferType value not listed
        /// here aborts the item with a DeviceException.
        /// </summary>
        private static readonly Dictionary<ChequeTransferType, int> TransferTypeToCode =
            new Dictionary<ChequeTransferType, int>
            {
                {ChequeTransferType.PaymentAgent, 1},
                {ChequeTransferType.PaymentSubagent, 2},
                {ChequeTransferType.Attorney, 3},
                {ChequeTransferType.CommissionAgent, 4},
                {ChequeTransferType.Another, 5},
                {ChequeTransferType.ParentCommissionAgent, 6},
                {ChequeTransferType.ProcessingAgent, 7}
            };

        /// <summary>
        /// Keys use the default case-sensitive comparer, so "High" does not match and falls back to
        /// level 2, the same as "medium".
        /// </summary>
        private static readonly Dictionary<string, int> QrCodeCorrectionToValue = new Dictionary<string, int>
        {
            {"low",     1 },
            {"medium",  2 },
            {"high",    3 },
            {"ultra",   4 }
        };

        /// <summary>
        /// A missing or unknown size attribute falls back to scale 9, which equals "normal"; for
        /// example "large" gives 11.
        /// </summary>
        private static readonly Dictionary<string, int> QrCodeSizeToValue = new Dictionary<string, int>
        {
            {"tiny",    5 },
            {"small",   7 },
            {"normal",  9 },
            {"large",   11 },
            {"extralarge",  13 }
        };

        #endregion


        #region IDevice members

        /// <summary>
        /// Builds only the in-memory configuration. The driver is not created until Start, so no
        /// device call can happen here.
        /// </summary>
        public AtolCashRegister(Guid deviceId, CashRegisterSettings settings)
        {
            // State is set before the null check, so the state field is initialized even when the
            // constructor throws.
            SetState(State.Stopped);

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            DeviceId = deviceId;
            Settings = new AtolSettings(settings);

            // Uses the Font0Width setting when it is present and has a value, otherwise 48. f1 and
            // f2 stay at 24 until ReadCommonSettings replaces them after connecting.
            f0Width = Settings.Font0Width != null ? (int)(Settings.Font0Width.Value ?? DefaultFont0Width) : DefaultFont0Width;
            f1Width = DefaultFont1Width;
            f2Width = DefaultFont2Width;

            // Requires OfdProtocolVersion to have a value flagged IsDefault; otherwise First
            // throws InvalidOperationException and construction fails.
            UpdatePrintParams();
        }

        public Guid DeviceId { get; }

        public string DeviceName => AtolResources.DeviceFriendlyName;

        /// <summary>
        /// Replaced as a whole by Setup. Readers always see either the old or the new AtolSettings,
        /// never a mix of the two.
        /// </summary>
        private AtolSettings Settings { get; set; }
        #endregion

        /// <summary>
        /// Обновление параметров для печати
        /// </summary>
        private void UpdatePrintParams()
        {
            // A missing setting object and a missing value both map to font 0.
            f0FontNumber = Settings.F0FontNumber != null ? (int)(Settings.F0FontNumber.Value ?? 0) : 0;
            f1FontNumber = Settings.F1FontNumber != null ? (int)(Settings.F1FontNumber.Value ?? 0) : 0;
            f2FontNumber = Settings.F2FontNumber != null ? (int)(Settings.F2FontNumber.Value ?? 0) : 0;

            // When the setting is absent, f0 defaults to normal size while f1 and f2 default to
            // double width and double height.
            f0IsDoubleWidth = Settings.F0IsDoubleWidth?.Value ?? false;
            f1IsDoubleWidth = Settings.F1IsDoubleWidth?.Value ?? true;
            f2IsDoubleWidth = Settings.F2IsDoubleWidth?.Value ?? true;

            f0IsDoubleHeight = Settings.F0IsDoubleHeight?.Value ?? false;
            f1IsDoubleHeight = Settings.F1IsDoubleHeight?.Value ?? true;
            f2IsDoubleHeight = Settings.F2IsDoubleHeight?.Value ?? true;

            // Picks the Name of the value marked IsDefault; First throws if no value is marked,
            // which propagates out of the constructor or Setup.
            ofdProtocolVersion = Settings.OfdProtocolVersion.Values.First(value => value.IsDefault).Name;

            LogInfo("AtolCashRegister configured with: " +
                $"ofdProtocolVersion={ofdProtocolVersion}, f0FontNumber={f0FontNumber}, f1FontNumber={f1FontNumber}, f2FontNumber={f2FontNumber}, " +
                $"f0IsDoubleWidth={f0IsDoubleWidth}, f1IsDoubleWidth={f1IsDoubleWidth}, f2IsDoubleWidth={f2IsDoubleWidth}, " +
                $"f0IsDoubleHeight={f0IsDoubleHeight}, f1IsDoubleHeight={f1IsDoubleHeight}, f2IsDoubleHeight={f2IsDoubleHeight}, printFooter={Settings.PrintFooter.Value}");
        }

        /// <summary>
        /// Сравнивает версию драйвера с минимальной требуемой версией
        /// </summary>
        /// <param name="currentVersionStr">Текущая версия драйвера (например, "10.10.7.0")</param>
        /// <param name="minVersionStr">Минимальная требуемая версия (например, "10.10.7.0")</param>
        /// <returns>true если версия драйвера равна или выше минимальной требуемой</returns>
        private bool IsAtLeastVersion(string currentVersionStr, string minVersionStr)
        {
            string NormalizeVersion(string input)
            {
                var sb = new StringBuilder();
                foreach (var ch in input)
                {
                    if (!char.IsDigit(ch) && ch != '.') break;
                    sb.Append(ch);
                }
                return sb.ToString();
            }
            // A blank version on either side is treated as too old rather than as an error.
            if (string.IsNullOrWhiteSpace(currentVersionStr) || string.IsNullOrWhiteSpace(minVersionStr))
            {
                return false;
            }
            try
            {
                string normalizedCurrent = NormalizeVersion(currentVersionStr);
                string normalizedMin = NormalizeVersion(minVersionStr);

                // System.Version needs two to four numeric parts, so an empty or single-part
                // string such as "5" throws here and ends in the catch.
                var current = new Version(normalizedCurrent);
                var min = new Version(normalizedMin);

                return current >= min;
            }
            catch
            {
                // Any parse failure, including an empty normalized string, a trailing dot or an
                // overflowing part, is reported as not supported.
                return false;
            }
        }

        #region Helpers

        /// <summary>
        /// Abandons whatever receipt the register may still have open, so a new document starts
        /// from a clean state. Neither call's result is checked, so this never throws on a device
        /// error.
        /// </summary>
        private void ResetDeviceState()
        {
            LogInfo("ResetDeviceState");

            driver.cancelReceipt();

            // A pending marking-code validation exists only in FFD 1.2 mode, so it is cancelled
            // only then.
            if (isOfd120OrHigher)
            {
                driver.cancelMarkingCodeValidation();
            }
        }

        /// <summary>
        /// Prints markup as one or more nonfiscal documents. Pagecut elements split it into
        /// separate documents, each ended with the configured footer.
        /// </summary>
        private void PrintNonfiscalReceipt(XElement xElement)
        {
            // A null document only writes a log entry and leaves the device untouched.
            if (xElement == null)
            {
                LogInfo("Print Nonfiscal Receipt xElement == null");
                return;
            }

            LogInfo($"Print Nonfiscal Receipt start:{Environment.NewLine}{xElement}");

            ResetDeviceState();

            // A document is opened only when the markup has child elements. Because
            // ExecuteWithHandling throws on failure, needCutAfter is true whenever elements exist.
            var needCutAfter = false;
            if (xElement.Elements().Any())
            {
                needCutAfter = ExecuteWithHandling(() => driver.beginNonfiscalDocument());

                // Every pagecut ends the current document and opens a new one, so a final pagecut
                // would leave an empty document open. The element is removed from the caller's
                // XElement itself.
                if (xElement.Elements().Last().Name == "pagecut") // инвалидный док, если напечатать последним пейджкат
                {
                    xElement.Elements().Last().Remove();
                }
            }

            // Pagecuts are honored here, and no fiscal receipt is involved, so the return value is
            // ignored.
            PrintTextLines(xElement, false);

            if (needCutAfter)
            {
                // The footer flag must be set before endNonfiscalDocument, which consumes it, in
                // the same way as in the pagecut branch.
                driver.setParam(IFptr.LIBFPTR_PARAM_PRINT_FOOTER, Settings.PrintFooter.Value);

                ExecuteWithHandling(() => driver.endNonfiscalDocument());
            }

            LogInfo("Print Nonfiscal Receipt OK");
        }

        /// <summary>
        /// Splits on '\n' and '\r' separately, so "\r\n" yields an empty piece, which is skipped;
        /// each remaining line becomes one printText call.
        /// </summary>
        private void PrintTextLines(string text)
        {
            foreach (var item in text.Split(new[] { '\n', '\r' }))
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // Always normal width and height; LIBFPTR_PARAM_FONT is left at whatever
                    // was set last.
                    driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_WIDTH, false);
                    driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT, false);
                    driver.setParam(IFptr.LIBFPTR_PARAM_TEXT, item);
                    // Wraps by characters so that long free text continues on the next line,
                    // unlike markup lines, which use no wrapping.
                    driver.setParam(IFptr.LIBFPTR_PARAM_TEXT_WRAP, IFptr.LIBFPTR_TW_CHARS);

                    ExecuteWithHandling(() => driver.printText());
                }
            }
        }

        /// <summary>
        /// Walks only the direct children of the markup. It returns true only when
        /// endFiscalDocumentOnPagecut is set and a pagecut has closed the fiscal receipt.
        /// </summary>
        private bool PrintTextLines(XElement xElement, bool ignorePagecut, bool endFiscalDocumentOnPagecut = false)
        {
            if (xElement == null)
            {
                return false;
            }

            var isFiscalReceiptClosedOnPagecut = false;

            foreach (var individualTagElement in xElement.Elements())
            {
                var tag = individualTagElement.Name.LocalName;
                // Attribute names are keyed by local name; only qrcode reads them, for its size
                // and correction settings.
                var attributes = individualTagElement.HasAttributes
                    ? individualTagElement.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)
                    : new Dictionary<string, string>();

                switch (tag)
                {
                    // Each font case sets the font, width, height and wrap parameters for its tag
                    // before printText, because the driver applies whatever parameters are current
                    // at the time of the call.
                    case "f0":
                        LogInfo($"printtext f0, fontNumber={f0FontNumber}, doubleWidth={f0IsDoubleWidth}, doubleHeight={f0IsDoubleHeight}, text={individualTagElement.Value}");

                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT, f0FontNumber);
                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_WIDTH, f0IsDoubleWidth);
                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT, f0IsDoubleHeight);
                        driver.setParam(IFptr.LIBFPTR_PARAM_TEXT_WRAP, IFptr.LIBFPTR_TW_NONE);
                        driver.setParam(IFptr.LIBFPTR_PARAM_TEXT, individualTagElement.Value);

                        ExecuteWithHandling(() => driver.printText());
                        break;
                    // Same sequence as f0 with the f1 settings, which default to double width and
                    // height.
                    case "f1":
                        LogInfo($"printtext f1, fontNumber={f1FontNumber}, doubleWidth={f1IsDoubleWidth}, doubleHeight={f1IsDoubleHeight}, text={individualTagElement.Value}");

                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT, f1FontNumber);
                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_WIDTH, f1IsDoubleWidth);
                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT, f1IsDoubleHeight);
                        driver.setParam(IFptr.LIBFPTR_PARAM_TEXT_WRAP, IFptr.LIBFPTR_TW_NONE);
                        driver.setParam(IFptr.LIBFPTR_PARAM_TEXT, individualTagElement.Value);

                        ExecuteWithHandling(() => driver.printText());

                        break;
                    // The text is set before the size flags here, which is harmless because every
                    // parameter is in place before printText runs.
                    case "f2":
                        LogInfo($"printtext f2, fontNumber={f2FontNumber}, doubleWidth={f2IsDoubleWidth}, doubleHeight={f2IsDoubleHeight}, text={individualTagElement.Value}");

                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT, f2FontNumber);
                        driver.setParam(IFptr.LIBFPTR_PARAM_TEXT, individualTagElement.Value);
                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_WIDTH, f2IsDoubleWidth);
                        driver.setParam(IFptr.LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT, f2IsDoubleHeight);
                        driver.setParam(IFptr.LIBFPTR_PARAM_TEXT_WRAP, IFptr.LIBFPTR_TW_NONE);

                        ExecuteWithHandling(() => driver.printText());

                        break;
                    // Ignored when the caller asks for it. Otherwise it ends the current document
                    // and begins a new one, leaving the last one for the caller to end.
                    case "pagecut":
                        if (ignorePagecut)
                        {
                            break;
                        }

                        driver.setParam(IFptr.LIBFPTR_PARAM_PRINT_FOOTER, Settings.PrintFooter.Value);
                        // In fiscal mode only the first pagecut closes the receipt and then opens
                        // a nonfiscal document for the remaining lines; later pagecuts behave like
                        // nonfiscal splits.
                        if (endFiscalDocumentOnPagecut && !isFiscalReceiptClosedOnPagecut)
                        {
                            LogInfo("closeReceipt()");

                            // On failure the receipt is cancelled and DeviceException is thrown,
                            // so the flag becomes true only after a successful close.
                            isFiscalReceiptClosedOnPagecut = ExecuteWithHandling(() => driver.closeReceipt(), resetOnError: true);

                            ExecuteWithHandling(() => driver.beginNonfiscalDocument());

                            break;
                        }

                        // Ends the current nonfiscal document and immediately opens the next one.
                        ExecuteWithHandling(() => driver.endNonfiscalDocument());

                        ExecuteWithHandling(() => driver.beginNonfiscalDocument());

                        break;
                    case "logo":
                        // A non-numeric picture number skips the element silently.
                        // NumberStyles.Number with the invariant culture accepts forms like " 3 "
                        // or "1,000".
                        if (!int.TryParse(individualTagElement.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var logoNumber))
                        {
                            break;
                        }
                        driver.setParam(IFptr.LIBFPTR_PARAM_PICTURE_NUMBER, logoNumber);
                        driver.setParam(IFptr.LIBFPTR_PARAM_ALIGNMENT, GetAlign(individualTagElement));

                        // The result of printPictureByNumber is not checked, so a missing picture
                        // does not stop the document.
                        driver.printPictureByNumber();
                        break;
                    case "barcode":
                        // Barcodes are always printed as centered EAN-13 with human-readable text
                        // at scale 1, whatever attributes the element carries.
                        driver.setParam(IFptr.LIBFPTR_PARAM_BARCODE, individualTagElement.Value);
                        driver.setParam(IFptr.LIBFPTR_PARAM_BARCODE_TYPE, IFptr.LIBFPTR_BT_EAN_13);
                        driver.setParam(IFptr.LIBFPTR_PARAM_ALIGNMENT, IFptr.LIBFPTR_ALIGNMENT_CENTER);
                        driver.setParam(IFptr.LIBFPTR_PARAM_BARCODE_PRINT_TEXT, true);
                        driver.setParam(IFptr.LIBFPTR_PARAM_SCALE, 0x01);
                        driver.printBarcode();
                        break;
                    case "qrcode":
                        driver.setParam(IFptr.LIBFPTR_PARAM_BARCODE, individualTagElement.Value);
                        driver.setParam(IFptr.LIBFPTR_PARAM_BARCODE_TYPE, IFptr.LIBFPTR_BT_QR);
                        driver.setParam(IFptr.LIBFPTR_PARAM_ALIGNMENT, IFptr.LIBFPTR_ALIGNMENT_CENTER);

                        // Attribute values are mapped through the QR tables; for example
                        // size="large" gives scale 11, and a missing correction attribute gives
                        // level 2.
                        var size = attributes.TryGetValue("size", out var sizeInput) ? sizeInput : string.Empty;
                        driver.setParam(IFptr.LIBFPTR_PARAM_SCALE, GetQrSize(size));

                        var correction = attributes.TryGetValue("correction", out var correctionInput) ? correctionInput : string.Empty;
                        driver.setParam(IFptr.LIBFPTR_PARAM_BARCODE_CORRECTION, GetQrCorrectionLevel(correction));

                        driver.printBarcode();
                        break;
                    default:
                        // Unknown elements are logged and skipped; printing continues with the
                        // next sibling.
                        LogError("invalid tag: " + tag);
                        break;
                }
            }

            return isFiscalReceiptClosedOnPagecut;
        }

        /// <summary>
        /// Prints the localized table number as plain text, unless the cheque is electronic-only or
        /// the text is blank.
        /// </summary>
        private void PrintTableNumber(ChequeTask task)
        {
            if (task.IsOfdElectronicChequeOnly || String.IsNullOrWhiteSpace(task.TableNumberLocalized))
            {
                return;
            }
            PrintTextLines(task.TableNumberLocalized);
        }

        /// <summary>
        /// Extends the FFD 1.2 sale data with requisites parsed from the marking-code text, the
        /// online validation result and whether the code is checked online.
        /// </summary>
        class Ffd12ChequeSaleDataEx : Ffd12ChequeSaleData
        {
            public int ValidationResult { get; set; }

            public bool IsMarkingCodeFromTags { get; }

            public Dictionary<int, string> Tags { get; } = new Dictionary<int, string>();

            public bool SendToServer { get; }

            /// <summary>
            /// Requires sale.Ffd12 to be non-null; CheckMarkingCodeAndFfd12Data fills it in, and
            /// CheckFfd12Marking checks for it before constructing this object.
            /// </summary>
            public Ffd12ChequeSaleDataEx(ChequeSale sale) :
                base(sale.Ffd12.MarkingCode, sale.Ffd12.Status, sale.Ffd12.IsFractionalAmount, sale.Ffd12.AmountNumerator, sale.Ffd12.AmountDenominator, sale.Ffd12.Unit)
            {
                // Splits the marking-code text at "###" into the code itself and key:value tags;
                // see DeserializeTags.
                var deserializedResult = DeserializeTags(MarkingCode);

                // A get-only property may still be assigned in the constructor; the parsed
                // dictionary replaces the empty initializer.
                Tags = deserializedResult.parsedTags;

                // A code supplied as tag 2000 counts as coming from tags, and such codes are
                // validated without being sent to the server.
                IsMarkingCodeFromTags = Tags.ContainsKey(RegMarkingCode);

                SendToServer = !IsMarkingCodeFromTags;

                // Example: "ABC###2000:XYZ|||2108:0" first leaves "ABC", then the tag replaces it
                // with "XYZ"; Unit becomes 0 and SendToServer becomes false.
                MarkingCode = deserializedResult.updatedText;

                if (IsMarkingCodeFromTags && Tags.TryGetValue(RegMarkingCode, out var baseMarkingCode))
                {
                    MarkingCode = baseMarkingCode;
                }

                if (Tags.TryGetValue(RegMeasurementUnit, out var unitStr))
                {
                    // Int32.Parse throws FormatException on a non-numeric value, so a malformed
                    // unit tag aborts the whole cheque.
                    Unit = Int32.Parse(unitStr, NumberStyles.Number, NumberFormatInfo.InvariantInfo);
                }

                if (Tags.TryGetValue(RegStatus, out var statusStr))
                {
                    Status = Int32.Parse(statusStr, NumberStyles.Number, NumberFormatInfo.InvariantInfo);
                }

                // The amount tag must equal sale.Amount, with null taken as 0. Decimal equality
                // ignores scale, so "2" matches 2.000; any other value throws
                // ArgumentOutOfRangeException.
                if (Tags.TryGetValue(RegAmount, out var amountStr))
                {
                    if (Decimal.Parse(amountStr, NumberStyles.Number, NumberFormatInfo.InvariantInfo) != sale.Amount.GetValueOrDefault())
                    {
                        throw new ArgumentOutOfRangeException("Amount", "values of amount do not match");
                    }
                }
            }
        }

        /// <summary>
        /// Validates every marking code of the cheque on the device and returns the extended FFD
        /// 1.2 data for each sale, keyed by the sale object.
        /// </summary>
        private Dictionary<ChequeSale, Ffd12ChequeSaleDataEx> CheckMarkingCodeAndFfd12Data(ChequeTask task)
        {
            LogInfo("CheckMarkingCodeAndFfd12Data");

            var result = new Dictionary<ChequeSale, Ffd12ChequeSaleDataEx>();
            // Below FFD 1.2 nothing is validated and the map stays empty, so later lookups find no
            // extended data.
            if (!isOfd120OrHigher)
            {
                return result;
            }

            foreach (var sale in task.Sales)
            {
                // A sale without FFD 1.2 data gets an empty record, assigned back onto the sale
                // itself, so later code can rely on Ffd12 being set.
                sale.Ffd12 = sale.Ffd12 ?? new Ffd12ChequeSaleData(string.Empty, null, null, null, null, 0);

                var ffd12ChequeSaleDataEx = new Ffd12ChequeSaleDataEx(sale);

                result[sale] = ffd12ChequeSaleDataEx;

                // Sales without a code are kept in the map, which still carries their unit and
                // tags, but they skip validation.
                if (string.IsNullOrEmpty(ffd12ChequeSaleDataEx.MarkingCode))
                {
                    continue;
                }

                DoBarcodeValidation(sale, ffd12ChequeSaleDataEx);

                // The online result must be read after validation finishes and before
                // acceptMarkingCode; AddSaleFfd12Data later writes it into the item's tags.
                ffd12ChequeSaleDataEx.ValidationResult = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT);

                driver.acceptMarkingCode();
            }

            return result;
        }

        #region Open Cheque

        /// <summary>
        /// Fills chequeTags with the receipt-level requisites in a fixed order and then hands the
        /// buffer to OpenReceipt. Correction requisites are added first and only for FFD 1.1
        /// correction tasks.
        /// </summary>
        private void OpenCheque(ChequeTask task, List<FiscalTag> chequeTags)
        {
            LogInfo("OpenCheque");

            if (task is Ffd11CorrectionTask ffd11CorrectionTask)
            {
                AddCorrectionDocumentRequisites(chequeTags, ffd11CorrectionTask);
            }
            AddReceiptType(chequeTags, task);

            AddIsElectronicOnly(chequeTags, task);

            AddCustomerElectronicAddress(chequeTags, task);

            AddTaxationSystem(chequeTags, task);

            AddSettlementPlace(chequeTags, task);

            AddCustomerDetails(chequeTags, task);

            AddAdditionalChequeAttribute(chequeTags, task);
            AddInternetPaymentAttribute(chequeTags, task);

            OpenReceipt(chequeTags, task);
        }

        #endregion

        #region Sale

        /// <summary>
        /// Prints a sale's comment line by line as plain text; nothing is printed for
        /// electronic-only cheques or blank comments.
        /// </summary>
        private void PrintSaleComment(ChequeTask task, ChequeSale sale)
        {
            if (task.IsOfdElectronicChequeOnly || String.IsNullOrWhiteSpace(sale.Comment))
            {
                return;
            }
            PrintTextLines(sale.Comment);
        }

        #endregion

        #region Add Payment

        /// <summary>
        /// A null payment id throws the caller's message before any parameter is set. Otherwise the
        /// sum is sent as a double, and a failed payment cancels the receipt and throws.
        /// </summary>
        private void AddPayment(int? paymentId, decimal sum, string paymentName, string errorMsg)
        {
            if (paymentId == null)
            {
                throw new DeviceException(errorMsg);
            }

            driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, paymentId.Value);

            driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_SUM, (double)sum);

            LogInfo($"payment(type={paymentName}, paymentId={paymentId}, sum={sum})");
            ExecuteWithHandling(() => driver.payment(), resetOnError: true);
        }

        /// <summary>
        /// The default noncash payment always maps to the driver's electronic payment type; any
        /// other payment must carry a numeric register id, such as "3" for type 3, or the cheque
        /// fails.
        /// </summary>
        private int GetCardPaymentId(ChequePayment payment)
        {
            int paymentId;
            if (payment.IsDefaultNonCash)
            {
                paymentId = IFptr.LIBFPTR_PT_ELECTRONICALLY;
            }
            else if (!int.TryParse(payment.PaymentRegisterId, out paymentId))
            {
                LogError(AtolResources.Error_PaymentIdNotFound + " со значением: " + payment.PaymentRegisterId);
                throw new DeviceException(AtolResources.Error_PaymentIdNotFound);
            }

            return paymentId;
        }

        #endregion

        /// <summary>
        /// Устанавливает имена кассира на регистраторе
        /// </summary>
        private void SetCashierName(ChequeTask task)
        {
            // Logs in the task's cashier, passing the taxpayer id only when one is present.
            SetCashier(task.CashierName, task.CashierTaxpayerId);
        }
        #region AddItem

        /// <summary>
        /// Adds the per-item requisites. The tax id is resolved first, so an unknown VAT rate
        /// aborts before anything else is added to the buffer.
        /// </summary>
        private void AddSaleCommonInfo(List<FiscalTag> saleTags, ChequeSale sale)
        {
            var taxId = GetTaxIdOrThrow(sale, out _);
            // Price and quantity may be rewritten so that their rounded product equals the sale
            // sum; see GetPriceWithDiscountAndAmount.
            GetPriceWithDiscountAndAmount(sale, out var discountPrice, out var amount);

            saleTags.AddTag(IFptr.LIBFPTR_PARAM_COMMODITY_NAME, sale.Name);		// Наименование предмета расчёта
            saleTags.AddTag(IFptr.LIBFPTR_PARAM_PRICE, (double)discountPrice);	// Цена товара с учетом скидок
            saleTags.AddTag(IFptr.LIBFPTR_PARAM_QUANTITY, (double)amount);		// Количество товара
            saleTags.AddTag(IFptr.LIBFPTR_PARAM_TAX_TYPE, taxId);

            // An empty category defaults to 1; the transfer type must appear in
            // TransferTypeToCode.
            int itemCategory = GetItemCategory(sale);
            saleTags.AddTag(RegItemCategory, itemCategory);

            int transferType = GetTransferType(sale);
            saleTags.AddTag(RegTransferType, transferType);
        }

        /// <summary>
        /// Converts the hex commodity code into raw bytes for tag 1162, two characters per byte;
        /// for example "0A1B" gives 0x0A 0x1B.
        /// </summary>
        private void AddSaleFfd105Data(List<FiscalTag> saleTags, ChequeSale sale)
        {
            if (string.IsNullOrEmpty(sale.CommodityCode))
            {
                return;
            }
            // Length / 2 rounds down, so an odd final character is dropped. A non-hex pair makes
            // Convert.ToByte throw FormatException.
            var bytes = Enumerable.Range(0, sale.CommodityCode.Length / 2)
                .Select(x => Convert.ToByte(sale.CommodityCode.Substring(x * 2, 2), 16))
                .ToArray();

            LogInfo($"Set CommodityCode:{sale.CommodityCode}; Hex:{String.Join(" ", bytes.Select(b => b.ToString("X2")))}");
            saleTags.AddTag(RegCommodityCode, bytes);
        }

        /// <summary>
        /// Adds the FFD 1.2 item data: industry requisites, measurement unit and marking-code
        /// fields. Nothing is added below FFD 1.2 or without extended data.
        /// </summary>
        private void AddSaleFfd12Data(List<FiscalTag> saleTags, ChequeSale sale, Ffd12ChequeSaleDataEx ffd12Data)
        {
            if (!isOfd120OrHigher || ffd12Data == null)
            {
                return;
            }

            if (ffd12Data.Tags != null && ffd12Data.Tags.Any())
            {
                AddIndustryAttributes(saleTags, ffd12Data.Tags);
            }

            // A fractional amount sends the unit under requisite 2108 as an int; otherwise the
            // driver's measurement-unit parameter is sent as a uint.
            if (ffd12Data.IsFractionalAmount == true)
            {
                saleTags.AddTag(RegMeasurementUnit, ffd12Data.Unit);
            }
            else
            {
                saleTags.AddTag(IFptr.LIBFPTR_PARAM_MEASUREMENT_UNIT, (uint)ffd12Data.Unit);
            }

            if (!string.IsNullOrEmpty(ffd12Data.MarkingCode))
            {
                var markingCode = ffd12Data.MarkingCode;

                // The fractional quantity is written as invariant "numerator/denominator"; for
                // example 1 and 4 give "1/4". It is sent only when both parts are present.
                if (ffd12Data.IsFractionalAmount == true && ffd12Data.AmountNumerator.HasValue && ffd12Data.AmountDenominator.HasValue)
                {
                    saleTags.AddTag(IFptr.LIBFPTR_PARAM_MARKING_FRACTIONAL_QUANTITY, string.Format(CultureInfo.InvariantCulture, "{0}/{1}", ffd12Data.AmountNumerator, ffd12Data.AmountDenominator));
                }

                saleTags.AddTag(IFptr.LIBFPTR_PARAM_MARKING_CODE, markingCode);
                // A missing status is sent as 0. The validation result is the value captured in
                // CheckMarkingCodeAndFfd12Data, or 0 for a code that was never validated.
                saleTags.AddTag(IFptr.LIBFPTR_PARAM_MARKING_CODE_STATUS, (uint)(ffd12Data.Status ?? 0));
                saleTags.AddTag(IFptr.LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT, (uint)ffd12Data.ValidationResult);
                // Processing mode 0 matches the mode set during validation in DoBarcodeValidation.
                saleTags.AddTag(IFptr.LIBFPTR_PARAM_MARKING_PROCESSING_MODE, 0);
            }
        }

        /// <summary>
        /// Adds tag 1011 to the cheque buffer and returns whether it was added. The NotTransmit
        /// setting, or a driver or firmware below the minimum, returns false.
        /// </summary>
        private bool TryAddSaleFfd12TimeZone(List<FiscalTag> chequeTags)
        {
            // Получаем сохранённую настройку
            string settingsTimeZone = Settings.TimeZone?.Values.FirstOrDefault(value => value.IsDefault)?.Name ?? AtolSettings.TimeZone1011Modes.Computer;

            // An explicit NotTransmit setting returns before the version checks, so it produces no
            // warnings.
            switch (settingsTimeZone)
            {
                case AtolSettings.TimeZone1011Modes.NotTransmit:
                    return false;
            }

            // Бинарная совместимость: проверяем поддержку тега 1011
            bool isTag1011Supported = isDriverTag1011Supported && isFirmwareTag1011Supported;

            // Each side that is too old logs its own warning, so both appear when both fall short.
            if (!isDriverTag1011Supported)
            {
                LogWarn($"Driver version {driverVersion} is below {Tag1011DriverMinVersion}; tag 1011 will not be sent.");
            }
            if (!isFirmwareTag1011Supported)
            {
                LogWarn($"Firmware version {firmwareVersion} is below {Tag1011FirmwareMinVersion}; tag 1011 will not be sent.");
            }

            if (!isTag1011Supported)
            {
                // Не поддерживается устройством — пропускаем
                return false;
            }

            // Computer mode converts the local UTC offset; for example UTC+3 gives Zone2, which
            // SettingZoneToTag1011Value turns into value 2.
            if (settingsTimeZone == AtolSettings.TimeZone1011Modes.Computer)
            {
                int computerUtcZone = GetComputerUtcZone();
                settingsTimeZone = UtcZoneToSettingsZone(computerUtcZone);
            }

            int tag1011Value = SettingZoneToTag1011Value(settingsTimeZone);
            chequeTags.AddTag(RegTimeZone, tag1011Value);
            LogInfo($"Added time zone ({RegTimeZone})={tag1011Value}");
            return true;
        }

        /// <summary>
        /// Packs any of requisites 1262–1265 into a TLV block through the driver and adds the bytes
        /// to the item as tag 1260; with none of the four present, nothing happens.
        /// </summary>
        private void AddIndustryAttributes(List<FiscalTag> saleTags, Dictionary<int, string> tags)
        {
            if (tags.ContainsKey(1262) || tags.ContainsKey(1263) || tags.ContainsKey(1264) || tags.ContainsKey(1265))
            {
                if (tags.TryGetValue(1262, out var value1262))
                {
                    // These values go straight to driver parameters rather than to the buffer,
                    // because utilFormTlv builds its block from the parameters currently set.
                    driver.setParam(1262, value1262);
                }
                if (tags.TryGetValue(1263, out var value1263))
                {
                    driver.setParam(1263, value1263);
                }
                if (tags.TryGetValue(1264, out var value1264))
                {
                    driver.setParam(1264, value1264);
                }
                if (tags.TryGetValue(1265, out var value1265))
                {
                    driver.setParam(1265, value1265);
                }

                driver.utilFormTlv();
                // The TLV bytes are read back from LIBFPTR_PARAM_TAG_VALUE immediately after
                // utilFormTlv.
                var userDefinedProductDetails = driver.getParamByteArray(IFptr.LIBFPTR_PARAM_TAG_VALUE);
                saleTags.AddTag(1260, userDefinedProductDetails);
            }
        }

        /// <summary>
        /// The agent type and contractor taxpayer id are added only after CreateContractorAttribute
        /// has written the contractor data block, that is, when at least one of name, taxpayer id
        /// or phone is set.
        /// </summary>
        private void AddSaleContractorInfo(List<FiscalTag> saleTags, ChequeSale sale)
        {
            if (sale.Contractor == null)
            {
                return;
            }

            if (!CreateContractorAttribute(saleTags, sale))
            {
                return;
            }

            saleTags.AddTag(RegAgentIdentityByType, (uint)sale.Contractor.AgentType);
            saleTags.AddTag(RegContractorTin, sale.Contractor.TaxpayerId);
        }

        /// <summary>
        /// Example: an empty category gives 1 and "4" gives 4; a non-numeric value such as "goods"
        /// throws DeviceException.
        /// </summary>
        private int GetItemCategory(ChequeSale sale)
        {
            if (string.IsNullOrEmpty(sale.ItemCategory))
            {
                return 1;
            }

            if (int.TryParse(sale.ItemCategory, out var itemCategory))
            {
                return itemCategory;
            }

            LogError("Invalid item category type: " + sale.ItemCategory);
            throw new DeviceException(AtolResources.ErrorInvalidItemCategoryFormat, sale.ItemCategory);
        }

        private int GetTransferType(ChequeSale sale)
        {
            if (TransferTypeToCode.TryGetValue(sale.TransferType, out var transferType))
            {
                return transferType;
            }

            LogError($"Invalid transfer type: {sale.TransferType}");
            throw new DeviceException(AtolResources.ErrorInvalidTransferTypeFormat, sale.TransferType);
        }

        /// <summary>
        /// Used by the FFD 1.0 correction, where an unmapped enum value throws ArgumentException
        /// instead of the DeviceException that AddTaxationSystem throws.
        /// </summary>
        private int GetTaxationSystem(TaxationSystem taxationSystem)
        {
            if (TaxationSystems.TryGetValue(taxationSystem, out var result))
            {
                return result;
            }

            LogError($"Invalid taxation system: {taxationSystem}");
            throw new ArgumentException(nameof(taxationSystem));
        }

        private int GetTaxIdOrThrow(ChequeSale sale, out bool isOldVatRate)
        {
            // A missing VAT percent is treated as 0 % for the table lookup.
            return GetTaxIdOrThrow(sale.TaxId, sale.Vat ?? 0m, sale.IsTaxable, sale.IsCalculated, out isOldVatRate);
        }

        /// <summary>
        /// Resolves the driver tax type. An explicit TaxId takes precedence; otherwise the Taxes
        /// table is searched. VAT 22 ids are rejected when either the driver or the firmware is too
        /// old.
        /// </summary>
        private int GetTaxIdOrThrow(string taxId, decimal taxPercent, bool isTaxable, bool isCalculated, out bool isOldVatRate)
        {
            isOldVatRate = false;
            var taxIdString = taxId;

            if (string.IsNullOrWhiteSpace(taxIdString))
            {
                // The first entry whose three properties all match wins. The error text includes
                // the percent only for taxable rates.
                var tax = Taxes.FirstOrDefault(vatData => vatData.IsTaxable == isTaxable && vatData.TaxPercent == taxPercent && vatData.IsCalculated == isCalculated);
                if (tax == null)
                {
                    LogError($"Tax not found: percent={taxPercent}, isTaxable={isTaxable}");
                    if (isTaxable)
                    {
                        throw new DeviceException(AtolResources.Error_TaxNotFoundFormat, taxPercent);
                    }
                    throw new DeviceException(AtolResources.Error_TaxNotFound);
                }
                taxIdString = tax.TaxId;
            }

            // Both explicit and table ids must parse as integers, so a value like "vat20" fails
            // here with DeviceException.
            if (!int.TryParse(taxIdString, out var result))
            {
                LogError("Incorrect taxId: " + taxIdString);
                throw new DeviceException(AtolResources.Error_TaxIdIncorrectFormat, taxIdString);
            }

            // НДС 22% и НДС 22/122
            if (result == 13 || result == 14)
            {
                // Both reasons are collected first, so the single exception names every component
                // that falls short, one per line.
                var errors = new List<string>(2);
                if (!isDriverVat22Supported)
                {
                    LogError($"VAT 22% and VAT 22/122 are not supported by driver. Driver version: {driverVersion}, required: {Vat22DriverMinVersion} and higher");
                    errors.Add(string.Format(CultureInfo.InvariantCulture, AtolResources.Error_Vat22NotSupportedByDriver, driverVersion, Vat22DriverMinVersion));
                }
                if (!isFirmwareVat22Supported)
                {
                    LogError($"VAT 22% and VAT 22/122 are not supported by firmware. Firmware version: {firmwareVersion}, required: {Vat22FirmwareMinVersion} and higher");
                    errors.Add(string.Format(CultureInfo.InvariantCulture, AtolResources.Error_Vat22NotSupportedByFirmware, firmwareVersion, Vat22FirmwareMinVersion));
                }
                if (errors.Count != 0)
                {
                    throw new DeviceException(string.Join(Environment.NewLine, errors));
                }
            }

            // НДС 20% и НДС 20/120
            if ((result == 7 || result == 8) && DateTime.Now >= new DateTime(2026, 1, 1))
            {
                // Ids 7 and 8 are flagged against the local clock from a fixed calendar date
                // onward; the id itself is still returned unchanged.
                isOldVatRate = true;
            }

            return result;
        }

        #endregion

        #region Time zone

        /// <summary>
        /// Maps whole-hour UTC offsets 2 to 12 onto Zone1 to Zone11 (zone number = offset − 1); for
        /// example UTC+7 gives Zone6.
        /// </summary>
        private string UtcZoneToSettingsZone(int utcZone)
        {
            switch (utcZone)
            {
                case 2:
                    return AtolSettings.TimeZone1011Modes.Zone1;
                case 3:
                    return AtolSettings.TimeZone1011Modes.Zone2;
                case 4:
                    return AtolSettings.TimeZone1011Modes.Zone3;
                case 5:
                    return AtolSettings.TimeZone1011Modes.Zone4;
                case 6:
                    return AtolSettings.TimeZone1011Modes.Zone5;
                case 7:
                    return AtolSettings.TimeZone1011Modes.Zone6;
                case 8:
                    return AtolSettings.TimeZone1011Modes.Zone7;
                case 9:
                    return AtolSettings.TimeZone1011Modes.Zone8;
                case 10:
                    return AtolSettings.TimeZone1011Modes.Zone9;
                case 11:
                    return AtolSettings.TimeZone1011Modes.Zone10;
                case 12:
                    return AtolSettings.TimeZone1011Modes.Zone11;
                default:
                    // Any other offset, including 0, 1 or negative ones, falls back to Zone2 with
                    // a warning.
                    return HandleUnsupportedZone(utcZone);
            }
        }

        private string HandleUnsupportedZone(int utcZone)
        {
            LogWarn($"UTC time zone {utcZone} not supported by FFD. Time zone MSK will be used instead.");

            return AtolSettings.TimeZone1011Modes.Zone2;
        }

        private static int GetComputerUtcZone()
        {
            // The cast truncates toward zero, so UTC+5:30 gives 5 and UTC−3:30 gives −3. The
            // offset is taken for the current instant, so daylight saving is included.
            return (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours;
        }

        #endregion

        #region Settings

        /// <summary>
        /// Turns ZoneN into N. Any other string, including an unknown setting value, yields 2.
        /// </summary>
        private static int SettingZoneToTag1011Value(string settingsTimeZone)
        {
            switch (settingsTimeZone)
            {
                case AtolSettings.TimeZone1011Modes.Zone1:
                    return 1;
                case AtolSettings.TimeZone1011Modes.Zone2:
                    return 2;
                case AtolSettings.TimeZone1011Modes.Zone3:
                    return 3;
                case AtolSettings.TimeZone1011Modes.Zone4:
                    return 4;
                case AtolSettings.TimeZone1011Modes.Zone5:
                    return 5;
                case AtolSettings.TimeZone1011Modes.Zone6:
                    return 6;
                case AtolSettings.TimeZone1011Modes.Zone7:
                    return 7;
                case AtolSettings.TimeZone1011Modes.Zone8:
                    return 8;
                case AtolSettings.TimeZone1011Modes.Zone9:
                    return 9;
                case AtolSettings.TimeZone1011Modes.Zone10:
                    return 10;
                case AtolSettings.TimeZone1011Modes.Zone11:
                    return 11;
                default:
                    return 2;
            }
        }

        #endregion

        /// <summary>
        /// Builds the FFD 1.1 correction basis. The document date and number go to driver
        /// parameters and are packed by utilFormTlv into the tag 1174 bytes; the reason code is
        /// buffered alongside.
        /// </summary>
        private void AddCorrectionDocumentRequisites(List<FiscalTag> tagsBuffer, Ffd11CorrectionTask ffd11CorrectionTask)
        {
            // The date string must match DateTimeFormat exactly, or ParseExact throws before the
            // receipt is opened.
            var documentDate = DateTime.ParseExact(ffd11CorrectionTask.DocumentDate, DateTimeFormat, null);
            driver.setParam(RegCorrectionDocumentDateTime, documentDate);
            driver.setParam(RegCorrectionDocumentNumber, ffd11CorrectionTask.DocumentNumber);
            driver.utilFormTlv();
            var tlvData = driver.getParamByteArray(IFptr.LIBFPTR_PARAM_TAG_VALUE);
            tagsBuffer.AddTag(RegCorrectionDocumentTlv, tlvData);
            tagsBuffer.AddTag(RegCorrectionReason, (int)ffd11CorrectionTask.CorrectionReason);
        }

        private void AddIsElectronicOnly(List<FiscalTag> tagsBuffer, ChequeTask task)
        {
            LogInfo($"IsOfdElectronicChequeOnly={task.IsOfdElectronicChequeOnly}");
            // Always added, so the receipt carries an explicit true or false.
            tagsBuffer.AddTag(IFptr.LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, task.IsOfdElectronicChequeOnly);
        }

        private void AddCustomerElectronicAddress(List<FiscalTag> tagsBuffer, ChequeTask task)
        {
            if (String.IsNullOrWhiteSpace(task.OfdEmail)
                && String.IsNullOrWhiteSpace(task.OfdPhoneNumber))
            {
                return;
            }
            // The e-mail takes precedence; the phone number is sent only when no e-mail is given,
            // and just one address is added.
            var customerAddress = !String.IsNullOrWhiteSpace(task.OfdEmail)
                ? task.OfdEmail
                : task.OfdPhoneNumber;
            LogInfo("customerAddress=" + customerAddress);
            tagsBuffer.AddTag(RegCustomerAddress, customerAddress);
        }

        /// <summary>
        /// Null means the tag is omitted. An enum value missing from TaxationSystems throws.
        /// </summary>
        private void AddTaxationSystem(List<FiscalTag> chequeTags, ChequeTask task)
        {
            if (task.TaxationSystem == null)
            {
                return;
            }

            int taxationSystem;
            if (!TaxationSystems.TryGetValue(task.TaxationSystem.Value, out taxationSystem))
            {
                LogError($"Invalid taxation system: {task.TaxationSystem.Value}");
                throw new DeviceException($"Invalid taxation system: {task.TaxationSystem.Value}");
            }
            LogInfo($"taxationSystem={taxationSystem}");
            // The buffered value is the bit code from TaxationSystems; for example
            // Usn_IncomeOutcome is sent as 4.
            chequeTags.AddTag(RegTaxationSystem, taxationSystem);
        }

        /// <summary>
        /// Adds tag 1187 only when a settlement place is given.
        /// </summary>
        private void AddSettlementPlace(List<FiscalTag> chequeTags, ChequeTask task)
        {
            if (String.IsNullOrWhiteSpace(task.SettlementPlace))
            {
                return;
            }

            LogInfo("settlementPlace=" + task.SettlementPlace);
            chequeTags.AddTag(RegSettlementAddress, task.SettlementPlace); // Адрес расчетов (КАССА - АДРЕС ЧЕКА В СЕТИ ИНТЕРНЕТ)
        }

        /// <summary>
        /// Converts the task into the driver receipt type, which depends on the document type and
        /// on whether the task is an FFD 1.1 correction.
        /// </summary>
        private void AddReceiptType(List<FiscalTag> chequeTags, ChequeTask task)
        {
            int receiptType = GetReceiptType(task);
            chequeTags.AddTag(IFptr.LIBFPTR_PARAM_RECEIPT_TYPE, receiptType);
        }

        /// <summary>
        /// Adds tag 1192 only for a non-blank attribute.
        /// </summary>
        private void AddAdditionalChequeAttribute(List<FiscalTag> tagsBuffer, ChequeTask task)
        {
            if (string.IsNullOrWhiteSpace(task.AdditionalChequeAttribute))
            {
                return;
            }

            LogInfo("additionalChequeAttribute=" + task.AdditionalChequeAttribute);
            tagsBuffer.AddTag(RegAdditionalChequeAttribute, task.AdditionalChequeAttribute);
        }

        /// <summary>
        /// Adds tag 1125 with value true for internet payments. It requires FFD 1.2 and both driver
        /// and firmware minimums; a shortfall logs a warning and the cheque proceeds without the
        /// tag.
        /// </summary>
        private void AddInternetPaymentAttribute(List<FiscalTag> tagsBuffer, ChequeTask task)
        {
            if (!task.IsInternetPayment || !isOfd120OrHigher)
            {
                return;
            }

            LogInfo($"internetPaymentAttribute={task.IsInternetPayment}");

            bool isSupported = isDriverTag1125Supported && isFirmwareTag1125Supported;

            if (!isDriverTag1125Supported)
            {
                LogWarn($"Driver version {driverVersion} is below {Tag1125DriverMinVersion}; tag 1125 will not be sent.");
            }
            if (!isFirmwareTag1125Supported)
            {
                LogWarn($"Firmware version {firmwareVersion} is below {Tag1125FirmwareMinVersion}; tag 1125 will not be sent.");
            }

            if (!isSupported)
            {
                return;
            }

            tagsBuffer.AddTag(RegInternetPayment, true);
        }

        /// <summary>
        /// Adds the customer name and taxpayer id when at least one is present. FFD 1.2 packs them
        /// into one TLV under tag 1256; earlier versions buffer tags 1227 and 1228 separately.
        /// </summary>
        private void AddCustomerDetails(List<FiscalTag> chequeTags, ChequeTask task)
        {
            if (string.IsNullOrWhiteSpace(task.CustomerDetailsInfo?.Name) && string.IsNullOrWhiteSpace(task.CustomerDetailsInfo?.Code))
            {
                return;
            }
            
            if (isOfd120OrHigher)
            {
                if (!string.IsNullOrWhiteSpace(task.CustomerDetailsInfo?.Name))
                {
                    // In FFD 1.2 mode the parts go straight to driver parameters so that
                    // utilFormTlv includes them; blank parts are left out.
                    driver.setParam(RegCustomerName, task.CustomerDetailsInfo.Name);
                }
                if (!string.IsNullOrWhiteSpace(task.CustomerDetailsInfo?.Code))
                {
                    driver.setParam(RegCustomerTin, task.CustomerDetailsInfo.Code);
                }
                driver.utilFormTlv();
                var customerDetails = driver.getParamByteArray(IFptr.LIBFPTR_PARAM_TAG_VALUE);

                chequeTags.AddTag(RegCustomerDetails, customerDetails);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(task.CustomerDetailsInfo?.Name))
                {
                    chequeTags.AddTag(RegCustomerName, task.CustomerDetailsInfo.Name);
                }
                if (!string.IsNullOrWhiteSpace(task.CustomerDetailsInfo?.Code))
                {
                    chequeTags.AddTag(RegCustomerTin, task.CustomerDetailsInfo.Code);
                }
            }
        }

        /// <summary>
        /// An explicit document type takes precedence; otherwise the refund and buy flags decide.
        /// For example IsRefund true with IsBuy false gives SellReturn.
        /// </summary>
        private static FfdDocumentType GetDocumentType(ChequeTask task)
        {
            if (task.DocumentType.HasValue)
            {
                return task.DocumentType.Value;
            }

            if (task.IsRefund)
            {
                return task.IsBuy ? FfdDocumentType.BuyReturn : FfdDocumentType.SellReturn;
            }

            return task.IsBuy ? FfdDocumentType.Buy : FfdDocumentType.Sell;
        }

        #region Static

        private static int GetReceiptType(ChequeTask task)
        {
            var documentType = GetDocumentType(task);
            var isCorrectionTask = task is Ffd11CorrectionTask;
            return GetReceiptType(documentType, isCorrectionTask);
        }

        /// <summary>
        /// Example: Buy with isCorrectionTask true gives LIBFPTR_RT_BUY_CORRECTION. Any other enum
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        private static int GetReceiptType(FfdDocumentType documentType, bool isCorrectionTask)
        {
            switch (documentType)
            {
                case FfdDocumentType.Sell:
                    return isCorrectionTask
                        ? IFptr.LIBFPTR_RT_SELL_CORRECTION
                        : IFptr.LIBFPTR_RT_SELL;
                case FfdDocumentType.Buy:
                    return isCorrectionTask
                        ? IFptr.LIBFPTR_RT_BUY_CORRECTION
                        : IFptr.LIBFPTR_RT_BUY;
                case FfdDocumentType.SellReturn:
                    return isCorrectionTask
                        ? IFptr.LIBFPTR_RT_SELL_RETURN_CORRECTION
                        : IFptr.LIBFPTR_RT_SELL_RETURN;
                case FfdDocumentType.BuyReturn:
                    return isCorrectionTask
                        ? IFptr.LIBFPTR_RT_BUY_RETURN_CORRECTION
                        : IFptr.LIBFPTR_RT_BUY_RETURN;
                default:
                    throw new ArgumentOutOfRangeException(nameof(documentType));
            }
        }

        /// <summary>
        /// Unknown or empty input gives level 2, the "medium" value.
        /// </summary>
        private static int GetQrCorrectionLevel(string correction)
        {
            return QrCodeCorrectionToValue.TryGetValue(correction, out var value) ? value : 2;
        }

        /// <summary>
        /// Unknown or empty input gives scale 9, the "normal" value.
        /// </summary>
        private static int GetQrSize(string size)
        {
            return QrCodeSizeToValue.TryGetValue(size, out var value) ? value : 9;
        }

        #endregion

        /// <summary>
        /// Only the exact lowercase values "left" and "right" are recognized; a missing or any
        /// other value centers the logo.
        /// </summary>
        private int GetAlign(XElement element)
        {
            var alignAttribute = element.Attribute("align");
            if (alignAttribute == null)
            {
                return IFptr.LIBFPTR_ALIGNMENT_CENTER;
            }

            switch (alignAttribute.Value)
            {
                case "left":
                    return IFptr.LIBFPTR_ALIGNMENT_LEFT;
                case "right":
                    return IFptr.LIBFPTR_ALIGNMENT_RIGHT;
                default:
                    return IFptr.LIBFPTR_ALIGNMENT_CENTER;
            }
        }

        /// <summary>
        /// Returns the net takings for one payment type as sell minus sell-return, both queried
        /// from the register. For example 1500 sold and 200 returned gives 1300. Buy receipts are
        /// not counted.
        /// </summary>
        private decimal GetSumsByPaymentType(int paymentType)
        {
            // Each query sets its data type, payment type and receipt type again, because
            // queryData reads the parameters current at the time of the call.
            driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_PAYMENT_SUM);
            driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, paymentType);
            driver.setParam(IFptr.LIBFPTR_PARAM_RECEIPT_TYPE, IFptr.LIBFPTR_RT_SELL);
            ExecuteWithHandling(() => driver.queryData());
            // The driver reports a double, which is converted to decimal, so tiny binary fractions
            // may appear in the result.
            var sumPositive = (decimal)driver.getParamDouble(IFptr.LIBFPTR_PARAM_SUM);

            driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_PAYMENT_SUM);
            driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, paymentType);
            driver.setParam(IFptr.LIBFPTR_PARAM_RECEIPT_TYPE, IFptr.LIBFPTR_RT_SELL_RETURN);
            ExecuteWithHandling(() => driver.queryData());
            var sumNegative = (decimal)driver.getParamDouble(IFptr.LIBFPTR_PARAM_SUM);

            return sumPositive - sumNegative;
        }

        /// <summary>
        /// Writes the contractor data block (tag 1224) from the phone and name and returns whether
        /// it did. The taxpayer id is not part of the block; AddSaleContractorInfo buffers it
        /// separately.
        /// </summary>
        private bool CreateContractorAttribute(List<FiscalTag> tagsBuffer, ChequeSale sale)
        {
            if (sale.Contractor == null)
            {
                return false;
            }

            // With name, taxpayer id and phone all empty, no block is written and the caller adds
            // no agent tags either.
            if (string.IsNullOrEmpty(sale.Contractor.Name) &&
                string.IsNullOrEmpty(sale.Contractor.TaxpayerId) &&
                string.IsNullOrEmpty(sale.Contractor.PhoneNumber))
            {
                return false;
            }

            // Both values go to driver parameters, even when null or empty, so that utilFormTlv
            // packs them together.
            driver.setParam(1171, sale.Contractor.PhoneNumber);
            driver.setParam(1225, sale.Contractor.Name);
            driver.utilFormTlv();
            var details = driver.getParamByteArray(IFptr.LIBFPTR_PARAM_TAG_VALUE);
            tagsBuffer.AddTag(RegContractorData, details);
            
            return true;
        }


        #region Driver communications

        /// <summary>
        /// Starts a marking-code validation on the device and polls until it reports ready. The
        /// driver then holds the validation results that the callers read.
        /// </summary>
        private void DoBarcodeValidation(ChequeSale sale, Ffd12ChequeSaleDataEx ffd12Ex)
        {
            if (ffd12Ex == null)
            {
                throw new ArgumentException(nameof(sale));
            }

            // The whole request is built and sent inside one ExecuteWithHandling, so a failure
            // cancels the receipt and throws DeviceException.
            ExecuteWithHandling(() =>
            {
	            if (string.IsNullOrEmpty(ffd12Ex.MarkingCode))
	            {
	                return IFptr.LIBFPTR_OK;
		        }

                // The code type is left to the driver to detect.
                driver.setParam(IFptr.LIBFPTR_PARAM_MARKING_CODE_TYPE, IFptr.LIBFPTR_MCT12_AUTO);

                driver.setParam(IFptr.LIBFPTR_PARAM_MARKING_CODE, ffd12Ex.MarkingCode);

                if (ffd12Ex.Status.HasValue)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_MARKING_CODE_STATUS, ffd12Ex.Status.Value);
                }

                driver.setParam(IFptr.LIBFPTR_PARAM_MARKING_PROCESSING_MODE, 0);

                // Fractional amounts and codes taken from tags use the driver's measurement-unit
                // parameter; all others send the unit as requisite 2108.
                if ((ffd12Ex.IsFractionalAmount.HasValue && ffd12Ex.IsFractionalAmount.Value) || ffd12Ex.IsMarkingCodeFromTags)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_MEASUREMENT_UNIT, ffd12Ex.Unit);
                }
                else
                {
                    driver.setParam(RegMeasurementUnit, ffd12Ex.Unit);
                }

                // The two flags are set as a pair: a code taken from tags is validated without a
                // server request and without waiting for one.
                driver.setParam(IFptr.LIBFPTR_PARAM_MARKING_NOT_SEND_TO_SERVER, !ffd12Ex.SendToServer);
                driver.setParam(IFptr.LIBFPTR_PARAM_MARKING_WAIT_FOR_VALIDATION_RESULT, ffd12Ex.SendToServer);

                // Only medicine and tobacco statuses send a quantity. A fractional amount requires
                // sale.Amount to be exactly 1 and sends quantity 1 plus "n/d".
                if (ffd12Ex.Status == (int)MarkingCodeTypes.Medicine || ffd12Ex.Status == (int)MarkingCodeTypes.Tobacco)
                {
                    if (ffd12Ex.IsFractionalAmount.HasValue && ffd12Ex.IsFractionalAmount.Value && ffd12Ex.AmountNumerator.HasValue && ffd12Ex.AmountDenominator.HasValue)
                    {
                        if (sale.Amount != 1.0m)
                        {
                            throw new DeviceException(AtolResources.ErrorAmountMustEqualOne);
                        }

                        driver.setParam(IFptr.LIBFPTR_PARAM_QUANTITY, 1);
                        driver.setParam(IFptr.LIBFPTR_PARAM_MARKING_FRACTIONAL_QUANTITY,
                            String.Format(CultureInfo.InvariantCulture, "{0}/{1}", ffd12Ex.AmountNumerator, ffd12Ex.AmountDenominator));
                    }
                    else
                    {
                        // The cast truncates, so an amount of 2.7 is sent as 2 and a null amount
                        // as 0; a negative amount throws OverflowException.
                        driver.setParam(IFptr.LIBFPTR_PARAM_QUANTITY, (uint) sale.Amount.GetValueOrDefault());
                    }
                }

                return driver.beginMarkingCodeValidation();

            }, resetOnError: true);

            // Polls without a delay or an attempt limit; it ends either when the ready flag is set
            // or when a status call fails, which cancels the receipt and throws.
            while (true)
            {
                ExecuteWithHandling(() => driver.getMarkingCodeValidationStatus(), resetOnError: true);

                if (driver.getParamBool(IFptr.LIBFPTR_PARAM_MARKING_CODE_VALIDATION_READY))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs one driver call and returns true on LIBFPTR_OK. On failure it logs, optionally
        /// cancels the receipt, and throws DeviceException with the driver's description unless
        /// throwOnError is false.
        /// </summary>
        private bool ExecuteWithHandling(Func<int> action, bool resetOnError = false, bool throwOnError = true)
        {
            var operationResult = action();

            // When the driver reports error code 401 after the call, the pending marking code is
            // declined and the call is made once more. The check runs even after a successful
            // result.
            if (driver.errorCode() == 401)
            {
                driver.declineMarkingCode();

                operationResult = action();
            }

            var result = operationResult == IFptr.LIBFPTR_OK;

            if (operationResult != IFptr.LIBFPTR_OK)
            {
                // The code and description are read before cancelReceipt, so the log and the
                // exception describe the failed call itself.
                var errorCode = driver.errorCode();
                var errorDescription = driver.errorDescription();

                LogError($"Operation failed with error {errorCode} ({errorDescription})");

                if (resetOnError)
                {
                    driver.cancelReceipt();
                }

                if (throwOnError)
                {
                    throw new DeviceException(errorDescription);
                }
            }

            return result;
        }

        /// <summary>
        /// Used for calls that close or print a document. On failure the receipt is cancelled only
        /// when the driver confirms that the document is still open, and DeviceException is always
        /// thrown.
        /// </summary>
        private void ExecuteWithCheckDocumentClose(Func<int> action)
        {
            var operationResult = action();

            if (operationResult == IFptr.LIBFPTR_OK)
            {
                return;
            }

            var errorCode = driver.errorCode();
            var errorDescription = driver.errorDescription();

            LogError($"Operation failed with error {errorCode} ({errorDescription})");

            var documentClosedResult = driver.checkDocumentClosed();
            LogError($"checkDocumentClosed={documentClosedResult}");

            // When checkDocumentClosed itself fails, no cancel is attempted, because the document
            // state is unknown.
            if (documentClosedResult >= IFptr.LIBFPTR_OK)
            {
                var documentClosed = driver.getParamBool(IFptr.LIBFPTR_PARAM_DOCUMENT_CLOSED);
                LogError($"paramDocumentClosed={documentClosed}");

                if (!documentClosed)
                {
                    driver.cancelReceipt();
                }
            }

            throw new DeviceException(errorDescription);
        }

        /// <summary>
        /// Opens the connection when it is closed and runs the action. Nested calls, such as
        /// GetCashRegisterData inside DoZReport, see an open port and leave it as they found it.
        /// </summary>
        private T ExecuteWithConnect<T>(Func<T> action)
        {
            var wasOpened = driver.isOpened();
            if (!wasOpened)
            {
                // A failed open throws here, so the isOpened check below is reached only after
                // open returned OK.
                ExecuteWithHandling(() => driver.open(), resetOnError: true);

                if (driver.isOpened())
                {
                    LogInfo("Connected to device");
                }
                else
                {
                    LogError("Failed to connect to device");
                    throw new DeviceException(AtolResources.Error_PortOpen);
                }
            }

            try
            {
                return action();
            }
            finally
            {
                // The connection is closed in the finally block only when the UseWithTsPiot
                // setting is on and this call opened it; otherwise it stays open for later
                // operations.
                if (Settings.UseWithTsPiot.Value && !wasOpened)
                {
                    driver.close();
                }
            }
        }

        private void ExecuteWithConnect(Action action)
        {
            // Adapts a void action to the generic overload, with the same open and close rules.
            ExecuteWithConnect(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Converts the configured default baud rate to the driver constant; for example "9600"
        /// gives LIBFPTR_PORT_BR_9600, while "14400" or non-numeric text falls back to 115200.
        /// </summary>
        private int GetBaudRateOrDefault()
        {
            if (!int.TryParse(Settings.BaudRate.Values.First(value => value.IsDefault).Name, out var input))
            {
                return IFptr.LIBFPTR_PORT_BR_115200;
            }

            var baudRates = new Dictionary<int, int>{{1200, IFptr.LIBFPTR_PORT_BR_1200 }, { 2400, IFptr.LIBFPTR_PORT_BR_2400 }, {4800, IFptr.LIBFPTR_PORT_BR_4800 }, { 9600, IFptr.LIBFPTR_PORT_BR_9600 }, { 19200, IFptr.LIBFPTR_PORT_BR_19200 }, { 38400, IFptr.LIBFPTR_PORT_BR_38400 }, { 57600, IFptr.LIBFPTR_PORT_BR_57600 }, { 115200, IFptr.LIBFPTR_PORT_BR_115200 }};

            if (baudRates.TryGetValue(input, out var result))
            {
                return result;
            }

            return IFptr.LIBFPTR_PORT_BR_115200;
        }

        /// <summary>
        /// Sets the register clock to this computer's time when they differ by more than two
        /// minutes. Every failure is logged and swallowed, so opening the shift still proceeds.
        /// </summary>
        private void TrySyncDateTimeWithPos()
        {
            driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_DATE_TIME);
            if (!ExecuteWithHandling(() => driver.queryData(), throwOnError: false))
            {
                LogWarn("Failed to get cash register datetime");
                return;
            }

            var registerDateTime = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);
            LogInfo($"Cash register datetime: {registerDateTime}");

            var posDateTime = DateTime.Now;
            // The difference is taken in absolute minutes, so the register being ahead or behind
            // is treated the same way.
            if (Math.Abs((registerDateTime - posDateTime).TotalMinutes) <= 2)
            {
                return;
            }

            var newDateTime = posDateTime;
            driver.setParam(IFptr.LIBFPTR_PARAM_DATE_TIME, newDateTime);
            LogInfo($"Trying to set datetime: {newDateTime}");
            var isUpdated = ExecuteWithHandling(() => driver.writeDateTime(), throwOnError: false);

            if (!isUpdated)
            {
                // Only driver error code 36 leads to the retry below; any other failure to write
                // ends the attempt.
                if (driver.errorCode() != 36)
                {
                    LogWarn("Failed to set datetime");
                    return;
                }

                // Время на кассе не может быть раньше времени последнего документа
                driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_LAST_RECEIPT);
                if (!ExecuteWithHandling(() => driver.fnQueryData(), throwOnError: false))
                {
                    LogWarn("Failed to get last document datetime");
                    return;
                }

                var lastDocumentDateTime = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);
                LogInfo($"Last document datetime: {lastDocumentDateTime}");

                // Example: last document at T and register at T+5 min gives attempts at T+30 s,
                // T+40 s and so on, up to T+120 s after ten attempts. A candidate later than the
                // register time stops the loop early.
                newDateTime = lastDocumentDateTime.AddSeconds(30);
                for (var attempt = 0; attempt < 10; attempt++)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_DATE_TIME, newDateTime);
                    LogInfo($"Trying to set datetime: {newDateTime}");
                    isUpdated = ExecuteWithHandling(() => driver.writeDateTime(), throwOnError: false);
                    if (isUpdated)
                    {
                        break;
                    }

                    LogWarn("Failed to set datetime");
                    if (driver.errorCode() != 36)
                    {
                        break;
                    }

                    newDateTime = newDateTime.AddSeconds(10);
                    if (newDateTime > registerDateTime)
                    {
                        break;
                    }
                }
            }

            if (isUpdated)
            {
                LogInfo($"Updated datetime on cash register: {newDateTime}");
            }
        }
        #endregion

        /// <summary>
        /// The name is always set, even when null; the taxpayer id is set only when present. A
        /// failed operatorLogin cancels the receipt and throws.
        /// </summary>
        private void SetCashier(string cashierName, string cashierTaxpayerId)
        {
            LogInfo("SetCashier name=" + cashierName + ", taxpayerId=" + cashierTaxpayerId);
            driver.setParam(RegOperatorIdentity, cashierName);
            if (!string.IsNullOrEmpty(cashierTaxpayerId))
            {
                driver.setParam(RegOperatorTin, cashierTaxpayerId);
            }
            ExecuteWithHandling(() => driver.operatorLogin(), resetOnError: true);
        }

        #region Shift status

        /// <summary>
        /// Turns a driver shift state into text for log lines only; any other value reads
        /// "Unknown".
        /// </summary>
        private string GetShiftStateDescription(int shiftState)
        {
            if (shiftState == IFptr.LIBFPTR_SS_CLOSED)
            {
                return "closed";
            }
            if (shiftState == IFptr.LIBFPTR_SS_OPENED)
            {
                return "opened";
            }
            if (shiftState == IFptr.LIBFPTR_SS_EXPIRED)
            {
                return "expired";
            }
            return "Unknown";
        }

        /// <summary>
        /// Maps closed, opened and expired to 0, 1 and 2. Any other value throws ArgumentException,
        /// which escapes GetCashRegisterStatus even though its queries themselves do not throw.
        /// </summary>
        private int ToApiShiftState(int driverShiftState)
        {
            switch (driverShiftState)
            {
                case IFptr.LIBFPTR_SS_CLOSED:
                    return 0;
                case IFptr.LIBFPTR_SS_OPENED:
                    return 1;
                case IFptr.LIBFPTR_SS_EXPIRED:
                    return 2;
                default:
                    throw new ArgumentException(nameof(driverShiftState));
            }
        }

        #endregion
        /// <summary>
        /// Produces a price and quantity whose rounded product equals sale.Sum, falling back to
        /// quantity 1 at the full sum when no per-unit price fits.
        /// </summary>
        private void GetPriceWithDiscountAndAmount(ChequeSale sale, out decimal discountPrice, out decimal amount)
        {
            // For FFD 1.2 fractional items the device gets quantity 1 at the rounded sum, because
            // the fraction travels separately as "n/d".
            if (isOfd120OrHigher && sale.Ffd12 != null && sale.Ffd12.IsFractionalAmount == true)
            {
                amount = 1.0m;
                discountPrice = Decimal.Round(sale.Sum ?? 0, 2, MidpointRounding.AwayFromZero); // Цена товара с учетом скидок = сумме
            }
            else
            {
                discountPrice = Decimal.Round(sale.Price ?? 0, 2, MidpointRounding.AwayFromZero); // Цена товара с учетом скидок
                amount = Decimal.Round(sale.Amount ?? 0, 3, MidpointRounding.AwayFromZero); // Количество

                // Example: Sum 9.99, Amount 3, Price 3.50 gives 10.50, a mismatch; 9.99 / 3 = 3.33
                // and 3.33 × 3 = 9.99, so the price becomes 3.33.
                if (Math.Round(discountPrice * amount, 2, MidpointRounding.AwayFromZero) != sale.Sum)
                {
                    LogInfo($"DoCheque AddItem Calculate Real Price");
                    // A mismatch with a null or zero Amount throws DivideByZeroException here.
                    var price = Decimal.Round((sale.Sum ?? 0) / (sale.Amount ?? 0), 2, MidpointRounding.AwayFromZero);
                    if (Math.Round(price * amount, 2, MidpointRounding.AwayFromZero) == sale.Sum)
                    {
                        discountPrice = price;
                    }
                    else
                    {
                        // Example: Sum 10.00, Amount 3: 3.33 × 3 = 9.99 still misses, so the item
                        // becomes quantity 1 at 10.00.
                        amount = 1.0m;
                        discountPrice = Decimal.Round(sale.Sum ?? 0, 2, MidpointRounding.AwayFromZero);
                    }
                    LogInfo($"DoCheque AddItem Calculated Price:{price}, Quantity:{amount}");
                }
            }
        }

        #endregion

        private string BoolToString(bool value)
        {
            return (value) ? AtolResources.Yes : AtolResources.No;
        }

        #region Logging

        /// <summary>
        /// The three logging helpers forward to the plugin context log at error, warn and info
        /// level.
        /// </summary>
        private void LogError(string message)
        {
            PluginContext.Log.Error(message);
        }

        private void LogWarn(string message)
        {
            PluginContext.Log.Warn(message);
        }

        private void LogInfo(string message)
        {
            PluginContext.Log.Info(message);
        }

        #endregion

        #region ICashRegister members

        /// <summary>
        /// Collects counters from the register in a fixed sequence of queries; apart from the
        /// cash-in-drawer query, any failure throws.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            LogInfo("GetCashRegisterData");

            return ExecuteWithConnect(() =>
            {
                // Cумма выручки за наличные и безналичные
                var totalIncomeSum = GetSumsByPaymentType(IFptr.LIBFPTR_PT_CASH) + GetSumsByPaymentType(IFptr.LIBFPTR_PT_ELECTRONICALLY);

                if (!isOfd105OrHigher)
                {
                    totalIncomeSum +=
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_CREDIT) +
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_PREPAID) +
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_OTHER) +
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_6) +
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_7) +
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_8) +
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_9) +
                        GetSumsByPaymentType(IFptr.LIBFPTR_PT_10);
                }

                // Remains null when the query is disabled or fails, so callers can tell "unknown"
                // from zero.
                decimal? cashInDrawerSum = null;

                if (isCashSumSupported)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_CASH_SUM);

                    if (ExecuteWithHandling(() => driver.queryData(), throwOnError: false))
                    {
                        cashInDrawerSum = (decimal)driver.getParamDouble(IFptr.LIBFPTR_PARAM_SUM);
                    }
                    else if (driver.errorCode() == 184)
                    {
                        isCashSumSupported = false;
                        LogWarn("Cash sum query not supported by device and disabled.");
                    }
                }

                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_SERIAL_NUMBER);
                ExecuteWithHandling(() => driver.queryData());
                var serialNumber = driver.getParamString(IFptr.LIBFPTR_PARAM_SERIAL_NUMBER);

                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_SHIFT_STATE);
                ExecuteWithHandling(() => driver.queryData());
                var sessionNumber = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_SHIFT_NUMBER);

                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_DATE_TIME);
                ExecuteWithHandling(() => driver.queryData());
                var dateTime = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);

                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_RECEIPT_STATE);
                ExecuteWithHandling(() => driver.queryData());
                // One receipt-state query supplies both the receipt number and the document
                // number.
                var receiptNumber = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_RECEIPT_NUMBER);
                var documentNumber = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);

                driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_LAST_DOCUMENT);
                ExecuteWithHandling(() => driver.fnQueryData());
                var fiscalSign = driver.getParamString(IFptr.LIBFPTR_PARAM_FISCAL_SIGN);

                driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_FN_INFO);
                ExecuteWithHandling(() => driver.fnQueryData());
                var fnNumber = driver.getParamString(IFptr.LIBFPTR_PARAM_SERIAL_NUMBER);

                LogInfo($"GetCashRegisterData serialNumber={serialNumber}, sessionNumber={sessionNumber}, " +
                    $"receiptNumber={receiptNumber}, documentNumber={documentNumber}, " +
                    $"cashSum={cashInDrawerSum}, totalIncomeSum={totalIncomeSum}, " +
                    $"documentSign={fiscalSign}, fnNumber={fnNumber}");
                LogInfo("GetCashRegisterData - Ok");

                // The receipt number and date are formatted with the invariant culture; documentId
                // and isSessionExpired are always null here.
                return new CashRegisterResult(
                    cashSumInDrawer:                cashInDrawerSum,
                    totalIncomeSum:                 totalIncomeSum,
                    sessionNumber:                  sessionNumber,
                    serialNumber:                   serialNumber,
                    receiptNumber:                  receiptNumber.ToString(CultureInfo.InvariantCulture),
                    documentNumber:                 documentNumber,
                    documentId:                     null,
                    dateTime:                       dateTime.ToString(CultureInfo.InvariantCulture),
                    fiscalSign:                     fiscalSign,
                    fnNumber:                       fnNumber,
                    isSessionExpired:               null);
            });
        }

        /// <summary>
        /// Closes the shift with a report when it is open or expired, then returns fresh register
        /// data. An already closed shift is logged and skipped.
        /// </summary>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo("DoZReport");

            return ExecuteWithConnect(() =>
            {
                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_SHIFT_STATE);

                ExecuteWithHandling(() => driver.queryData(), resetOnError: true);
                var driverShiftState = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_SHIFT_STATE);

                // The log shows the device state field next to the driver's shift description.
                LogInfo($"Current shift state: {state} {GetShiftStateDescription(driverShiftState)}");

                if (driverShiftState != IFptr.LIBFPTR_SS_CLOSED)
                {
                    // The cashier is logged in before the close-shift report, which needs an
                    // operator; a null cashier sends null values.
                    SetCashier(cashier?.Name, cashier?.TaxpayerId);
                    driver.setParam(IFptr.LIBFPTR_PARAM_REPORT_TYPE, IFptr.LIBFPTR_RT_CLOSE_SHIFT);
                    LogInfo($"report(reportType={IFptr.LIBFPTR_RT_CLOSE_SHIFT})");
                    ExecuteWithCheckDocumentClose(() => driver.report());
                }
                else
                {
                    LogWarn("Session is already closed. Skipping Z-report printing");
                }

                LogInfo("DoZReport - Ok");
                return GetCashRegisterData();
            });
        }

        /// <summary>
        /// Queries only the groups that the requested fields need. Failed queries leave their
        /// fields null instead of throwing.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            var result = new CashRegisterStatus();

            return ExecuteWithConnect(() =>
            {
                foreach (var statusField in task.StatusFields)
                {
                    switch (statusField)
                    {
                        case CashRegisterStatusField.DrvShiftState:
                        case CashRegisterStatusField.SessionState:
                            // Paired fields share one query; because the result fields act as a
                            // guard, requesting both SessionState and DrvShiftState queries the
                            // device once.
                            if (!result.SessionStatus.HasValue && !result.SessionNumber.HasValue)
                            {
                                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_STATUS);
                                if (ExecuteWithHandling(() => driver.queryData(), throwOnError: false))
                                {
                                    var driverShiftState = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_SHIFT_STATE);
                                    result.SessionStatus = ToApiShiftState(driverShiftState);
                                    result.SessionNumber = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_SHIFT_NUMBER);

                                    LogInfo($"Current shift state: {state} {GetShiftStateDescription(driverShiftState)}, number={result.SessionNumber}");
                                }
                            }
                            break;
                        case CashRegisterStatusField.OfdExchangeStatus:
                        case CashRegisterStatusField.OfdConnectionStatus:
                        case CashRegisterStatusField.OfdExchangeStatus105:
                            if (!result.OfdBufferedDocuments.HasValue && !result.IsOfdConnected.HasValue && !result.OfdFirstUnsentDocumentNumber.HasValue)
                            {
                                driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_OFD_EXCHANGE_STATUS);
                                if (ExecuteWithHandling(() => driver.fnQueryData(), throwOnError: false))
                                {
                                    var exchangeStatus = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_OFD_EXCHANGE_STATUS);
                                    var unsentCount = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_DOCUMENTS_COUNT);
                                    var firstUnsentNumber = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                                    var ofdMessageRead = driver.getParamBool(IFptr.LIBFPTR_PARAM_OFD_MESSAGE_READ);
                                    var dateTime = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);

                                    result.OfdBufferedDocuments = unsentCount;
                                    // Only bit 0 of the exchange status decides IsOfdConnected;
                                    // for example status 3 reports connected.
                                    result.IsOfdConnected = ((exchangeStatus & 1) != 0);
                                    result.OfdFirstUnsentDocumentNumber = firstUnsentNumber;

                                    LogInfo($"exchangeStatus: {exchangeStatus}, unsentCount: {unsentCount}, firstUnsentNumber: {firstUnsentNumber}, " +
                                        $"ofdMessageRead: {ofdMessageRead}, dateTime: {dateTime} ");
                                }
                            }
                            break;
                        case CashRegisterStatusField.OfdFiscalResult:
                        case CashRegisterStatusField.FnStatus:
                            if (!result.OfdResponseCode.HasValue && !result.FnResponseCode.HasValue)
                            {
                                driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_ERRORS);
                                if (ExecuteWithHandling(() => driver.fnQueryData(), throwOnError: false))
                                {
                                    result.OfdResponseCode = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_OFD_ERROR);
                                    result.FnResponseCode = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_FN_ERROR);
                                }
                            }
                            break;
                        case CashRegisterStatusField.OfdOrganizationTaxpayerId:
                            driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_REG_INFO);
                            if (ExecuteWithHandling(() => driver.fnQueryData(), throwOnError: false))
                            {
                                // The organization taxpayer id is read from parameter 1018 and
                                // written to the log.
                                var taxpayerId = driver.getParamString(1018);

                                LogInfo("Organization taxpayer Id: " + taxpayerId);
                            }
                            break;
                        case CashRegisterStatusField.RegisterDate:
                            driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_DATE_TIME);
                            if (ExecuteWithHandling(() => driver.queryData(), throwOnError: false))
                            {
                                var registerDate = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);
                                result.RegisterDateTime = registerDate;
                            }
                            break;
                        case CashRegisterStatusField.OfdLastCheckNumber:
                            driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_LAST_DOCUMENT);
                            if (ExecuteWithHandling(() => driver.fnQueryData(), throwOnError: false))
                            {
                                result.OfdDocumentNumber = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                            }
                            break;
                        case CashRegisterStatusField.RegisterNumberLower16Bytes:
                        case CashRegisterStatusField.RegistrationNumber:
                            // Both registration fields come from one registration-info query,
                            // guarded the same way as the other paired fields.
                            if (!result.OfflineMode.HasValue && String.IsNullOrEmpty(result.RegistrationNumber))
                            {
                                driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_REG_INFO);
                                if (ExecuteWithHandling(() => driver.fnQueryData(), throwOnError: false))
                                {
                                    result.OfflineMode = driver.getParamBool(1002);
                                    result.RegistrationNumber = driver.getParamString(1037);
                                }
                            }
                            break;
                        case CashRegisterStatusField.SerialNumber:
                            driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_SERIAL_NUMBER);
                            if (ExecuteWithHandling(() => driver.queryData(), throwOnError: false))
                            {
                                result.SerialNumber = driver.getParamString(IFptr.LIBFPTR_PARAM_SERIAL_NUMBER);
                            }
                            break;
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// Prints an X report and returns fresh register data; a failure cancels the receipt and
        /// throws.
        /// </summary>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo("DoXReport");
            return ExecuteWithConnect(() =>
            {
                driver.setParam(IFptr.LIBFPTR_PARAM_REPORT_TYPE, IFptr.LIBFPTR_RT_X);

                ExecuteWithHandling(() => driver.report(), resetOnError: true);

                LogInfo("DoXReport - Ok");
                return GetCashRegisterData();
            });
        }

        /// <summary>
        /// Opens a shift only when it is closed, optionally syncing the clock first; an open or
        /// expired shift is logged and skipped.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo("DoOpenSession");
            return ExecuteWithConnect(() =>
            {
                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_SHIFT_STATE);
                ExecuteWithHandling(() => driver.queryData(), resetOnError: true);
                var driverShiftState = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_SHIFT_STATE);
                LogInfo($"Current shift state: {state} {GetShiftStateDescription(driverShiftState)}");

                if (driverShiftState == IFptr.LIBFPTR_SS_CLOSED)
                {
                    SetCashier(cashier?.Name, cashier?.TaxpayerId);

                    // Синхронизируем время на кассе с временем рабочего места, но только если все необходимые условия соблюдены.
                    // БЛ не может самостоятельно проверить, имеем ли мы право записи в регистратор или нет. Поэтому в случае неудачи будем записывать в лог и не будем фейлить операцию.
                    if (Settings.SyncDateTimeWithPos != null && Settings.SyncDateTimeWithPos.Value)
                    {
                        TrySyncDateTimeWithPos();
                    }
                    
                    ExecuteWithCheckDocumentClose(() => driver.openShift());
                }
                else
                {
                    LogWarn("Session is already open. Skipping open session report");
                }

                LogInfo("DoOpenSession - Ok");
                return GetCashRegisterData();
            });
        }

        /// <summary>
        /// Clears device state and records a cash deposit of task.Sum, sent as a double, then
        /// returns fresh register data.
        /// </summary>
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo($"DoPayIn sum={task.Sum}");
            return ExecuteWithConnect(() =>
            {
                ResetDeviceState();
                driver.setParam(IFptr.LIBFPTR_PARAM_SUM, (double)task.Sum);

                ExecuteWithCheckDocumentClose(() => driver.cashIncome());

                LogInfo("DoPayIn - Ok");
                return GetCashRegisterData();
            });
        }

        /// <summary>
        /// Same sequence as DoPayIn, but records a cash withdrawal.
        /// </summary>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo($"DoPayOut sum={task.Sum}");
            return ExecuteWithConnect(() =>
            {
                ResetDeviceState();
                driver.setParam(IFptr.LIBFPTR_PARAM_SUM, (double)task.Sum);

                ExecuteWithCheckDocumentClose(() => driver.cashOutcome());

                LogInfo("DoPayOut - Ok");
                return GetCashRegisterData();
            });
        }

        /// <summary>
        /// Sends a JSON open-drawer request. The request is serialized before connecting, and a
        /// failure is logged and cancels the receipt without throwing.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            var request = AtolJsonSerializer.Serialize(AtolJsonRequest.OpenCashDrawer);
            ExecuteWithConnect(() =>
            {
                driver.setParam(IFptr.LIBFPTR_PARAM_JSON_DATA, request);

                ExecuteWithHandling(() => driver.processJson(), resetOnError: true, throwOnError: false);
            });
        }

        /// <summary>
        /// Reads the drawer flag from a status query; a failed query cancels the receipt and
        /// throws.
        /// </summary>
        public bool IsDrawerOpened()
        {
            LogInfo("IsDrawerOpened");
            return ExecuteWithConnect(() =>
            {
                driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_STATUS);

                ExecuteWithHandling(() => driver.queryData(), resetOnError: true);

                var result = driver.getParamBool(IFptr.LIBFPTR_PARAM_CASHDRAWER_OPENED);
                LogInfo($"IsDrawerOpened completed with result:{result}");
                return result;
            });
        }

        /// <summary>
        /// Runs one of the advertised service commands. Text output collects as f0 lines in a "doc"
        /// markup, and a final line always reports the last driver error code and description.
        /// </summary>
        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager)
        {
            if (String.IsNullOrEmpty(task.CommandCode))
            {
                throw new ArgumentException(nameof(task));
            }
            // The command is logged at error level, which keeps it visible even when only errors
            // are recorded.
            LogError("DirectIo command=" + task.CommandCode);
            var markup = new XElement("doc");
            var document = new Document { Markup = markup };

            return ExecuteWithConnect(() =>
            {
                if (task.CommandCode == "OfdExchangeStatusReport")
                {
                    // The short-status query supplies the register's current time for the text
                    // report.
                    driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_SHORT_STATUS);

                    ExecuteWithHandling(() => driver.queryData());

                    var dateTime = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);

                    driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_OFD_EXCHANGE_STATUS);
                    ExecuteWithHandling(() => driver.fnQueryData());

                    var exchangeStatus = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_OFD_EXCHANGE_STATUS);
                    var unsentCount = driver.getParamInt(IFptr.LIBFPTR_PARAM_DOCUMENTS_COUNT);
                    var firstUnsentNumber = driver.getParamInt(IFptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    var ofdMessageRead = driver.getParamBool(IFptr.LIBFPTR_PARAM_OFD_MESSAGE_READ);
                    var lastSentDate = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);

                    // The user chooses between printing the report (yes), returning it as text
                    // (no), or cancelling, which throws DeviceException.
                    var userChoice = viewManager.ShowYesNoCancelPopup(
                        AtolResources.AtolFiscalRegisterName,
                        AtolResources.PrintReportPrompt, null);

                    if (userChoice == null)
                    {
                        throw new DeviceException(AtolResources.OperationCanceledByUser);
                    }

                    if (userChoice.Value)
                    {
                        driver.setParam(IFptr.LIBFPTR_PARAM_REPORT_TYPE, IFptr.LIBFPTR_RT_OFD_EXCHANGE_STATUS);
                        ExecuteWithCheckDocumentClose(() => driver.report());
                    }
                    else
                    {
                        // The six lowest exchange-status bits (1, 2, 4, 8, 16, 32) fill the first
                        // six placeholders of the report format as Yes or No.
                        var report = string.Format(
                            AtolResources.ElectronicOfdExchangeStatusReportFormat,
                            BoolToString((exchangeStatus & 1) != 0),
                            BoolToString((exchangeStatus & 2) != 0),
                            BoolToString((exchangeStatus & 4) != 0),
                            BoolToString((exchangeStatus & 8) != 0),
                            BoolToString((exchangeStatus & 16) != 0),
                            BoolToString((exchangeStatus & 32) != 0),
                            unsentCount,
                            firstUnsentNumber,
                            lastSentDate,
                            BoolToString(ofdMessageRead),
                            dateTime
                        );

                        // Splitting on '\n' and '\r' separately turns "\r\n" into an extra empty
                        // f0 element.
                        foreach (var line in report.Split(new[] { '\n', '\r' }))
                        {
                            markup.Add(new XElement("f0", line));
                        }
                    }

                }
                else if (task.CommandCode == "GetFnLastDocument")
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_FN_DATA_TYPE, IFptr.LIBFPTR_FNDT_LAST_DOCUMENT);
                    ExecuteWithHandling(() => driver.fnQueryData());

                    var documentNumber = driver.getParamInt(IFptr.LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    var dateTime = driver.getParamDateTime(IFptr.LIBFPTR_PARAM_DATE_TIME);
                    var fiscalSign = driver.getParamString(IFptr.LIBFPTR_PARAM_FISCAL_SIGN);

                    markup.Add(new XElement("f0", string.Format(AtolResources.FnDocumentNumberFormat, documentNumber)));
                    markup.Add(new XElement("f0", string.Format(AtolResources.FnDocumentDateTimeFormat, dateTime)));
                    markup.Add(new XElement("f0", string.Format(AtolResources.FnDocumentFiscalSignFormat, fiscalSign)));
                }
                else if (task.CommandCode == "PrintDocumentByNumber")
                {
                    // Asks for a positive number; a cancelled dialog, or any result type other
                    // than NumberInputDialogResult, throws DeviceException.
                    var numberRes = viewManager.ShowInputDialog(AtolResources.EnterDocumentNumber, InputDialogTypes.NumberPosNum) as NumberInputDialogResult;

                    if (numberRes == null)
                    {
                        throw new DeviceException(AtolResources.OperationCanceledByUser);
                    }

                    driver.setParam(IFptr.LIBFPTR_PARAM_REPORT_TYPE, IFptr.LIBFPTR_RT_FN_DOC_BY_NUMBER);
                    driver.setParam(IFptr.LIBFPTR_PARAM_DOCUMENT_NUMBER, numberRes.Number);
                    // Copies are printed without a header, both here and for the last-document
                    // copy.
                    driver.setParam(IFptr.LIBFPTR_PARAM_PRINT_HEADER, 0);

                    ExecuteWithCheckDocumentClose(() => driver.report());
                }
                else if (task.CommandCode == "PrintLastDocumentCopy")
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_REPORT_TYPE, IFptr.LIBFPTR_RT_LAST_DOCUMENT);
                    driver.setParam(IFptr.LIBFPTR_PARAM_PRINT_HEADER, 0);

                    ExecuteWithCheckDocumentClose(() => driver.report());
                }
                else
                {
                    throw new DeviceException(AtolResources.ErrorUnknownDirectIoCommandFormat, task.CommandCode);
                }

                markup.Add(new XElement("f0", string.Format(AtolResources.DirectIoResultFormat, driver.errorCode(), driver.errorDescription())));

                return new DirectIoResult { Document = document };
            });
        }

        /// <summary>
        /// Validates one sale's marking code without opening a receipt and returns the local and
        /// online results plus the parsed fields that the driver reports as available.
        /// </summary>
        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task, IUser cashier)
        {
            LogInfo("CheckFfd12Marking");

            if (!isOfd120OrHigher)
            {
                LogError($"CheckFfd12Marking is not supported. Required Ffd version: 1.2, current version: {ofdProtocolVersion}");
                throw new DeviceException(AtolResources.ErrorFfd12VersionRequired);
            }

            var result = new CheckFfd12MarkingResult();
            var sale = task.ChequeSale;

            // Requires FFD 1.2 and a non-empty marking code; both checks run before the device is
            // connected.
            if (sale.Ffd12 == null || string.IsNullOrEmpty(sale.Ffd12.MarkingCode))
            {
                LogError("No marking code found");
                throw new DeviceException(AtolResources.ErrorNoMarkingCode);
            }

            return ExecuteWithConnect(() =>
            {
                DoBarcodeValidation(sale, new Ffd12ChequeSaleDataEx(sale));

                result.LocalValidateResult = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_MARKING_CODE_LOCAL_VALIDATION_RESULT);
                result.IsOnlineValidationError = driver.getParamInt(IFptr.LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_ERROR) != 0;

                // Either the error description or the online result is filled, never both.
                if (result.IsOnlineValidationError)
                {
                    result.OnlineValidationErrorDescription = driver.getParamString(IFptr.LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_ERROR_DESCRIPTION);
                }
                else 
                {
                    result.OnlineValidateResult = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT);
                }

                // The mask is a semicolon-separated list of requisite numbers that have parsed
                // values. For example "2100;2105" fills MarkingCodeType and MarkingParseResult and
                // leaves the other two fields untouched.
                var mask = driver.getParamString(IFptr.LIBFPTR_PARAM_MARKING_PARSED_CODE_AVAILABILITY_MASK).Split(new []{';'});

                if (mask.Contains(2105.ToString(CultureInfo.InvariantCulture)))
                {
                    result.MarkingParseResult = (int)driver.getParamInt(2105);
                }

                if (mask.Contains(2005.ToString(CultureInfo.InvariantCulture)))
                {
                    result.ItemProcessCode = (int)driver.getParamInt(2005);
                }

                if (mask.Contains(2109.ToString(CultureInfo.InvariantCulture)))
                {
                    result.ItemStatusCode = (int)driver.getParamInt(2109);
                }

                if (mask.Contains(2100.ToString(CultureInfo.InvariantCulture)))
                {
                    result.MarkingCodeType = (int)driver.getParamInt(2100);
                }

                if (result.IsOnlineValidationError)
                {
                    LogInfo($"CheckFfd12Marking completed with localValidateResult: {result.LocalValidateResult}, onlineValidateErrorDescription={result.OnlineValidationErrorDescription}");
                }
                else
                {
                    LogInfo($"CheckFfd12Marking completed with localValidateResult: {result.LocalValidateResult}, onlineValidateResult={result.OnlineValidateResult}");
                }
                return result;
            });
        }

        /// <summary>
        /// Prints an FFD 1.0 correction receipt directly through driver parameters: basis TLV,
        /// receipt type, reason, optional taxation system, then open, total, taxes, payments and
        /// close.
        /// </summary>
        public void DoFfd10Correction(Ffd10CorrectionTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo("DoFfd10Correction");
            ExecuteWithConnect(() =>
            {
                ResetDeviceState();

                // The date string must match DateTimeFormat exactly; a mismatch throws before any
                // receipt is opened.
                var documentDate = DateTime.ParseExact(task.DocumentDateTime, DateTimeFormat, null);
                driver.setParam(RegCorrectionDocumentDateTime, documentDate);
                driver.setParam(RegCorrectionDocumentNumber, task.DocumentNumber);
                driver.utilFormTlv();
                var tlvData = driver.getParamByteArray(IFptr.LIBFPTR_PARAM_TAG_VALUE);
                driver.setParam(RegCorrectionDocumentTlv, tlvData);

                int receiptType = GetReceiptType(task.DocumentType, isCorrectionTask: true);
                driver.setParam(IFptr.LIBFPTR_PARAM_RECEIPT_TYPE, receiptType);
                driver.setParam(RegCorrectionReason, (uint)task.CorrectionReason);
                if (task.TaxationSystem != null)
                {
                    driver.setParam(RegTaxationSystem, GetTaxationSystem(task.TaxationSystem.Value));
                }

                ExecuteWithHandling(() => driver.openReceipt(), resetOnError: true);

                // The receipt total is the sum of all five payment parts, each of which is later
                // sent as its own payment.
                var sum = task.CashSum + task.NonCashSum + task.CreditSum + task.PrepaymentSum + task.ConsiderationSum;
                driver.setParam(IFptr.LIBFPTR_PARAM_SUM, (double)sum);

                LogInfo($"receiptTotal(sum={sum})");
                ExecuteWithHandling(() => driver.receiptTotal(), resetOnError: true);

                foreach (var vatData in task.VatSum)
                {
                    int taxId = GetTaxIdOrThrow(vatData.TaxId, vatData.TaxPercent, vatData.IsTaxable, vatData.IsCalculated, out _);
                    // For a 0 % rate the taxable sum is sent as the tax amount; otherwise the tax
                    // amount is sent. For example 0 % with taxable 500 sends 500, and a rate with
                    // tax amount 16.67 sends 16.67. Zero amounts are skipped.
                    decimal taxAmount = vatData.TaxPercent == 0.0m ? vatData.TaxableSum : vatData.TaxAmount;
                    if (taxAmount != decimal.Zero)
                    {
                        driver.setParam(IFptr.LIBFPTR_PARAM_TAX_SUM, (double)taxAmount);
                        driver.setParam(IFptr.LIBFPTR_PARAM_TAX_TYPE, taxId);
                        LogInfo($"receiptTax(sum={vatData.TaxableSum}, taxId={taxId}");
                        ExecuteWithHandling(() => driver.receiptTax(), resetOnError: true);
                    }
                }

                // Payments go in a fixed order: noncash, prepaid, credit, other and cash last;
                // parts that are zero or negative are skipped.
                if (task.NonCashSum > 0.0m)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, IFptr.LIBFPTR_PT_ELECTRONICALLY);

                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_SUM, (double)task.NonCashSum);

                    LogInfo($"payment(type=card, paymentId={IFptr.LIBFPTR_PT_ELECTRONICALLY}, sum={task.NonCashSum})");
                    ExecuteWithHandling(() => driver.payment(), resetOnError: true);
                }

                if (task.PrepaymentSum > decimal.Zero)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, IFptr.LIBFPTR_PT_PREPAID);

                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_SUM, (double)task.PrepaymentSum);

                    LogInfo($"payment(type=prepayment, paymentId={IFptr.LIBFPTR_PT_PREPAID}, sum={task.PrepaymentSum})");
                    ExecuteWithHandling(() => driver.payment(), resetOnError: true);
                }

                if (task.CreditSum > decimal.Zero)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, IFptr.LIBFPTR_PT_CREDIT);

                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_SUM, (double)task.CreditSum);

                    LogInfo($"payment(type=creditSum, paymentId={IFptr.LIBFPTR_PT_CREDIT}, sum={task.CreditSum})");
                    ExecuteWithHandling(() => driver.payment(), resetOnError: true);
                }

                if (task.ConsiderationSum > decimal.Zero)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, IFptr.LIBFPTR_PT_OTHER);

                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_SUM, (double)task.ConsiderationSum);

                    LogInfo($"payment(type=other, paymentId={IFptr.LIBFPTR_PT_OTHER}, sum={task.ConsiderationSum})");
                    ExecuteWithHandling(() => driver.payment(), resetOnError: true);
                }

                if (task.CashSum > decimal.Zero)
                {
                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_TYPE, IFptr.LIBFPTR_PT_CASH);

                    driver.setParam(IFptr.LIBFPTR_PARAM_PAYMENT_SUM, (double)task.CashSum);

                    LogInfo($"payment(type=cash, paymentId={IFptr.LIBFPTR_PT_CASH}, sum={task.CashSum})");
                    ExecuteWithHandling(() => driver.payment(), resetOnError: true);
                }

                LogInfo("closeReceipt()");
                // Closing goes through ExecuteWithCheckDocumentClose, so a failed close cancels
                // only a receipt that is confirmed to be still open.
                ExecuteWithCheckDocumentClose(() => driver.closeReceipt());
                LogInfo("Correction OK");
            });
        }

        /// <summary>
        /// Runs PrintCheque with the given cashier and the following data query under one
        /// connection, so the port is opened at most once for both.
        /// </summary>
        public CashRegisterResult DoFfd11Correction(Ffd11CorrectionTask task, IUser cashier, IViewManager viewManager)
        {
            return ExecuteWithConnect(() =>
            {
                PrintCheque(task, cashier, viewManager);
                return GetCashRegisterData();
            });
        }
        #endregion


        #region Unsupported ICashRegister members

        /// <summary>
        /// Always throws, because bill printing is not offered for this register.
        /// </summary>
        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            LogError("DoBillCheque not supported");
            throw new DeviceException(AtolResources.Info_BillNotSupported);
        }

        /// <summary>
        /// Both customer-display calls only write a log line and return.
        /// </summary>
        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            LogInfo("CustomerDisplayIdle not supported");
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            LogInfo("CustomerDisplayText not supported");
        }

        #endregion


        /// <summary>
        /// Widths reflect the last ReadCommonSettings, or the constructor defaults before any
        /// successful Start.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            return new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintLogo = true,
                CanPrintQRCode = true,
                CanUseFontSizes = true,
                Font0Width = f0Width,
                Font1Width = f1Width,
                Font2Width = f2Width,
                IsCancellationSupported = false,
                ZeroCashOnClose = true
            };
        }

        /// <summary>
        /// Prints the task's markup as nonfiscal documents and then returns fresh register data.
        /// </summary>
        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager)
        {
            return ExecuteWithConnect(() =>
            {
                PrintNonfiscalReceipt(task.Document.Markup);
                return GetCashRegisterData();
            });
        }

        #region IHasSettings members
        public DeviceInfo GetDeviceInfo()
        {
            var comment = String.Empty;

            // Starting and Stopping fall through the switch, so those states report an empty
            // comment.
            switch (state)
            {
                case State.Stopped:
                    comment = !string.IsNullOrWhiteSpace(statusMessage) ? statusMessage : AtolResources.Info_DeviceStoppedState;
                    break;
                case State.Started:
                    comment = !string.IsNullOrWhiteSpace(statusMessage) ? statusMessage : AtolResources.Info_DeviceStartedState;
                    break;
            }

            return new DeviceInfo { State = state, Comment = comment, Settings = Settings.CashRegisterSettings };
        }
        #endregion
        public QueryInfoResult GetQueryInfo()
        {
            LogInfo("Get Query Info");
            return new QueryInfoResult
            {
                SupportedCommands = supportedCommands,
                CapQueryElectronicJournalByLastSession = false
            };
        }

        #region IDevice members
        /// <summary>
        /// Loads the driver, applies the connection and OFD channel settings, then reads versions,
        /// widths and payment types over the connection. Any failure after loading stops the device
        /// and throws DeviceException.
        /// </summary>
        public void Start()
        {
            LogInfo("Start");
            SetState(State.Starting);

            try
            {
                driver = new Fptr();
                driverVersion = driver.version();
                LogInfo($"Driver version {driverVersion} loaded");
            }
            catch (FileNotFoundException e)
            {
                LogError("Failed to load driver with error: " + e.Message);
                var message = string.Format(AtolResources.Error_DriverNotLoadedFormat, e.Message);
                SetState(State.Stopped, message);
                throw new DeviceException(message);
            }

            // The protocol flags are derived before connecting, because ReadPaymentTypes and later
            // receipts depend on them.
            isOfd105OrHigher = (ofdProtocolVersion == "1.05" || ofdProtocolVersion == "1.1" || ofdProtocolVersion == "1.2");
            isOfd120OrHigher = (ofdProtocolVersion == "1.2");

            if (!IsAtLeastVersion(driverVersion, ConfigurableFontsDriverMinVersion))
            {
                LogWarn($"Driver version {driverVersion} is less then {ConfigurableFontsDriverMinVersion}, please update the driver.");
            }

            isDriverTag1011Supported = IsAtLeastVersion(driverVersion, Tag1011DriverMinVersion);
            isDriverTag1125Supported = IsAtLeastVersion(driverVersion, Tag1125DriverMinVersion);
            isDriverVat22Supported = IsAtLeastVersion(driverVersion, Vat22DriverMinVersion);

            // Every Start gives the cash-in-drawer query another chance.
            isCashSumSupported = true;

            // Compared in upper case, so "usb" and "USB" match; an unrecognized type sets no port
            // settings.
            var connectionType = Settings.ConnectionType.Values.First(value => value.IsDefault).Name.ToUpperInvariant();

            try
            {
                driver.setSingleSetting(IFptr.LIBFPTR_SETTING_MODEL, IFptr.LIBFPTR_MODEL_ATOL_AUTO.ToString());
                var connectionString = string.Empty;

                switch (connectionType)
                {
                    case "COM":
                        var portNumber = Settings.ComPortNumber.Value ?? 0;
                        var baudRate = GetBaudRateOrDefault();
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_PORT, IFptr.LIBFPTR_PORT_COM.ToString(CultureInfo.InvariantCulture));
                        // The port number becomes a device file name; for example 3 gives "COM3",
                        // and a missing number gives "COM0".
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_COM_FILE, $"COM{portNumber}");
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_BAUDRATE, baudRate.ToString(CultureInfo.InvariantCulture));

                        connectionString = $", COM{portNumber}, baudRate {baudRate}";
                        break;

                    case "USB":
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_PORT, IFptr.LIBFPTR_PORT_USB.ToString(CultureInfo.InvariantCulture));

                        break;

                    case "TCPIP":
                        var ipAddress = Settings.IpAddress.Value;
                        var ipPort = Settings.IpPort.Value ?? 0;

                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_PORT, IFptr.LIBFPTR_PORT_TCPIP.ToString(CultureInfo.InvariantCulture));
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_IPADDRESS, ipAddress);
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_IPPORT, ipPort.ToString(CultureInfo.InvariantCulture));

                        connectionString = $", address: {ipAddress}, port: {ipPort}";
                        break;

                    case "BLUETOOTH":
                        var macAddress = Settings.MacAddress.Value;
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_PORT, IFptr.LIBFPTR_PORT_BLUETOOTH.ToString(CultureInfo.InvariantCulture));
                        driver.setSingleSetting(IFptr.LIBFPTR_SETTING_MACADDRESS, macAddress);

                        connectionString = $", mac: {macAddress}";
                        break;
                }

                // Parsed case-insensitively; an unrecognized name falls back to Default, which
                // leaves the device's OFD channel unchanged.
                if (!Enum.TryParse(Settings.OfdConnection.Values.First(value => value.IsDefault).Name, true, out AtolSettings.OfdConnectionType ofdConnectionType))
                {
                    ofdConnectionType = AtolSettings.OfdConnectionType.Default;
                }

                // The driver handles OFD exchange itself only for the EoT channel; every other
                // choice sets no driver channel.
                driver.setSingleSetting(IFptr.LIBFPTR_SETTING_OFD_CHANNEL, ofdConnectionType == AtolSettings.OfdConnectionType.EoT
                    ? IFptr.LIBFPTR_OFD_CHANNEL_PROTO.ToString(CultureInfo.InvariantCulture)
                    : IFptr.LIBFPTR_OFD_CHANNEL_NONE.ToString(CultureInfo.InvariantCulture));

                // The single settings take effect only after applySingleSettings, so this call
                // must precede the first connection below.
                driver.applySingleSettings();

                LogInfo($"Connecting to cash register, connectionType: {connectionType}{connectionString}");

                ExecuteWithConnect(() =>
                {
                    if (ofdConnectionType != AtolSettings.OfdConnectionType.Default)
                    {
                        // Writes the channel choice into the device's own settings and commits it;
                        // the results of these calls are not checked.
                        driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_ID, ParamOfdChannel);

                        if (ofdConnectionType == AtolSettings.OfdConnectionType.EoU)
                        {
                            driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_VALUE, OfdChannelUsb);
                        }

                        if (ofdConnectionType == AtolSettings.OfdConnectionType.Ethernet)
                        {
                            driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_VALUE, OfdChannelEthernet);
                        }

                        if (ofdConnectionType == AtolSettings.OfdConnectionType.Wifi)
                        {
                            driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_VALUE, OfdChannelWifi);
                        }

                        if (ofdConnectionType == AtolSettings.OfdConnectionType.Gsm)
                        {
                            driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_VALUE, OfdChannelGsm);
                        }

                        if (ofdConnectionType == AtolSettings.OfdConnectionType.EoT)
                        {
                            driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_VALUE, OfdChannelEot);
                        }

                        driver.writeDeviceSetting();
                        driver.commitSettings();
                    }

                    driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_UNIT_VERSION);
                    driver.setParam(IFptr.LIBFPTR_PARAM_UNIT_TYPE, IFptr.LIBFPTR_UT_CONFIGURATION);
                    ExecuteWithHandling(() => driver.queryData(), resetOnError: true);

                    firmwareVersion = driver.getParamString(IFptr.LIBFPTR_PARAM_UNIT_VERSION);
                    // For example, a version string starting with "3." sets isPlatform3. The split
                    // runs before the firmware support flags below are computed.
                    string majorVersion = firmwareVersion.Split('.').FirstOrDefault();
                    isPlatform3 = majorVersion == OldPlatformVersion;

                    driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_STATUS);
                    ExecuteWithHandling(() => driver.queryData(), resetOnError: true);

                    LogInfo("DeviceInfo\n" +
                        $"Serial number: {driver.getParamString(IFptr.LIBFPTR_PARAM_SERIAL_NUMBER)}, " +
                        $"Model name: {driver.getParamString(IFptr.LIBFPTR_PARAM_MODEL_NAME)}, " +
                        $"Firmware version: {firmwareVersion}, " +
                        $"MajorVersion={majorVersion}, " +
                        $"IsOldPlatform: {isPlatform3}, " +
                        $"Width in points: {driver.getParamInt(IFptr.LIBFPTR_PARAM_RECEIPT_LINE_LENGTH_PIX)}");

                    // These checks need firmwareVersion from the configuration query above.
                    isFirmwareTag1011Supported = IsAtLeastVersion(firmwareVersion, Tag1011FirmwareMinVersion);
                    isFirmwareTag1125Supported = IsAtLeastVersion(firmwareVersion, Tag1125FirmwareMinVersion);
                    isFirmwareVat22Supported = IsAtLeastVersion(firmwareVersion, Vat22FirmwareMinVersion);

                    driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_UNIT_VERSION);
                    driver.setParam(IFptr.LIBFPTR_PARAM_UNIT_TYPE, IFptr.LIBFPTR_UT_FIRMWARE);
                    // Called directly rather than through ExecuteWithHandling, so a failure here
                    // does not stop Start.
                    driver.queryData();

                    // ReadCommonSettings needs isPlatform3 and the font settings, and
                    // ReadPaymentTypes needs isOfd105OrHigher; both are set by now.
                    ReadCommonSettings();
                    ReadPaymentTypes();

                    return true;
                });
            }
            catch (Exception e)
            {
                LogError("Failed to start with error " + e.Message);
                Stop();
                throw new DeviceException(e.Message);
            }

            SetState(State.Started);
            LogInfo("Start - Ok");
        }

        /// <summary>
        /// Asks the device for the line length of one font and halves it for double width, rounding
        /// down; for example 48 gives 24 and 33 gives 16.
        /// </summary>
        private int GetWidthInCharsPlatform5(int fontNumber, bool isDoubleWidth)
        {
            driver.setParam(IFptr.LIBFPTR_PARAM_DATA_TYPE, IFptr.LIBFPTR_DT_FONT_INFO);
            driver.setParam(IFptr.LIBFPTR_PARAM_FONT, fontNumber);
            ExecuteWithHandling(() => driver.queryData());

            var width = (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_RECEIPT_LINE_LENGTH);

            return isDoubleWidth ? width / 2 : width;
        }

        private void ReadCommonSettings()
        {
            // On the old platform the widths come from settings. f1 and f2 are half of f0 when
            // double-width; for example f0 of 48 gives 24.
            if (isPlatform3)
            {
                f0Width = Settings.Font0Width != null ? (int)(Settings.Font0Width.Value ?? DefaultFont0Width) : DefaultFont0Width;
                f1Width = f1IsDoubleWidth ? f0Width / 2 : f0Width;
                f2Width = f2IsDoubleWidth ? f0Width / 2 : f0Width;
            }
            else
            {
                f0Width = GetWidthInCharsPlatform5(f0FontNumber, f0IsDoubleWidth);
                f1Width = GetWidthInCharsPlatform5(f1FontNumber, f1IsDoubleWidth);
                f2Width = GetWidthInCharsPlatform5(f2FontNumber, f2IsDoubleWidth);
            }

            LogInfo($"ReadCommonSettings completed with: f0Width={f0Width}, f1Width={f1Width}, f2Width={f2Width}");
        }

        /// <summary>
        /// Rebuilds the payment type list from the device: id 0 is always cash, and ids 1 to 9 use
        /// names from device settings 240 to 248 and types from settings 249 to 257.
        /// </summary>
        private void ReadPaymentTypes()
        {
            // Fallback names for a failed read; the protocol version decides whether ids 1 to 4
            // get specific names or numbered noncash names.
            var defaultNames = isOfd105OrHigher
                ? new[]
                {
                    AtolResources.CardPaymentName,
                    AtolResources.PrepaymentName,
                    AtolResources.CreditPaymentName,
                    AtolResources.ConsiderationPaymentName,
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 6),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 7),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 8),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 9),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 10)
                }
                : new[]
                {
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 2),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 3),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 4),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 5),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 6),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 7),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 8),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 9),
                    string.Format(AtolResources.NoncashPaymentTypeFormat, 10)
                };

            var paymentTypes = Settings.CashRegisterSettings.FiscalRegisterPaymentTypes;
            paymentTypes.Clear();
            paymentTypes.Add(new FiscalRegisterPaymentType
            {
                Id = 0.ToString(CultureInfo.InvariantCulture),
                Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", 0, AtolResources.CashPaymentName)
            });

            for (var index = 0; index < 9; index++)
            {
                var paymentTypeId = index + 1;
                LogInfo($"Reading paymentType id={paymentTypeId}...");

                // For example, index 0 (payment id 1) reads settings 240 and 249. A failed read is
                // logged but does not abort Start.
                driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_ID, 240 + index);
                var isNameRead = ExecuteWithHandling(() => driver.readDeviceSetting(), throwOnError: false);
                var name = isNameRead ? driver.getParamString(IFptr.LIBFPTR_PARAM_SETTING_VALUE) : defaultNames[index];

                driver.setParam(IFptr.LIBFPTR_PARAM_SETTING_ID, 249 + index);
                var isTypeRead = ExecuteWithHandling(() => driver.readDeviceSetting(), throwOnError: false);
                // The type is only logged and falls back to 1 when unreadable; it does not affect
                // the list.
                var type = isTypeRead ? (int)driver.getParamInt(IFptr.LIBFPTR_PARAM_SETTING_VALUE) : 1;

                // Entries appear in the list as "id - name"; for example "1 - " followed by the
                // name read for id 1.
                paymentTypes.Add(new FiscalRegisterPaymentType
                {
                    Id = paymentTypeId.ToString(CultureInfo.InvariantCulture),
                    Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}", paymentTypeId, name)
                });

                var defaultSuffix = isNameRead & isTypeRead ? "" : " (default)";
                LogInfo($"PaymentType id={paymentTypeId}, name={name}, type={type}{defaultSuffix}");
            }

            Settings.CashRegisterSettings.FiscalRegisterPaymentTypes = paymentTypes;
        }

        /// <summary>
        /// Closes and releases the driver when one exists and always ends in Stopped with an empty
        /// message. A second call only updates the state.
        /// </summary>
        public void Stop()
        {
            LogInfo("Stop");
            SetState(State.Stopping);

            driver?.close();
            driver?.destroy();
            driver = null;

            SetState(State.Stopped);
            LogInfo("Stop OK");
        }

        /// <summary>
        /// The message is cleared unless one is given, so an old error text does not survive a
        /// later state change.
        /// </summary>
        private void SetState(State newState, string message = "")
        {
            state = newState;
            statusMessage = message;
        }

        /// <summary>
        /// Replaces the settings while the device is stopped, then restarts it when autorun is set
        /// or the device was connected before.
        /// </summary>
        public void Setup(DeviceSettings newSettings)
        {
            if (newSettings == null)
            {
                throw new ArgumentNullException(nameof(newSettings));
            }

            LogInfo("Setup");
            // The connection state is read before Stop destroys the driver, so a connected device
            // is restarted even without autorun.
            var autorun = newSettings.Autorun || (driver?.isOpened() ?? false);
            Stop();

            // The cast throws InvalidCastException for any other settings type, which happens
            // after Stop has already run.
            var cashRegisterSettings = (CashRegisterSettings)newSettings;
            Settings = new AtolSettings(cashRegisterSettings);
            UpdatePrintParams();

            if (autorun)
            {
                // Errors from Start propagate to the caller, and the device is left stopped.
                Start();
            }

            LogInfo("Setup OK");
        }

        public void RemoveDevice()
        {
            LogInfo("Remove Device");
            Stop();
            LogInfo("Remove Device - Ok");
        }

        /// <summary>
        /// Prints the cheque without a cashier argument under one connection, then returns fresh
        /// register data.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService)
        {
            return ExecuteWithConnect(() =>
            {
                PrintCheque(chequeTask, null, viewManager);
                return GetCashRegisterData();
            });
        }
        #endregion

        #region Tags
        private static string UnescapeXml(string text)
        {
            // Replaces the five basic XML entities; for example "a &lt; b &amp; c" becomes "a < b
            // & c".
            return text.Replace("&amp;", "&").Replace("&apos;", "'").Replace("&quot;", "\"").Replace("&gt;", ">").Replace("&lt;", "<");
        }

        /// <summary>
        /// Splits "text###key:value|||key:value" into the text before "###" and a dictionary of
        /// integer keys to values. Without "###" the text is returned unchanged with no tags.
        /// </summary>
        private static (string updatedText, Dictionary<int, string> parsedTags) DeserializeTags(string text)
        {
            var parsedTags = new Dictionary<int, string>();
            if (String.IsNullOrEmpty(text))
            {
                return (text, parsedTags);
            }

            const string tagSeparator = "###";

            var endTagIndex = text.IndexOf(tagSeparator, StringComparison.CurrentCulture);

            if (endTagIndex == -1)
            {
                // No tags in name

                return (text, parsedTags);
            }

            // Everything before the first "###" is the result text; everything after it, minus the
            // separator, is the tag list.
            var updatedText = text.Substring(0, endTagIndex);
            text = text.Remove(0, endTagIndex);
            text = text.Remove(0, tagSeparator.Length);

            // The split happens before unescaping, so "|||" always separates tags and cannot be
            // escaped.
            foreach (var tag in text.Split(new[] { "|||" }, StringSplitOptions.None))
            {
                var keyString = string.Empty;
                var tagValue = string.Empty;
                var isPrevSymbolSlash = false;
                var isValue = false;

                foreach (var symbol in tag)
                {
                    // A backslash makes the next character literal, so "\:" puts a colon into the
                    // key or value; a trailing lone backslash is dropped.
                    if (!isPrevSymbolSlash && symbol == '\\')
                    {
                        isPrevSymbolSlash = true;
                        continue;
                    }
                    // The first unescaped colon starts the value; any later unescaped colon is
                    // skipped, so "1262:a:b" stores "ab".
                    if (!isPrevSymbolSlash && symbol == ':')
                    {
                        isValue = true;
                        continue;
                    }
                    if (isPrevSymbolSlash)
                    {
                        isPrevSymbolSlash = false;
                    }

                    if (isValue)
                    {
                        tagValue += symbol;
                    }
                    else 
                    {
                        keyString += symbol;
                    }
                }

                // Entries with an empty key, an empty value or a non-integer key are dropped; a
                // repeated key keeps the last value. For example "2108:0|||x:1" keeps only 2108.
                if (!string.IsNullOrEmpty(keyString) && !String.IsNullOrEmpty(tagValue) && Int32.TryParse(keyString, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var key))
                {
                    parsedTags[key] = tagValue;
                }
            }

            return (updatedText, parsedTags);
        }

        /// <summary>
        /// Passes each buffered tag to the setParam overload matching its value's runtime type,
        /// then clears the buffer so the same list can be refilled for the next step.
        /// </summary>
        private void WriteTagsFromBuffer(List<FiscalTag> buffer)
        {
            foreach (var tag in buffer)
            {
                switch (tag.Value)
                {
                     case int intValue:
                        driver.setParam(tag.Code, intValue);
                        break;
                    case double doubleValue:
                        driver.setParam(tag.Code, doubleValue);
                        break;
                    case bool boolValue:
                        driver.setParam(tag.Code, boolValue);
                        break;
                    case byte[] bytesValue:
                        driver.setParam(tag.Code, bytesValue);
                        break;
                    case string stringValue:
                        driver.setParam(tag.Code, stringValue);
                        break;
                    case DateTime dateTimeValue:
                        driver.setParam(tag.Code, dateTimeValue);
                        break;
                }
            }

            buffer.Clear();
        }
        #endregion
    }
}
