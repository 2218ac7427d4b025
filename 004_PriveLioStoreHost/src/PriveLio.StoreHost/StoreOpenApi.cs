using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.OpenApi;

namespace PriveLio.StoreHost;

/// <summary>
/// The store server's OpenAPI document. Two things are added on top of what the endpoints describe:
///
///  - <b>Securing the paths</b>: the document declares the bearer session scheme and requires it.
///  - <b>The money type</b>: <c>decimal</c> serialises as a JSON <i>string</i>. The schema
///    transformer below describes every decimal, named or nested, in that wire form.
/// </summary>
internal static class StoreOpenApi
{
    public const string Path = "/api/v1/openapi.json";

    public static IServiceCollection AddStoreOpenApi(this IServiceCollection services) =>
        services.AddOpenApi("v1", o =>
        {
            o.AddDocumentTransformer((document, _, _) =>
            {
                document.Info = new OpenApiInfo
                {
                    Title = "PriveLio StoreHost API",
                    Version = "v1",
                    Description = "The store server's API (docs/api.md). Decimals are JSON strings " +
                        "(\"1250.00\"); enums are snake_case strings; posting endpoints take a client " +
                        "commandId and are idempotent; errors use one envelope " +
                        "{ error: { code, message, details, correlationId } }. Tenant and branch come " +
                        "from the session, never from the request.",
                };
                document.Components ??= new OpenApiComponents();
                document.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();
                document.Components.SecuritySchemes["session"] = new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.Http,
                    Scheme = "bearer",
                    Description = "The token from POST /api/v1/auth/login. Tills on other PCs also send " +
                        "X-PriveLio-Device (ADR 0009).",
                };
                // Every API operation requires the session.
                document.Security ??= [];
                document.Security.Add(new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("session", document)] = [],
                });
                return Task.CompletedTask;
            });

            o.AddSchemaTransformer((schema, context, _) =>
            {
                var type = context.JsonTypeInfo.Type;
                if (type == typeof(decimal) || type == typeof(decimal?))
                {
                    schema.Type = type == typeof(decimal?) ? JsonSchemaType.String | JsonSchemaType.Null : JsonSchemaType.String;
                    schema.Format = "decimal";
                    schema.Pattern = @"^-?\d+(\.\d+)?$";
                    schema.Description ??= "A decimal as a string, e.g. \"1250.00\".";
                }
                return Task.CompletedTask;
            });
        });
}
