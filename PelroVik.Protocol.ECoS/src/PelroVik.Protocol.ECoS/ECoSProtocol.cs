/*
 * Turns a raw TCP byte stream into typed reply and event messages. ECoSProtocolParser decodes
 * UTF-8 across chunk boundaries and buffers text until a newline. It then collects lines from a
 * REPLY or EVENT header up to an END trailer. When the trailer arrives, each body line becomes a
 * data line through ECoSProtocolSyntax. Its splitter respects quotes and brackets, so commas and
 * spaces inside option values never act as separators. Malformed input raises
 * ECoSProtocolException, partial state survives between Feed calls, and Reset clears it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelroVik.Protocol.ECoS;

public sealed record ECoSReply(
    ECoSCommand Command,
    IReadOnlyList<ECoSDataLine> Data,
    ECoSError Error,
    string Raw) : ECoSMessage(ECoSMessageKind.Reply, Data, Error, Raw);

public sealed record ECoSEvent(
    ushort ObjectId,
    IReadOnlyList<ECoSDataLine> Data,
    ECoSError Error,
    string Raw) : ECoSMessage(ECoSMessageKind.Event, Data, Error, Raw);

public sealed class ECoSProtocolException(string message) : FormatException(message);

internal static class ECoSProtocolSyntax
{
    /// <summary>
    /// Accepts only non-blank text made entirely of ASCII letters, digits, '-' and '_'; null, blank
    /// or any other character raises ArgumentException naming the field.
    /// </summary>
    public static void ValidateIdentifier(string value, string field)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Any(character =>
            !char.IsAsciiLetterOrDigit(character) &&
            character is not '-' and not '_'))
        {
            throw new ArgumentException($"Invalid ECoS {field}.", field);
        }
    }

    /// <summary>
    /// Splits on the separator only outside quotes and at bracket depth zero, so a[1,2],b yields
    /// a[1,2] and b. Each piece is trimmed, and with whitespaceSeparates any whitespace also
    /// splits.
    /// </summary>
    public static IReadOnlyList<string> SplitTopLevel(
        string value,
        char separator,
        bool whitespaceSeparates = false)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var bracketDepth = 0;
        var quoted = false;

        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character == '"')
            {
                // A doubled quote inside a quoted run is an escaped quote: both characters are
                // copied and the second skipped, so the quoted state stays on and ParseValue can
                // unescape it later.
                if (quoted && index + 1 < value.Length && value[index + 1] == '"')
                {
                    current.Append("\"\"");
                    index++;
                    continue;
                }

                quoted = !quoted;
                current.Append(character);
                continue;
            }

            if (!quoted)
            {
                if (character == '[')
                {
                    bracketDepth++;
                }
                else if (character == ']')
                {
                    bracketDepth--;
                }

                // Checked after every bracket so a stray ']' fails at once, before a later '['
                // could rebalance the depth.
                if (bracketDepth < 0)
                {
                    throw new ECoSProtocolException("Unexpected closing bracket.");
                }

                if (bracketDepth == 0 &&
                    (character == separator || whitespaceSeparates && char.IsWhiteSpace(character)))
                {
                    // Back-to-back separators add no part, because nothing was accumulated between
                    // them.
                    if (current.Length > 0)
                    {
                        parts.Add(current.ToString().Trim());
                        current.Clear();
                    }

                    continue;
                }
            }

            current.Append(character);
        }

        // Ending inside a quote or with open brackets means the text was cut off.
        if (quoted || bracketDepth != 0)
        {
            throw new ECoSProtocolException("Unterminated quote or option bracket.");
        }

        if (current.Length > 0)
        {
            parts.Add(current.ToString().Trim());
        }

        return parts;
    }

    /// <summary>
    /// Parses either a bare flag such as go or a name with values such as addr[3,"x,y"], which
    /// gives name addr and values 3 and x,y. An empty pair of brackets gives an empty value list.
    /// </summary>
    public static ECoSOption ParseOption(string text)
    {
        text = text.Trim();
        var opening = text.IndexOf('[');
        if (opening < 0)
        {
            ValidateIdentifier(text, "option");
            return ECoSOption.Flag(text);
        }

        if (!text.EndsWith(']'))
        {
            throw new ECoSProtocolException("Option is missing its closing bracket.");
        }

        var name = text[..opening].Trim();
        ValidateIdentifier(name, "option");
        // Removes the name, the opening bracket and the final ']' to leave only the value list.
        var content = text[(opening + 1)..^1];
        var values = content.Length == 0
            ? []
            : SplitTopLevel(content, ',').Select(ParseValue).ToArray();
        return new ECoSOption(name, values);
    }

    /// <summary>
    /// A value wrapped in quotes is unescaped, each doubled quote becoming one, and is marked
    /// Quoted; "a""b" becomes a"b. A lone inner quote, or any quote in an unquoted value, is
    /// rejected.
    /// </summary>
    private static ECoSOptionValue ParseValue(string text)
    {
        text = text.Trim();
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            var inner = text[1..^1];
            var output = new StringBuilder();
            for (var index = 0; index < inner.Length; index++)
            {
                if (inner[index] == '"')
                {
                    if (index + 1 >= inner.Length || inner[index + 1] != '"')
                    {
                        throw new ECoSProtocolException("Invalid quote escaping.");
                    }

                    output.Append('"');
                    index++;
                    continue;
                }

                output.Append(inner[index]);
            }

            return new ECoSOptionValue(output.ToString(), Quoted: true);
        }

        if (text.Contains('"'))
        {
            throw new ECoSProtocolException("Invalid unquoted quote.");
        }

        return new ECoSOptionValue(text);
    }

    /// <summary>
    /// Parses a header such as get(1, status) into name get, object ID 1 and one option per later
    /// argument. NumberStyles.None makes the ID plain unsigned decimal, and a value like 70000
    /// fails the ushort range.
    /// </summary>
    public static ECoSCommand ParseCommand(string text)
    {
        var opening = text.IndexOf('(');
        // An opening index of 0 means an empty name and -1 means no parenthesis, so both are
        // rejected.
        if (opening <= 0 || !text.EndsWith(')'))
        {
            throw new ECoSProtocolException("Invalid ECoS command header.");
        }

        var name = text[..opening].Trim();
        ValidateIdentifier(name, "command");
        var arguments = SplitTopLevel(text[(opening + 1)..^1], ',');
        if (arguments.Count == 0 ||
            !ushort.TryParse(arguments[0], NumberStyles.None, CultureInfo.InvariantCulture, out var objectId))
        {
            throw new ECoSProtocolException("ECoS command has no valid object ID.");
        }

        return new ECoSCommand(
            name,
            objectId,
            arguments.Skip(1).Select(ParseOption).ToArray());
    }

    /// <summary>
    /// A body line is an object ID followed by space-separated options. For example, 1000
    /// name["Loco 1"] addr[3] gives ID 1000 and two options, since the quoted space does not split.
    /// A line with no space is an ID alone, and the original text is kept.
    /// </summary>
    public static ECoSDataLine ParseDataLine(string line)
    {
        var separator = line.IndexOf(' ');
        var idText = separator < 0 ? line : line[..separator];
        if (!ushort.TryParse(idText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var objectId))
        {
            throw new ECoSProtocolException("Data line has no valid object ID.");
        }

        var options = separator < 0
            ? []
            : SplitTopLevel(line[(separator + 1)..].Trim(), ' ', true)
                .Select(ParseOption)
                .ToArray();
        return new ECoSDataLine(objectId, options, line);
    }
}

public sealed class ECoSProtocolParser
{
    /// <summary>
    /// The decoder holds an incomplete multi-byte sequence between Feed calls. Because
    /// throwOnInvalidBytes is set, malformed UTF-8 throws instead of turning into replacement
    /// characters.
    /// </summary>
    private readonly Decoder decoder = new UTF8Encoding(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true).GetDecoder();
    private readonly StringBuilder bufferedText = new();
    private readonly List<string> frameLines = [];
    /// <summary>
    /// Non-null while a frame is open; the header is also the first entry of frameLines.
    /// </summary>
    private string? header;

    public IReadOnlyList<ECoSMessage> Feed(ReadOnlySpan<byte> bytes)
    {
        // Sized for the worst-case character count, so the whole chunk decodes in one Convert
        // call.
        var chars = new char[Math.Max(1, Encoding.UTF8.GetMaxCharCount(bytes.Length))];
        // With flush false, a trailing partial UTF-8 sequence stays inside the decoder for the
        // next chunk.
        decoder.Convert(bytes, chars, false, out var bytesUsed, out var charsUsed, out _);
        if (bytesUsed != bytes.Length)
        {
            throw new ECoSProtocolException("Could not decode complete TCP chunk.");
        }

        bufferedText.Append(chars, 0, charsUsed);
        return DrainLines();
    }

    /// <summary>
    /// Call at end of stream to flush any bytes the decoder still holds and drain the last lines.
    /// It throws if an unterminated line or an open frame remains.
    /// </summary>
    public IReadOnlyList<ECoSMessage> Complete()
    {
        var remainder = new char[4];
        decoder.Convert([], remainder, true, out _, out var charsUsed, out _);
        bufferedText.Append(remainder, 0, charsUsed);
        var messages = DrainLines();
        if (bufferedText.Length != 0 || header is not null)
        {
            throw new ECoSProtocolException("TCP stream ended with an incomplete ECoS message.");
        }

        return messages;
    }

    public void Reset()
    {
        decoder.Reset();
        bufferedText.Clear();
        frameLines.Clear();
        header = null;
    }

    /// <summary>
    /// Takes complete lines off the front of the buffer, leaving text after the last newline for
    /// later. Trailing CRs are trimmed, so \n and \r\n both work. Blank lines are skipped between
    /// frames but passed on inside one.
    /// </summary>
    private IReadOnlyList<ECoSMessage> DrainLines()
    {
        var messages = new List<ECoSMessage>();
        while (true)
        {
            var text = bufferedText.ToString();
            var lineEnd = text.IndexOf('\n', StringComparison.Ordinal);
            if (lineEnd < 0)
            {
                break;
            }

            var line = text[..lineEnd].TrimEnd('\r');
            bufferedText.Remove(0, lineEnd + 1);
            if (line.Length == 0 && header is null)
            {
                continue;
            }

            ProcessLine(line, messages);
        }

        return messages;
    }

    /// <summary>
    /// Outside a frame, a line must be a REPLY or EVENT header ending in '&gt;'. Inside a frame,
    /// lines are gathered until one starts with &lt;END , and that trailer then turns the frame
    /// into a message.
    /// </summary>
    private void ProcessLine(string line, List<ECoSMessage> messages)
    {
        if (header is null)
        {
            var isReply = line.StartsWith("<REPLY ", StringComparison.Ordinal);
            var isEvent = line.StartsWith("<EVENT ", StringComparison.Ordinal);
            if ((!isReply && !isEvent) || !line.EndsWith('>'))
            {
                throw new ECoSProtocolException("Expected an ECoS REPLY or EVENT header.");
            }

            header = line;
            frameLines.Add(line);
            return;
        }

        frameLines.Add(line);
        if (!line.StartsWith("<END ", StringComparison.Ordinal))
        {
            return;
        }

        if (!line.EndsWith(")>", StringComparison.Ordinal))
        {
            throw new ECoSProtocolException("Invalid ECoS END trailer.");
        }

        // The code sits between the first space and " (", so <END 25 (unknown object)> yields 25
        // with text unknown object; Integer style also allows a sign.
        var endSpace = line.IndexOf(' ');
        var errorStart = line.IndexOf(" (", StringComparison.Ordinal);
        if (errorStart < 0 ||
            !int.TryParse(line[(endSpace + 1)..errorStart], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var code))
        {
            throw new ECoSProtocolException("Invalid ECoS error code.");
        }

        var error = new ECoSError(code, line[(errorStart + 2)..^2]);
        // Body lines are those between header and trailer, and empty ones are dropped before
        // parsing.
        var data = frameLines
            .Skip(1)
            .SkipLast(1)
            .Where(value => value.Length > 0)
            .Select(ECoSProtocolSyntax.ParseDataLine)
            .ToArray();
        // Rejoined with \n only, so any CR trimmed earlier is not restored in Raw.
        var raw = string.Join('\n', frameLines) + "\n";
        if (header.StartsWith("<REPLY ", StringComparison.Ordinal))
        {
            messages.Add(new ECoSReply(
                ECoSProtocolSyntax.ParseCommand(header[7..^1].Trim()), data, error, raw));
        }
        else
        {
            if (!ushort.TryParse(header[7..^1].Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var objectId))
            {
                throw new ECoSProtocolException("EVENT header has no valid object ID.");
            }

            messages.Add(new ECoSEvent(objectId, data, error, raw));
        }

        // State is cleared only after a message is built, so an exception above leaves the frame
        // open until Reset.
        header = null;
        frameLines.Clear();
    }
}
