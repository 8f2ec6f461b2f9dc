// Stand-in for the exam organisation's web API and its sign-in service (token endpoint), on 127.0.0.1.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure.Storage.Blobs;

public static class ExamServerHost
{
    /// <summary>
    /// No overview: this file's first line of code has no line number.
    /// </summary>
    const string AzuriteConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server from its command line: --account (required), --port, --data, --store,
    /// --blob, --container. The caller starts it (Run, or StartAsync/StopAsync in tests).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        string Option(string name, string fallback)
        {
            var i = Array.IndexOf(args, "--" + name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        var account = Option("account", null) ?? throw new ArgumentException("--account <userPrincipalName> is required");
        var port = int.Parse(Option("port", "5080"));
        var dataFile = Option("data", Path.Combine(AppContext.BaseDirectory, "exams.json"));
        var store = Directory.CreateDirectory(Option("store", "exam-server-store")).FullName;
        CreateContainer(Option("blob", AzuriteConnectionString), Option("container", "examfiles"));

        // Issued access tokens and the account each was issued for.
        var tokens = new ConcurrentDictionary<string, string>();

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"Exam server for {account} listening on {app.Urls.First()}"));

        app.Use(async (context, next) =>
        {
            var request = context.Request;
            if (request.Path.StartsWithSegments("/api/exam"))
            {
                var authorization = request.Headers.Authorization.ToString();
                if (!authorization.StartsWith("Bearer ") || !tokens.TryGetValue(authorization["Bearer ".Length..], out var signedIn))
                {
                    // The 401 carries no WWW-Authenticate header, which HTTP requires on every 401
                    // response.
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                }
                else
                {
                    context.Items["account"] = signedIn;
                    await next();
                }
            }
            else
            {
                await next();
            }
            Console.WriteLine($"{request.Method} {request.Path} -> {context.Response.StatusCode}");
        });

        app.MapPost("/oauth2/token", async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            // Only client_id is checked; grant_type, client credentials and any code or password
            // are ignored, whereas an OAuth 2.0 token endpoint requires grant_type and validates
            // the grant.
            if (string.IsNullOrEmpty(form?["client_id"]))
            {
                return Results.BadRequest(new { error = "invalid_request", error_description = "client_id is missing" });
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Each token is issued for the --account user and never removed, so the 3600-second
            // expires_in is not enforced and a token stays valid until the server stops.
            tokens[token] = account;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, user_principal_name = account });
        });

        app.MapGet("/api/exam/getCurrentExamsAsync", (HttpContext context) =>
        {
            var exams = JsonNode.Parse(File.ReadAllText(dataFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsArray();
            var own = new JsonArray(exams.Where(e => (string)e["UserPrincipalName"] == (string)context.Items["account"]).Select(e => e.DeepClone()).ToArray());
            // An exam received through saveExamDataAsync is reported with the state it was stored in.
            foreach (var exam in own)
            {
                var stored = Path.Combine(store, (string)exam["ExamID"] + ".json");
                if (File.Exists(stored))
                {
                    exam["ExamStateID"] = JsonNode.Parse(File.ReadAllText(stored))["ExamStateID"]?.DeepClone();
                }
            }
            return Results.Text(own.ToJsonString(), "application/json");
        });

        app.MapPost("/api/exam/saveExamDataAsync", async (HttpRequest request) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            string examId = null;
            try
            {
                examId = (string)(JsonNode.Parse(body) as JsonObject)?["ExamID"];
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
            }
            if (string.IsNullOrEmpty(examId))
            {
                return Results.BadRequest("The body must be a JSON exam with an ExamID.");
            }
            await File.WriteAllTextAsync(Path.Combine(store, examId + ".json"), body);
            return Results.Ok();
        });

        return app;
    }

    /// <summary>
    /// Creates the blob container the app uploads recordings to; without the blob service it only warns.
    /// </summary>
    static void CreateContainer(string connectionString, string container)
    {
        var options = new BlobClientOptions();
        options.Retry.MaxRetries = 0;
        options.Retry.NetworkTimeout = TimeSpan.FromSeconds(5);
        try
        {
            new BlobContainerClient(connectionString, container, options).CreateIfNotExists();
        }
        catch (Exception e)
        {
            Console.WriteLine($"Warning: blob container '{container}' not created ({e.Message.Split('\n')[0].Trim()}); going on without it.");
        }
    }
}
