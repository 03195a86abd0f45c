// Namespaces that files import with `using` but take no type from: each needs one type to exist.
namespace Brimerel.Agent.Service.ApiRequestCache
{
    /// <summary>
    /// These empty types exist only so each namespace is defined. Deleting one breaks every file
    /// that imports that namespace with `using`, even though no type is taken from it.
    /// </summary>
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Autofac
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Managers
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.NAA
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.OnlineAlert
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.SignalR
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.DeviceConnect.RegisterInstrumentManager
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Logic.AccessControl
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Logic.CommandLogger
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Logic.DataCleanup
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Logic.FileRetryManagement
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Logic.SerialNumber
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Logic.Synchronization
{
    internal static class NamespaceAnchor { }
}

namespace Brimerel.Agent.Service.Contracts.Managers
{
    internal static class NamespaceAnchor { }
}
