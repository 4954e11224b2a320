// Stand-in for the ATOL driver (Atol.Drivers10.Fptr.Fptr): it talks to the in-memory FiscalRegister
// instead of a device. setParam values wait for the next command, which consumes them; getParam* reads
// what the last command answered; errorCode/errorDescription tell the last command's error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Atol.Drivers10.Fptr
{
    public class Fptr : IFptr
    {
        private const int ErrorFailed = -1;

        private readonly Dictionary<string, string> pendingSettings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private Dictionary<int, object> pending = new Dictionary<int, object>();
        private Dictionary<int, object> input = new Dictionary<int, object>();
        private Dictionary<int, object> answer = new Dictionary<int, object>();
        private bool opened;
        private int lastErrorCode;
        private string lastErrorDescription = string.Empty;

        private static FiscalRegister Register => FiscalRegister.Instance;

        public override string version() => Register.DriverVersion;

        public override void setSingleSetting(string key, string value) => pendingSettings[key] = value;

        public override int applySingleSettings()
        {
            foreach (var setting in pendingSettings)
            {
                settings[setting.Key] = setting.Value;
            }
            pendingSettings.Clear();
            return Ok();
        }

        /// <summary>
        /// The real driver connects to the device over the chosen port and fails when it cannot
        /// reach it. This stub reaches nothing: it fails only when the TCP/IP or Bluetooth port
        /// lacks an address, and it opens for any other port, or for none.
        /// </summary>
        public override int open()
        {
            Begin();
            settings.TryGetValue(LIBFPTR_SETTING_PORT, out var port);
            var addressSetting = port == LIBFPTR_PORT_TCPIP.ToString(CultureInfo.InvariantCulture) ? LIBFPTR_SETTING_IPADDRESS
                : port == LIBFPTR_PORT_BLUETOOTH.ToString(CultureInfo.InvariantCulture) ? LIBFPTR_SETTING_MACADDRESS
                : null;
            if (addressSetting != null && (!settings.TryGetValue(addressSetting, out var address) || string.IsNullOrWhiteSpace(address)))
            {
                return Fail(2, "No connection: the port's address is empty");
            }
            opened = true;
            return Ok();
        }

        public override int close()
        {
            opened = false;
            return Ok();
        }

        /// <summary>
        /// Here destroy only clears the open flag; in the real driver it frees the driver instance.
        /// </summary>
        public override void destroy()
        {
            opened = false;
        }

        public override bool isOpened() => opened;

        public override int errorCode() => lastErrorCode;

        public override string errorDescription() => lastErrorDescription;

        public override void setParam(int paramId, int value) => pending[paramId] = value;
        public override void setParam(int paramId, double value) => pending[paramId] = value;
        public override void setParam(int paramId, bool value) => pending[paramId] = value;
        public override void setParam(int paramId, string value) => pending[paramId] = value;
        public override void setParam(int paramId, byte[] value) => pending[paramId] = value;
        public override void setParam(int paramId, DateTime value) => pending[paramId] = value;

        public override uint getParamInt(int paramId) => answer.TryGetValue(paramId, out var value) ? Convert.ToUInt32(value, CultureInfo.InvariantCulture) : 0;
        public override double getParamDouble(int paramId) => answer.TryGetValue(paramId, out var value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        public override bool getParamBool(int paramId) => answer.TryGetValue(paramId, out var value) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        public override string getParamString(int paramId) => answer.TryGetValue(paramId, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        public override DateTime getParamDateTime(int paramId) => answer.TryGetValue(paramId, out var value) ? (DateTime)value : default(DateTime);
        public override byte[] getParamByteArray(int paramId) => answer.TryGetValue(paramId, out var value) ? (byte[])value : new byte[0];

        public override int queryData()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            var dataType = InInt(LIBFPTR_PARAM_DATA_TYPE);
            switch (dataType)
            {
                case LIBFPTR_DT_STATUS:
                case LIBFPTR_DT_SHORT_STATUS:
                    answer[LIBFPTR_PARAM_SERIAL_NUMBER] = Register.SerialNumber;
                    answer[LIBFPTR_PARAM_MODEL_NAME] = Register.ModelName;
                    // A fixed width, not read from a device: 48 characters of font 0 times 12
                    // gives 576.
                    answer[LIBFPTR_PARAM_RECEIPT_LINE_LENGTH_PIX] = Register.FontLineLengths[0] * 12;
                    answer[LIBFPTR_PARAM_SHIFT_STATE] = Register.ActualShiftState;
                    answer[LIBFPTR_PARAM_SHIFT_NUMBER] = Register.ShiftNumber;
                    answer[LIBFPTR_PARAM_CASHDRAWER_OPENED] = Register.IsDrawerOpened;
                    answer[LIBFPTR_PARAM_DATE_TIME] = Register.Now;
                    return Ok();
                case LIBFPTR_DT_UNIT_VERSION:
                    answer[LIBFPTR_PARAM_UNIT_VERSION] = InInt(LIBFPTR_PARAM_UNIT_TYPE) == LIBFPTR_UT_CONFIGURATION
                        ? Register.FirmwareVersion
                        : Register.FirmwareVersion + ".0";
                    return Ok();
                case LIBFPTR_DT_FONT_INFO:
                    // Only fonts 0, 1 and 2 are known here; any other number fails.
                    if (!Register.FontLineLengths.TryGetValue(InInt(LIBFPTR_PARAM_FONT), out var lineLength))
                    {
                        return Fail(ErrorFailed, "Unknown font");
                    }
                    answer[LIBFPTR_PARAM_RECEIPT_LINE_LENGTH] = lineLength;
                    return Ok();
                case LIBFPTR_DT_PAYMENT_SUM:
                    answer[LIBFPTR_PARAM_SUM] = (double)Register.GetShiftSum(InInt(LIBFPTR_PARAM_RECEIPT_TYPE), InInt(LIBFPTR_PARAM_PAYMENT_TYPE));
                    return Ok();
                case LIBFPTR_DT_CASH_SUM:
                    if (!Register.IsCashSumSupported)
                    {
                        return Fail(184, "Not supported in this mode");
                    }
                    answer[LIBFPTR_PARAM_SUM] = (double)Register.CashInDrawer;
                    return Ok();
                case LIBFPTR_DT_SERIAL_NUMBER:
                    answer[LIBFPTR_PARAM_SERIAL_NUMBER] = Register.SerialNumber;
                    return Ok();
                case LIBFPTR_DT_SHIFT_STATE:
                    answer[LIBFPTR_PARAM_SHIFT_STATE] = Register.ActualShiftState;
                    answer[LIBFPTR_PARAM_SHIFT_NUMBER] = Register.ShiftNumber;
                    answer[LIBFPTR_PARAM_DATE_TIME] = Register.ShiftOpenedAt.AddHours(24);
                    return Ok();
                case LIBFPTR_DT_DATE_TIME:
                    answer[LIBFPTR_PARAM_DATE_TIME] = Register.Now;
                    return Ok();
                case LIBFPTR_DT_RECEIPT_STATE:
                    answer[LIBFPTR_PARAM_RECEIPT_NUMBER] = Register.ReceiptNumber;
                    answer[LIBFPTR_PARAM_DOCUMENT_NUMBER] = Register.Documents.Count;
                    return Ok();
                // Data types not listed here fail, though the real driver answers many more.
                default:
                    return Fail(ErrorFailed, "Unknown data type");
            }
        }

        public override int fnQueryData()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            switch (InInt(LIBFPTR_PARAM_FN_DATA_TYPE))
            {
                case LIBFPTR_FNDT_LAST_RECEIPT:
                    return AnswerDocument(Register.LastReceipt);
                case LIBFPTR_FNDT_LAST_DOCUMENT:
                    return AnswerDocument(Register.Documents.LastOrDefault());
                case LIBFPTR_FNDT_FN_INFO:
                    answer[LIBFPTR_PARAM_SERIAL_NUMBER] = Register.FnNumber;
                    return Ok();
                case LIBFPTR_FNDT_OFD_EXCHANGE_STATUS:
                    // No OFD server here: every fiscal document stays unsent, and bit 0 (connected) stays off.
                    var firstUnsent = Register.Documents.First();
                    answer[LIBFPTR_PARAM_OFD_EXCHANGE_STATUS] = 2;
                    answer[LIBFPTR_PARAM_DOCUMENTS_COUNT] = Register.Documents.Count;
                    answer[LIBFPTR_PARAM_DOCUMENT_NUMBER] = firstUnsent.Number;
                    answer[LIBFPTR_PARAM_OFD_MESSAGE_READ] = false;
                    answer[LIBFPTR_PARAM_DATE_TIME] = firstUnsent.DateTime;
                    return Ok();
                case LIBFPTR_FNDT_ERRORS:
                    answer[LIBFPTR_PARAM_OFD_ERROR] = 0;
                    answer[LIBFPTR_PARAM_FN_ERROR] = 0;
                    return Ok();
                case LIBFPTR_FNDT_REG_INFO:
                    answer[1018] = Register.OrganizationTin;
                    answer[1037] = Register.RegistrationNumber;
                    answer[1002] = Register.IsOffline;
                    return Ok();
                default:
                    return Fail(ErrorFailed, "Unknown FN data type");
            }
        }

        private int AnswerDocument(FiscalDocument document)
        {
            if (document == null)
            {
                return Fail(ErrorFailed, "No such document in the FN");
            }
            answer[LIBFPTR_PARAM_DOCUMENT_NUMBER] = document.Number;
            answer[LIBFPTR_PARAM_DATE_TIME] = document.DateTime;
            answer[LIBFPTR_PARAM_FISCAL_SIGN] = document.FiscalSign;
            answer[LIBFPTR_PARAM_SUM] = (double)document.Sum;
            return Ok();
        }

        public override int readDeviceSetting()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            if (!Register.DeviceSettings.TryGetValue(InInt(LIBFPTR_PARAM_SETTING_ID), out var value))
            {
                return Fail(ErrorFailed, "Unknown setting");
            }
            answer[LIBFPTR_PARAM_SETTING_VALUE] = value;
            return Ok();
        }

        public override int writeDeviceSetting()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            // The value changes at once here and commitSettings does nothing, whereas the real
            // driver applies written settings on commitSettings.
            Register.DeviceSettings[InInt(LIBFPTR_PARAM_SETTING_ID)] = input[LIBFPTR_PARAM_SETTING_VALUE];
            return Ok();
        }

        public override int commitSettings() => BeginOnPort() ? Ok() : ErrorFailed;

        public override int writeDateTime()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            var dateTime = (DateTime)input[LIBFPTR_PARAM_DATE_TIME];
            if (dateTime < Register.Documents.Last().DateTime)
            {
                return Fail(36, "The date and time are earlier than the last fiscal document's");
            }
            Register.ClockOffset = dateTime - DateTime.Now;
            return Ok();
        }

        public override int operatorLogin()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            Register.Cashier = InString(1021) + (input.ContainsKey(1203) ? " INN " + InString(1203) : string.Empty);
            return Ok();
        }

        public override int openShift()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            if (Register.ShiftState != LIBFPTR_SS_CLOSED)
            {
                return Fail(ErrorFailed, "The shift is open");
            }
            Register.ShiftNumber++;
            Register.ShiftState = LIBFPTR_SS_OPENED;
            Register.ShiftOpenedAt = Register.Now;
            Register.ReceiptNumber = 0;
            Register.Print(Register.RecordDocument(new List<string> { $"SHIFT {Register.ShiftNumber} OPENED" }, null, 0m).Lines);
            return Ok();
        }

        public override int openReceipt()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            // Only a closed shift is refused. An open shift past 24 hours, which ActualShiftState
            // reports as expired, still takes a receipt here, while the device refuses sales in an
            // expired shift.
            if (Register.ShiftState == LIBFPTR_SS_CLOSED)
            {
                return Fail(ErrorFailed, "The shift is closed");
            }
            if (Register.Receipt != null || Register.IsNonfiscalDocumentOpen)
            {
                return Fail(ErrorFailed, "A document is already open");
            }
            Register.Receipt = new ReceiptDraft
            {
                ReceiptType = InInt(LIBFPTR_PARAM_RECEIPT_TYPE),
                IsElectronically = InBool(LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY),
                Tags = input
            };
            return Ok();
        }

        public override int registration()
        {
            var receipt = BeginInReceipt();
            if (receipt == null)
            {
                return ErrorFailed;
            }
            var taxType = InInt(LIBFPTR_PARAM_TAX_TYPE);
            // Only the range 1..14 is checked, and no VAT sum is computed, unlike the device. The
            // line sum is price times quantity rounded half away from zero to two places, e.g. 2 ×
            // 150 = 300.00.
            if (taxType < 1 || taxType > 14)
            {
                return Fail(ErrorFailed, "Unknown tax type");
            }
            var markingCode = InString(LIBFPTR_PARAM_MARKING_CODE);
            // Remove makes each accepted code good for one registration only.
            if (markingCode.Length != 0 && !Register.AcceptedMarkingCodes.Remove(markingCode))
            {
                return Fail(ErrorFailed, "The marking code was not accepted");
            }
            var price = InDecimal(LIBFPTR_PARAM_PRICE);
            var quantity = InDecimal(LIBFPTR_PARAM_QUANTITY);
            var sum = Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero);
            receipt.ItemsSum += sum;
            receipt.Lines.Add($"{InString(LIBFPTR_PARAM_COMMODITY_NAME)} {Format(quantity)} x {Format(price)} = {Format(sum)} VAT{taxType}");
            receipt.Lines.AddRange(FormatTags(input));
            if (input.ContainsKey(LIBFPTR_PARAM_MEASUREMENT_UNIT))
            {
                receipt.Lines.Add("UNIT " + InInt(LIBFPTR_PARAM_MEASUREMENT_UNIT));
            }
            if (markingCode.Length != 0)
            {
                receipt.Lines.Add($"[M] {markingCode} status {InInt(LIBFPTR_PARAM_MARKING_CODE_STATUS)} result {InInt(LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT)} {InString(LIBFPTR_PARAM_MARKING_FRACTIONAL_QUANTITY)}".TrimEnd());
            }
            return Ok();
        }

        /// <summary>The FFD tags among the parameters, as printed lines.</summary>
        private static IEnumerable<string> FormatTags(Dictionary<int, object> parameters)
        {
            return parameters.Where(param => param.Key < 65536)
                .Select(tag => $"TAG {tag.Key}: {(tag.Value is byte[] bytes ? BitConverter.ToString(bytes) : Convert.ToString(tag.Value, CultureInfo.InvariantCulture))}");
        }

        public override int receiptTotal()
        {
            var receipt = BeginInReceipt();
            if (receipt == null)
            {
                return ErrorFailed;
            }
            receipt.Total = InDecimal(LIBFPTR_PARAM_SUM);
            return Ok();
        }

        public override int receiptTax()
        {
            var receipt = BeginInReceipt();
            if (receipt == null)
            {
                return ErrorFailed;
            }
            receipt.Lines.Add($"VAT{InInt(LIBFPTR_PARAM_TAX_TYPE)} {Format(InDecimal(LIBFPTR_PARAM_TAX_SUM))}");
            return Ok();
        }

        public override int payment()
        {
            var receipt = BeginInReceipt();
            if (receipt == null)
            {
                return ErrorFailed;
            }
            var paymentType = InInt(LIBFPTR_PARAM_PAYMENT_TYPE);
            if (paymentType < LIBFPTR_PT_CASH || paymentType > LIBFPTR_PT_10)
            {
                return Fail(ErrorFailed, "Unknown payment type");
            }
            receipt.Payments.TryGetValue(paymentType, out var paid);
            receipt.Payments[paymentType] = paid + InDecimal(LIBFPTR_PARAM_PAYMENT_SUM);
            return Ok();
        }

        public override int closeReceipt()
        {
            var receipt = BeginInReceipt();
            if (receipt == null)
            {
                return ErrorFailed;
            }
            // Change is taken from cash: a total of 395.50 paid with 500 cash gives change of
            // 104.50, and cash is recorded as 395.50. Non-cash payments above the total are not
            // refused here, unlike the device, so the surplus turns the cash figure negative.
            var total = receipt.Total ?? receipt.ItemsSum;
            var paid = receipt.Payments.Values.Sum();
            if (paid < total)
            {
                return Fail(ErrorFailed, "The payments are short of the receipt's total");
            }
            var change = paid - total;
            receipt.Payments.TryGetValue(LIBFPTR_PT_CASH, out var cash);
            receipt.Payments[LIBFPTR_PT_CASH] = cash - change;

            var isIncome = receipt.ReceiptType == LIBFPTR_RT_SELL || receipt.ReceiptType == LIBFPTR_RT_BUY_RETURN
                || receipt.ReceiptType == LIBFPTR_RT_SELL_CORRECTION || receipt.ReceiptType == LIBFPTR_RT_BUY_RETURN_CORRECTION;
            var lines = new List<string> { "RECEIPT TYPE " + receipt.ReceiptType };
            lines.AddRange(FormatTags(receipt.Tags));
            lines.AddRange(receipt.Lines);
            lines.Add("TOTAL " + Format(total));
            foreach (var payment in receipt.Payments.Where(payment => payment.Value != 0m))
            {
                lines.Add($"PAYMENT {payment.Key} {Format(payment.Value)}");
                Register.ShiftSums[(receipt.ReceiptType, payment.Key)] = Register.GetShiftSum(receipt.ReceiptType, payment.Key) + payment.Value;
            }
            if (change != 0m)
            {
                lines.Add("CHANGE " + Format(change));
            }
            Register.CashInDrawer += isIncome ? cash - change : change - cash;
            Register.ReceiptNumber++;
            var document = Register.RecordDocument(lines, receipt.ReceiptType, total);
            if (!receipt.IsElectronically)
            {
                Register.Print(document.Lines);
            }
            Register.Receipt = null;
            return Ok();
        }

        public override int cancelReceipt()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            Register.Receipt = null;
            return Ok();
        }

        public override int checkDocumentClosed()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            // Only the closed flag is answered; the real driver also reports whether the document
            // was printed, which reads as false here.
            answer[LIBFPTR_PARAM_DOCUMENT_CLOSED] = Register.Receipt == null;
            return Ok();
        }

        public override int cashIncome() => MoveCash(+1);

        public override int cashOutcome() => MoveCash(-1);

        private int MoveCash(int direction)
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            var sum = InDecimal(LIBFPTR_PARAM_SUM);
            if (Register.ShiftState == LIBFPTR_SS_CLOSED)
            {
                return Fail(ErrorFailed, "The shift is closed");
            }
            if (direction < 0 && sum > Register.CashInDrawer)
            {
                return Fail(ErrorFailed, "Not enough cash in the drawer");
            }
            Register.CashInDrawer += direction * sum;
            Register.Print(new[] { (direction > 0 ? "CASH IN " : "CASH OUT ") + Format(sum), "CASH IN DRAWER " + Format(Register.CashInDrawer), "--- cut ---" });
            return Ok();
        }

        public override int report()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            switch (InInt(LIBFPTR_PARAM_REPORT_TYPE))
            {
                case LIBFPTR_RT_X:
                    Register.Print(ShiftReport("X REPORT"));
                    return Ok();
                case LIBFPTR_RT_CLOSE_SHIFT:
                    if (Register.ShiftState == LIBFPTR_SS_CLOSED)
                    {
                        return Fail(ErrorFailed, "The shift is closed");
                    }
                    Register.Print(Register.RecordDocument(ShiftReport($"SHIFT {Register.ShiftNumber} CLOSED"), null, 0m).Lines);
                    Register.ShiftState = LIBFPTR_SS_CLOSED;
                    Register.ShiftSums.Clear();
                    Register.CashInDrawer = 0m;
                    return Ok();
                case LIBFPTR_RT_OFD_EXCHANGE_STATUS:
                    Register.Print(new[] { "OFD EXCHANGE STATUS", "UNSENT DOCUMENTS " + Register.Documents.Count, "FIRST UNSENT " + Register.Documents.First().Number });
                    return Ok();
                case LIBFPTR_RT_FN_DOC_BY_NUMBER:
                    var number = InInt(LIBFPTR_PARAM_DOCUMENT_NUMBER);
                    return Reprint(Register.Documents.FirstOrDefault(document => document.Number == number));
                case LIBFPTR_RT_LAST_DOCUMENT:
                    return Reprint(Register.Documents.LastOrDefault());
                // Only these five report types are known; others fail, though the real driver
                // offers many more.
                default:
                    return Fail(ErrorFailed, "Unknown report type");
            }
        }

        private List<string> ShiftReport(string title)
        {
            var lines = new List<string> { title };
            lines.AddRange(Register.ShiftSums.Select(sum => $"RECEIPT TYPE {sum.Key.ReceiptType} PAYMENT {sum.Key.PaymentType} {Format(sum.Value)}"));
            lines.Add("CASH IN DRAWER " + Format(Register.CashInDrawer));
            return lines;
        }

        private int Reprint(FiscalDocument document)
        {
            if (document == null)
            {
                return Fail(ErrorFailed, "No such document in the FN");
            }
            Register.Print(new[] { "COPY" }.Concat(document.Lines));
            return Ok();
        }

        public override int processJson()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            // Only an open-drawer request is understood, with whitespace ignored; the real
            // driver's JSON interface takes many task types, which all fail here.
            if (Regex.Replace(InString(LIBFPTR_PARAM_JSON_DATA), @"\s", string.Empty) != "{\"type\":\"openCashDrawer\"}")
            {
                return Fail(ErrorFailed, "Unsupported JSON request");
            }
            Register.IsDrawerOpened = true;
            return Ok();
        }

        /// <summary>Packs the FFD tags set since the last command: tag and length as 2-byte little-endian, then the value.</summary>
        public override int utilFormTlv()
        {
            Begin();
            var tlv = new List<byte>();
            foreach (var tag in input.Where(param => param.Key < 65536 && param.Value != null))
            {
                var value = EncodeTagValue(tag.Value);
                tlv.AddRange(BitConverter.GetBytes((ushort)tag.Key));
                tlv.AddRange(BitConverter.GetBytes((ushort)value.Length));
                tlv.AddRange(value);
            }
            answer[LIBFPTR_PARAM_TAG_VALUE] = tlv.ToArray();
            return Ok();
        }

        private static byte[] EncodeTagValue(object value)
        {
            switch (value)
            {
                case byte[] bytes:
                    return bytes;
                case string text:
                    return Encoding.UTF8.GetBytes(text);
                case bool flag:
                    return new[] { flag ? (byte)1 : (byte)0 };
                case DateTime dateTime:
                    return BitConverter.GetBytes((uint)(dateTime - new DateTime(1970, 1, 1)).TotalSeconds);
                default:
                    return BitConverter.GetBytes(Convert.ToUInt32(value, CultureInfo.InvariantCulture));
            }
        }

        public override int beginNonfiscalDocument()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            if (Register.Receipt != null || Register.IsNonfiscalDocumentOpen)
            {
                return Fail(ErrorFailed, "A document is already open");
            }
            Register.IsNonfiscalDocumentOpen = true;
            return Ok();
        }

        public override int endNonfiscalDocument()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            if (!Register.IsNonfiscalDocumentOpen)
            {
                return Fail(ErrorFailed, "No open non-fiscal document");
            }
            if (InBool(LIBFPTR_PARAM_PRINT_FOOTER))
            {
                Register.Print(new[] { "FOOTER " + Register.ModelName });
            }
            Register.Print(new[] { "--- cut ---" });
            Register.IsNonfiscalDocumentOpen = false;
            return Ok();
        }

        public override int printText()
        {
            return BeginOnPort() ? PrintLine(InString(LIBFPTR_PARAM_TEXT)) : ErrorFailed;
        }

        public override int printBarcode()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            var barcode = InString(LIBFPTR_PARAM_BARCODE);
            // Only EAN-13 is checked, against 12 or 13 digits. Every other barcode type prints as
            // a QR line, and all barcodes print as text instead of an image.
            if (InInt(LIBFPTR_PARAM_BARCODE_TYPE) == LIBFPTR_BT_EAN_13)
            {
                if (!Regex.IsMatch(barcode, @"^\d{12,13}$"))
                {
                    return Fail(ErrorFailed, "Invalid EAN-13 barcode");
                }
                return PrintLine("[EAN-13 " + barcode + "]");
            }
            return PrintLine($"[QR scale {InInt(LIBFPTR_PARAM_SCALE)} correction {InInt(LIBFPTR_PARAM_BARCODE_CORRECTION)}: {barcode}]");
        }

        public override int printPictureByNumber()
        {
            // Prints a text marker in place of the stored picture.
            return BeginOnPort() ? PrintLine($"[picture {InInt(LIBFPTR_PARAM_PICTURE_NUMBER)} alignment {InInt(LIBFPTR_PARAM_ALIGNMENT)}]") : ErrorFailed;
        }

        /// <summary>Inside an open receipt the line becomes part of it; elsewhere it goes straight to the paper.</summary>
        private int PrintLine(string line)
        {
            if (Register.Receipt != null)
            {
                Register.Receipt.Lines.Add(line);
            }
            else
            {
                Register.Print(new[] { line });
            }
            return Ok();
        }

        public override int beginMarkingCodeValidation()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            if (Register.WaitingMarkingCode != null)
            {
                return Fail(401, "An earlier marking code waits to be accepted or declined");
            }
            var markingCode = InString(LIBFPTR_PARAM_MARKING_CODE);
            var isGs1 = Regex.IsMatch(markingCode, @"^01\d{14}21.+$", RegexOptions.Singleline);
            var sendToServer = !InBool(LIBFPTR_PARAM_MARKING_NOT_SEND_TO_SERVER);
            Register.WaitingMarkingCode = markingCode;
            // The result is ready at once and fixed, with no marking server asked, whereas the
            // real driver's validation runs in the background and its status is polled. A code
            // matching the GS1 pattern gets one set of fixed values and any other code gets
            // another; the online error is set only when sending to the server is on.
            validationAnswer = new Dictionary<int, object>
            {
                [LIBFPTR_PARAM_MARKING_CODE_VALIDATION_READY] = true,
                [LIBFPTR_PARAM_MARKING_CODE_LOCAL_VALIDATION_RESULT] = isGs1 ? 3 : 1,
                [LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_ERROR] = sendToServer && !isGs1 ? 1 : 0,
                [LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_ERROR_DESCRIPTION] = sendToServer && !isGs1 ? "The marking code is not recognised" : string.Empty,
                [LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT] = isGs1 ? (sendToServer ? 15 : 3) : 1,
                [LIBFPTR_PARAM_MARKING_PARSED_CODE_AVAILABILITY_MASK] = isGs1 ? "2100;2105;2109" : "2100",
                [2100] = isGs1 ? 5 : 0,
                [2105] = 0,
                [2109] = 1
            };
            return Ok();
        }

        private Dictionary<int, object> validationAnswer;

        public override int getMarkingCodeValidationStatus()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            if (Register.WaitingMarkingCode == null || validationAnswer == null)
            {
                return Fail(ErrorFailed, "No marking code validation was started");
            }
            answer = new Dictionary<int, object>(validationAnswer);
            return Ok();
        }

        public override int acceptMarkingCode()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            if (Register.WaitingMarkingCode == null)
            {
                return Fail(ErrorFailed, "No marking code waits to be accepted");
            }
            Register.AcceptedMarkingCodes.Add(Register.WaitingMarkingCode);
            Register.WaitingMarkingCode = null;
            return Ok();
        }

        public override int declineMarkingCode() => ClearWaitingMarkingCode();

        public override int cancelMarkingCodeValidation() => ClearWaitingMarkingCode();

        private int ClearWaitingMarkingCode()
        {
            if (!BeginOnPort())
            {
                return ErrorFailed;
            }
            Register.WaitingMarkingCode = null;
            return Ok();
        }

        private void Begin()
        {
            input = pending;
            pending = new Dictionary<int, object>();
            answer = new Dictionary<int, object>();
        }

        /// <summary>Starts a command: consumes the parameters set since the last one; fails on a closed port.</summary>
        private bool BeginOnPort()
        {
            Begin();
            if (!opened)
            {
                Fail(2, "No connection to the device");
                return false;
            }
            return true;
        }

        /// <summary>Starts a command that needs an open receipt; null when there is none or the port is closed.</summary>
        private ReceiptDraft BeginInReceipt()
        {
            if (BeginOnPort() && Register.Receipt == null)
            {
                Fail(ErrorFailed, "No open receipt");
            }
            return opened ? Register.Receipt : null;
        }

        private int Ok()
        {
            lastErrorCode = 0;
            lastErrorDescription = string.Empty;
            return LIBFPTR_OK;
        }

        private int Fail(int code, string description)
        {
            // The real driver reports its own error codes; this stub uses 2 for no connection and
            // -1 for most other failures.
            lastErrorCode = code;
            lastErrorDescription = description;
            return ErrorFailed;
        }

        private int InInt(int paramId) => input.TryGetValue(paramId, out var value) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        private decimal InDecimal(int paramId) => input.TryGetValue(paramId, out var value) ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;
        private bool InBool(int paramId) => input.TryGetValue(paramId, out var value) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        private string InString(int paramId) => input.TryGetValue(paramId, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;

        private static string Format(decimal value) => value.ToString("0.00###", CultureInfo.InvariantCulture);
    }
}
