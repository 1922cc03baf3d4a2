/*
 * Defines an immutable record describing a tool, compared by value.
 */
namespace BrabeRio;

/// <summary>
/// ComingSoon is false unless a caller passes it.
/// </summary>
public record ToolDef(string Profile, string Name, string Description, bool ComingSoon = false);
