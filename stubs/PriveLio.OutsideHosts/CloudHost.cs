// Stands in for PriveLio Cloud, as HttpCloudClient (001_PriveLioInfrastructure/.../Cloud/HttpCloudClient.cs) calls it:
// device pairing, sync, crash reports, announcements, updates, gateway events and backup copies, all kept in memory.
// Licence keys and grants are always refused: no grant is ever issued here, so a store stays not activated.
// A business and its pairing code come from the settings: Cloud:Businesses:<pairing code>=<business name>.
// POST /portal/changes hands a branch a change as the cloud's portal would; GET /portal/changes/{id} reads its verdict.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PriveLio.Application.Licensing;
using PriveLio.Contracts.V1;

namespace PriveLio.OutsideHosts;

public static class CloudHost
{
    sealed class Business(string name)
    {
        public readonly string Name = name;
        public readonly Guid CloudTenantId = Guid.NewGuid();
        public Guid? StoreTenantId;
        public readonly List<Branch> Branches = [];
        public readonly Dictionary<string, CloudCrashReport> Crashes = [];
        public readonly Dictionary<Guid, Branch> TransferSenders = [];
    }

    sealed class Branch(Business business, CloudPairRequest r)
    {
        public readonly Business Business = business;
        public readonly Guid CloudBranchId = Guid.NewGuid();
        public readonly Guid StoreBranchId = r.StoreBranchId;
        public string Code = r.BranchCode, Name = r.BranchName;
        public int Epoch = r.AuthorityEpoch;
        public string? Token;
        public long Contiguous;
        public SyncDeviceReport? Report;
        public readonly SortedDictionary<long, SyncEventDto> Events = [];
        public readonly Dictionary<Guid, SyncEventDto> EventIds = [];
        public readonly List<CloudChangeDto> Changes = [];
        public readonly Dictionary<Guid, ChangeResultDto> ChangeResults = [];
        public readonly List<GatewayEventDto> GatewayEvents = [];
        public readonly Dictionary<Guid, GatewayEventResultDto> GatewayResults = [];
        public CloudResendStatusResponse? Resend;
        public readonly Dictionary<Guid, Upload> Uploads = [];
        public readonly List<(CloudBackupCopyInfo Info, byte[] Data)> Copies = [];
        public PeerBranchDto Peer => new(CloudBranchId, StoreBranchId, Code, Name);
    }

    sealed class Upload(CloudBackupCreateRequest r)
    {
        public readonly Guid Id = Guid.NewGuid();
        public readonly CloudBackupCreateRequest Request = r;
        public readonly MemoryStream Data = new();
    }

