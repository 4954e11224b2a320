/*
 * Supplies the fiscal register's default device settings and builds cash register instances from
 * saved settings. The constructor computes the defaults once, and that builder reads FactoryCode
 * and Description, which are expression-bodied and so are ready before the property is set. Create
 * checks its settings argument and then hands both arguments to AtolCashRegister.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Front.Api.AtolFiscalRegister.Resources;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.AtolFiscalRegister
{
    sealed class AtolFactory : ICashRegisterFactory
    {
        public AtolFactory()
        {
            // The defaults are built once here, so every read of DefaultDeviceSettings returns
            // this same object.
            DefaultDeviceSettings = InitDefaultDeviceSettings();
        }

        /// <summary>
        /// A fixed string returned on every call; it is copied into the default settings and
        /// written to the plugin's registration log lines.
        /// </summary>
        public string FactoryCode => "{19534DAA-B860-4EF3-9F24-F7D53E9174D5}";
        public string Description => AtolResources.AtolFiscalRegisterName;
        public DeviceSettings DefaultDeviceSettings { get; }

        private DeviceSettings InitDefaultDeviceSettings()
        {
            // The default line width of 42 lies inside the allowed range of 10 to 100, and all
            // three become the integer setting's Value, MinValue and MaxValue.
            var defFont0Width = 42;
            var minFont0Width = 10;
            var maxFont0Width = 100;

            // The ordered settings list comes from AtolSettings and the tax items from
            // AtolCashRegister.Taxes. Of the four protocol version choices, only "1.0" has
            // IsDefault set.
            return new CashRegisterSettings
            {
                FactoryCode = FactoryCode,
                Description = Description,
                Settings = AtolSettings.OrderedDefaultSettings,
                Font0Width = new DeviceNumberSetting
                {
                    Name = "Font0Width",
                    Value = defFont0Width,
                    Label = AtolResources.Font0Width,
                    MaxValue = maxFont0Width,
                    MinValue = minFont0Width,
                    SettingKind = DeviceNumberSettingKind.Integer
                },
                OfdProtocolVersion = new DeviceCustomEnumSetting
                {
                    Name = "OfdProtocolVersion",
                    Label = AtolResources.OfdProtocolVersion,
                    Values = new List<DeviceCustomEnumSettingValue>
                    {
                        new DeviceCustomEnumSettingValue {Name = "1.0", IsDefault = true, Label = "1.0"},
                        new DeviceCustomEnumSettingValue {Name = "1.05", IsDefault = false, Label = "1.05"},
                        new DeviceCustomEnumSettingValue {Name = "1.1", IsDefault = false, Label = "1.1"},
                        new DeviceCustomEnumSettingValue {Name = "1.2", IsDefault = false, Label = "1.2"}
                    }
                },
                FiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType>
                {
                    new FiscalRegisterPaymentType
                    {
                        // Each payment type uses its number 0 to 4 as Id and prefixes that number
                        // to the resource name, so the card entry gets Id "1" and Name "1 - " plus
                        // the card payment text. Invariant culture keeps the digits independent of
                        // the current culture.
                        Id = 0.ToString(CultureInfo.InvariantCulture),
                        Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                            0, AtolResources.CashPaymentName)
                    },
                    new FiscalRegisterPaymentType
                    {
                        Id = 1.ToString(CultureInfo.InvariantCulture),
                        Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                            1, AtolResources.CardPaymentName)
                    },
                    new FiscalRegisterPaymentType
                    {
                        Id = 2.ToString(CultureInfo.InvariantCulture),
                        Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                            2, AtolResources.PrepaymentName)
                    },
                    new FiscalRegisterPaymentType
                    {
                        Id = 3.ToString(CultureInfo.InvariantCulture),
                        Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                            3, AtolResources.CreditPaymentName)
                    },
                    new FiscalRegisterPaymentType
                    {
                        Id = 4.ToString(CultureInfo.InvariantCulture),
                        Name = string.Format(CultureInfo.InvariantCulture, "{0} - {1}",
                            4, AtolResources.ConsiderationPaymentName)
                    }
                },
                FiscalRegisterTaxItems = AtolCashRegister.Taxes
            };
        }

        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            // Null settings are rejected before construction; deviceId is passed on unchecked.
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            return new AtolCashRegister(deviceId, settings);
        }
    }
}
