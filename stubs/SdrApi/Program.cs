// Stand-in for the study definitions repository API, which can't be had here: a minimal API that
// serves the study JSON files of one folder, over plain HTTP (the client certificate is not
// checked). Settings, as arguments or environment: --urls (default http://localhost:5080),
// --token (the bearer token it accepts), --studies (the folder of <studyId>.json files, relative
// to the content root; default studies, which is stubs/SdrApi/studies under dotnet run).
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();

string? token = app.Configuration["token"];
string studies = Path.Combine(app.Environment.ContentRootPath, app.Configuration["studies"] ?? "studies");

IResult GetStudy(HttpRequest request, string studyId)
{
    if (token == null || request.Headers.Authorization.ToString() != $"Bearer {token}")
    {
        return Results.Unauthorized();
    }
    if (!request.Headers.ContainsKey("usdmVersion"))
    {
        return Results.BadRequest();
    }

    string file = Path.Combine(studies, studyId + ".json");
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
}

app.MapGet("/studydefinitions/{studyId}", GetStudy);
app.MapGet("/{version}/studydefinitions/{studyId}", GetStudy);
app.Run(app.Configuration["urls"] ?? "http://localhost:5080");