    const int ChunkSize = 1 << 20;

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var businesses = app.Configuration.GetSection("Cloud:Businesses").GetChildren()
            .ToDictionary(c => c.Key.Trim(), c => new Business(c.Value ?? c.Key), StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, Branch>();
        long quota = app.Configuration.GetValue("Cloud:BackupQuotaBytes", 1L << 30);
        var announcements = app.Configuration.GetSection("Cloud:Announcements").GetChildren().Select(a => new
        {
            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(a["Title"] + "\n" + a["StartsAt"]))),
            Title = a["Title"] ?? string.Empty, Body = a["Body"] ?? string.Empty, Severity = a["Severity"] ?? "info",
            StartsAt = DateTime.TryParse(a["StartsAt"], out var s) ? s.ToUniversalTime() : DateTime.UnixEpoch,
            EndsAt = DateTime.TryParse(a["EndsAt"], out var e) ? e.ToUniversalTime() : (DateTime?)null,
        }).ToList();
        var api = app.MapGroup("/api/v1");

        api.MapPost("/devices/pairing-info", (PairingQuery body, HttpContext http) =>
        {
            lock (gate)
            {
                if (!businesses.TryGetValue(body.PairingCode?.Trim() ?? string.Empty, out var b))
                    return Refuse(http, 404, "pairing.code_unknown", "This pairing code is not known to PriveLio Cloud. Copy it again from the portal.");
                return Results.Json(new CloudPairingInfo(b.Name, b.StoreTenantId,
                    b.Branches.Select(x => new CloudBranchName(x.Code, x.Name)).ToList()));
            }
        });

        api.MapPost("/devices/pair", (CloudPairRequest r, HttpContext http) =>
        {
            lock (gate)
            {
                if (!businesses.TryGetValue(r.PairingCode?.Trim() ?? string.Empty, out var b))
                    return Refuse(http, 404, "pairing.code_unknown", "This pairing code is not known to PriveLio Cloud. Copy it again from the portal.");
                if (b.StoreTenantId is { } tenant && tenant != r.StoreTenantId)
                    return Refuse(http, 409, "pairing.other_business", $"{b.Name} is already connected with another store's data. Join this PC to the business instead of setting it up as a new one.");
                var branch = b.Branches.SingleOrDefault(x => x.StoreBranchId == r.StoreBranchId);
                if (branch is null && b.Branches.Any(x => string.Equals(x.Code, r.BranchCode, StringComparison.OrdinalIgnoreCase)))
                    return Refuse(http, 409, "pairing.branch_code_taken", $"{r.BranchCode} is already a branch of {b.Name}.");
                if (branch is not null && r.AuthorityEpoch < branch.Epoch)
                    return Refuse(http, 409, "pairing.stale_epoch", "PriveLio Cloud already has newer records of this branch from another PC.");
                b.StoreTenantId = r.StoreTenantId;
                if (branch is null) b.Branches.Add(branch = new Branch(b, r));
                branch.Code = r.BranchCode;
                branch.Name = r.BranchName;
                branch.Epoch = r.AuthorityEpoch;
                if (branch.Token is not null) tokens.Remove(branch.Token);   // one store PC per branch
                branch.Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                tokens[branch.Token] = branch;
                return Results.Json(new CloudPairResponse(branch.Token, b.CloudTenantId, branch.CloudBranchId,
                    branch.Contiguous, branch.Events.Count == 0 ? 0 : branch.Events.Keys.Max()));
            }
        });

        api.MapPost("/devices/unpair", (HttpContext http) => Device(http, b =>
        {
            tokens.Remove(b.Token!);
            b.Token = null;
            return Results.Json(new { });
        }));

        api.MapPost("/sync/push", (SyncPushRequest r, HttpContext http) => Device(http, b =>
        {
            if (r.StoreBranchId != b.StoreBranchId)
                return Refuse(http, 403, "sync.wrong_branch", "This PC is paired for another branch.");
            b.Report = r.Device ?? b.Report;
            var (accepted, known, rejected) = Take(b, r.Events);
            return Results.Json(new SyncPushResponse(accepted, known, rejected, b.Contiguous));
        }));

        api.MapGet("/sync/pull", (long after, int? limit, HttpContext http) => Device(http, b =>
        {
            var page = b.Changes.Where(c => c.Sequence > after).OrderBy(c => c.Sequence).Take(limit is > 0 ? limit.Value : 100).ToList();
            return Results.Json(new SyncPullResponse(page, page.Count > 0 ? page[^1].Sequence : after,
                b.Business.Branches.Select(x => x.Peer).ToList()));
        }));

        api.MapPost("/sync/pull/results", (SyncResultsRequest r, HttpContext http) => Device(http, b =>
        {
            var mine = r.Results.Where(x => b.Changes.Any(c => c.ChangeId == x.ChangeId)).ToList();
            foreach (var x in mine) b.ChangeResults[x.ChangeId] = x;
            return Results.Json(new SyncResultsResponse(mine.Count));
        }));

        // A change made in the portal, its payload as the caller wrote it, queued for the branch's /sync/pull.
        app.MapPost("/portal/changes", (PortalChange r, HttpContext http) =>
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(r.Kind) || r.Payload is null || string.IsNullOrWhiteSpace(r.RequestedBy))
                    return Refuse(http, 400, "portal.change_incomplete", "Say the change's kind, its payload and who asked for it.");
                return businesses.Values.SelectMany(b => b.Branches).FirstOrDefault(x => string.Equals(x.Code, r.BranchCode?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } branch
                    ? Results.Json(Queue(branch, r.Kind.Trim(), r.Payload, r.RequestedBy.Trim()))
                    : Refuse(http, 404, "portal.branch_unknown", $"No paired branch has the code {r.BranchCode}.");
            }
        });

        // The change and the verdict the store last reported for it at /sync/pull/results (null until then).
        app.MapGet("/portal/changes/{id:guid}", (Guid id, HttpContext http) =>
        {
            lock (gate)
            {
                return businesses.Values.SelectMany(b => b.Branches).FirstOrDefault(x => x.Changes.Any(c => c.ChangeId == id)) is { } branch
                    ? Results.Json(new { Change = branch.Changes.Single(c => c.ChangeId == id), Result = branch.ChangeResults.GetValueOrDefault(id) })
                    : Refuse(http, 404, "portal.change_unknown", "PriveLio Cloud holds no such change.");
            }
        });

        api.MapPost("/sync/resend", (CloudResendRequest r, HttpContext http) => Device(http, b =>
        {
            if (r.StoreBranchId != b.StoreBranchId)
                return Refuse(http, 403, "sync.wrong_branch", "This PC is paired for another branch.");
            var now = DateTime.UtcNow;
            var s = b.Resend is { } current && current.ResendId == r.ResendId ? current
                : new CloudResendStatusResponse(r.ResendId, "running", 0, 0, 0, 0, now, null, null, b.Contiguous);
            var (accepted, known, conflicts) = Take(b, r.Events);
            var state = r.Stopped ? "stopped" : r.Final ? "done" : "running";
            b.Resend = s with
            {
                State = state, Received = s.Received + r.Events.Count, Accepted = s.Accepted + accepted.Count,
                Known = s.Known + known.Count, Conflicts = s.Conflicts + conflicts.Count,
                FinishedAtUtc = state == "running" ? null : now, RebuiltAtUtc = r.Final && !r.Stopped ? now : s.RebuiltAtUtc,
                LastContiguousSequence = b.Contiguous,
            };
            return Results.Json(new CloudResendResponse(accepted, known, conflicts, b.Contiguous, state));
        }));

        api.MapGet("/sync/resend", (HttpContext http) => Device(http, b => Results.Json(b.Resend
            ?? new CloudResendStatusResponse(null, "none", 0, 0, 0, 0, null, null, null, b.Contiguous))));

        api.MapGet("/sync/events", (long after, int? limit, int? epoch, HttpContext http) => Device(http, b =>
        {
            var rest = b.Events.Values.Where(e => e.Sequence > after && (epoch is not > 0 || e.AuthorityEpoch <= epoch)).ToList();
            var page = rest.Take(limit is > 0 ? limit.Value : 500).ToList();
            return Results.Json(new CloudHistoryResponse(page, b.Events.Count == 0 ? 0 : b.Events.Keys.Max(),
                b.Contiguous, b.Epoch, rest.Count > page.Count));
        }));

        // The document numbers the branch's records carry (a top-level "number" in their payload).
        api.MapGet("/sync/numbers", (HttpContext http) => Device(http, b =>
        {
            var numbers = new List<CloudDocumentNumberDto>();
            foreach (var e in b.Events.Values)
                if (Payload(e.PayloadJson) is { } p && p["number"] is JsonValue v && v.TryGetValue<string>(out var number))
                    numbers.Add(new CloudDocumentNumberDto(e.EventType, "number",
                        Guid.TryParse((string?)p["counterId"], out var counter) ? counter : null, number, e.AggregateId, e.Sequence,
                        DateOnly.TryParse((string?)p["businessDate"], out var day) ? day : null));
            return Results.Json(new CloudNumbersResponse(b.Events.Count == 0 ? 0 : b.Events.Keys.Max(), numbers));
        }));

        // Licence keys and grants: never issued by this stand-in.
        api.MapGet("/entitlements/keys", (HttpContext http) =>
            Refuse(http, 404, "entitlement.no_keys", "This PriveLio Cloud publishes no licence keys."));
        api.MapGet("/entitlements/current", (HttpContext http) => Device(http, _ =>
            Refuse(http, 403, "entitlement.not_issued", "PriveLio Cloud has issued no licence for this store.")));

        // No release is published here (a release needs the maker's signature), so no update is ever offered.
        api.MapGet("/updates/check", () => Results.Json(new UpdateCheckResponse(null)));
        var reports = new List<UpdateReportRequest>();
        api.MapPost("/updates/report", (UpdateReportRequest r) =>
        {
            lock (gate) reports.Add(r);
            return Results.Json(new { });
        });

        api.MapGet("/announcements", (HttpContext http) => Device(http, _ => Results.Json(new { Announcements = announcements })));

        api.MapPost("/crash-reports", (CloudCrashReportsRequest r, HttpContext http) => Device(http, b =>
        {
            foreach (var report in r.Reports)
                b.Business.Crashes[report.Fingerprint] = b.Business.Crashes.TryGetValue(report.Fingerprint, out var seen)
                    ? report with { FirstSeenAt = seen.FirstSeenAt < report.FirstSeenAt ? seen.FirstSeenAt : report.FirstSeenAt }
                    : report;
            return Results.Json(new CloudCrashReportsResponse(r.Reports.Count));
        }));

        api.MapGet("/gateway-events", (long after, int? limit, HttpContext http) => Device(http, b =>
        {
            var page = b.GatewayEvents.Where(e => e.Sequence > after).Take(limit is > 0 ? limit.Value : 100).ToList();
            return Results.Json(new GatewayEventsResponse(page, page.Count > 0 ? page[^1].Sequence : after));
        }));

        api.MapPost("/gateway-events/results", (GatewayEventResultsRequest r, HttpContext http) => Device(http, b =>
        {
            var mine = r.Results.Where(x => b.GatewayEvents.Any(e => e.EventId == x.EventId)).ToList();
            foreach (var x in mine) b.GatewayResults[x.EventId] = x;
            return Results.Json(new GatewayEventResultsResponse(mine.Count));
        }));

        api.MapPost("/backups", (CloudBackupCreateRequest r, HttpContext http) => Device(http, b =>
        {
            if (r.PasswordSetAtUtc is null)
                return Refuse(http, 422, "backup_copy.not_encrypted", "Only encrypted backups are kept.");
            if (r.Bytes > quota)
                return Refuse(http, 413, "backup_copy.too_large", "This backup is larger than the space for backups.");
            var leaving = b.Copies.OrderByDescending(c => c.Info.BackupCreatedAtUtc).Skip(Math.Max(0, r.KeepCount - 1)).Sum(c => c.Info.Bytes);
            if (Used(b.Business) - leaving + r.Bytes > quota)
                return Refuse(http, 413, "backup_copy.quota_exceeded", "The space for this business's backups is full.");
            var upload = new Upload(r);
            b.Uploads[upload.Id] = upload;
            return Results.Json(Session(b, upload));
        }));

        api.MapGet("/backups/{id:guid}", (Guid id, HttpContext http) => Device(http, b =>
            b.Uploads.TryGetValue(id, out var u) ? Results.Json(Session(b, u))
            : b.Copies.FirstOrDefault(c => c.Info.Id == id).Info is { } done
                ? Results.Json(new CloudBackupSessionDto(id, "complete", done.Bytes, ChunkSize, done.Bytes, Used(b.Business), quota))
                : Refuse(http, 404, "backup_copy.not_found", "PriveLio Cloud holds no such upload.")));

        api.MapPut("/backups/{id:guid}/chunk", async (Guid id, long offset, HttpContext http) =>
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            var chunk = body.ToArray();
            return Device(http, b =>
            {
                if (!b.Uploads.TryGetValue(id, out var u))
                    return Refuse(http, 404, "backup_copy.not_found", "PriveLio Cloud holds no such upload.");
                if (offset != u.Data.Length)
                    return Refuse(http, 409, "backup_copy.offset_mismatch", $"PriveLio Cloud holds {u.Data.Length} bytes of this upload.");
                if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(chunk)), http.Request.Headers["X-Chunk-Sha256"].ToString().Trim(), StringComparison.OrdinalIgnoreCase))
                    return Refuse(http, 400, "backup_copy.chunk_checksum_mismatch", "The piece that arrived does not match its checksum; send it again.");
                if (u.Data.Length + chunk.Length > u.Request.Bytes)
                    return Refuse(http, 400, "backup_copy.too_long", "More bytes arrived than the backup has.");
                u.Data.Write(chunk);
                return Results.Json(Session(b, u));
            });
        });

        api.MapPost("/backups/{id:guid}/complete", (Guid id, HttpContext http) => Device(http, b =>
        {
            if (!b.Uploads.TryGetValue(id, out var u))
                return Refuse(http, 404, "backup_copy.not_found", "PriveLio Cloud holds no such upload.");
            if (u.Data.Length != u.Request.Bytes)
                return Refuse(http, 409, "backup_copy.incomplete", $"PriveLio Cloud holds {u.Data.Length} of {u.Request.Bytes} bytes.");
            b.Uploads.Remove(id);
            var data = u.Data.ToArray();
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(data)), u.Request.Sha256, StringComparison.OrdinalIgnoreCase))
                return Refuse(http, 422, "backup_copy.checksum_mismatch", "The copy does not match the backup's checksum.");
            var r = u.Request;
            var info = new CloudBackupCopyInfo(u.Id, r.FileName, r.Label, data.Length, r.Sha256.ToLowerInvariant(),
                r.BackupCreatedAtUtc, DateTime.UtcNow, r.PasswordSetAtUtc, r.AuthorityEpoch);
            b.Copies.Add((info, data));
            // Keep the newest KeepCount copies, and none older than KeepDays.
            var keep = b.Copies.OrderByDescending(c => c.Info.BackupCreatedAtUtc).Take(Math.Max(1, r.KeepCount))
                .Where(c => r.KeepDays is not { } days || c.Info.Id == info.Id || c.Info.BackupCreatedAtUtc >= DateTime.UtcNow.AddDays(-days)).ToList();
            b.Copies.RemoveAll(c => !keep.Contains(c));
            return Results.Json(info);
        }));

        api.MapGet("/backups", (HttpContext http) => Device(http, b => Results.Json(new CloudBackupListResponse(
            b.Copies.Select(c => c.Info).OrderByDescending(c => c.BackupCreatedAtUtc).ToList(), Used(b.Business), quota))));

        api.MapGet("/backups/{id:guid}/download", (Guid id, HttpContext http) => Device(http, b =>
            b.Business.Branches.SelectMany(x => x.Copies).FirstOrDefault(c => c.Info.Id == id) is { Data: { } data }
                ? Results.File(data, "application/octet-stream")
                : Refuse(http, 404, "backup_copy.not_found", "PriveLio Cloud holds no such copy.")));

        // Takes records: new ones accepted, ones already held known, others refused with the reason.
        (List<Guid>, List<Guid>, List<SyncRejection>) Take(Branch b, IReadOnlyList<SyncEventDto> events)
        {
            List<Guid> accepted = [], known = [];
            List<SyncRejection> rejected = [];
            foreach (var e in events)
            {
                string? refusal = null;
                if (b.EventIds.ContainsKey(e.EventId)) { known.Add(e.EventId); continue; }
                if (e.BranchId != b.StoreBranchId || e.TenantId != b.Business.StoreTenantId) refusal = "sync.wrong_branch";
                else if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(e.PayloadJson))), e.PayloadHash, StringComparison.OrdinalIgnoreCase))
                    refusal = "sync.payload_hash_mismatch";
                else if (e.AuthorityEpoch < b.Epoch) refusal = "sync.stale_authority";
                else if (b.Events.ContainsKey(e.Sequence)) refusal = "sync.sequence_taken";
                if (refusal is not null)
                {
                    rejected.Add(new SyncRejection(e.EventId, refusal, refusal switch
                    {
                        "sync.wrong_branch" => "The record belongs to another branch or business.",
                        "sync.payload_hash_mismatch" => "The record does not match its checksum.",
                        "sync.stale_authority" => "The record comes from an older copy of this branch (before a restore).",
                        _ => $"PriveLio Cloud already holds another record numbered {e.Sequence} for this branch.",
                    }));
                    continue;
                }
                b.Events[e.Sequence] = e;
                b.EventIds[e.EventId] = e;
                accepted.Add(e.EventId);
                Route(b, e);
            }
            while (b.Events.ContainsKey(b.Contiguous + 1)) b.Contiguous++;
            return (accepted, known, rejected);
        }

        // Goods sent to another branch arrive there as an incoming transfer; their receipt goes back to the sender.
        void Route(Branch from, SyncEventDto e)
        {
            if (Payload(e.PayloadJson) is not { } p) return;
            if (e.EventType == "branch_transfer.dispatched" && Guid.TryParse((string?)p["toStoreBranchId"], out var to)
                && from.Business.Branches.FirstOrDefault(x => x.StoreBranchId == to) is { } target)
            {
                p["fromBranchCode"] ??= from.Code;
                p["fromBranchName"] ??= from.Name;
                if (Guid.TryParse((string?)p["id"], out var transfer)) from.Business.TransferSenders[transfer] = from;
                Queue(target, "branch_transfer.incoming", p, $"{from.Code} {from.Name}");
            }
            else if (e.EventType == "branch_transfer.received" && Guid.TryParse((string?)p["transferId"], out var transfer)
                     && from.Business.TransferSenders.TryGetValue(transfer, out var sender))
                Queue(sender, "branch_transfer.receipt", p, $"{from.Code} {from.Name}");
        }

        static CloudChangeDto Queue(Branch to, string kind, JsonObject payload, string requestedBy)
        {
            var change = new CloudChangeDto(Guid.NewGuid(), to.Changes.Count + 1, kind, payload.ToJsonString(), DateTime.UtcNow, requestedBy);
            to.Changes.Add(change);
            return change;
        }

        static JsonObject? Payload(string json)
        {
            try { return JsonNode.Parse(json) as JsonObject; }
            catch (System.Text.Json.JsonException) { return null; }
        }

        static long Used(Business b) => b.Branches.SelectMany(x => x.Copies).Sum(c => c.Info.Bytes);

        CloudBackupSessionDto Session(Branch b, Upload u) => new(u.Id, u.Data.Length == u.Request.Bytes ? "ready" : "uploading",
            u.Data.Length, ChunkSize, u.Request.Bytes, Used(b.Business), quota);

        // The branch whose device token the request carries, or a 401 refusal.
        IResult Device(HttpContext http, Func<Branch, IResult> then)
        {
            var header = http.Request.Headers.Authorization.ToString();
            lock (gate)
            {
                return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header[7..].Trim(), out var b)
                    ? then(b)
                    : Refuse(http, 401, "auth.device_required", "PriveLio Cloud does not know this PC's pairing. Pair it again.");
            }
        }
    }

    sealed record PairingQuery(string? PairingCode);
    sealed record PortalChange(string? BranchCode, string? Kind, JsonObject? Payload, string? RequestedBy);

    static IResult Refuse(HttpContext http, int status, string code, string message)
        => Results.Json(new ErrorEnvelope(new ApiError(code, message, null, http.TraceIdentifier)), statusCode: status);
}
