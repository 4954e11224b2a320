/*
 * Prints a sale cheque by driving the fiscal driver through a fixed command order. Taxes and
 * marking codes are checked first. The receipt is then opened with cheque-level tags, each sale
 * writes its tags and is registered, and payments follow. Finally the receipt is closed, or ended
 * through the text printed after it. Tags are written right before the command meant to take them,
 * since parameters that are set go with the next driver command.
 */
using System.Collections.Generic;

using Atol.Drivers10.Fptr;

using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.AtolFiscalRegister
{
    sealed internal partial class AtolCashRegister
    {
        #region Cheque

        /// <summary>
        /// Prints a fiscal cheque. Taxes are resolved and marking codes validated before the receipt
        /// opens, so those errors leave no receipt open. A pagecut in the text after the cheque
        /// closes the fiscal part; otherwise the receipt is closed at the end.
        /// </summary>
        private void PrintCheque(ChequeTask task, IUser cashier, IViewManager viewManager)
        {
            LogInfo("PrintCheque");
            ResetDeviceState();

            foreach (var sale in task.Sales)
            {
                // The tax id itself is dropped; this loop runs only for the throw on an unknown
                // tax and for the old-rate warning.
                GetTaxIdOrThrow(sale, out var isOldVatRate);
                if (isOldVatRate)
                {
                    LogWarn(AtolResources.Warning_OldVat20Detected);
                }
            }

            SetCashierName(task);
            var ffd12Data = CheckMarkingCodeAndFfd12Data(task);

            var chequeTags = new List<FiscalTag>();
            if (isOfd120OrHigher)
            {
                TryAddSaleFfd12TimeZone(chequeTags);
            }
            OpenCheque(task, chequeTags);

            var saleTags = new List<FiscalTag>();
            foreach (var sale in task.Sales)
            {
                AddSaleCommonInfo(saleTags, sale);
                if (isOfd105OrHigher)
                {
                    AddSaleFfd105Data(saleTags, sale);
                }
                // A sale without an entry leaves saleFfd12Data null, and AddSaleFfd12Data is still
                // called with it.
                ffd12Data.TryGetValue(sale, out var saleFfd12Data);
                AddSaleFfd12Data(saleTags, sale, saleFfd12Data);
                AddSaleContractorInfo(saleTags, sale);
                // Written just before registration so that this sale's tags go with its own
                // registration call.
                WriteTagsFromBuffer(saleTags);

                LogInfo($"registration(name={sale.Name}, sum={sale.Sum})");
                ExecuteWithHandling(() => driver.registration(), resetOnError: true);

                PrintSaleComment(task, sale);
            }

            PrintTableNumber(task);

            // Cash is added only when it is above zero, while each card payment is added whatever
            // its sum.
            if (task.CashPayment > 0m)
            {
                AddPayment(IFptr.LIBFPTR_PT_CASH, task.CashPayment, "cash", AtolResources.ErrorCashPaymentNotFound);
            }
            foreach (var payment in task.CardPayments)
            {
                AddPayment(GetCardPaymentId(payment), payment.Sum, "card", AtolResources.ErrorCardPaymentNotFound);
            }

            if (PrintTextLines(task.TextAfterCheque, false, endFiscalDocumentOnPagecut: true))
            {
                // The footer flag is set right before endNonfiscalDocument so that this call takes
                // it; closeReceipt is not called in this branch.
                driver.setParam(IFptr.LIBFPTR_PARAM_PRINT_FOOTER, Settings.PrintFooter.Value);
                ExecuteWithHandling(() => driver.endNonfiscalDocument());
            }
            else
            {
                LogInfo("closeReceipt()");
                ExecuteWithCheckDocumentClose(() => driver.closeReceipt());
            }

            LogInfo("PrintCheque - Ok");
        }

        /// <summary>
        /// Writes the gathered cheque tags and opens the receipt; a failed open cancels it.
        /// </summary>
        private void OpenReceipt(List<FiscalTag> chequeTags, ChequeTask task)
        {
            // The tags go first so that openReceipt takes them with the receipt.
            WriteTagsFromBuffer(chequeTags);

            LogInfo($"openReceipt(receiptType={GetReceiptType(task)}, electronically={task.IsOfdElectronicChequeOnly})");
            ExecuteWithHandling(() => driver.openReceipt(), resetOnError: true);
        }

        #endregion
    }
}
