namespace Toolbox.Core;

/// <summary>A numbered line and its text.</summary>
public sealed record CollisionQuote(int Line, string Text);

/// <summary>User-chosen recipe: step order and rename settings.</summary>
public sealed record SavedRecipe(bool RenameFirst, string Pattern, string Value, string Replacement);
