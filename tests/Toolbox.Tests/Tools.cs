/*
 * Runs the compiled starter and bridge through the dotnet host as child processes and builds
 * inputs for them. Run is the base: it starts the program's dll from the test output directory,
 * feeds standard input and returns the exit code with the joined output. Bridge sends one JSON
 * request through Run and checks both the exit code and the ok field. Install and the shared
 * Starter catalog build on these, while Serve, Sign and Wav make a local HTTP source, a signed
 * package and an audio file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Toolbox.Core;
using Xunit;

namespace Toolbox.Tests;

/// <summary>Runs the starter and the bridge as processes, the way a user does.</summary>
static class Tools
{
    /// <summary>
    /// Install passes this whole list as approved, so every module it installs gets all of these
    /// capabilities.
    /// </summary>
    public static readonly string[] AllCapabilities = ["text.read", "sessions.write", "image.read", "audio.read", "speech.model"];
    /// <summary>
    /// Lazy runs the starter tool at most once per test process, on the first read of Starter; a
    /// failed run throws from the assertion, and Lazy caches that exception for later reads.
    /// </summary>
    private static readonly Lazy<string> starter = new(() =>
    {
        string directory = TempDir();
        var (code, output) = Run("ToolboxStarter.dll", [directory]);
        Assert.True(code == 0, output);
        return directory;
    });

    /// <summary>One starter catalog made by the starter tool, shared by the tests.</summary>
    public static string Starter => starter.Value;

    public static string TempDir()
    {
        // The N format gives 32 hex digits without hyphens, so each call yields a new empty
        // directory; none are deleted here.
        string directory = Path.Combine(Path.GetTempPath(), "toolbox-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static (int Code, string Output) Run(string program, string[] args, string input = "", IDictionary<string, string?>? environment = null)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // A null map leaves the inherited environment as is; each entry overrides the inherited
        // value of that name.
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>()) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        process.StandardInput.Write(input);
        // Closing standard input lets the child see the end of the request.
        process.StandardInput.Close();
        // Standard error is read in the background while standard output is read here, so neither
        // pipe can fill and stall the child; the output is stdout followed by stderr.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>Sends one request to the bridge; returns the result, or the error text when ok is false.</summary>
    public static JsonElement Bridge(string data, object request, bool ok = true, IDictionary<string, string?>? environment = null, string? starterDir = null)
    {
        // The bridge gets the data directory then the starter directory, which defaults to the
        // shared catalog and so may trigger its build.
        var (code, output) = Run("Toolbox.Bridge.dll", [data, starterDir ?? Starter], JsonSerializer.Serialize(request, LocalJson.Options), environment);
        var answer = JsonDocument.Parse(output).RootElement;
        // Success must mean exit code 0 with ok true, and failure exit code 1 with ok false; the
        // raw output is the assertion message.
        Assert.True((ok ? 0 : 1) == code && answer.GetProperty("ok").GetBoolean() == ok, output);
        return answer.GetProperty(ok ? "result" : "error");
    }

    public static string Install(params string[] ids)
    {
        string data = TempDir();
        // Ids are installed in order into the same directory, and any failed install stops the
        // test there.
        foreach (string id in ids) Bridge(data, new { command = "install", id, approved = AllCapabilities });
        return data;
    }

    /// <summary>Serves fixed bytes on 127.0.0.1 until disposed; returns the address.</summary>
    public static (string Url, IDisposable Server) Serve(byte[] body)
    {
        // Port 0 makes the system pick a free port; the probe is stopped so HttpListener can bind
        // that port on 127.0.0.1.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop answers every request under the prefix with the same body, whatever the path,
        // and ends once disposing the listener stops it.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return ($"http://127.0.0.1:{port}/file", listener);
    }

    public static SignedPackage Sign(object value, RSA key)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, LocalJson.Options);
        // The payload is signed with SHA-256 and PKCS#1 v1.5 padding, and both payload and
        // signature are returned as base64.
        return new(Convert.ToBase64String(payload), Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    /// <summary>A 16-bit mono WAV file of the given samples.</summary>
    public static string Wav(string directory, string name, int rate, float[] samples)
    {
        string path = Path.Combine(directory, name);
        // The whole sample range is written through LoopAudio with one channel.
        File.WriteAllBytes(path, new LoopAudio(rate, 1, samples).Clip(0, samples.Length));
        return path;
    }
}
