// Stand-in for the POS host's device results (Brarovo.Front.Api): the members that the plug-in calls.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSumInDrawer, decimal totalIncomeSum, int sessionNumber, string serialNumber,
            string receiptNumber, int documentNumber, string documentId, string dateTime, string fiscalSign, string fnNumber,
            bool? isSessionExpired)
        {
            CashSumInDrawer = cashSumInDrawer;
            TotalIncomeSum = totalIncomeSum;
            SessionNumber = sessionNumber;
            SerialNumber = serialNumber;
            ReceiptNumber = receiptNumber;
            DocumentNumber = documentNumber;
            DocumentId = documentId;
            DateTime = dateTime;
            FiscalSign = fiscalSign;
            FnNumber = fnNumber;
            IsSessionExpired = isSessionExpired;
        }

        public decimal? CashSumInDrawer { get; }
        public decimal TotalIncomeSum { get; }
        public int SessionNumber { get; }
        public string SerialNumber { get; }
        public string ReceiptNumber { get; }
        public int DocumentNumber { get; }
        public string DocumentId { get; }
        public string DateTime { get; }
        public string FiscalSign { get; }
        public string FnNumber { get; }
        public bool? IsSessionExpired { get; }
    }

    public class CashRegisterStatus
    {
        public int? SessionStatus { get; set; }
        public int? SessionNumber { get; set; }
        public int? OfdBufferedDocuments { get; set; }
        public bool? IsOfdConnected { get; set; }
        public int? OfdFirstUnsentDocumentNumber { get; set; }
        public int? OfdResponseCode { get; set; }
        public int? FnResponseCode { get; set; }
        public DateTime? RegisterDateTime { get; set; }
        public int? OfdDocumentNumber { get; set; }
        public bool? OfflineMode { get; set; }
        public string RegistrationNumber { get; set; }
        public string SerialNumber { get; set; }
    }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintLogo { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
    }

    public class CheckFfd12MarkingResult
    {
        public int LocalValidateResult { get; set; }
        public bool IsOnlineValidationError { get; set; }
        public string OnlineValidationErrorDescription { get; set; }
        public int? OnlineValidateResult { get; set; }
        public int? MarkingParseResult { get; set; }
        public int? ItemProcessCode { get; set; }
        public int? ItemStatusCode { get; set; }
        public int? MarkingCodeType { get; set; }
    }

    public class DirectIoResult
    {
        public Document Document { get; set; }
    }

    public class SupportedCommand
    {
        public SupportedCommand(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public string Code { get; }
        public string Name { get; }
    }

    public class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; }
        public bool CapQueryElectronicJournalByLastSession { get; set; }
    }
}
