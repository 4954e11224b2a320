// Stand-in for the POS host's device tasks (Brarovo.Front.Api): the members that the plug-in reads.
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public enum TaxationSystem
    {
        Osn,
        Usn_Income,
        Usn_IncomeOutcome,
        Esn,
        Psn,
        Nd
    }

    public enum ChequeTransferType
    {
        PaymentAgent,
        PaymentSubagent,
        Attorney,
        CommissionAgent,
        Another,
        ParentCommissionAgent,
        ProcessingAgent
    }

    public enum FfdDocumentType
    {
        Sell,
        SellReturn,
        Buy,
        BuyReturn
    }

    public enum MarkingCodeTypes
    {
        Medicine,
        Tobacco
    }

    public enum CorrectionReason
    {
        Self,
        ByOrder
    }

    public enum CashRegisterStatusField
    {
        DrvShiftState,
        SessionState,
        OfdExchangeStatus,
        OfdConnectionStatus,
        OfdExchangeStatus105,
        OfdFiscalResult,
        FnStatus,
        OfdOrganizationTaxpayerId,
        RegisterDate,
        OfdLastCheckNumber,
        RegisterNumberLower16Bytes,
        RegistrationNumber,
        SerialNumber
    }

    public class CustomerDetailsInfo
    {
        public string Name { get; set; }
        public string Code { get; set; }
    }

    public class ChequeContractor
    {
        public string Name { get; set; }
        public string TaxpayerId { get; set; }
        public string PhoneNumber { get; set; }
        public int AgentType { get; set; }
    }

    public class Ffd12ChequeSaleData
    {
        public Ffd12ChequeSaleData(string markingCode, int? status, bool? isFractionalAmount, int? amountNumerator, int? amountDenominator, int unit)
        {
            MarkingCode = markingCode;
            Status = status;
            IsFractionalAmount = isFractionalAmount;
            AmountNumerator = amountNumerator;
            AmountDenominator = amountDenominator;
            Unit = unit;
        }

        public string MarkingCode { get; set; }
        public int? Status { get; set; }
        public bool? IsFractionalAmount { get; }
        public int? AmountNumerator { get; }
        public int? AmountDenominator { get; }
        public int Unit { get; set; }
    }

    public class ChequeSale
    {
        public string Name { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
        public string TaxId { get; set; }
        public decimal? Vat { get; set; }
        public bool IsTaxable { get; set; }
        public bool IsCalculated { get; set; }
        public string ItemCategory { get; set; }
        public ChequeTransferType TransferType { get; set; }
        public string CommodityCode { get; set; }
        public ChequeContractor Contractor { get; set; }
        public string Comment { get; set; }
        public Ffd12ChequeSaleData Ffd12 { get; set; }
    }

    public class ChequePayment
    {
        public decimal Sum { get; set; }
        public bool IsDefaultNonCash { get; set; }
        public string PaymentRegisterId { get; set; }
    }

    public class ChequeTask
    {
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public bool IsRefund { get; set; }
        public bool IsBuy { get; set; }
        public FfdDocumentType? DocumentType { get; set; }
        public string CashierName { get; set; }
        public string CashierTaxpayerId { get; set; }
        public bool IsOfdElectronicChequeOnly { get; set; }
        public string OfdEmail { get; set; }
        public string OfdPhoneNumber { get; set; }
        public TaxationSystem? TaxationSystem { get; set; }
        public string SettlementPlace { get; set; }
        public CustomerDetailsInfo CustomerDetailsInfo { get; set; }
        public string AdditionalChequeAttribute { get; set; }
        public bool IsInternetPayment { get; set; }
        public string TableNumberLocalized { get; set; }
        public XElement TextAfterCheque { get; set; }
    }

    public class Ffd11CorrectionTask : ChequeTask
    {
        public string DocumentDate { get; set; }
        public string DocumentNumber { get; set; }
        public CorrectionReason CorrectionReason { get; set; }
    }

    public class VatSumItem
    {
        public string TaxId { get; set; }
        public decimal TaxPercent { get; set; }
        public bool IsTaxable { get; set; }
        public bool IsCalculated { get; set; }
        public decimal TaxableSum { get; set; }
        public decimal TaxAmount { get; set; }
    }

    public class Ffd10CorrectionTask
    {
        public string DocumentDateTime { get; set; }
        public string DocumentNumber { get; set; }
        public FfdDocumentType DocumentType { get; set; }
        public CorrectionReason CorrectionReason { get; set; }
        public TaxationSystem? TaxationSystem { get; set; }
        public decimal CashSum { get; set; }
        public decimal NonCashSum { get; set; }
        public decimal CreditSum { get; set; }
        public decimal PrepaymentSum { get; set; }
        public decimal ConsiderationSum { get; set; }
        public List<VatSumItem> VatSum { get; set; } = new List<VatSumItem>();
    }

    public class CheckFfd12MarkingTask
    {
        public ChequeSale ChequeSale { get; set; }
    }

    public class GetCashRegisterStatusTask
    {
        public List<CashRegisterStatusField> StatusFields { get; set; }
    }

    public class DirectIoTask
    {
        public string CommandCode { get; set; }
    }

    public class PrintTextTask
    {
        public Document Document { get; set; }
    }

    public class PayInTask
    {
        public decimal Sum { get; set; }
    }

    public class PayOutTask
    {
        public decimal Sum { get; set; }
    }

    public class OpenSessionTask
    {
    }

    public class XReportTask
    {
    }

    public class ZReportTask
    {
    }

    public class BillTask
    {
    }

    public class CustomerDisplayTextTask
    {
    }
}
