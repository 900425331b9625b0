/*
 * Builds ECoS command text and holds decoded reply content. Each option value encodes itself, an
 * option wraps its encoded values in brackets, and a command puts the object id and encoded
 * options inside parentheses. The command then appends a newline and converts the text to UTF-8
 * bytes. Values stay as strings, and typed reads through AsInt32 and AsBoolean parse them on
 * demand. Data lines and errors carry reply content, and data lines look up options by name
 * ignoring case.
 */
using System.Globalization;

namespace PelroVik.Protocol.ECoS;

public sealed record ECoSOptionValue(string Value, bool Quoted = false)
{
    /// <summary>
    /// A null value becomes the empty string, and Quoted is true, so Text("") always encodes as "".
    /// </summary>
    public static ECoSOptionValue Text(string value) => new(value ?? "", true);
    public static ECoSOptionValue Token(string value) => new(value, false);
    /// <summary>
    /// Formats with the invariant culture, so -5 becomes "-5" whatever the current culture is.
    /// </summary>
    public static ECoSOptionValue Number(int value) => new(value.ToString(CultureInfo.InvariantCulture), false);

    /// <summary>
    /// Accepts surrounding whitespace and a leading sign. Throws on non-numeric or out-of-range
    /// text.
    /// </summary>
    public int AsInt32() => int.Parse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only these six exact spellings are accepted, so "True" or "yes" throws.
    /// </summary>
    public bool AsBoolean() => Value switch
    {
        "1" or "true" or "TRUE" => true,
        "0" or "false" or "FALSE" => false,
        _ => throw new FormatException($"'{Value}' is not an ECoS boolean.")
    };

    /// <summary>
    /// Plain tokens pass through, so 12 stays 12. Empty values, quoted values and values with
    /// whitespace, commas, brackets or quotes get wrapped and have inner quotes doubled, so say
    /// "hi" becomes "say ""hi""".
    /// </summary>
    public string Encode() => !Quoted && Value.Length > 0 && Value.All(character =>
        !char.IsWhiteSpace(character) && character is not (',' or '[' or ']' or '"'))
        ? Value
        : "\"" + Value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

public sealed record ECoSOption(string Name, IReadOnlyList<ECoSOptionValue> Values)
{
    public ECoSOption(string name, params ECoSOptionValue[] values) : this(name, (IReadOnlyList<ECoSOptionValue>)values) { }
    public static ECoSOption Flag(string name) => new(name);
    public static ECoSOption Scalar(string name, string value) => new(name, ECoSOptionValue.Token(value));
    public static ECoSOption Text(string name, string value) => new(name, ECoSOptionValue.Text(value));
    public static ECoSOption Number(string name, int value) => new(name, ECoSOptionValue.Number(value));
    public string? FirstOrDefault() => Values.Count == 0 ? null : Values[0].Value;

    /// <summary>
    /// Text("name","x") plus a second value 3 encodes as name["x",3]. With no values only the bare
    /// name is written.
    /// </summary>
    public string Encode() => Values.Count == 0
        ? Name
        : $"{Name}[{string.Join(',', Values.Select(value => value.Encode()))}]";
}

public sealed record ECoSDataLine(ushort ObjectId, IReadOnlyList<ECoSOption> Options, string Raw)
{
    /// <summary>
    /// Returns only the first match, so repeated options need OptionsNamed.
    /// </summary>
    public ECoSOption? Option(string name) =>
        Options.FirstOrDefault(option => option.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<ECoSOption> OptionsNamed(string name) =>
        Options.Where(option => option.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
}

public sealed record ECoSError(int Code, string Description)
{
    public bool IsSuccess => Code == 0;
}

public sealed record ECoSCommand(
    string Name,
    ushort ObjectId,
    IReadOnlyList<ECoSOption> Options,
    ECoSCommandPriority Priority = ECoSCommandPriority.Normal,
    string? CoalescingKey = null)
{
    /// <summary>
    /// These factories leave Priority at Normal and CoalescingKey at null. Other values need the
    /// constructor or a with-expression.
    /// </summary>
    public static ECoSCommand QueryObjects(ushort id, params ECoSOption[] options) =>
        new("queryObjects", id, options);

    public static ECoSCommand Get(ushort id, params ECoSOption[] options) =>
        new("get", id, options);

    public static ECoSCommand Set(ushort id, params ECoSOption[] options) =>
        new("set", id, options);

    public static ECoSCommand Create(ushort id, params ECoSOption[] options) =>
        new("create", id, options);

    public static ECoSCommand Delete(ushort id, params ECoSOption[] options) =>
        new("delete", id, options);

    public static ECoSCommand Request(ushort id, params ECoSOption[] options) =>
        new("request", id, options);

    public static ECoSCommand Release(ushort id, params ECoSOption[] options) =>
        new("release", id, options);

    public static ECoSCommand Link(ushort id, params ECoSOption[] options) =>
        new("link", id, options);

    public static ECoSCommand Unlink(ushort id, params ECoSOption[] options) =>
        new("unlink", id, options);

    public string Serialize()
    {
        ECoSProtocolSyntax.ValidateIdentifier(Name, nameof(Name));
        // Options are separated by ", ", while values inside brackets use a bare comma. Get(10,
        // Flag("view")) serializes as get(10, view), and get(10) is written when there are no
        // options.
        string objectPart = Options.Count == 0
            ? ObjectId.ToString(CultureInfo.InvariantCulture)
            : $"{ObjectId.ToString(CultureInfo.InvariantCulture)}, " +
              string.Join(", ", Options.Select(option => option.Encode()));
        return $"{Name}({objectPart})";
    }

    /// <summary>
    /// The trailing newline ends the command on the wire.
    /// </summary>
    public byte[] ToWireBytes() => System.Text.Encoding.UTF8.GetBytes(Serialize() + "\n");

    public override string ToString() => Serialize();
}
