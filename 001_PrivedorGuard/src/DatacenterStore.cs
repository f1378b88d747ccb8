using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privedor.Guard.Datacenter;

/// <summary>
/// An enrolled Guard agent and what its last heartbeat reported. The secret is held apart, as a hash.
/// </summary>
public sealed class DatacenterAgent
{
    public Guid AgentId { get; set; }
    public string HostName { get; set; } = "";
    public string Os { get; set; } = "";
    public string GuardVersion { get; set; } = "";
    public DateTimeOffset EnrolledAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public int AppliedPolicyRevision { get; set; }
    public List<RemoteCollectorInfo> Collectors { get; set; } = [];
    public List<RemoteBlockInfo> Blocks { get; set; } = [];
    public List<RemoteSafeInfo> LearnedSafe { get; set; } = [];
}

/// <summary>
/// Serialized names are fixed, because the enrollment package reads them back by name.
/// </summary>
public sealed record EnrollmentCodeInfo(
    [property: JsonPropertyName("enrollmentCode")] string EnrollmentCode,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
public sealed record AgentCommand(Guid CommandId, Guid AgentId, string Action, string Value, string? Reason,
    DateTimeOffset CreatedAt, DateTimeOffset? AcknowledgedAt = null, bool? Success = null, string? Result = null);
public sealed record SharedBlacklistEntry(string IpAddress, string Reason, Guid? AgentId, string Source, DateTimeOffset AddedAt);
public sealed record LicenseLease(string LeaseId, Guid AgentId, string HostName, DateTimeOffset CheckedOutAt, DateTimeOffset? ExpiresAt);

public sealed class DatacenterState
{
    public string AdminToken { get; set; } = "";
    public List<DatacenterAgent> Agents { get; set; } = [];
    public Dictionary<Guid, string> AgentSecretHashes { get; set; } = [];
    public Dictionary<Guid, List<GuardEvent>> AgentEvents { get; set; } = [];
    public List<EnrollmentCodeInfo> EnrollmentCodes { get; set; } = [];
    public GuardPolicy Policy { get; set; } = new();
    public Dictionary<Guid, GuardPolicy> AgentPolicies { get; set; } = [];
    public List<AgentCommand> Commands { get; set; } = [];
    public List<SharedBlacklistEntry> SharedBlacklist { get; set; } = [];
    public List<RemoteSafeInfo> SharedSafeList { get; set; } = [];
    public GuardLicenseSettings GuardLicensing { get; set; } = new();
    public LicenseConfiguration License { get; set; } = new();
    public List<LicenseLease> Leases { get; set; } = [];
    public AdvertisedConnection? AdvertisedConnection { get; set; }
    public DatacenterUpdateOptions UpdateSettings { get; set; } = new();
}

/// <summary>
/// The Datacenter's whole state in one JSON file. Every change is made on a copy under the lock and
/// written whole and atomically (temp file, flush, move) before it replaces the snapshot that
/// <see cref="State"/> hands out, so readers never see a half-made change.
/// </summary>
public sealed class DatacenterStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const int MaxEventsPerAgent = 500;
    private readonly string _path;
    private readonly object _sync = new();
    private volatile DatacenterState _state;

    public DatacenterStore(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _state = File.Exists(path)
            ? JsonSerializer.Deserialize<DatacenterState>(File.ReadAllBytes(path), JsonOptions) ?? new()
            : new();
        if (string.IsNullOrWhiteSpace(_state.AdminToken))
            Mutate(s => s.AdminToken = NewSecret());
    }

    public DatacenterState State => _state;
    public string DataDirectory => Path.GetDirectoryName(_path)!;

    public string RecoverAdminToken(bool reset)
    {
        if (reset) Mutate(s => s.AdminToken = NewSecret());
        return _state.AdminToken;
    }

    public bool AuthenticateAdmin(string? token) => !string.IsNullOrEmpty(token) && SecretEquals(token, _state.AdminToken);

    public EnrollmentCodeInfo CreateEnrollmentCode()
    {
        var code = new EnrollmentCodeInfo(
            Convert.ToHexString(RandomNumberGenerator.GetBytes(10)), DateTimeOffset.UtcNow.AddHours(24));
        Mutate(s =>
        {
            s.EnrollmentCodes.RemoveAll(x => x.ExpiresAt <= DateTimeOffset.UtcNow);
            s.EnrollmentCodes.Add(code);
        });
        return code;
    }

    public bool VerifyEnrollmentCode(string? code) => FindCode(_state, code) != null;

    public bool ConsumeEnrollmentCode(string? code)
    {
        var found = false;
        Mutate(s => found = s.EnrollmentCodes.Remove(FindCode(s, code)!));
        return found;
    }

    public EnrollmentResponse Enroll(string hostName, string os, string guardVersion)
    {
        var agent = new DatacenterAgent
        {
            AgentId = Guid.NewGuid(), HostName = hostName ?? "", Os = os ?? "",
            GuardVersion = guardVersion ?? "", EnrolledAt = DateTimeOffset.UtcNow
        };
        var secret = NewSecret();
        Mutate(s =>
        {
            s.Agents.Add(agent);
            s.AgentSecretHashes[agent.AgentId] = Hash(secret);
        });
        return new EnrollmentResponse(agent.AgentId, secret, _state.Policy.Revision);
    }

    public bool AgentExists(Guid agentId) => _state.Agents.Any(x => x.AgentId == agentId);

    public bool Authenticate(Guid agentId, string? secret) =>
        !string.IsNullOrEmpty(secret) && _state.AgentSecretHashes.TryGetValue(agentId, out var hash) &&
        SecretEquals(Hash(secret), hash);

    public DatacenterAgent? FindAgentBySecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return null;
        var state = _state;
        var hash = Hash(secret);
        return state.Agents.FirstOrDefault(a =>
            state.AgentSecretHashes.TryGetValue(a.AgentId, out var h) && SecretEquals(hash, h));
    }

    /// <summary>
    /// Stores what the agent reports. When its policy publishes them, its permanent blocks and
    /// learned safe entries join the shared lists under the agent's name.
    /// </summary>
    public void Heartbeat(HeartbeatRequest request)
    {
        Mutate(s =>
        {
            var agent = s.Agents.FirstOrDefault(x => x.AgentId == request.AgentId)
                ?? throw new KeyNotFoundException("Agent not found.");
            var policy = s.AgentPolicies.GetValueOrDefault(agent.AgentId) ?? s.Policy;
            agent.LastSeenAt = DateTimeOffset.UtcNow;
            if (!string.IsNullOrWhiteSpace(request.GuardVersion)) agent.GuardVersion = request.GuardVersion;
            agent.AppliedPolicyRevision = request.AppliedPolicyRevision;
            agent.Collectors = request.Collectors ?? [];
            agent.Blocks = request.Blocks ?? [];
            agent.LearnedSafe = request.LearnedSafe ?? [];
            var events = s.AgentEvents.TryGetValue(agent.AgentId, out var list) ? list : s.AgentEvents[agent.AgentId] = [];
            events.AddRange((request.Events ?? []).Where(e => events.All(x => x.Evidence.Id != e.Evidence.Id)));
            if (events.Count > MaxEventsPerAgent) events.RemoveRange(0, events.Count - MaxEventsPerAgent);
            if (policy.PublishPermanentBlocks)
                foreach (var block in agent.Blocks.Where(x => x.Permanent && IsPublic(x.IpAddress)))
                    AddShared(s, s.SharedBlacklist, x => x.IpAddress, IpPolicy.Normalize(block.IpAddress),
                        ip => new SharedBlacklistEntry(ip, block.Reason, agent.AgentId, agent.HostName, DateTimeOffset.UtcNow));
            if (policy.PublishTrustedSafeList)
                foreach (var safe in agent.LearnedSafe.Where(x => IpPolicy.IsValid(x.IpAddress)))
                    AddShared(s, s.SharedSafeList, x => x.IpAddress, IpPolicy.Normalize(safe.IpAddress),
                        ip => safe with { IpAddress = ip, Source = agent.HostName, Reason = safe.Reason ?? "Learned by " + agent.HostName });
        });
    }

    /// <summary>
    /// The policy an agent applies: its override or the global policy, carrying the shared lists.
    /// </summary>
    public GuardPolicy GetPolicy(Guid agentId)
    {
        var state = _state;
        var policy = Clone(state.AgentPolicies.TryGetValue(agentId, out var custom) ? custom : state.Policy);
        policy.SharedPermanentBlocks = state.SharedBlacklist.Select(x => x.IpAddress).ToList();
        policy.SharedTrustedAddresses = state.SharedSafeList.Select(x => x.IpAddress).ToList();
        return policy;
    }

    public bool HasOverride(Guid agentId) => _state.AgentPolicies.ContainsKey(agentId);

    public GuardPolicy UpdatePolicy(GuardPolicy policy)
    {
        Mutate(s => s.Policy = Stamp(policy, s.Policy.Revision));
        return _state.Policy;
    }

    /// <summary>
    /// Revisions only grow for an agent: an override starts above the global policy, and removing
    /// one lifts the global policy above it.
    /// </summary>
    public GuardPolicy UpdateAgentPolicy(Guid agentId, GuardPolicy policy)
    {
        Mutate(s => s.AgentPolicies[agentId] = Stamp(policy,
            Math.Max(s.Policy.Revision, s.AgentPolicies.TryGetValue(agentId, out var old) ? old.Revision : 0)));
        return _state.AgentPolicies[agentId];
    }

    public void RemoveAgentPolicy(Guid agentId) => Mutate(s =>
    {
        if (s.AgentPolicies.Remove(agentId, out var removed) && removed.Revision >= s.Policy.Revision)
            Stamp(s.Policy, removed.Revision);
    });

    public IReadOnlyList<RemoteBlockInfo> GetAgentBlocks(Guid agentId) =>
        _state.Agents.FirstOrDefault(x => x.AgentId == agentId)?.Blocks ?? [];

    public IReadOnlyList<GuardEvent> GetAgentEvents(Guid agentId, int take) =>
        _state.AgentEvents.TryGetValue(agentId, out var events)
            ? events.OrderByDescending(x => x.Evidence.Timestamp).Take(take).ToList()
            : [];

    public bool DeleteAgent(Guid agentId)
    {
        var found = false;
        Mutate(s =>
        {
            found = s.Agents.RemoveAll(x => x.AgentId == agentId) > 0;
            s.AgentSecretHashes.Remove(agentId);
            s.AgentEvents.Remove(agentId);
            s.AgentPolicies.Remove(agentId);
            s.Commands.RemoveAll(x => x.AgentId == agentId);
        });
        return found;
    }

    public AgentCommand QueueCommand(Guid agentId, string action, string value, string? reason)
    {
        if (!AgentExists(agentId)) throw new KeyNotFoundException("Agent not found.");
        if (string.IsNullOrWhiteSpace(action)) throw new ArgumentException("An action is required.");
        // Block and unblock commands name one address.
        if (action.Contains("block", StringComparison.OrdinalIgnoreCase) && !IpPolicy.IsValid(value))
            throw new ArgumentException("A valid IP address is required.");
        var command = new AgentCommand(Guid.NewGuid(), agentId, action.Trim(),
            IpPolicy.Normalize(value), reason, DateTimeOffset.UtcNow);
        Mutate(s => s.Commands.Add(command));
        return command;
    }

    public IReadOnlyList<AgentCommand> GetCommands(Guid agentId) =>
        _state.Commands.Where(x => x.AgentId == agentId).OrderByDescending(x => x.CreatedAt).ToList();

    public IReadOnlyList<AgentCommand> GetPendingCommands(Guid agentId) =>
        _state.Commands.Where(x => x.AgentId == agentId && x.AcknowledgedAt == null).OrderBy(x => x.CreatedAt).ToList();

    public void AcknowledgeCommand(Guid agentId, Guid commandId, bool success, string? result) => Mutate(s =>
    {
        var index = s.Commands.FindIndex(x => x.AgentId == agentId && x.CommandId == commandId);
        if (index >= 0)
            s.Commands[index] = s.Commands[index] with { AcknowledgedAt = DateTimeOffset.UtcNow, Success = success, Result = result };
    });

    public IReadOnlyList<SharedBlacklistEntry> GetSharedBlacklist() => _state.SharedBlacklist;

    public SharedBlacklistEntry AddSharedPermanentBlock(string ipAddress, string? reason, Guid? agentId, string source)
    {
        var ip = RequireAddress(ipAddress);
        Mutate(s => AddShared(s, s.SharedBlacklist, x => x.IpAddress, ip,
            _ => new SharedBlacklistEntry(ip, reason ?? "", agentId, source, DateTimeOffset.UtcNow)));
        return _state.SharedBlacklist.First(x => x.IpAddress == ip);
    }

    public bool RemoveSharedPermanentBlock(string ip)
    {
        var found = false;
        var address = IpPolicy.Normalize(ip);
        Mutate(s => found = s.SharedBlacklist.RemoveAll(x => x.IpAddress == address) > 0 && Touch(s));
        return found;
    }

    public IReadOnlyList<RemoteSafeInfo> GetSharedSafeList() => _state.SharedSafeList;

    public RemoteSafeInfo AddSharedSafeAddress(string ipAddress, string? reason, Guid? agentId, string source)
    {
        var ip = RequireAddress(ipAddress);
        var now = DateTimeOffset.UtcNow;
        Mutate(s => AddShared(s, s.SharedSafeList, x => x.IpAddress, ip,
            _ => new RemoteSafeInfo(ip, now, now, 0, 0, [], [], source, reason)));
        return _state.SharedSafeList.First(x => x.IpAddress == ip);
    }

    public bool RemoveSharedSafeAddress(string ip)
    {
        var found = false;
        var address = IpPolicy.Normalize(ip);
        Mutate(s => found = s.SharedSafeList.RemoveAll(x => x.IpAddress == address) > 0 && Touch(s));
        return found;
    }

    /// <summary>
    /// The key itself is never sent back; only whether one is set and its last characters.
    /// </summary>
    public object DescribeGuardLicensing()
    {
        var settings = _state.GuardLicensing;
        return new
        {
            email = settings.Email,
            licenseKeyConfigured = !string.IsNullOrEmpty(settings.LicenseKey),
            licenseKeyHint = settings.LicenseKey.Length > 4 ? "…" + settings.LicenseKey[^4..] : ""
        };
    }

    public object UpdateGuardLicensing(GuardLicenseSettingsUpdate update)
    {
        var settings = ResolveGuardLicensing(update);
        Mutate(s => s.GuardLicensing = settings);
        return DescribeGuardLicensing();
    }

    /// <summary>
    /// A blank key in the update keeps the stored one.
    /// </summary>
    public GuardLicenseSettings ResolveGuardLicensing(GuardLicenseSettingsUpdate update)
    {
        var email = update.Email?.Trim() ?? "";
        var key = string.IsNullOrWhiteSpace(update.LicenseKey) ? _state.GuardLicensing.LicenseKey : update.LicenseKey.Trim();
        if (!email.Contains('@')) throw new ArgumentException("A valid e-mail address is required.");
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("A licence key is required.");
        return new GuardLicenseSettings(email, key);
    }

    public object DescribeLicense() => new { configuration = _state.License, leases = _state.Leases };

    public object UpdateLicenseConfiguration(LicenseConfiguration config)
    {
        var normalized = config.Normalize();
        Mutate(s => s.License = normalized);
        return DescribeLicense();
    }

    public void RecordLease(LicenseLease lease) => Mutate(s =>
    {
        s.Leases.RemoveAll(x => x.LeaseId == lease.LeaseId);
        s.Leases.Add(lease);
    });

    public bool RevokeLease(string leaseId)
    {
        var found = false;
        Mutate(s => found = s.Leases.RemoveAll(x => x.LeaseId == leaseId) > 0);
        return found;
    }

    public void UpdateAdvertisedConnection(AdvertisedConnection connection) =>
        Mutate(s => s.AdvertisedConnection = connection.Normalize());

    public void UpdateUpdateSettings(DatacenterUpdateOptions settings)
    {
        if (settings.Mode is not ("NotifyOnly" or "DownloadAndInstall"))
            throw new ArgumentException("Mode must be NotifyOnly or DownloadAndInstall.");
        if (settings.Channel is not ("stable" or "beta"))
            throw new ArgumentException("Channel must be stable or beta.");
        if (settings.CheckIntervalHours < 1)
            throw new ArgumentException("CheckIntervalHours must be at least 1.");
        if (!Uri.TryCreate(settings.ManifestUrl, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
            throw new ArgumentException("ManifestUrl must be an absolute HTTP(S) URL.");
        Mutate(s => s.UpdateSettings = settings);
    }

    private void Mutate(Action<DatacenterState> change)
    {
        lock (_sync)
        {
            var next = Clone(_state);
            change(next);
            var temp = _path + ".tmp";
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The file holds the admin token, so only its owner may read it.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                JsonSerializer.Serialize(file, next, JsonOptions);
                file.Flush(true);
            }
            File.Move(temp, _path, true);
            _state = next;
        }
    }

    private static void AddShared<T>(DatacenterState state, List<T> list, Func<T, string> key, string ip, Func<string, T> create)
    {
        if (list.Any(x => key(x) == ip)) return;
        list.Add(create(ip));
        Touch(state);
    }

    /// <summary>
    /// The shared lists travel inside every policy, so a change to them is a new revision of each.
    /// </summary>
    private static bool Touch(DatacenterState state)
    {
        foreach (var policy in state.AgentPolicies.Values.Append(state.Policy))
        {
            policy.Revision++;
            policy.UpdatedAt = DateTimeOffset.UtcNow;
        }
        return true;
    }

    private static GuardPolicy Stamp(GuardPolicy policy, int previousRevision)
    {
        policy.Revision = previousRevision + 1;
        policy.UpdatedAt = DateTimeOffset.UtcNow;
        return policy;
    }

    private static EnrollmentCodeInfo? FindCode(DatacenterState state, string? code) =>
        string.IsNullOrWhiteSpace(code)
            ? null
            : state.EnrollmentCodes.FirstOrDefault(x =>
                x.ExpiresAt > DateTimeOffset.UtcNow && SecretEquals(x.EnrollmentCode, code.Trim().ToUpperInvariant()));

    private static string RequireAddress(string? ip) =>
        IpPolicy.IsValid(ip) ? IpPolicy.Normalize(ip) : throw new ArgumentException("A valid IP address is required.");

    private static bool IsPublic(string ip) => IpPolicy.IsValid(ip) && !IpPolicy.IsPrivate(ip);

    private static T Clone<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), JsonOptions)!;

    private static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    private static bool SecretEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}
