// Stand-in for the site behind Server.Site (EVLERIO_SERVER), which can't be had here. The licence
// route always refuses, so dictation stays behind the licence check; the clean route hands the
// text back unchanged; feedback is accepted; the model files come from the folder named on the
// command line.
//   dotnet run --project stubs/Site -- --urls http://127.0.0.1:5080 <model folder>
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
// The one argument that is neither an option nor an option's value names the model folder.
var models = args.Where((a, i) => !a.StartsWith('-') && (i == 0 || !args[i - 1].StartsWith('-'))).LastOrDefault() ?? ".";

app.MapPost("/api/license", () => Results.StatusCode(StatusCodes.Status401Unauthorized));

app.MapPost("/api/clean", (CleanRequest request) => Results.Json(new { text = request.Text }));

app.MapPost("/api/feedback", () => Results.Ok());

app.MapGet("/models/parakeet-tdt-0.6b-v3-int8/{file}", (string file) =>
{
    var path = Path.GetFullPath(Path.Combine(models, Path.GetFileName(file)));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();

record CleanRequest(string Text, string Style, string[] Vocabulary);
