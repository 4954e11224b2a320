// Stand-in for the ATOL driver's API (Atol.Drivers10.Fptr): no registry serves the driver, so this holds
// only the constants and members that the plug-in calls. Fptr drives the in-memory register in
// FiscalRegister.cs. Parameter ids lie above 65535, apart from the FFD tag numbers that the plug-in passes.
using System;

namespace Atol.Drivers10.Fptr
{
    public abstract class IFptr
    {
        public const int LIBFPTR_OK = 0;

        public const string LIBFPTR_SETTING_MODEL = "Model";
        public const string LIBFPTR_SETTING_PORT = "Port";
        public const string LIBFPTR_SETTING_COM_FILE = "ComFile";
        public const string LIBFPTR_SETTING_BAUDRATE = "BaudRate";
        public const string LIBFPTR_SETTING_IPADDRESS = "IPAddress";
        public const string LIBFPTR_SETTING_IPPORT = "IPPort";
        public const string LIBFPTR_SETTING_MACADDRESS = "MACAddress";
        public const string LIBFPTR_SETTING_OFD_CHANNEL = "OfdChannel";

        public const int LIBFPTR_MODEL_ATOL_AUTO = 500;

        public const int LIBFPTR_PORT_COM = 0;
        public const int LIBFPTR_PORT_USB = 1;
        public const int LIBFPTR_PORT_TCPIP = 2;
        public const int LIBFPTR_PORT_BLUETOOTH = 3;

        public const int LIBFPTR_PORT_BR_1200 = 1200;
        public const int LIBFPTR_PORT_BR_2400 = 2400;
        public const int LIBFPTR_PORT_BR_4800 = 4800;
        public const int LIBFPTR_PORT_BR_9600 = 9600;
        public const int LIBFPTR_PORT_BR_19200 = 19200;
        public const int LIBFPTR_PORT_BR_38400 = 38400;
        public const int LIBFPTR_PORT_BR_57600 = 57600;
        public const int LIBFPTR_PORT_BR_115200 = 115200;

        public const int LIBFPTR_OFD_CHANNEL_NONE = 0;
        public const int LIBFPTR_OFD_CHANNEL_PROTO = 1;

