// Stand-in for an ATOL fiscal register (a device, not rebuilt): one small register in memory per process,
// so that it outlives Fptr instances across Stop/Start. Every answer that Fptr gives is computed from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Atol.Drivers10.Fptr
{
    public sealed class FiscalDocument
    {
        public int Number { get; set; }
        public DateTime DateTime { get; set; }
        public string FiscalSign { get; set; }
        public int? ReceiptType { get; set; }
        public decimal Sum { get; set; }
        public List<string> Lines { get; } = new List<string>();
    }

    public sealed class ReceiptDraft
    {
        public int ReceiptType { get; set; }
        public bool IsElectronically { get; set; }
        public decimal? Total { get; set; }
        public decimal ItemsSum { get; set; }
        public Dictionary<int, object> Tags { get; set; }
        public Dictionary<int, decimal> Payments { get; } = new Dictionary<int, decimal>();
        public List<string> Lines { get; } = new List<string>();
    }

    public sealed class FiscalRegister
    {
        /// <summary>The register of this process; a test may start a new one with Reset.</summary>
        public static FiscalRegister Instance { get; private set; } = new FiscalRegister();

        public static void Reset()
        {
            Instance = new FiscalRegister();
        }

        private FiscalRegister()
        {
            RecordDocument(new List<string> { "REGISTRATION REPORT", "INN " + OrganizationTin, "REG NO " + RegistrationNumber }, null, 0m);
        }

        // Properties that a test's own call may set.
        public string DriverVersion { get; set; } = "10.10.8.0";
        public string FirmwareVersion { get; set; } = "5.17";
        public bool IsCashSumSupported { get; set; } = true;
        public TimeSpan ClockOffset { get; set; }

        public string SerialNumber { get; } = "00106700000001";
        public string ModelName { get; } = "ATOL 30F";
        public string FnNumber { get; } = "9960440300000001";
        public string OrganizationTin { get; } = "7701234567";
        public string RegistrationNumber { get; } = "0000000001012345";
        public bool IsOffline { get; } = false;
        public Dictionary<int, int> FontLineLengths { get; } = new Dictionary<int, int> { { 0, 48 }, { 1, 42 }, { 2, 32 } };

        public DateTime Now => DateTime.Now + ClockOffset;

        public int ShiftState { get; set; } = IFptr.LIBFPTR_SS_CLOSED;
        public int ShiftNumber { get; set; }
        public DateTime ShiftOpenedAt { get; set; }
        public int ReceiptNumber { get; set; }
        public List<FiscalDocument> Documents { get; } = new List<FiscalDocument>();
        public Dictionary<(int ReceiptType, int PaymentType), decimal> ShiftSums { get; } = new Dictionary<(int, int), decimal>();
        public decimal CashInDrawer { get; set; }
        public bool IsDrawerOpened { get; set; }
        public string Cashier { get; set; }
        public ReceiptDraft Receipt { get; set; }
        public bool IsNonfiscalDocumentOpen { get; set; }
        public string WaitingMarkingCode { get; set; }
        public HashSet<string> AcceptedMarkingCodes { get; } = new HashSet<string>();

        /// <summary>Names for some of ids 240..248 and types for some of 249..257; 276 is the OFD channel.</summary>
        public Dictionary<int, object> DeviceSettings { get; } = new Dictionary<int, object>
        {
            { 240, "БАНКОВСКАЯ КАРТА" }, { 241, "АВАНС" }, { 242, "КРЕДИТ" },
            { 249, 1 }, { 250, 2 }, { 251, 3 },
            { 276, 2 }
        };

        /// <summary>Every printed line in order.</summary>
        public List<string> Paper { get; } = new List<string>();

        public int ActualShiftState =>
            ShiftState == IFptr.LIBFPTR_SS_OPENED && Now - ShiftOpenedAt > TimeSpan.FromHours(24) ? IFptr.LIBFPTR_SS_EXPIRED : ShiftState;

        public FiscalDocument RecordDocument(List<string> lines, int? receiptType, decimal sum)
        {
            var document = new FiscalDocument { Number = Documents.Count + 1, DateTime = Now, ReceiptType = receiptType, Sum = sum };
            if (!string.IsNullOrEmpty(Cashier))
            {
                lines.Add("CASHIER " + Cashier);
            }
            Cashier = null;
            document.FiscalSign = ComputeFiscalSign(document.Number + "|" + document.DateTime.Ticks + "|" + string.Join("\n", lines));
            document.Lines.AddRange(lines);
            document.Lines.Add($"FD {document.Number} FP {document.FiscalSign}");
            Documents.Add(document);
            return document;
        }

        /// <summary>
        /// The fiscal sign here is a 32-bit hash of the document number, time ticks and lines,
        /// printed as ten digits. A real fiscal drive derives it with its own key, so these signs
        /// only repeat for identical content.
        /// </summary>
        private static string ComputeFiscalSign(string content)
        {
            uint hash = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(content))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash.ToString("D10");
        }

        public void Print(IEnumerable<string> lines)
        {
            Paper.AddRange(lines);
        }

        public decimal GetShiftSum(int receiptType, int paymentType)
        {
            return ShiftSums.TryGetValue((receiptType, paymentType), out var sum) ? sum : 0m;
        }

        public FiscalDocument LastReceipt => Documents.LastOrDefault(document => document.ReceiptType != null);
    }
}
