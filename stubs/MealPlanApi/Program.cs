// Stand-in for the meal-planning web API, which can't be reached here. It serves only the two
// requests the connector makes, from its own data file (setting "DataFile", default data.json
// beside the program), read anew on every request:
//   GET /mealplanner/{username}/templates            -> {"templates":[{"id","name"}]}
//   GET /mealplanner/{username}/day/{date}?hash=...  -> {"date","day","items":[...]}
// The username "*" means the user named by the "username" query parameter. The API key comes in
// the X-Galmeza-Api-Key header or the apiKey query parameter, as the connector sends it; a wrong
// key or hash answers 401, an unknown user 404.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var dataFile = Path.GetFullPath(app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));

app.MapGet("/mealplanner/{username}/templates", (HttpRequest request, string username) =>
{
    var (user, failure) = Authorize(request, username);
    return failure ?? Results.Json(new { templates = user!.Templates.Select(t => new { id = t.Id, name = t.Name }) });
});

app.MapGet("/mealplanner/{username}/day/{date}", (HttpRequest request, string username, string date) =>
{
    var (user, failure) = Authorize(request, username);
    if (failure != null)
        return failure;
    if (request.Query["hash"] != user!.Hash)
        return Results.Unauthorized();
    if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        return Results.BadRequest(new { message = "The date must be in the format yyyy-MM-dd." });

    return Results.Json(new
    {
        date = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeSeconds(),
        day = day.DayOfWeek.ToString(),
        items = user.Items.Where(i => i.Date == day).Select(i => new { id = i.Id, slot = i.Slot, position = i.Position, type = i.Type, value = i.Value })
    });
});

app.Run();

(User? user, IResult? failure) Authorize(HttpRequest request, string username)
{
    if (username == "*")
        username = request.Query["username"].ToString();
    var user = ReadUsers().FirstOrDefault(u => u.Username == username);
    if (user == null)
        return (null, Results.NotFound(new { message = $"Unknown user '{username}'." }));

    var apiKey = request.Headers["X-Galmeza-Api-Key"].FirstOrDefault() ?? request.Query["apiKey"].FirstOrDefault();
    return apiKey == user.ApiKey ? (user, null) : (null, Results.Unauthorized());
}

List<User> ReadUsers() =>
    JsonSerializer.Deserialize<MealPlanData>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.Users;

record MealPlanData(List<User> Users);

record User(string Username, string ApiKey, string Hash, List<Template> Templates, List<PlannedItem> Items);

record Template(int Id, string Name);

record PlannedItem(DateOnly Date, int Id, int Slot, int Position, string Type, ItemValue Value);

record ItemValue([property: JsonPropertyName("id")] int Id, [property: JsonPropertyName("servings")] double Servings, [property: JsonPropertyName("title")] string Title);