        public const int LIBFPTR_PARAM_TEXT = 65536;
        public const int LIBFPTR_PARAM_TEXT_WRAP = 65537;
        public const int LIBFPTR_PARAM_ALIGNMENT = 65538;
        public const int LIBFPTR_PARAM_FONT = 65539;
        public const int LIBFPTR_PARAM_FONT_DOUBLE_WIDTH = 65540;
        public const int LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT = 65541;
        public const int LIBFPTR_PARAM_BARCODE = 65542;
        public const int LIBFPTR_PARAM_BARCODE_TYPE = 65543;
        public const int LIBFPTR_PARAM_BARCODE_PRINT_TEXT = 65544;
        public const int LIBFPTR_PARAM_BARCODE_CORRECTION = 65545;
        public const int LIBFPTR_PARAM_SCALE = 65546;
        public const int LIBFPTR_PARAM_PICTURE_NUMBER = 65547;
        public const int LIBFPTR_PARAM_PRINT_FOOTER = 65548;
        public const int LIBFPTR_PARAM_PRINT_HEADER = 65549;
        public const int LIBFPTR_PARAM_DATA_TYPE = 65550;
        public const int LIBFPTR_PARAM_FN_DATA_TYPE = 65551;
        public const int LIBFPTR_PARAM_UNIT_TYPE = 65552;
        public const int LIBFPTR_PARAM_UNIT_VERSION = 65553;
        public const int LIBFPTR_PARAM_SERIAL_NUMBER = 65554;
        public const int LIBFPTR_PARAM_MODEL_NAME = 65555;
        public const int LIBFPTR_PARAM_RECEIPT_LINE_LENGTH = 65556;
        public const int LIBFPTR_PARAM_RECEIPT_LINE_LENGTH_PIX = 65557;
        public const int LIBFPTR_PARAM_SHIFT_STATE = 65558;
        public const int LIBFPTR_PARAM_SHIFT_NUMBER = 65559;
        public const int LIBFPTR_PARAM_DATE_TIME = 65560;
        public const int LIBFPTR_PARAM_RECEIPT_NUMBER = 65561;
        public const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 65562;
        public const int LIBFPTR_PARAM_DOCUMENTS_COUNT = 65563;
        public const int LIBFPTR_PARAM_FISCAL_SIGN = 65564;
        public const int LIBFPTR_PARAM_DOCUMENT_CLOSED = 65565;
        public const int LIBFPTR_PARAM_CASHDRAWER_OPENED = 65566;
        public const int LIBFPTR_PARAM_SUM = 65567;
        public const int LIBFPTR_PARAM_PAYMENT_TYPE = 65568;
        public const int LIBFPTR_PARAM_PAYMENT_SUM = 65569;
        public const int LIBFPTR_PARAM_RECEIPT_TYPE = 65570;
        public const int LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 65571;
        public const int LIBFPTR_PARAM_REPORT_TYPE = 65572;
        public const int LIBFPTR_PARAM_COMMODITY_NAME = 65573;
        public const int LIBFPTR_PARAM_PRICE = 65574;
        public const int LIBFPTR_PARAM_QUANTITY = 65575;
        public const int LIBFPTR_PARAM_TAX_TYPE = 65576;
        public const int LIBFPTR_PARAM_TAX_SUM = 65577;
        public const int LIBFPTR_PARAM_MEASUREMENT_UNIT = 65578;
        public const int LIBFPTR_PARAM_TAG_VALUE = 65579;
        public const int LIBFPTR_PARAM_JSON_DATA = 65580;
        public const int LIBFPTR_PARAM_SETTING_ID = 65581;
        public const int LIBFPTR_PARAM_SETTING_VALUE = 65582;
        public const int LIBFPTR_PARAM_OFD_EXCHANGE_STATUS = 65583;
        public const int LIBFPTR_PARAM_OFD_MESSAGE_READ = 65584;
        public const int LIBFPTR_PARAM_OFD_ERROR = 65585;
        public const int LIBFPTR_PARAM_FN_ERROR = 65586;
        public const int LIBFPTR_PARAM_MARKING_CODE = 65587;
        public const int LIBFPTR_PARAM_MARKING_CODE_TYPE = 65588;
        public const int LIBFPTR_PARAM_MARKING_CODE_STATUS = 65589;
        public const int LIBFPTR_PARAM_MARKING_PROCESSING_MODE = 65590;
        public const int LIBFPTR_PARAM_MARKING_NOT_SEND_TO_SERVER = 65591;
        public const int LIBFPTR_PARAM_MARKING_WAIT_FOR_VALIDATION_RESULT = 65592;
        public const int LIBFPTR_PARAM_MARKING_FRACTIONAL_QUANTITY = 65593;
        public const int LIBFPTR_PARAM_MARKING_CODE_VALIDATION_READY = 65594;
        public const int LIBFPTR_PARAM_MARKING_CODE_LOCAL_VALIDATION_RESULT = 65595;
        public const int LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT = 65596;
        public const int LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_ERROR = 65597;
        public const int LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_ERROR_DESCRIPTION = 65598;
        public const int LIBFPTR_PARAM_MARKING_PARSED_CODE_AVAILABILITY_MASK = 65599;

        public const int LIBFPTR_DT_STATUS = 0;
        public const int LIBFPTR_DT_SHORT_STATUS = 1;
        public const int LIBFPTR_DT_UNIT_VERSION = 2;
        public const int LIBFPTR_DT_FONT_INFO = 3;
        public const int LIBFPTR_DT_PAYMENT_SUM = 4;
        public const int LIBFPTR_DT_CASH_SUM = 5;
        public const int LIBFPTR_DT_SERIAL_NUMBER = 6;
        public const int LIBFPTR_DT_SHIFT_STATE = 7;
        public const int LIBFPTR_DT_DATE_TIME = 8;
        public const int LIBFPTR_DT_RECEIPT_STATE = 9;

        public const int LIBFPTR_FNDT_LAST_RECEIPT = 0;
        public const int LIBFPTR_FNDT_LAST_DOCUMENT = 1;
        public const int LIBFPTR_FNDT_FN_INFO = 2;
        public const int LIBFPTR_FNDT_OFD_EXCHANGE_STATUS = 3;
        public const int LIBFPTR_FNDT_ERRORS = 4;
        public const int LIBFPTR_FNDT_REG_INFO = 5;

        public const int LIBFPTR_UT_FIRMWARE = 0;
        public const int LIBFPTR_UT_CONFIGURATION = 1;

