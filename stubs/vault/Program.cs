// Stand-in for a HashiCorp Vault server, which cannot be had here: it serves the KV-v2 read call
// that VaultSignerKeyProvider makes (GET /v1/<path> with X-Vault-Token) and nothing more.
using System.Text.Json;

namespace Stubs.Vault;

public static class Program
{
    /// <summary>
    /// Arguments: a JSON file mapping each secret path to an object of string values, and the
    /// token that requests must carry. Listens on http://localhost:8200 unless --urls says otherwise.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args is not [var secretsFile, var token, ..])
        {
            Console.Error.WriteLine("usage: vault <secrets.json> <token> [--urls http://localhost:8200]");
            return 2;
        }

        var secrets = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
            File.ReadAllText(secretsFile))!;

        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        app.MapGet("/v1/{**path}", (string path, HttpRequest request) =>
        {
            if (request.Headers["X-Vault-Token"] != token)
                return Results.Json(new { errors = new[] { "permission denied" } }, statusCode: 403);
            return secrets.TryGetValue(path, out var data)
                ? Results.Json(new { data = new { data } })
                : Results.Json(new { errors = Array.Empty<string>() }, statusCode: 404);
        });
        app.Run(builder.Configuration["urls"] ?? "http://localhost:8200");
        return 0;
    }
}
