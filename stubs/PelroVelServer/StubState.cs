using System.Text.Json.Nodes;

namespace PelroVelServer;

/// <summary>
/// Memory of the PelroVel stand-in. Users and assigned tasks are read from users.json and
/// tasks.json beside the program; tokens, QR tickets, notes and task statuses live only here and
/// are lost when the process ends. Every member locks, because requests run in parallel.
/// </summary>
public sealed class StubState
{
    private readonly object _gate = new();
    private readonly JsonArray _users;
    private readonly JsonArray _tasks;
    private readonly TimeSpan _qrTtl;
    private readonly Dictionary<string, string> _tokens = new();
    private readonly Dictionary<string, (DateTime ExpiresAt, string? Username, string? Token)> _tickets = new();
    private readonly Dictionary<long, (string Owner, string Title, string Content)> _notes = new();
    private readonly Dictionary<string, string> _taskStatus = new();
    private long _lastNoteId = 1000;

    public StubState(string dataDir, TimeSpan qrTtl)
    {
        _users = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "users.json")))!.AsArray();
        _tasks = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "tasks.json")))!.AsArray();
        _qrTtl = qrTtl;
    }

    public static string Text(JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>An id as text, whether it is stored as a string or a number.</summary>
    public static string IdText(JsonNode? id) =>
        id is JsonValue v && v.TryGetValue<string>(out var s) ? s : id?.ToJsonString() ?? "";

    public JsonObject? FindUser(string? username) => _users.OfType<JsonObject>()
        .FirstOrDefault(u => string.Equals(Text(u, "username"), username, StringComparison.OrdinalIgnoreCase));

    public bool HasAvatar(string path) => _users.Any(u => Text(u, "avatar") == path);

    public string IssueToken(string username)
    {
        var token = "stub_" + Guid.NewGuid().ToString("N");
        lock (_gate) _tokens[token] = Text(FindUser(username), "username");
        return token;
    }

    public JsonObject? UserByToken(string token)
    {
        lock (_gate) return _tokens.TryGetValue(token, out var name) ? FindUser(name) : null;
    }

    public void Revoke(string token)
    {
        lock (_gate) _tokens.Remove(token);
    }

    public (string Ticket, DateTime ExpiresAt) CreateTicket()
    {
        var ticket = Guid.NewGuid().ToString("N");
        var expires = DateTime.UtcNow + _qrTtl;
        lock (_gate) _tickets[ticket] = (expires, null, null);
        return (ticket, expires);
    }

    /// <summary>"pending", "expired" or "confirmed" (with its user and token); null for an unknown ticket.</summary>
    public (string Status, string? Username, string? Token)? TicketStatus(string? ticket)
    {
        lock (_gate)
        {
            if (ticket is null || !_tickets.TryGetValue(ticket, out var t)) return null;
            if (t.Token is not null) return ("confirmed", t.Username, t.Token);
            return (DateTime.UtcNow > t.ExpiresAt ? "expired" : "pending", null, null);
        }
    }

    /// <summary>What the phone does after scanning: binds a pending ticket to a user and issues the token.</summary>
    public bool ConfirmTicket(string ticket, string username)
    {
        var token = IssueToken(username);
        lock (_gate)
        {
            if (!_tickets.TryGetValue(ticket, out var t) || t.Token is not null || DateTime.UtcNow > t.ExpiresAt)
            {
                _tokens.Remove(token);
                return false;
            }
            _tickets[ticket] = (t.ExpiresAt, username, token);
            return true;
        }
    }

    public long AddNote(string owner, string title, string content)
    {
        lock (_gate)
        {
            var id = ++_lastNoteId;
            _notes[id] = (owner, title, content);
            return id;
        }
    }

    public bool UpdateNote(string owner, long id, string title, string content)
    {
        lock (_gate)
        {
            if (!_notes.TryGetValue(id, out var n) || n.Owner != owner) return false;
            _notes[id] = (owner, title, content);
            return true;
        }
    }

    /// <summary>The user's assigned tasks as the API shows them (no assignee), with statuses changed here.</summary>
    public List<JsonObject> TasksFor(string username)
    {
        lock (_gate)
        {
            return _tasks.OfType<JsonObject>()
                .Where(t => Text(t, "assignee") == username)
                .Select(t =>
                {
                    var id = IdText(t["id"]);
                    return new JsonObject
                    {
                        ["id"] = t["id"]?.DeepClone(),
                        ["title"] = t["title"]?.DeepClone(),
                        ["priority"] = t["priority"]?.DeepClone(),
                        ["due_date"] = t["due_date"]?.DeepClone(),
                        ["status"] = _taskStatus.TryGetValue(id, out var s) ? s : Text(t, "status"),
                    };
                })
                .ToList();
        }
    }

    public bool SetTaskStatus(string username, string id, string status)
    {
        lock (_gate)
        {
            if (!_tasks.OfType<JsonObject>().Any(t => Text(t, "assignee") == username && IdText(t["id"]) == id)) return false;
            _taskStatus[id] = status;
            return true;
        }
    }
}