        public const int LIBFPTR_RT_SELL = 1;
        public const int LIBFPTR_RT_SELL_RETURN = 2;
        public const int LIBFPTR_RT_SELL_CORRECTION = 7;
        public const int LIBFPTR_RT_SELL_RETURN_CORRECTION = 8;
        public const int LIBFPTR_RT_BUY = 4;
        public const int LIBFPTR_RT_BUY_RETURN = 5;
        public const int LIBFPTR_RT_BUY_CORRECTION = 9;
        public const int LIBFPTR_RT_BUY_RETURN_CORRECTION = 10;

        public const int LIBFPTR_RT_X = 0;
        public const int LIBFPTR_RT_CLOSE_SHIFT = 1;
        public const int LIBFPTR_RT_OFD_EXCHANGE_STATUS = 2;
        public const int LIBFPTR_RT_FN_DOC_BY_NUMBER = 3;
        public const int LIBFPTR_RT_LAST_DOCUMENT = 4;

        public const int LIBFPTR_PT_CASH = 0;
        public const int LIBFPTR_PT_ELECTRONICALLY = 1;
        public const int LIBFPTR_PT_PREPAID = 2;
        public const int LIBFPTR_PT_CREDIT = 3;
        public const int LIBFPTR_PT_OTHER = 4;
        public const int LIBFPTR_PT_6 = 5;
        public const int LIBFPTR_PT_7 = 6;
        public const int LIBFPTR_PT_8 = 7;
        public const int LIBFPTR_PT_9 = 8;
        public const int LIBFPTR_PT_10 = 9;

        public const int LIBFPTR_SS_CLOSED = 0;
        public const int LIBFPTR_SS_OPENED = 1;
        public const int LIBFPTR_SS_EXPIRED = 2;

        public const int LIBFPTR_TW_NONE = 0;
        public const int LIBFPTR_TW_CHARS = 2;

        public const int LIBFPTR_ALIGNMENT_LEFT = 0;
        public const int LIBFPTR_ALIGNMENT_CENTER = 1;
        public const int LIBFPTR_ALIGNMENT_RIGHT = 2;

        public const int LIBFPTR_BT_EAN_13 = 1;
        public const int LIBFPTR_BT_QR = 11;

        public const int LIBFPTR_MCT12_AUTO = 0;

        public abstract string version();
        public abstract void setSingleSetting(string key, string value);
        public abstract int applySingleSettings();
        public abstract int open();
        public abstract int close();
        public abstract void destroy();
        public abstract bool isOpened();
        public abstract int errorCode();
        public abstract string errorDescription();

        public abstract void setParam(int paramId, int value);
        public abstract void setParam(int paramId, double value);
        public abstract void setParam(int paramId, bool value);
        public abstract void setParam(int paramId, string value);
        public abstract void setParam(int paramId, byte[] value);
        public abstract void setParam(int paramId, DateTime value);
        public abstract uint getParamInt(int paramId);
        public abstract double getParamDouble(int paramId);
        public abstract bool getParamBool(int paramId);
        public abstract string getParamString(int paramId);
        public abstract DateTime getParamDateTime(int paramId);
        public abstract byte[] getParamByteArray(int paramId);

        public abstract int queryData();
        public abstract int fnQueryData();
        public abstract int readDeviceSetting();
        public abstract int writeDeviceSetting();
        public abstract int commitSettings();
        public abstract int writeDateTime();
        public abstract int operatorLogin();
        public abstract int openShift();
        public abstract int openReceipt();
        public abstract int registration();
        public abstract int receiptTotal();
        public abstract int receiptTax();
        public abstract int payment();
        public abstract int closeReceipt();
        public abstract int cancelReceipt();
        public abstract int checkDocumentClosed();
        public abstract int cashIncome();
        public abstract int cashOutcome();
        public abstract int report();
        public abstract int processJson();
        public abstract int utilFormTlv();
        public abstract int beginNonfiscalDocument();
        public abstract int endNonfiscalDocument();
        public abstract int printText();
        public abstract int printBarcode();
        public abstract int printPictureByNumber();
        public abstract int beginMarkingCodeValidation();
        public abstract int getMarkingCodeValidationStatus();
        public abstract int acceptMarkingCode();
        public abstract int declineMarkingCode();
        public abstract int cancelMarkingCodeValidation();
    }
}
