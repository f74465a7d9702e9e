/*
 * Reads a JSON template from the templates folder under the web root and returns it as a
 * JsonObject.
 */
using System.Text.Json.Nodes;

namespace Meldaren.Payments.Example.Infrastructure;

public sealed partial class JsonTemplateLoader
{
    private readonly string templateRootPath;

    public JsonTemplateLoader(IWebHostEnvironment environment)
    {
        // Without a web root, it falls back to wwwroot under the content root.
        templateRootPath = Path.Combine(environment.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot"), "templates");
    }

    public async Task<JsonObject> LoadAsync(string relativePath, CancellationToken cancellationToken)
    {
        var fullPath = Path.Combine(templateRootPath, relativePath);
        var content = await File.ReadAllTextAsync(fullPath, cancellationToken);
        // A file holding an array or a scalar is rejected with this exception. A missing file
        // throws from the read above.
        return JsonNode.Parse(content) as JsonObject
            ?? throw new InvalidOperationException($"The template '{relativePath}' is not a valid JSON object.");
    }
}
