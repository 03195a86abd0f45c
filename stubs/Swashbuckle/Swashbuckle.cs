// Stand-in for Swashbuckle.Application (package Swashbuckle.Core, not served): /swagger/docs/{apiVersion} answers
// a Swagger 2.0 document built from Web API's ApiExplorer; /swagger and /swagger/ui/... a plain HTML page of the
// operations (DocExpansion: None = sections closed, List = open, Full = open with parameters).
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Swashbuckle.Application
{
    public enum DocExpansion
    {
        None,
        List,
        Full
    }

    public class SwaggerDocsConfig
    {
        internal string Version = "v1";
        internal string Title = "API";

        /// <summary>
        /// Swashbuckle returns an InfoBuilder here for further info such as description, contact
        /// and license; this stub returns the config itself and keeps only the version and title.
        /// </summary>
        public SwaggerDocsConfig SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
            return this;
        }
    }

    public class SwaggerUiConfig
    {
        internal DocExpansion Expansion;

        public void DocExpansion(DocExpansion docExpansion) => Expansion = docExpansion;
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _config;
        private readonly SwaggerDocsConfig _docs;

        internal SwaggerEnabledConfiguration(HttpConfiguration config, SwaggerDocsConfig docs)
        {
            _config = config;
            _docs = docs;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure = null)
        {
            var ui = new SwaggerUiConfig();
            configure?.Invoke(ui);
            var handler = new SwaggerHandler(request => Html(SwaggerDocument.Build(request, _config, _docs), ui.Expansion,
                _config.VirtualPathRoot.TrimEnd('/') + "/swagger/docs/" + _docs.Version));
            _config.Routes.MapHttpRoute("swagger_ui_shortcut", "swagger", null, null, handler);
            _config.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{*assetPath}", null, null, handler);
        }

        private static HttpResponseMessage Html(JObject doc, DocExpansion expansion, string docsUrl)
        {
            Func<object, string> enc = o => WebUtility.HtmlEncode(o?.ToString());
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
                .Append(enc(doc["info"]["title"])).Append("</title></head><body><h1>").Append(enc(doc["info"]["title"]))
                .Append(" ").Append(enc(doc["info"]["version"])).Append("</h1><p><a href=\"").Append(enc(docsUrl))
                .Append("\">Swagger 2.0 document</a></p>");
            var operations = ((JObject)doc["paths"]).Properties()
                .SelectMany(path => ((JObject)path.Value).Properties().Select(op => new { Path = path.Name, Method = op.Name, Op = (JObject)op.Value }))
                .GroupBy(o => (string)o.Op["tags"][0]).OrderBy(g => g.Key);
            foreach (var tag in operations)
            {
                html.Append("<details").Append(expansion == DocExpansion.None ? "" : " open").Append("><summary><b>")
                    .Append(enc(tag.Key)).Append("</b></summary><ul>");
                foreach (var o in tag)
                {
                    html.Append("<li><b>").Append(enc(o.Method.ToUpperInvariant())).Append("</b> <code>").Append(enc(o.Path))
                        .Append("</code> ").Append(enc(o.Op["operationId"]));
                    if (expansion == DocExpansion.Full)
                        html.Append("<br>").Append(string.Join(", ", o.Op["parameters"].Select(p => enc(p["name"] + " (" + p["in"] + ")"))));
                    html.Append("</li>");
                }
                html.Append("</ul></details>");
            }
            html.Append("</body></html>");
            return new HttpResponseMessage { Content = new StringContent(html.ToString(), Encoding.UTF8, "text/html") };
        }
    }

    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration config, Action<SwaggerDocsConfig> configure = null)
        {
            var docs = new SwaggerDocsConfig();
            configure?.Invoke(docs);
            // The apiVersion in the path is never checked, so any value gets the one document,
            // whereas Swashbuckle answers 404 for a version it does not know.
            config.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerHandler(request =>
            {
                var doc = SwaggerDocument.Build(request, config, docs);
                return new HttpResponseMessage { Content = new StringContent(doc.ToString(), Encoding.UTF8, "application/json") };
            }));
            return new SwaggerEnabledConfiguration(config, docs);
        }
    }

    internal class SwaggerHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

        public SwaggerHandler(Func<HttpRequestMessage, HttpResponseMessage> answer)
        {
            _answer = answer;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(_answer(request));
    }

    internal static class SwaggerDocument
    {
        public static JObject Build(HttpRequestMessage request, HttpConfiguration config, SwaggerDocsConfig docs)
        {
            var resolver = config.Formatters.JsonFormatter?.SerializerSettings.ContractResolver ?? new DefaultContractResolver();
            var paths = new JObject();
            foreach (var api in config.Services.GetApiExplorer().ApiDescriptions.OrderBy(a => a.RelativePath))
            {
                var path = "/" + Regex.Replace(api.RelativePath.Split('?')[0], @"\{\*?([^}:?=]+)[^}]*\}", "{$1}");
                var item = paths[path] as JObject;
                if (item == null)
                    paths[path] = item = new JObject();
                var controller = api.ActionDescriptor.ControllerDescriptor.ControllerName;
                var op = new JObject
                {
                    ["tags"] = new JArray(controller),
                    ["operationId"] = controller + "_" + api.ActionDescriptor.ActionName,
                    ["produces"] = new JArray(api.SupportedResponseFormatters.SelectMany(f => f.SupportedMediaTypes).Select(m => m.MediaType).Distinct()),
                    ["parameters"] = new JArray(api.ParameterDescriptions.Select(p => Parameter(p, path, resolver))),
                    ["responses"] = Responses(api, resolver)
                };
                if (!string.IsNullOrEmpty(api.Documentation))
                    op["summary"] = api.Documentation;
                item[api.HttpMethod.Method.ToLowerInvariant()] = op;
            }
            return new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["version"] = docs.Version, ["title"] = docs.Title },
                ["host"] = request.RequestUri.Authority,
                ["basePath"] = config.VirtualPathRoot,
                ["schemes"] = new JArray(request.RequestUri.Scheme),
                ["paths"] = paths
            };
        }

        private static JObject Parameter(ApiParameterDescription p, string path, IContractResolver resolver)
        {
            var type = p.ParameterDescriptor?.ParameterType ?? typeof(string);
            var schema = Schema(type, resolver, 0);
            var location = path.Contains("{" + p.Name + "}") ? "path"
                : p.Source == ApiParameterSource.FromBody || (p.Source == ApiParameterSource.Unknown && (string)schema["type"] == "object") ? "body"
                : "query";
            var result = new JObject
            {
                ["name"] = p.Name,
                ["in"] = location,
                ["required"] = location == "path" || (p.ParameterDescriptor != null && !p.ParameterDescriptor.IsOptional)
            };
            if (!string.IsNullOrEmpty(p.Documentation))
                result["description"] = p.Documentation;
            if (location == "body")
                result["schema"] = schema;
            else if ((string)schema["type"] == "object")
                result["type"] = "string";
            else
                result.Merge(schema);
            return result;
        }

        private static JObject Responses(ApiDescription api, IContractResolver resolver)
        {
            var type = api.ResponseDescription.ResponseType ?? api.ResponseDescription.DeclaredType;
            if (type == null || type == typeof(void))
                return new JObject { ["204"] = new JObject { ["description"] = "No Content" } };
            var ok = new JObject { ["description"] = "OK" };
            if (!typeof(IHttpActionResult).IsAssignableFrom(type) && !typeof(HttpResponseMessage).IsAssignableFrom(type))
                ok["schema"] = Schema(type, resolver, 0);
            return new JObject { ["200"] = ok };
        }

        // Swagger schema of a type as the JSON formatter writes it (property names from its contract resolver).
        private static JObject Schema(Type type, IContractResolver resolver, int depth)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Enums come out as strings listing their names, whereas Swashbuckle by default
            // describes them as integers unless DescribeAllEnumsAsStrings is set.
            if (type.IsEnum)
                return new JObject { ["type"] = "string", ["enum"] = new JArray(Enum.GetNames(type)) };
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return new JObject { ["type"] = "boolean" };
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32:
                    return new JObject { ["type"] = "integer", ["format"] = "int32" };
                case TypeCode.Int64: case TypeCode.UInt64: return new JObject { ["type"] = "integer", ["format"] = "int64" };
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal: return new JObject { ["type"] = "number" };
                case TypeCode.DateTime: return new JObject { ["type"] = "string", ["format"] = "date-time" };
                case TypeCode.String: case TypeCode.Char: return new JObject { ["type"] = "string" };
            }
            if (type == typeof(DateTimeOffset))
                return new JObject { ["type"] = "string", ["format"] = "date-time" };
            if (type == typeof(Guid) || type == typeof(TimeSpan) || type == typeof(Uri))
                return new JObject { ["type"] = "string" };
            if (type == typeof(byte[]))
                return new JObject { ["type"] = "string", ["format"] = "byte" };
            // Swashbuckle lists complex types once under definitions and refers to them with $ref;
            // this stub writes every schema inline, and past nesting depth 4 it gives an empty
            // schema.
            var contract = resolver.ResolveContract(type);
            if (contract is JsonArrayContract array)
                return new JObject { ["type"] = "array", ["items"] = depth < 4 ? Schema(array.CollectionItemType ?? typeof(object), resolver, depth + 1) : new JObject() };
            if (contract is JsonDictionaryContract dictionary)
                return new JObject { ["type"] = "object", ["additionalProperties"] = depth < 4 ? Schema(dictionary.DictionaryValueType ?? typeof(object), resolver, depth + 1) : new JObject() };
            var result = new JObject { ["type"] = "object" };
            if (contract is JsonObjectContract obj && depth < 4)
                result["properties"] = new JObject(obj.Properties.Where(p => !p.Ignored)
                    .Select(p => new JProperty(p.PropertyName, Schema(p.PropertyType, resolver, depth + 1))));
            return result;
        }
    }
}
