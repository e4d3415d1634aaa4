/*
 * Drives the bridge's built-in commands with JSON requests and checks the JSON answers. The tests
 * cover action extraction, whitespace cleanup, screenshot search and duplicate detection. They
 * also cover the file-move cycle of preview, apply, undo and recovery, and the refusal of unknown
 * commands. Each test uses fresh temporary folders from Tools.
 */
using System.Text.Json;
using Xunit;
using static Toolbox.Tests.Tools;

namespace Toolbox.Tests;

public class BridgeTests
{
    [Fact]
    public void ActionsReadOwnerAndDueDate()
    {
        // Two of the three lines carry an action marker; the plain line is skipped, and the second
        // action's impossible month and day give a null deadline rather than an error.
        var actions = Bridge(TempDir(), new { command = "actions", text = "- [ ] send the deck owner=Ana due=2026-12-12\nplain line\nTODO: call Bob due=2026-13-40" });
        Assert.Equal(2, actions.GetArrayLength());
        Assert.Equal("Ana", actions[0].GetProperty("owner").GetString());
        Assert.Equal("2026-12-12", actions[0].GetProperty("deadline").GetString());
        Assert.Equal(JsonValueKind.Null, actions[1].GetProperty("deadline").ValueKind);
    }

    /// <summary>
    /// Runs of spaces and tabs fold to one space, line ends are trimmed, and CRLF becomes LF.
    /// </summary>
    [Fact]
    public void CleanFoldsSpacesAndLineEndings()
        => Assert.Equal("a b\nc", Bridge(TempDir(), new { command = "clean", text = "  a \t  b \r\nc  " }).GetString());

    [Fact]
    public void SearchRanksNameOverTextAndSnipsLongText()
    {
        // The match sits 400 characters into the text, so its snippet is cut at the front and
        // starts with an ellipsis.
        string longText = new string('x', 400) + " invoice total " + new string('y', 400);
        var matches = Bridge(TempDir(), new
        {
            command = "search", text = "invoice",
            images = new[] { new { path = "/shots/receipt.png", text = longText }, new { path = "/shots/invoice-march.png", text = "" }, new { path = "/shots/cat.png", text = "a cat" } },
        });
        // The cat image matches neither by name nor by text; the file named for the term ranks
        // above the one matched only in its text.
        Assert.Equal(2, matches.GetArrayLength());
        Assert.Equal("/shots/invoice-march.png", matches[0].GetProperty("path").GetString());
        Assert.StartsWith("…", matches[1].GetProperty("snippet").GetString());
        Assert.Contains("invoice", matches[1].GetProperty("snippet").GetString());
    }

    [Fact]
    public void DuplicatesGroupIdenticalFiles()
    {
        string files = TempDir();
        string[] paths = new[] { "a.txt", "b.txt", "c.txt", "d.txt" }.Select(name => Path.Combine(files, name)).ToArray();
        File.WriteAllText(paths[0], "same");
        File.WriteAllText(paths[1], "same");
        File.WriteAllText(paths[2], "diff");
        File.WriteAllText(paths[3], "other text");
        // paths[2] is sent twice yet forms no group with itself, and "diff" is the same four bytes
        // long as "same", so only equal content groups files.
        var groups = Bridge(TempDir(), new { command = "duplicates", paths = paths.Append(paths[2]) });
        Assert.Equal(new[] { paths[0], paths[1] }, groups.Deserialize<string[][]>()!.Single());
    }

    [Fact]
    public void FileMovesPreviewApplyUndoAndRecover()
    {
        string data = TempDir(), files = TempDir();
        string a = Path.Combine(files, "a.txt"), b = Path.Combine(files, "b.png");
        File.WriteAllText(a, "alpha");
        File.WriteAllText(b, "beta");
        // Occupying new-b.png blocks b's rename while a's stays Ready.
        File.WriteAllText(Path.Combine(files, "new-b.png"), "taken");
        var rows = Bridge(data, new { command = "preview-rename", paths = new[] { a, b }, value = "new-" });
        Assert.Equal("Ready", rows[0].GetProperty("state").GetString());
        Assert.Equal("The destination already exists.", rows[1].GetProperty("detail").GetString());

        // The preview rows are sent back unchanged; apply carries out the Ready row, reports the
        // other as Blocked, and returns a receipt id for undo.
        var receipt = Bridge(data, new { command = "apply", rows });
        Assert.Equal(["Applied", "Blocked"], receipt.GetProperty("rows").EnumerateArray().Select(row => row.GetProperty("state").GetString()));
        Assert.True(File.Exists(Path.Combine(files, "new-a.txt")) && !File.Exists(a));
        string id = receipt.GetProperty("id").GetString()!;
        Assert.Equal("Undone", Bridge(data, new { command = "undo", id }).GetProperty("rows")[0].GetProperty("state").GetString());
        Assert.Equal("alpha", File.ReadAllText(a));

        var sorted = Bridge(data, new { command = "preview-sort", paths = new[] { a, b } });
        // Sorting picks a subfolder by extension inside the file's own folder: text to Documents,
        // PNG to Images.
        Assert.Equal(Path.Combine(files, "Documents", "a.txt"), sorted[0].GetProperty("destination").GetString());
        Assert.Equal(Path.Combine(files, "Images", "b.png"), sorted[1].GetProperty("destination").GetString());
        // With renameFirst the suffix is added before sorting, giving Documents/a-v2.txt.
        var recipe = Bridge(data, new { command = "preview-recipe", paths = new[] { a }, renameFirst = true, pattern = "Suffix", value = "-v2" });
        Assert.Equal(Path.Combine(files, "Documents", "a-v2.txt"), recipe[0].GetProperty("destination").GetString());

        // A receipt left mid-move by a crash: the file already stands at its destination.
        string moved = Bridge(data, new { command = "apply", rows = sorted }).GetProperty("id").GetString()!;
        string journal = Path.Combine(data, "file-journal", moved + ".json");
        // Rewriting the journal state from Applied to Moving leaves the receipt marked as
        // mid-move; recover then finds each file already at its destination and reports it Applied
        // with an interruption note.
        File.WriteAllText(journal, File.ReadAllText(journal).Replace("\"Applied\"", "\"Moving\""));
        var recovered = Bridge(data, new { command = "recover" }).EnumerateArray().Single(item => item.GetProperty("id").GetString() == moved);
        Assert.All(recovered.GetProperty("rows").EnumerateArray(), row =>
            Assert.Equal(("Applied", "Interrupted file operation."), (row.GetProperty("state").GetString(), row.GetProperty("detail").GetString())));
    }

    [Fact]
    public void UnknownCommandAnswersNotOk()
        => Assert.Equal("Bridge command is unsupported.", Bridge(TempDir(), new { command = "teleport" }, ok: false).GetString());
}
