/*
 * Exercises the register's services outside receipts: the cash drawer, printing text markup, the
 * direct commands answered through AnsweringViewManager, FFD 1.2 marking checks, and two private
 * helpers reached through TestHost.Invoke. The view manager answers dialogs from queues, so the
 * answers are queued in the order the DirectIo calls ask for them. A call that finds its queue
 * empty would get an exception from Dequeue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Atol.Drivers10.Fptr;
using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Xunit;

namespace Brarovo.Front.Api.AtolFiscalRegister.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// IsDrawerOpened reads false before OpenDrawer and true after it.
        /// </summary>
        [Fact]
        public void OpenDrawer_OpensIt_AndIsDrawerOpenedReadsItBack()
        {
            var register = TestHost.Start(TestHost.NewSettings());

            var before = register.IsDrawerOpened();
            register.OpenDrawer(null, null);

            Assert.False(before);
            Assert.True(register.IsDrawerOpened());
        }

        /// <summary>
        /// The expected paper maps each element in turn. f0, f1 and f2 print their text. A logo
        /// aligned left gives alignment 0, and a 13-digit barcode prints as EAN-13. A qrcode with
        /// size large and correction high gives scale 11 and correction 3, while a bare qrcode gets
        /// scale 9 and correction 2. The unknown bogus tag is logged and skipped, and each pagecut
        /// cuts the paper.
        /// </summary>
        [Fact]
        public void PrintText_PrintsMarkupBetweenCuts_AndSkipsUnknownTags()
        {
            var register = TestHost.Start(TestHost.NewSettings());
            var log = TestHost.CaptureLog();
            var markup = XElement.Parse("<doc><f0>plain</f0><f1>wide</f1><f2>big</f2><logo align=\"left\">1</logo><barcode>4601234567893</barcode>" +
                "<qrcode size=\"large\" correction=\"high\">https://example.org</qrcode><qrcode>q</qrcode><bogus/><pagecut/><f0>next</f0><pagecut/></doc>");

            register.PrintText(new PrintTextTask { Document = new Document { Markup = markup } }, null, null);

            Assert.Equal("plain\nwide\nbig\n[picture 1 alignment 0]\n[EAN-13 4601234567893]\n[QR scale 11 correction 3: https://example.org]\n" +
                "[QR scale 9 correction 2: q]\n--- cut ---\nnext\n--- cut ---", TestHost.Paper);
            Assert.Contains("invalid tag: bogus", log.ToString());
        }

        /// <summary>
        /// The three queued answers drive three calls. No (false) returns the 12-line status on
        /// screen, with index 6 ending in 2 and index 7 in 1. Yes (true) prints the report and
        /// returns only the result line. Cancel (null) throws.
        /// </summary>
        [Fact]
        public void DirectIo_OfdExchangeStatusReport_AsksWhetherToPrint()
        {
            var register = TestHost.StartWithShift();
            var viewManager = new AnsweringViewManager();
            viewManager.PopupAnswers.Enqueue(false);
            viewManager.PopupAnswers.Enqueue(true);
            viewManager.PopupAnswers.Enqueue(null);
            var task = new DirectIoTask { CommandCode = "OfdExchangeStatusReport" };

            var onScreen = register.DirectIo(task, null, viewManager).Document.Markup.Elements().Select(element => element.Value).ToList();
            var printed = register.DirectIo(task, null, viewManager).Document.Markup.Elements().Select(element => element.Value).ToList();
            Assert.Throws<DeviceException>(() => register.DirectIo(task, null, viewManager));

            Assert.Equal(12, onScreen.Count);
            Assert.EndsWith(": 2", onScreen[6]);
            Assert.EndsWith(": 1", onScreen[7]);
            Assert.Equal(string.Format(AtolResources.DirectIoResultFormat, 0, ""), onScreen.Last());
            Assert.Equal(new[] { string.Format(AtolResources.DirectIoResultFormat, 0, "") }, printed);
            Assert.Contains("OFD EXCHANGE STATUS\nUNSENT DOCUMENTS 2", TestHost.Paper);
        }

        /// <summary>
        /// Only PrintDocumentByNumber asks for a number. Its first call takes 1 and prints a copy
        /// of document 1, the registration report; its second call takes null and throws. The
        /// variable last is read before any command runs, and the final copy must match its lines,
        /// so none of these commands adds a document. An unknown code gets the format message, and
        /// SupportedCommands lists the four known codes in order.
        /// </summary>
        [Fact]
        public void DirectIo_DocumentCommands_ReadAndReprintFnDocuments()
        {
            var register = TestHost.StartWithShift();
            var viewManager = new AnsweringViewManager();
            viewManager.InputAnswers.Enqueue(new NumberInputDialogResult(1));
            viewManager.InputAnswers.Enqueue(null);
            var last = FiscalRegister.Instance.Documents.Last();

            var lastDocument = register.DirectIo(new DirectIoTask { CommandCode = "GetFnLastDocument" }, null, viewManager).Document.Markup.Elements().ToList();
            register.DirectIo(new DirectIoTask { CommandCode = "PrintDocumentByNumber" }, null, viewManager);
            Assert.Throws<DeviceException>(() => register.DirectIo(new DirectIoTask { CommandCode = "PrintDocumentByNumber" }, null, viewManager));
            register.DirectIo(new DirectIoTask { CommandCode = "PrintLastDocumentCopy" }, null, viewManager);
            var unknown = Assert.Throws<DeviceException>(() => register.DirectIo(new DirectIoTask { CommandCode = "Reboot" }, null, viewManager));

            Assert.Equal(string.Format(AtolResources.FnDocumentNumberFormat, last.Number), lastDocument[0].Value);
            Assert.Equal(string.Format(AtolResources.FnDocumentFiscalSignFormat, last.FiscalSign), lastDocument[2].Value);
            Assert.Contains("COPY\nREGISTRATION REPORT", TestHost.Paper);
            Assert.EndsWith("COPY\n" + string.Join("\n", last.Lines), TestHost.Paper);
            Assert.Equal(string.Format(AtolResources.ErrorUnknownDirectIoCommandFormat, "Reboot"), unknown.Message);
            Assert.Equal(new[] { "OfdExchangeStatusReport", "GetFnLastDocument", "PrintDocumentByNumber", "PrintLastDocumentCopy" },
                register.GetQueryInfo().SupportedCommands.Select(command => command.Code));
        }

        /// <summary>
        /// No shift is opened for marking checks. A GS1 code gets local result 3, online result 15,
        /// type 5, parse result 0 and item status 1. An unrecognised code gets local result 1 and
        /// an online error with its description, has no online or parse result, and is left as the
        /// WaitingMarkingCode.
        /// </summary>
        [Fact]
        public void CheckFfd12Marking_ReturnsLocalAndOnlineResults_AndDeclinesAWaitingCode()
        {
            var register = TestHost.Start(TestHost.NewSettings("1.2"));
            var gs1 = new ChequeSale { Amount = 1m, Ffd12 = new Ffd12ChequeSaleData("0104601234567890215abc", 1, false, null, null, 0) };
            var unknown = new ChequeSale { Amount = 1m, Ffd12 = new Ffd12ChequeSaleData("not-a-code", 1, false, null, null, 0) };

            var valid = register.CheckFfd12Marking(new CheckFfd12MarkingTask { ChequeSale = gs1 }, null);
            var invalid = register.CheckFfd12Marking(new CheckFfd12MarkingTask { ChequeSale = unknown }, null);

            Assert.Equal((3, false, 15), (valid.LocalValidateResult, valid.IsOnlineValidationError, valid.OnlineValidateResult));
            Assert.Equal((5, 0, 1), (valid.MarkingCodeType, valid.MarkingParseResult, valid.ItemStatusCode));
            Assert.Equal((1, true, null), (invalid.LocalValidateResult, invalid.IsOnlineValidationError, invalid.OnlineValidateResult));
            Assert.Equal("The marking code is not recognised", invalid.OnlineValidationErrorDescription);
            Assert.Null(invalid.MarkingParseResult);
            Assert.Equal("not-a-code", FiscalRegister.Instance.WaitingMarkingCode);
        }

        /// <summary>
        /// Under FFD 1.1, the check is refused with ErrorFfd12VersionRequired. Under FFD 1.2, a
        /// sale with no Ffd12 data is refused with ErrorNoMarkingCode.
        /// </summary>
        [Fact]
        public void CheckFfd12Marking_NeedsFfd12AndACode()
        {
            var belowFfd12 = TestHost.Start(TestHost.NewSettings("1.1"));
            var ffd12 = TestHost.Start(TestHost.NewSettings("1.2"));
            var sale = new ChequeSale { Ffd12 = new Ffd12ChequeSaleData("0104601234567890215abc", 1, false, null, null, 0) };

            var oldVersion = Assert.Throws<DeviceException>(() => belowFfd12.CheckFfd12Marking(new CheckFfd12MarkingTask { ChequeSale = sale }, null));
            var noCode = Assert.Throws<DeviceException>(() => ffd12.CheckFfd12Marking(new CheckFfd12MarkingTask { ChequeSale = new ChequeSale() }, null));

            Assert.Equal(AtolResources.ErrorFfd12VersionRequired, oldVersion.Message);
            Assert.Equal(AtolResources.ErrorNoMarkingCode, noCode.Message);
        }

        /// <summary>
        /// This private helper is reached through reflection. A suffix after a number still
        /// compares, so "5.16-beta" counts as 5.16. Against "5.16", both the one-part "5" and an
        /// empty string are refused.
        /// </summary>
        [Fact]
        public void IsAtLeastVersion_ReadsTheLeadingNumberAndRefusesIncompleteVersions()
        {
            var register = TestHost.Start(TestHost.NewSettings());

            Assert.True(TestHost.Invoke<bool>(register, "IsAtLeastVersion", "5.16-beta", "5.16"));
            Assert.False(TestHost.Invoke<bool>(register, "IsAtLeastVersion", "5", "5.16"));
            Assert.False(TestHost.Invoke<bool>(register, "IsAtLeastVersion", "", "5.16"));
        }

        /// <summary>
        /// This static helper is reached through reflection on AtolCashRegister. Text before ### is
        /// the code. The rest is split on ||| into number:value pairs, and a backslash before a
        /// colon keeps it in the value. Traced: 1262 keeps "0:30", the empty 2110 and the
        /// non-numeric x are dropped, and the second 2108 replaces the first, so two tags remain.
        /// </summary>
        [Fact]
        public void DeserializeTags_SplitsTheCodeFromEscapedTags()
        {
            var (code, tags) = TestHost.Invoke<(string, Dictionary<int, string>)>(typeof(AtolCashRegister), "DeserializeTags",
                "01046###1262:0\\:30|||2108:5|||2110:|||x:1|||2108:7");

            Assert.Equal("01046", code);
            Assert.Equal(new Dictionary<int, string> { { 1262, "0:30" }, { 2108, "7" } }, tags);
        }
    }
}
