/*
 * Wraps a CashRegisterSettings object and exposes its device settings as typed properties. It also
 * holds a fixed set of default setting definitions for the connection, receipt fonts, fiscal data
 * link, time zone and related options. Four properties read typed members of the wrapped object
 * directly. The others search its Settings collection by name through GetSetting on every access.
 * Each name-based property has a static default with the same Name string, and the defaults are
 * gathered into OrderedDefaultSettings, so renaming either side breaks the match between a stored
 * setting and its property.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;

#endregion

namespace Brarovo.Front.Api.AtolFiscalRegister
{
    /// <summary>
    /// Instances hold no state of their own beyond the wrapped settings object, so every property
    /// reflects that object's current contents at the moment it is read.
    /// </summary>
    public sealed class AtolSettings
    {
        /// <summary>
        /// Internal code in the assembly can reach the wrapped object through this field as well as
        /// through the public property; both return the same reference.
        /// </summary>
        internal readonly CashRegisterSettings cashRegisterSettings;

        /// <summary>
        /// The reference is stored as given, with no copy and no null check. If null is passed,
        /// construction succeeds but every property except CashRegisterSettings throws
        /// NullReferenceException when read.
        /// </summary>
        public AtolSettings(CashRegisterSettings cashRegisterSettings)
        {
            this.cashRegisterSettings = cashRegisterSettings;
        }

        public CashRegisterSettings CashRegisterSettings
        {
            get { return cashRegisterSettings; }
        }

        #region private method

        /// <summary>
        /// Returns the first entry whose Name equals the argument exactly, using ordinal,
        /// case-sensitive string equality; a later duplicate is never seen. With no match,
        /// FirstOrDefault yields null and casting null to T gives null, so callers must handle a
        /// missing setting. A match whose runtime type is not T throws InvalidCastException. The
        /// search is linear over the collection each time and nothing is cached.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            return (T)cashRegisterSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }

        #endregion

        #region public properties

        /// <summary>
        /// These four properties return typed members of the wrapped object rather than searching
        /// by name, so they do not depend on any Name string and have no entry in
        /// OrderedDefaultSettings.
        /// </summary>
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentItems { get { return cashRegisterSettings.FiscalRegisterPaymentTypes; } }

        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get { return cashRegisterSettings.FiscalRegisterTaxItems; } }

        public DeviceCustomEnumSetting OfdProtocolVersion { get { return cashRegisterSettings.OfdProtocolVersion; } }

        public DeviceNumberSetting Font0Width { get { return cashRegisterSettings.Font0Width; } }

        /// <summary>
        /// From here on, each property searches by a literal name and may return null when the
        /// wrapped collection lacks that entry. The requested type must match the type of the
        /// corresponding default below, or the cast in GetSetting fails.
        /// </summary>
        public DeviceCustomEnumSetting ConnectionType { get { return GetSetting<DeviceCustomEnumSetting>("ConnectionType"); } }

        public DeviceNumberSetting ComPortNumber { get { return GetSetting<DeviceNumberSetting>("ComPortNumber"); } }

        public DeviceCustomEnumSetting BaudRate { get { return GetSetting<DeviceCustomEnumSetting>("BaudRate"); } }

        public DeviceStringSetting IpAddress { get { return GetSetting<DeviceStringSetting>("IpAddress"); } }

        public DeviceNumberSetting IpPort { get { return GetSetting<DeviceNumberSetting>("IpPort"); } }

        public DeviceStringSetting MacAddress { get { return GetSetting<DeviceStringSetting>("MacAddress"); } }

        /// <summary>
        /// The F0, F1 and F2 groups follow one pattern: a font number plus double-width and
        /// double-height flags, each read by its own name.
        /// </summary>
        public DeviceNumberSetting F0FontNumber { get { return GetSetting<DeviceNumberSetting>("F0FontNumber"); } }

        public DeviceBooleanSetting F0IsDoubleWidth { get { return GetSetting<DeviceBooleanSetting>("F0IsDoubleWidth"); } }

        public DeviceBooleanSetting F0IsDoubleHeight { get { return GetSetting<DeviceBooleanSetting>("F0IsDoubleHeight"); } }

        public DeviceNumberSetting F1FontNumber { get { return GetSetting<DeviceNumberSetting>("F1FontNumber"); } }

        public DeviceBooleanSetting F1IsDoubleWidth { get { return GetSetting<DeviceBooleanSetting>("F1IsDoubleWidth"); } }

        public DeviceBooleanSetting F1IsDoubleHeight { get { return GetSetting<DeviceBooleanSetting>("F1IsDoubleHeight"); } }

        public DeviceNumberSetting F2FontNumber { get { return GetSetting<DeviceNumberSetting>("F2FontNumber"); } }

        public DeviceBooleanSetting F2IsDoubleWidth { get { return GetSetting<DeviceBooleanSetting>("F2IsDoubleWidth"); } }

        public DeviceBooleanSetting F2IsDoubleHeight { get { return GetSetting<DeviceBooleanSetting>("F2IsDoubleHeight"); } }

        public DeviceBooleanSetting PrintFooter { get { return GetSetting<DeviceBooleanSetting>("PrintFooter"); } }

        /// <summary>
        /// The values of this setting are named from OfdConnectionType members, so comparing its
        /// Name to OfdConnectionType.X.ToString() identifies the chosen option.
        /// </summary>
        public DeviceCustomEnumSetting OfdConnection { get { return GetSetting<DeviceCustomEnumSetting>("OfdConnection"); } }

        /// <summary>
        /// The value names of this setting are the TimeZone1011Modes strings, not numbers.
        /// </summary>
        public DeviceCustomEnumSetting TimeZone { get { return GetSetting<DeviceCustomEnumSetting>("TimeZone"); } }

        public DeviceBooleanSetting SyncDateTimeWithPos { get { return GetSetting<DeviceBooleanSetting>("SyncDateTimeWithPos"); } }

        public DeviceBooleanSetting UseWithTsPiot { get { return GetSetting<DeviceBooleanSetting>("UseWithTsPiot"); } }

        #endregion

        #region public enum

        /// <summary>
        /// Members are not stored as integers. DefaultOfdConnection uses their ToString() text, for
        /// example "Ethernet", as value names, so renaming a member changes the stored name and
        /// stops older saved values from matching.
        /// </summary>
        public enum OfdConnectionType
        {
            EoU,
            Ethernet,
            Wifi,
            Gsm,
            Default,
            EoT
        }

        /// <summary>
        /// String codes used as the Name of each TimeZone option in DefaultTimeZone. Compare a
        /// selected value's Name against these constants rather than against labels, which come
        /// from localized resources.
        /// </summary>
        public static class TimeZone1011Modes
        {
            public const string NotTransmit = "none";
            public const string Computer = "pc";
            public const string Zone1 = "z1";
            public const string Zone2 = "z2";
            public const string Zone3 = "z3";
            public const string Zone4 = "z4";
            public const string Zone5 = "z5";
            public const string Zone6 = "z6";
            public const string Zone7 = "z7";
            public const string Zone8 = "z8";
            public const string Zone9 = "z9";
            public const string Zone10 = "z10";
            public const string Zone11 = "z11";
        }

        #endregion

        #region construct

        /// <summary>
        /// Static field initializers run in textual order, so every default must stay declared
        /// above OrderedDefaultSettings; moving one below it would leave a null in that list. Each
        /// default is a single shared instance, so changing one in place changes it for every
        /// reader of the list. Of the four connection kinds, TcpIp is the only one flagged
        /// IsDefault.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultConnectionType = new DeviceCustomEnumSetting
        {
            Name = "ConnectionType",
            IsList = true,
            Label = AtolResources.ConnectionType,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue {Name = "COM", IsDefault = false, Label = "COM"},
                new DeviceCustomEnumSettingValue {Name = "Usb", IsDefault = false, Label = "USB"},
                new DeviceCustomEnumSettingValue {Name = "TcpIp", IsDefault = true, Label = "TCP/IP"},
                new DeviceCustomEnumSettingValue {Name = "Bluetooth", IsDefault = false, Label = "Bluetooth"}
            }
        };

        /// <summary>
        /// Simple number setting starting at 1, allowed from 1 to 999.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultComPortNumber = new DeviceNumberSetting
        {
            Name = "ComPortNumber",
            Value = 1,
            Label = AtolResources.ComPort,
            MaxValue = 999,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Simple
        };

        /// <summary>
        /// The value names are the rates written as decimal text, for example "115200", which is
        /// the one flagged IsDefault. Parse Name to get a numeric rate.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultBaudRate = new DeviceCustomEnumSetting
        {
            Name = "BaudRate",
            Label = AtolResources.BaudRate,
            IsList = true,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue{ Name = "2400", IsDefault = false, Label = "2400"},
                new DeviceCustomEnumSettingValue{ Name = "4800", IsDefault = false, Label = "4800"},
                new DeviceCustomEnumSettingValue{ Name = "9600", IsDefault = false, Label = "9600"},
                new DeviceCustomEnumSettingValue{ Name = "19200", IsDefault = false, Label = "19200"},
                new DeviceCustomEnumSettingValue{ Name = "38400", IsDefault = false, Label = "38400"},
                new DeviceCustomEnumSettingValue{ Name = "57600", IsDefault = false, Label = "57600"},
                new DeviceCustomEnumSettingValue{ Name = "115200", IsDefault = true , Label = "115200"}
            }
        };

        /// <summary>
        /// No Value is set, so the starting address is whatever DeviceStringSetting uses when none
        /// is assigned.
        /// </summary>
        private static readonly DeviceStringSetting DefaultIpAddress = new DeviceStringSetting
        {
            Name = "IpAddress",
            Label = AtolResources.IpAddress
        };

        /// <summary>
        /// Starts at 5555 with an allowed range of 1 to 99999.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultIpPort = new DeviceNumberSetting
        {
            Name = "IpPort",
            Value = 5555,
            Label = AtolResources.IpPort,
            MaxValue = 99999,
            MinValue = 1,
            SettingKind = DeviceNumberSettingKind.Simple
        };

        /// <summary>
        /// Like IpAddress, this has only a name and a label and no starting value.
        /// </summary>
        private static readonly DeviceStringSetting DefaultMacAddress = new DeviceStringSetting
        {
            Name = "MacAddress",
            Label = AtolResources.MacAddress
        };

        /// <summary>
        /// Font numbers for all three groups share the range 0 to 9999 and start at 0.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultF0FontNumber = new DeviceNumberSetting
        {
            Name = "F0FontNumber",
            Value = 0,
            Label = AtolResources.F0FontNumber,
            MaxValue = 9999,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Simple
        };

        /// <summary>
        /// The starting flags differ by group. F0 has double width and double height both off, F1
        /// has only double width on, and F2 has both on.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultF0IsDoubleWidth = new DeviceBooleanSetting
        {
            Name = "F0IsDoubleWidth",
            Value = false,
            Label = AtolResources.F0IsDoubleWidth
        };

        private static readonly DeviceBooleanSetting DefaultF0IsDoubleHeight = new DeviceBooleanSetting
        {
            Name = "F0IsDoubleHeight",
            Value = false,
            Label = AtolResources.F0IsDoubleHeight
        };

        private static readonly DeviceNumberSetting DefaultF1FontNumber = new DeviceNumberSetting
        {
            Name = "F1FontNumber",
            Value = 0,
            Label = AtolResources.F1FontNumber,
            MaxValue = 9999,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Simple
        };

        /// <summary>
        /// F1 starts in double width but normal height.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultF1IsDoubleWidth = new DeviceBooleanSetting
        {
            Name = "F1IsDoubleWidth",
            Value = true,
            Label = AtolResources.F1IsDoubleWidth
        };

        private static readonly DeviceBooleanSetting DefaultF1IsDoubleHeight = new DeviceBooleanSetting
        {
            Name = "F1IsDoubleHeight",
            Value = false,
            Label = AtolResources.F1IsDoubleHeight
        };

        private static readonly DeviceNumberSetting DefaultF2FontNumber = new DeviceNumberSetting
        {
            Name = "F2FontNumber",
            Value = 0,
            Label = AtolResources.F2FontNumber,
            MaxValue = 9999,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Simple
        };

        /// <summary>
        /// F2 starts with both flags on, the only group doubled in both directions.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultF2IsDoubleWidth = new DeviceBooleanSetting
        {
            Name = "F2IsDoubleWidth",
            Value = true,
            Label = AtolResources.F2IsDoubleWidth
        };

        private static readonly DeviceBooleanSetting DefaultF2IsDoubleHeight = new DeviceBooleanSetting
        {
            Name = "F2IsDoubleHeight",
            Value = true,
            Label = AtolResources.F2IsDoubleHeight
        };

        /// <summary>
        /// Footer printing starts disabled.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultPrintFooter = new DeviceBooleanSetting
        {
            Name = "PrintFooter",
            Value = false,
            Label = AtolResources.PrintFooter
        };

        /// <summary>
        /// Values use the constructor taking a name and a label; EoU is the one value flagged
        /// IsDefault.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultOfdConnection = new DeviceCustomEnumSetting
        {
            Name = "OfdConnection",
            IsList = true,
            Label = AtolResources.OfdConnectionType,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue(OfdConnectionType.EoU.ToString(), AtolResources.OfdConnectionEoU) { IsDefault = true },
                new DeviceCustomEnumSettingValue(OfdConnectionType.Ethernet.ToString(), AtolResources.OfdConnectionEthernet) { IsDefault = false },
                new DeviceCustomEnumSettingValue(OfdConnectionType.Wifi.ToString(), AtolResources.OfdConnectionWifi) { IsDefault = false },
                new DeviceCustomEnumSettingValue(OfdConnectionType.Gsm.ToString(), AtolResources.OfdConnectionGsm) { IsDefault = false },
                new DeviceCustomEnumSettingValue(OfdConnectionType.Default.ToString(), AtolResources.OfdConnectionDefault){ IsDefault = false },
                new DeviceCustomEnumSettingValue(OfdConnectionType.EoT.ToString(), AtolResources.OfdConnectionEoT) { IsDefault = false }
            }
        };

        /// <summary>
        /// Thirteen options: none, pc, and z1 through z11. Only the pc option,
        /// TimeZone1011Modes.Computer, is flagged IsDefault.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultTimeZone = new DeviceCustomEnumSetting
        {
            Name = "TimeZone",
            IsList = true,
            Label = AtolResources.TimeZone,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.NotTransmit, AtolResources.TimeZoneNotTransmit) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Computer, AtolResources.TimeZone_Computer) { IsDefault = true },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone1, AtolResources.TimeZone1) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone2, AtolResources.TimeZone2) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone3, AtolResources.TimeZone3) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone4, AtolResources.TimeZone4) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone5, AtolResources.TimeZone5) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone6, AtolResources.TimeZone6) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone7, AtolResources.TimeZone7) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone8, AtolResources.TimeZone8) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone9, AtolResources.TimeZone9) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone10, AtolResources.TimeZone10) { IsDefault = false },
                new DeviceCustomEnumSettingValue(AtolSettings.TimeZone1011Modes.Zone11, AtolResources.TimeZone11) { IsDefault = false }
            }
        };

        /// <summary>
        /// Starts disabled. This and UseWithTsPiot come last in OrderedDefaultSettings, after all
        /// the font settings.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultSyncDateTimeWithPos = new DeviceBooleanSetting
        {
            Name = "SyncDateTimeWithPos",
            Value = false,
            Label = AtolResources.SyncDateTimeWithPos
        };

        /// <summary>
        /// Starts disabled. It is the final entry in OrderedDefaultSettings, which does not follow
        /// property order: PrintFooter, OfdConnection and TimeZone come before the font groups
        /// there.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultUseWithTsPiot = new DeviceBooleanSetting
        {
            Name = "UseWithTsPiot",
            Value = false,
            Label = AtolResources.UseWithTsPiot
        };

        /// <summary>
        /// Список настроек по умолчанию в том порядке, как их надо выводить в GUI.
        /// </summary>
        internal static readonly List<DeviceSetting> OrderedDefaultSettings = new List<DeviceSetting>
        {
            DefaultConnectionType,
            DefaultComPortNumber,
            DefaultBaudRate,
            DefaultIpAddress,
            DefaultIpPort,
            DefaultMacAddress,
            DefaultPrintFooter,
            DefaultOfdConnection,
            DefaultTimeZone,
            DefaultF0FontNumber,
            DefaultF0IsDoubleWidth,
            DefaultF0IsDoubleHeight,
            DefaultF1FontNumber,
            DefaultF1IsDoubleWidth,
            DefaultF1IsDoubleHeight,
            DefaultF2FontNumber,
            DefaultF2IsDoubleWidth,
            DefaultF2IsDoubleHeight,
            DefaultSyncDateTimeWithPos,
            DefaultUseWithTsPiot,
        };

        #endregion
    }
}
