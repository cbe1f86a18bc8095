using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace MRemoteWin.Core;

/// <summary>
/// The whole per-connection protocol: one instance of the installed helper launched with one prompt,
/// which prints whatever the pipe returns ("" when cancelled, so ssh's own retry logic runs).
/// Messages are single lines and the reply is Base64, so a password containing tabs, newlines
/// or "CANCEL" can neither break the framing nor forge a decline. Both sides talk UTF-8.
/// </summary>
public static class AskPassProtocol
{
    /// <summary>
    /// No byte-order mark, so the first line on the pipe starts with the ASK or OK prefix and not
    /// with a BOM.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <remarks>The prompt is printable (ssh checks that before it asks); the encoding is the defense in depth.</remarks>
    public static string Request(string prompt) => $"ASK {Convert.ToBase64String(Utf8.GetBytes(prompt))}";

    public static bool TryParseRequest(string? line, out string prompt) => TryDecode(line, "ASK ", out prompt);

    /// <summary>
    /// Null becomes the bare word; an empty string becomes "OK " with empty Base64, which is a
    /// different answer.
    /// </summary>
    public static string Answer(string? answer) => answer is null ? "CANCEL" : $"OK {Convert.ToBase64String(Utf8.GetBytes(answer))}";

    /// <returns>True when the line is a well-formed decision: a password or the word CANCEL.</returns>
    public static bool TryParseAnswer(string? line, out string? answer)
    {
        answer = null;
        // Exact match only: "CANCEL" with trailing text is malformed, not a decline.
        if (line == "CANCEL") return true;
        if (!TryDecode(line, "OK ", out var text)) return false;
        answer = text;
        return true;
    }

    private static bool TryDecode(string? line, string prefix, out string text)
    {
        // Empty on every failure path, so callers always get a non-null out value.
        text = "";
        if (line is null || !line.StartsWith(prefix, StringComparison.Ordinal)) return false;
        try
        {
            // For example "ASK SGk=" decodes to "Hi"; invalid Base64 raises FormatException.
            text = Utf8.GetString(Convert.FromBase64String(line[prefix.Length..]));
            return true;
        }
        catch (FormatException)
        {
            // A hostile writer cannot pick what the caller does with these failures.
            return false;
        }
    }
}

/// <summary>The helper's entire vocabulary with the application: which pipe, and what one question does.</summary>
public static class AskPassClient
{
    /// <summary>
    /// Asks the desktop one question and returns the answer, or null when declined, missing, or
    /// silent. Failing quietly lets ssh treat a missing answer as a declined prompt.
    /// </summary>
    /// <param name="timeoutMs">Bounds one connection attempt.</param>
    /// <returns>Null when declined, absent, or silent — uniformly, so the helper cannot branch on why.</returns>
    public static string? Ask(string pipeName, string prompt, int timeoutMs = 10_000)
    {
        // Up to three tries with 100 ms between them, for a pipe whose single instance is still
        // busy with the previous question.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                // Times out after timeoutMs when no server exists; that case returns null at once
                // instead of retrying.
                client.Connect(timeoutMs);

                // The helper writes exactly one question per process, so the reply can trust EOF.
                using var writer = new StreamWriter(client, AskPassProtocol.Utf8, leaveOpen: true) { NewLine = "\n" };
                writer.WriteLine(AskPassProtocol.Request(prompt));
                writer.Flush();

                using var reply = new StreamReader(client, AskPassProtocol.Utf8, false, 1024, leaveOpen: true);
                // A malformed or missing reply falls through to another attempt instead of being
                // taken as an answer.
                if (AskPassProtocol.TryParseAnswer(reply.ReadLine(), out var answer)) return answer;
            }
            catch (Exception ex) when (ex is TimeoutException or UnauthorizedAccessException)
            {
                // No pipe, or someone else's: nothing will ever answer, so fail fast.
                return null;
            }
            catch (IOException)
            {
                // Busy or vanished means try again.
            }

            Thread.Sleep(100);
        }

        return null;
    }
}
