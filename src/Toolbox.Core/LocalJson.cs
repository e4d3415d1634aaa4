/*
 * Reads and writes JSON with the web defaults: camelCase names and case-insensitive property
 * matching. Write serializes to a uniquely named temporary file, flushes it to disk, then moves it
 * onto the target. The finally deletes any leftover temporary file, which does nothing once the
 * move has succeeded.
 */
using System.Text.Json;
namespace Toolbox.Core;
public static class LocalJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    public static T? Read<T>(string path) { using var stream = File.OpenRead(path); return JsonSerializer.Deserialize<T>(stream, Options); }
    public static void Write<T>(string path, T value, bool overwrite = true) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); string temporary = $"{path}.{Guid.NewGuid():N}.tmp"; try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) { JsonSerializer.Serialize(stream, value, Options); stream.Flush(true); } File.Move(temporary, path, overwrite); } finally { File.Delete(temporary); } }
}
