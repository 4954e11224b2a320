// Stand-in for the POS host's device settings (Brarovo.Front.Api): the members that the plug-in calls.
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Device.Results;

namespace Brarovo.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public string FactoryCode { get; set; }
        public string Description { get; set; }
        public bool Autorun { get; set; }
        public List<DeviceSetting> Settings { get; set; }
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; }
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; }
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public enum DeviceNumberSettingKind
    {
        Simple,
        Integer
    }

    public class DeviceNumberSetting : DeviceSetting
    {
        public decimal? Value { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
    }

    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public class DeviceCustomEnumSetting : DeviceSetting
    {
        public bool IsList { get; set; }
        public List<DeviceCustomEnumSettingValue> Values { get; set; }
    }

    public class DeviceCustomEnumSettingValue
    {
        public DeviceCustomEnumSettingValue()
        {
        }

        public DeviceCustomEnumSettingValue(string name, string label)
        {
            Name = name;
            Label = label;
        }

        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string taxId, bool isTaxable, bool isCalculated, decimal taxPercent, string name)
        {
            TaxId = taxId;
            IsTaxable = isTaxable;
            IsCalculated = isCalculated;
            TaxPercent = taxPercent;
            Name = name;
        }

        public string TaxId { get; }
        public bool IsTaxable { get; }
        public bool IsCalculated { get; }
        public decimal TaxPercent { get; }
        public string Name { get; }
    }
}
