// Stand-in for Microsoft.Owin.Cors and System.Web.Cors (packages Microsoft.Owin.Cors, Microsoft.AspNet.Cors; not served):
// the CORS policy and its provider, applied by the UseCors middleware (OwinExtensions.cs).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Cors;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool AllowAnyOrigin { get; set; }
        public bool SupportsCredentials { get; set; }
        public IList<string> Headers { get; } = new List<string>();
        public IList<string> Methods { get; } = new List<string>();
        public IList<string> Origins { get; } = new List<string>();
    }
}

namespace Microsoft.Owin.Cors
{
    public interface ICorsPolicyProvider
    {
        Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request);
    }

    public class CorsPolicyProvider : ICorsPolicyProvider
    {
        public Func<IOwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; } = request => Task.FromResult<CorsPolicy>(null);

        public virtual Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request) => PolicyResolver(request);
    }

    /// <summary>
    /// Only PolicyProvider is kept here, while the library's CorsOptions also has the static
    /// AllowAll and a CorsEngine.
    /// </summary>
    public class CorsOptions
    {
        public ICorsPolicyProvider PolicyProvider { get; set; }
    }
}
