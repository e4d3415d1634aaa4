namespace Toolbox.Core;

/// <summary>Action item with the note it was taken from.</summary>
/// <param name="Text">Concise obligation.</param>
/// <param name="Evidence">Source note.</param>
/// <param name="Owner">Responsible person.</param>
/// <param name="Deadline">Date or deadline.</param>
public sealed record ActionItem(string Text, string Evidence, string Owner, string Deadline);
