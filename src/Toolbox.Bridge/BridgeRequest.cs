namespace Toolbox.Core;

/// <summary>One bridge request read from standard input; each command reads the fields it needs.</summary>
public sealed record BridgeRequest(
    string? Command,
    string? Text = null,
    ImageEntry[]? Images = null,
    string? Id = null,
    string? Path = null,
    string[]? Paths = null,
    string? Pattern = null,
    string? Value = null,
    string? Replacement = null,
    bool RenameFirst = false,
    MoveRow[]? Rows = null,
    VisualRegion[]? Regions = null,
    string[]? Approved = null,
    bool ReplaceSession = false);

/// <summary>A screenshot's path and its recognized text.</summary>
public sealed record ImageEntry(string Path, string Text);
