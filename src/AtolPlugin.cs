/*
 * Registers the fiscal register factory with the host when the plugin is constructed and keeps the
 * returned handle until Dispose releases it.
 */
using System;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.AtolFiscalRegister
{
    [PluginLicenseModuleId(21025001)]
    public sealed class AtolPlugin : IFrontPlugin
    {
        /// <summary>
        /// Stays null when registration throws one of the two handled exceptions.
        /// </summary>
        private IDisposable subscriptions;

        public void Dispose()
        {
            // The null check lets Dispose run after a failed registration, and clearing the field
            // turns a second call into a no-op.
            subscriptions?.Dispose();
            subscriptions = null;
        }

        public AtolPlugin()
        {
            PluginContext.Log.Info("Registering Atol plugin...");
            var cashRegisterFactory = new AtolFactory();
            // License and registration failures are only logged as warnings before returning. Any
            // other exception leaves the constructor.
            try
            {
                subscriptions = PluginContext.Operations.RegisterCashRegisterFactory(cashRegisterFactory);
            }

            catch (LicenseRestrictionException e)
            {
                PluginContext.Log.Warn(e.Message);
                return;
            }
            catch (PaymentSystemRegistrationException rex)
            {
                PluginContext.Log.Warn("Atol plugin registration error, code=" + cashRegisterFactory.FactoryCode + ", description=" + cashRegisterFactory.Description + ", reason: " + rex.Message);
                return;
            }

            // Reached only when registration succeeded.
            PluginContext.Log.Info("Atol plugin: code=" + cashRegisterFactory.FactoryCode + ", description='" + cashRegisterFactory.Description + "' was successfully registered on server.");
        }
    }
}
