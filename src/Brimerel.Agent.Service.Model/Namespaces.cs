// First-commit files import these namespaces (StartupHelper.cs: Model.Database, Model.Extensions;
// RegisterInstrumentManager.cs: Model.ExternalApiModel; AgentServiceStartup.cs: Model.Comms.Acq,
// Model.Comms.Ast) but use nothing from them. A namespace exists only with a type in it.

namespace Brimerel.Agent.Service.Model.Database
{
    internal static class DatabaseNamespace
    {
    }
}

namespace Brimerel.Agent.Service.Model.Extensions
{
    internal static class ExtensionsNamespace
    {
    }
}

namespace Brimerel.Agent.Service.Model.ExternalApiModel
{
    internal static class ExternalApiModelNamespace
    {
    }
}

namespace Brimerel.Agent.Service.Model.Comms.Acq
{
    internal static class AcqNamespace
    {
    }
}

namespace Brimerel.Agent.Service.Model.Comms.Ast
{
    internal static class AstNamespace
    {
    }
}
