// A plain stand-in for Linode's API v4, which can't be had here. It answers, in process, the
// requests the plug-in's client sends to https://api.linode.com/v4/, from an account kept in
// memory and loaded from a JSON file (linode-account.json beside it by default).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Linode.StandIn;

/// <summary>A plan of the account's catalogue: memory and disk in MB, transfer in GB.</summary>
public sealed class StandInType
{
    public string Id { get; set; } = "";
    public int Vcpus { get; set; }
    public long Memory { get; set; }
    public long Disk { get; set; }
    public long Transfer { get; set; }
}

/// <summary>A region, with the plans that can be placed there now.</summary>
public sealed class StandInRegion
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Country { get; set; } = "";
    public List<string> Capabilities { get; set; } = [];
    public string Status { get; set; } = "";
    public List<string> Plans { get; set; } = [];
}

/// <summary>An image of the catalogue.</summary>
public sealed class StandInImage
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public bool IsPublic { get; set; }
    public bool Deprecated { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>An instance on the account, with its CPU samples ([time, value]) and bytes of transfer used.</summary>
public sealed class StandInInstance
{
    public long Id { get; set; }
    public string Label { get; set; } = "";
    public string Type { get; set; } = "";
    public string Region { get; set; } = "";
    public string Image { get; set; } = "";
    public string Status { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public List<double[]> Cpu { get; set; } = [];
    public long TransferUsed { get; set; }
    public List<string> AuthorizedKeys { get; set; } = [];
    public bool BackupsEnabled { get; set; }
    public string? RootPass { get; set; }

    /// <summary>The status a change ends in, once its transitional status has been read.</summary>
    [JsonIgnore] public string? Target { get; set; }
    [JsonIgnore] public bool Shown { get; set; }
}

/// <summary>The account the stand-in serves.</summary>
public sealed class StandInAccount
{
    public string Token { get; set; } = "";
    public List<StandInType> Types { get; set; } = [];
    public List<StandInRegion> Regions { get; set; } = [];
    public List<StandInImage> Images { get; set; } = [];
    public List<StandInInstance> Instances { get; set; } = [];
}

/// <summary>
/// Answers Linode API v4 requests from the account's state: the bearer token checked, lists paged,
/// unknown ids 404 <c>Not found</c>, bad input 400 naming its field, and each change shown in its
/// transitional status on the next read of the instance and finished on the one after.
/// </summary>
public sealed class LinodeStandInHandler : HttpMessageHandler
{
    private const string Host = "api.linode.com";
    private const string Prefix = "/v4/";
    private const string Gone = "(deleted)";
    private const int MaxPageSize = 500;
    private const int MinPageSize = 25;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly StandInAccount _account;
    private readonly object _gate = new();

    public LinodeStandInHandler(string accountFile)
    {
        _account = JsonSerializer.Deserialize<StandInAccount>(File.ReadAllText(accountFile), Json)
                   ?? throw new InvalidDataException("The account file is empty.");
    }

    /// <summary>The account file that ships beside the stand-in.</summary>
    public static string DefaultAccountFile => Path.Combine(AppContext.BaseDirectory, "linode-account.json");

    /// <summary>The account as it stands now.</summary>
    public StandInAccount Account => _account;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        HttpResponseMessage response;
        lock (_gate)
        {
            response = Answer(request, body);
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(HttpRequestMessage request, string? body)
    {
        var uri = request.RequestUri!;
        if (uri.Host != Host || !uri.AbsolutePath.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return NotFound();
        }

        // Every route here wants the account's bearer token, while Linode's API serves its plan,
        // region and public image lists without one.
        if (request.Headers.Authorization is not { Scheme: "Bearer" } auth || auth.Parameter != _account.Token)
        {
            return Error(HttpStatusCode.Unauthorized, "Invalid Token");
        }

        var path = uri.AbsolutePath[Prefix.Length..].TrimEnd('/').Split('/');
        var query = ReadQuery(uri.Query);
        var method = request.Method.Method;
        try
        {
            return (method, path) switch
            {
                ("GET", ["linode", "instances"]) => ListInstances(request, query),
                ("POST", ["linode", "instances"]) => Create(Parse(body)),
                ("GET", ["linode", "types"]) => Paged(_account.Types, query),
                ("GET", ["regions"]) => Paged(_account.Regions.Select(r => new { r.Id, r.Label, r.Country, r.Capabilities, r.Status }), query),
                ("GET", ["images"]) => Paged(_account.Images, query),
                ("GET", ["regions", var region, "availability"]) => Availability(region),
                (_, ["linode", "instances", var id, ..]) => OnInstance(method, id, path[3..], body),
                _ => NotFound(),
            };
        }
        catch (JsonException)
        {
            return Error(HttpStatusCode.BadRequest, "Invalid JSON");
        }
    }

    private HttpResponseMessage OnInstance(string method, string idText, string[] rest, string? body)
    {
        var instance = long.TryParse(idText, out var id) ? _account.Instances.Find(i => i.Id == id) : null;
        if (instance is null)
        {
            return NotFound();
        }

        if (method == "GET" && rest.Length == 0)
        {
            return Read(instance) ? Ok(Wire(instance)) : NotFound();
        }

        if (instance.Target == Gone)
        {
            return NotFound();
        }

        return (method, rest) switch
        {
            ("GET", ["stats"]) => Ok(new { Data = new { instance.Cpu } }),
            ("GET", ["transfer"]) => Ok(new { Used = instance.TransferUsed }),
            ("DELETE", []) => Change(instance, "deleting", Gone),
            ("POST", ["boot"]) => instance.Status == "running" ? Ok(new { }) : Change(instance, "booting", "running"),
            ("POST", ["shutdown"]) => instance.Status == "running" ? Change(instance, "shutting_down", "offline") : Ok(new { }),
            ("POST", ["reboot"]) => Change(instance, "rebooting", "running"),
            ("POST", ["resize"]) => Resize(instance, Parse(body)),
            ("POST", ["rebuild"]) => Rebuild(instance, Parse(body)),
            ("POST", ["password"]) => Password(instance, Parse(body)),
            _ => NotFound(),
        };
    }

    private HttpResponseMessage ListInstances(HttpRequestMessage request, Dictionary<string, string> query)
    {
        string? label = null;
        if (request.Headers.TryGetValues("X-Filter", out var filters))
        {
            using var filter = JsonDocument.Parse(filters.First());
            label = filter.RootElement.TryGetProperty("label", out var wanted) ? wanted.GetString() : null;
        }

        // Of an X-Filter, only an exact label is honoured here and any other field is ignored,
        // while Linode filters on many fields and operators.
        var shown = _account.Instances.ToList().Where(Read).Where(i => label is null || i.Label == label);
        return Paged(shown.Select(Wire).ToList(), query);
    }

    private HttpResponseMessage Create(JsonElement body)
    {
        var label = Text(body, "label");
        var type = _account.Types.Find(t => t.Id == Text(body, "type"));
        var region = _account.Regions.Find(r => r.Id == Text(body, "region"));
        var image = _account.Images.Find(i => i.Id == Text(body, "image"));
        var rootPass = Text(body, "root_pass");
        var refusal =
            string.IsNullOrEmpty(label) ? Invalid("label", "Label is required")
            : _account.Instances.Exists(i => i.Label == label) ? Invalid("label", "Label must be unique among your Linodes")
            : type is null ? Invalid("type", "A valid plan type by that ID was not found")
            : region is null ? Invalid("region", "region is not valid")
            : !region.Plans.Contains(type.Id) ? Invalid("type", "This plan is not available in this region")
            : image is null ? Invalid("image", "image is not valid")
            : IsWeak(rootPass) ? Invalid("root_pass", "Password does not meet strength requirement")
            : null;
        if (refusal is not null)
        {
            return refusal;
        }

        var booted = !body.TryGetProperty("booted", out var flag) || flag.GetBoolean();
        // Ids here are the highest on the account plus one (1001 on an empty account), not ids
        // assigned the way Linode assigns them.
        var instance = new StandInInstance
        {
            Id = _account.Instances.Select(i => i.Id).DefaultIfEmpty(1000).Max() + 1,
            Label = label!,
            Type = type!.Id,
            Region = region!.Id,
            Image = image!.Id,
            Status = "provisioning",
            Target = booted ? "running" : "offline",
            Tags = Texts(body, "tags"),
            AuthorizedKeys = Texts(body, "authorized_keys"),
            BackupsEnabled = body.TryGetProperty("backups_enabled", out var backups) && backups.GetBoolean(),
            RootPass = rootPass,
        };
        _account.Instances.Add(instance);
        return Ok(Wire(instance));
    }

    private HttpResponseMessage Resize(StandInInstance instance, JsonElement body)
    {
        var type = _account.Types.Find(t => t.Id == Text(body, "type"));
        var current = _account.Types.Find(t => t.Id == instance.Type);
        if (type is null)
        {
            return Invalid("type", "A valid plan type by that ID was not found");
        }

        if (current is not null && type.Disk < current.Disk)
        {
            return Invalid("type", "The current disk size of your Linode is too large for the new plan");
        }

        instance.Type = type.Id;
        return Change(instance, "resizing", instance.Status);
    }

    private HttpResponseMessage Rebuild(StandInInstance instance, JsonElement body)
    {
        var image = _account.Images.Find(i => i.Id == Text(body, "image"));
        var rootPass = Text(body, "root_pass");
        if (image is null)
        {
            return Invalid("image", "image is not valid");
        }

        if (IsWeak(rootPass))
        {
            return Invalid("root_pass", "Password does not meet strength requirement");
        }

        instance.Image = image.Id;
        instance.RootPass = rootPass;
        instance.AuthorizedKeys = Texts(body, "authorized_keys");
        var booted = !body.TryGetProperty("booted", out var flag) || flag.GetBoolean();
        Change(instance, "rebuilding", booted ? "running" : "offline");
        return Ok(Wire(instance));
    }

    private HttpResponseMessage Password(StandInInstance instance, JsonElement body)
    {
        var rootPass = Text(body, "root_pass");
        if (instance.Status != "offline")
        {
            return Error(HttpStatusCode.BadRequest, "Linode must be shut down to reset its root password");
        }

        if (IsWeak(rootPass))
        {
            return Invalid("root_pass", "Password does not meet strength requirement");
        }

        instance.RootPass = rootPass;
        return Ok(new { });
    }

    private HttpResponseMessage Availability(string regionId)
    {
        var region = _account.Regions.Find(r => r.Id == regionId);
        if (region is null || region.Plans.Count == 0)
        {
            return NotFound();
        }

        return Ok(_account.Types.Select(t => new { Region = region.Id, Plan = t.Id, Available = region.Plans.Contains(t.Id) }));
    }

    /// <summary>Starts a change: its transitional status now, the status it ends in after the next read.</summary>
    private HttpResponseMessage Change(StandInInstance instance, string during, string after)
    {
        instance.Status = during;
        instance.Target = after;
        instance.Shown = false;
        return Ok(new { });
    }

    /// <summary>One read of the instance: the first after a change shows it, the next finishes it.</summary>
    private bool Read(StandInInstance instance)
    {
        // Statuses advance here with reads of the instance, one read to show the change and the
        // next to finish it, while Linode's move on with time however often the instance is read.
        if (instance.Target is null)
        {
            return true;
        }

        if (!instance.Shown)
        {
            instance.Shown = true;
            return true;
        }

        if (instance.Target == Gone)
        {
            _account.Instances.Remove(instance);
            return false;
        }

        instance.Status = instance.Target;
        instance.Target = null;
        return true;
    }

    private object Wire(StandInInstance instance)
    {
        var type = _account.Types.Find(t => t.Id == instance.Type);
        return new
        {
            instance.Id,
            instance.Label,
            instance.Status,
            instance.Type,
            instance.Region,
            instance.Image,
            instance.Tags,
            Ipv4 = new[] { $"192.168.{instance.Id / 254 % 256}.{instance.Id % 254 + 1}", $"203.0.113.{instance.Id % 254 + 1}" },
            Ipv6 = $"2001:db8::{instance.Id:x}/128",
            Specs = new { type?.Disk, type?.Memory, type?.Transfer, type?.Vcpus },
        };
    }

    private static HttpResponseMessage Paged<T>(IEnumerable<T> rows, Dictionary<string, string> query)
    {
        var page = 1;
        var size = 100;
        if (query.TryGetValue("page", out var pageText) && (!int.TryParse(pageText, out page) || page < 1))
        {
            return Invalid("page", "Must be a positive number");
        }

        if (query.TryGetValue("page_size", out var sizeText)
            && (!int.TryParse(sizeText, out size) || size is < MinPageSize or > MaxPageSize))
        {
            return Invalid("page_size", $"Must be {MinPageSize}-{MaxPageSize}");
        }

        var all = rows.ToList();
        var pages = Math.Max(1, (all.Count + size - 1) / size);
        return Ok(new { Data = all.Skip((page - 1) * size).Take(size), Page = page, Pages = pages, Results = all.Count });
    }

    /// <summary>Fewer than three of lower case, upper case, digits and other characters.</summary>
    private static bool IsWeak(string? password) =>
        password is null
        || new[] { password.Any(char.IsLower), password.Any(char.IsUpper), password.Any(char.IsDigit), password.Any(c => !char.IsLetterOrDigit(c)) }
            .Count(present => present) < 3;

    private static Dictionary<string, string> ReadQuery(string query) =>
        query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");

    private static JsonElement Parse(string? body) =>
        JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body).RootElement;

    private static string? Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static List<string> Texts(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(item => item.GetString() ?? "").ToList()
            : [];

    private static HttpResponseMessage Ok(object body) => Respond(HttpStatusCode.OK, body);

    private static HttpResponseMessage NotFound() => Error(HttpStatusCode.NotFound, "Not found");

    private static HttpResponseMessage Invalid(string field, string reason) =>
        Respond(HttpStatusCode.BadRequest, new { Errors = new[] { new { Reason = reason, Field = field } } });

    private static HttpResponseMessage Error(HttpStatusCode status, string reason) =>
        Respond(status, new { Errors = new[] { new { Reason = reason } } });

    private static HttpResponseMessage Respond(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json") };
}
