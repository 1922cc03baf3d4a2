/*
 * Two plain data shapes with no logic, read and written by System.Text.Json, with each property
 * bound to a snake_case JSON key through JsonPropertyName. Nullable value types keep a missing key
 * apart from a real value: an absent policy_version reads as null, not 0, and an absent
 * blocked_user_active reads as null, not false.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrabeRio.Services;

public sealed class GuardPolicyJson
{
    [JsonPropertyName("agent_slug")]
    public string AgentSlug { get; set; }

    [JsonPropertyName("etag")]
    public string Etag { get; set; }

    [JsonPropertyName("policy_version")]
    public int? PolicyVersion { get; set; }

    [JsonPropertyName("block_domains")]
    public List<string> BlockDomains { get; set; }

    [JsonPropertyName("allow_processes")]
    public List<string> AllowProcesses { get; set; }

    [JsonPropertyName("block_processes")]
    public List<string> BlockProcesses { get; set; }

    [JsonPropertyName("blocked_user_active")]
    public bool? BlockedUserActive { get; set; }

    [JsonPropertyName("blocked_users")]
    public List<string> BlockedUsers { get; set; }

    /// <summary>
    /// Kept as raw JsonElement so any nested JSON object, array or scalar passes through without a
    /// fixed schema; null when the key is absent.
    /// </summary>
    [JsonPropertyName("config")]
    public JsonElement? Config { get; set; }

    [JsonPropertyName("guard_config")]
    public JsonElement? GuardConfig { get; set; }

    [JsonPropertyName("claude_code_hooks")]
    public JsonElement? ClaudeCodeHooks { get; set; }

    [JsonPropertyName("cowork_policy")]
    public JsonElement? CoworkPolicy { get; set; }
}

public sealed class EffectiveGuardJson
{
    [JsonPropertyName("agent_slug")]
    public string AgentSlug { get; set; }

    [JsonPropertyName("etag")]
    public string Etag { get; set; }

    [JsonPropertyName("policy_version")]
    public int? PolicyVersion { get; set; }

    /// <summary>
    /// Each value stays a JsonElement, so one map can hold entries of any JSON kind, such as
    /// strings, numbers, booleans or objects.
    /// </summary>
    [JsonPropertyName("effective")]
    public Dictionary<string, JsonElement> Effective { get; set; }

    [JsonPropertyName("origins")]
    public Dictionary<string, string> Origins { get; set; }

    [JsonPropertyName("schema_categories")]
    public Dictionary<string, List<string>> SchemaCategories { get; set; }
}
