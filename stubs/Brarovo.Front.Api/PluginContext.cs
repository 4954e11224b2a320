// Stand-in for the front-office POS host (Brarovo.Front.Api): the host program is not here, so this
// plain stand-in holds only the members that the plug-in calls. Its licence service always refuses.
using System;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public static class PluginContext
    {
        public static ILog Log { get; } = new ConsoleLog();

        public static IOperationService Operations { get; } = new OperationService();

        private sealed class ConsoleLog : ILog
        {
            public void Info(string message) => Console.WriteLine("INFO  " + message);
            public void Warn(string message) => Console.WriteLine("WARN  " + message);
            public void Error(string message) => Console.WriteLine("ERROR " + message);
        }

        private sealed class OperationService : IOperationService
        {
            public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
            {
                throw LicenseService.Refuse(factory.GetType().Assembly);
            }
        }
    }

    /// <summary>
    /// Licence stand-in: it reads the plug-in's licence module id and always refuses it.
    /// </summary>
    internal static class LicenseService
    {
        public static LicenseRestrictionException Refuse(Assembly pluginAssembly)
        {
            var moduleId = pluginAssembly.GetTypes()
                .Select(type => type.GetCustomAttribute<PluginLicenseModuleIdAttribute>())
                .FirstOrDefault(attribute => attribute != null)?.ModuleId;
            return new LicenseRestrictionException($"No licence for module {moduleId}: the plug-in's operations are not available.");
        }
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }

        public DeviceException(string format, params object[] args) : base(string.Format(format, args))
        {
        }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }
}
