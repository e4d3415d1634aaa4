using System.Collections.Generic;

namespace Toolbox.Core;

public sealed record AudioDifference(
    double Start,
    double End,
    double LevelChange,
    double ToneChange
);

public sealed record AudioReport(
    string Summary,
    IReadOnlyList<AudioDifference> Differences,
    byte[] PreviewA,
    byte[]? PreviewB = null
);
