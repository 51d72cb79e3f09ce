// Stand-in for the plant's STP server, which can't be had here; it is not the real server.
// At start it loads an archive from the JSON files of its data folder (--data DIR serves another)
// and answers the calls of DataClients by filtering that archive. README.md tells the data format.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dir = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new ArchiveTime() } };
List<T> Load<T>(string name) => JsonSerializer.Deserialize<List<T>>(File.ReadAllText(Path.Combine(dir, name + ".json")), options);

var cycles = Load<Cycle>("techcycles");
var analogs = Load<Entry<double?>>("analog");
var discrets = Load<Entry<bool?>>("discret");
var pasports = Load<Pasport>("pasports");
var messages = Load<Entry<string>>("ish");
var protects = Load<Entry<int>>("protect");
var files = Load<Entry<string>>("files");

app.MapGet("/techcycle", (int vdp, DateTime from, DateTime to) =>
    cycles.Where(c => c.vdp == vdp && c.start <= to && c.end >= from));
app.MapGet("/analogdiscret", (int vdp, DateTime from, DateTime to) =>
    new { an = Series(analogs, vdp, from, to), di = Series(discrets, vdp, from, to) });
app.MapGet("/pasports", (DateTime day) => pasports.Where(p => p.time_start.Date == day.Date));
app.MapGet("/pasport", (string num) =>
    pasports.FirstOrDefault(p => p.numPasport == num) is Pasport p ? Results.Ok(p) : Results.NotFound());
app.MapGet("/ish", (int vdp, DateTime from, DateTime to) => InPeriod(messages, vdp, from, to));
app.MapGet("/protect", (int vdp, DateTime from, DateTime to) => InPeriod(protects, vdp, from, to));
app.MapGet("/file", (DateTime day, int vdp, int num) =>
    files.FirstOrDefault(f => f.vdp == vdp && f.id == num && f.time.Date == day.Date) is Entry<string> f
        ? Results.Bytes(File.ReadAllBytes(Path.Combine(dir, f.value))) : Results.NotFound());
app.Run();

static IEnumerable<Entry<T>> InPeriod<T>(List<Entry<T>> entries, int vdp, DateTime from, DateTime to) =>
    entries.Where(e => e.vdp == vdp && e.time >= from && e.time <= to).OrderBy(e => e.time);

// Each signal's samples in the period, after its last sample before the period's start.
static Dictionary<int, List<Tuple<DateTime, T>>> Series<T>(List<Entry<T>> samples, int vdp, DateTime from, DateTime to) =>
    samples.Where(s => s.vdp == vdp && s.time <= to).GroupBy(s => s.id).ToDictionary(g => g.Key, g =>
    {
        var ordered = g.OrderBy(s => s.time).ToList();
        return ordered.Skip(Math.Max(ordered.FindLastIndex(s => s.time < from), 0)).Select(s => Tuple.Create(s.time, s.value)).ToList();
    });

record Cycle(int vdp, int index, DateTime start, DateTime end);
record Pasport(string pass, string numPasport, int numVDP, DateTime time_start, DateTime time_end);
// A sample, message, protection event or file of one furnace: for files, id is the file's number and value its name.
record Entry<T>(int vdp, int id, DateTime time, T value);

// A time in the archive is "yyyy-MM-ddTHH:mm:ss" or, for data that must stay recent, "today-N HH:mm:ss",
// N days before the day the stand-in started.
class ArchiveTime : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        string s = reader.GetString();
        if (!s.StartsWith("today"))
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        string[] parts = s.Substring(5).Split(' ');
        return new DateTime(DateTime.Today.AddDays(int.Parse(parts[0])).Ticks) + (parts.Length > 1 ? TimeSpan.Parse(parts[1]) : TimeSpan.Zero);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) => writer.WriteStringValue(value);
}
