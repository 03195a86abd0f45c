// Namespaces that files import with `using` (StartupHelper.cs: Model.Database, Model.Extensions;
// RegisterInstrumentManager.cs: Model.ExternalApiModel; AgentServiceStartup.cs: Model.Comms.Acq,
// Model.Comms.Ast) but take no type from: each needs one type to exist.

namespace Brimerel.Agent.Service.Model.Database
{
    /// <summary>
    /// This type is empty and internal. It exists only so the namespace is declared and the using
    /// directives that name it compile.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Brimerel.Agent.Service.Model.Extensions
{
    /// <summary>
    /// Same purpose as the anchor above, for this namespace.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Brimerel.Agent.Service.Model.ExternalApiModel
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Brimerel.Agent.Service.Model.Comms.Acq
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Brimerel.Agent.Service.Model.Comms.Ast
{
    internal static class NamespaceAnchor
    {
    }
}
