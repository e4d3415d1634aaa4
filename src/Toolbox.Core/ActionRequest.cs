using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Toolbox.Core;

namespace Toolbox.Core;

/// <summary>Typed actions agreed with a model.</summary>
public sealed record ActionResponse(ActionItem[] Actions);
/// <summary>A model's index and category.</summary>
public sealed record CategoryChoice(int Index, string Category);
