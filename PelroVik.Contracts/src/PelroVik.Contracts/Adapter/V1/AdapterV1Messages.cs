/*
 * Defines two protobuf message types, Register and AdapterConnectionSettings, through
 * Google.Protobuf's IMessage and IBufferMessage interfaces. Register holds six scalar fields plus
 * an optional nested AdapterConnectionSettings in field 7. Each type pairs InternalWriteTo with
 * CalculateSize for output, and InternalMergeFrom with MergeFrom for input. Fields equal to their
 * default (empty string, zero, null) are never written. Unrecognised input tags are kept in an
 * UnknownFieldSet, written back out, and counted in equality, hashing and size.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace PelroVik.Contracts.Adapter.V1;

/// <summary>
/// Every string property rejects null and starts as empty, so readers never see a null string.
/// Connection alone may be null, meaning absent.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class Register : IMessage<Register>, IMessage, IEquatable<Register>, IDeepCloneable<Register>, IBufferMessage
{
    /// <summary>
    /// Null until input carries a tag that no case below matches. Once filled, it is re-emitted
    /// after the known fields and takes part in Equals, GetHashCode and CalculateSize.
    /// </summary>
    private UnknownFieldSet? _unknownFields;

    /// <summary>
    /// Each wire tag below is the field number times eight plus the wire type. For example, field 7
    /// with wire type 2 (length-delimited) gives 7*8+2 = 58.
    /// </summary>
    public const int AdapterIdFieldNumber = 1;
    public const int AdapterTypeFieldNumber = 2;
    public const int AdapterVersionFieldNumber = 3;
    public const int ProtocolVersionFieldNumber = 4;
    public const int HostnameFieldNumber = 5;
    public const int DisplayNameFieldNumber = 6;
    public const int ConnectionFieldNumber = 7;

    /// <summary>
    /// Picks this message by its position in the file descriptor's type list, so that list's order
    /// must match.
    /// </summary>
    public static MessageDescriptor Descriptor => AdapterV1Reflection.Descriptor.MessageTypes[2];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public Register()
    {
    }

    /// <summary>
    /// Strings are immutable and can be shared. The nested settings are cloned so that editing the
    /// copy's Connection leaves the source untouched.
    /// </summary>
    public Register(Register other) : this()
    {
        adapterId_ = other.adapterId_;
        adapterType_ = other.adapterType_;
        adapterVersion_ = other.adapterVersion_;
        protocolVersion_ = other.protocolVersion_;
        hostname_ = other.hostname_;
        displayName_ = other.displayName_;
        connection_ = other.connection_ is null ? null : other.connection_.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public Register Clone() => new(this);

    private string adapterId_ = "";
    public string AdapterId
    {
        get => adapterId_;
        // A null value throws ArgumentNullException. The empty string counts as unset and is
        // skipped on output.
        set => adapterId_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    private string adapterType_ = "";
    public string AdapterType
    {
        get => adapterType_;
        set => adapterType_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    private string adapterVersion_ = "";
    public string AdapterVersion
    {
        get => adapterVersion_;
        set => adapterVersion_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    /// <summary>
    /// Zero is the default and is not written, so a sent 0 reads back the same as never set.
    /// </summary>
    private uint protocolVersion_;
    public uint ProtocolVersion
    {
        get => protocolVersion_;
        set => protocolVersion_ = value;
    }

    private string hostname_ = "";
    public string Hostname
    {
        get => hostname_;
        set => hostname_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    private string displayName_ = "";
    public string DisplayName
    {
        get => displayName_;
        set => displayName_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    /// <summary>
    /// Null means the field is absent. Assigning null clears it, unlike the string setters, which
    /// reject null.
    /// </summary>
    private AdapterConnectionSettings? connection_;
    public AdapterConnectionSettings? Connection
    {
        get => connection_;
        set => connection_ = value;
    }

    /// <summary>
    /// Any argument that is not a Register becomes null through the as-cast and compares false.
    /// </summary>
    public override bool Equals(object? other)
    {
        return Equals(other as Register);
    }

    public bool Equals(Register? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (AdapterId != other.AdapterId)
        {
            return false;
        }
        if (AdapterType != other.AdapterType)
        {
            return false;
        }
        if (AdapterVersion != other.AdapterVersion)
        {
            return false;
        }
        if (ProtocolVersion != other.ProtocolVersion)
        {
            return false;
        }
        if (Hostname != other.Hostname)
        {
            return false;
        }
        if (DisplayName != other.DisplayName)
        {
            return false;
        }
        // The static object.Equals treats two nulls as equal, a single null as unequal, and
        // otherwise calls the nested message's Equals.
        if (!Equals(Connection, other.Connection))
        {
            return false;
        }
        // Unknown fields count, so two messages with the same known values can still differ.
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Only non-default fields are XORed in. Defaults compare equal in Equals and add nothing here,
    /// which keeps the hash consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (AdapterId.Length != 0)
        {
            hash ^= AdapterId.GetHashCode();
        }
        if (AdapterType.Length != 0)
        {
            hash ^= AdapterType.GetHashCode();
        }
        if (AdapterVersion.Length != 0)
        {
            hash ^= AdapterVersion.GetHashCode();
        }
        if (ProtocolVersion != 0)
        {
            hash ^= ProtocolVersion.GetHashCode();
        }
        if (Hostname.Length != 0)
        {
            hash ^= Hostname.GetHashCode();
        }
        if (DisplayName.Length != 0)
        {
            hash ^= DisplayName.GetHashCode();
        }
        if (connection_ != null)
        {
            hash ^= Connection!.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// WriteRawMessage routes back into InternalWriteTo below through IBufferMessage.
    /// </summary>
    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes fields in ascending number order, skipping defaults, with unknown fields last. Tag 10
    /// is field 1 length-delimited (1*8+2); tag 32 is field 4 as a varint (4*8+0).
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (AdapterId.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(AdapterId);
        }
        if (AdapterType.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(AdapterType);
        }
        if (AdapterVersion.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(AdapterVersion);
        }
        if (ProtocolVersion != 0)
        {
            output.WriteRawTag(32);
            output.WriteUInt32(ProtocolVersion);
        }
        if (Hostname.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(Hostname);
        }
        if (DisplayName.Length != 0)
        {
            output.WriteRawTag(50);
            output.WriteString(DisplayName);
        }
        if (connection_ != null)
        {
            output.WriteRawTag(58);
            // WriteMessage writes a length prefix before the nested bytes, which is why
            // CalculateSize uses ComputeMessageSize for this field.
            output.WriteMessage(Connection!);
        }

        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// Must agree byte for byte with InternalWriteTo. Each tag takes one byte because field numbers
    /// up to 15 yield tags below 128. For example, AdapterId "abc" adds 1 tag byte + 1 length byte
    /// + 3 data bytes = 5.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (AdapterId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(AdapterId);
        }
        if (AdapterType.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(AdapterType);
        }
        if (AdapterVersion.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(AdapterVersion);
        }
        if (ProtocolVersion != 0)
        {
            size += 1 + CodedOutputStream.ComputeUInt32Size(ProtocolVersion);
        }
        if (Hostname.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(Hostname);
        }
        if (DisplayName.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(DisplayName);
        }
        if (connection_ != null)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(Connection!);
        }

        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// Non-default values in other overwrite this message's values, while defaults in other leave
    /// them as they are. A merge therefore cannot reset a field to empty or zero.
    /// </summary>
    public void MergeFrom(Register? other)
    {
        if (other is null)
        {
            return;
        }
        if (other.AdapterId.Length != 0)
        {
            AdapterId = other.AdapterId;
        }
        if (other.AdapterType.Length != 0)
        {
            AdapterType = other.AdapterType;
        }
        if (other.AdapterVersion.Length != 0)
        {
            AdapterVersion = other.AdapterVersion;
        }
        if (other.ProtocolVersion != 0)
        {
            ProtocolVersion = other.ProtocolVersion;
        }
        if (other.Hostname.Length != 0)
        {
            Hostname = other.Hostname;
        }
        if (other.DisplayName.Length != 0)
        {
            DisplayName = other.DisplayName;
        }
        if (other.connection_ != null)
        {
            // Merges field by field into the existing settings, first creating empty settings if
            // none exist, instead of replacing the reference.
            connection_ ??= new AdapterConnectionSettings();
            Connection!.MergeFrom(other.Connection);
        }

        // Unknown fields from both messages are combined rather than replaced.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// ReadRawMessage calls InternalMergeFrom below. Values already present stay unless the input
    /// carries a replacement.
    /// </summary>
    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at end of input or at the current length limit, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group. Returning here hands control back to whoever
            // is reading the enclosing group.
            if ((tag & 7) == 4)
            {
                return;
            }

            switch (tag)
            {
                default:
                {
                    // Any tag not matched exactly goes to the unknown set instead of failing,
                    // including a known field number sent with another wire type.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                }
                case 10:
                {
                    // If a scalar field appears more than once in the input, the last occurrence
                    // wins.
                    AdapterId = input.ReadString();
                    break;
                }
                case 18:
                {
                    AdapterType = input.ReadString();
                    break;
                }
                case 26:
                {
                    AdapterVersion = input.ReadString();
                    break;
                }
                case 32:
                {
                    ProtocolVersion = input.ReadUInt32();
                    break;
                }
                case 42:
                {
                    Hostname = input.ReadString();
                    break;
                }
                case 50:
                {
                    DisplayName = input.ReadString();
                    break;
                }
                case 58:
                {
                    // Repeated occurrences of field 7 merge into the same settings instance, so
                    // their fields accumulate.
                    connection_ ??= new AdapterConnectionSettings();
                    input.ReadMessage(Connection!);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The factory gives each parse a fresh instance. The parser itself is static and shared.
    /// </summary>
    private static readonly MessageParser<Register> _parser = new(() => new Register());
    public static MessageParser<Register> Parser => _parser;
}

/// <summary>
/// Used as Register's field 7. Follows the same default-skipping, unknown-preserving pattern with
/// three fields.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class AdapterConnectionSettings : IMessage<AdapterConnectionSettings>, IMessage, IEquatable<AdapterConnectionSettings>, IDeepCloneable<AdapterConnectionSettings>, IBufferMessage
{
    private UnknownFieldSet? _unknownFields;

    public const int HostFieldNumber = 1;
    public const int PortFieldNumber = 2;
    public const int ControlPolicyFieldNumber = 3;

    public static MessageDescriptor Descriptor => AdapterV1Reflection.Descriptor.MessageTypes[3];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public AdapterConnectionSettings()
    {
    }

    /// <summary>
    /// Every field is an immutable string or a value type, so copying the references is enough;
    /// only the unknown set is cloned.
    /// </summary>
    public AdapterConnectionSettings(AdapterConnectionSettings other) : this()
    {
        host_ = other.host_;
        port_ = other.port_;
        controlPolicy_ = other.controlPolicy_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public AdapterConnectionSettings Clone() => new(this);

    private string host_ = "";
    public string Host
    {
        get => host_;
        set => host_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    /// <summary>
    /// Zero counts as unset and is not written.
    /// </summary>
    private uint port_;
    public uint Port
    {
        get => port_;
        set => port_ = value;
    }

    private string controlPolicy_ = "";
    public string ControlPolicy
    {
        get => controlPolicy_;
        set => controlPolicy_ = ProtoPreconditions.CheckNotNull(value, nameof(value));
    }

    public override bool Equals(object? other)
    {
        return Equals(other as AdapterConnectionSettings);
    }

    public bool Equals(AdapterConnectionSettings? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (Host != other.Host)
        {
            return false;
        }
        if (Port != other.Port)
        {
            return false;
        }
        if (ControlPolicy != other.ControlPolicy)
        {
            return false;
        }
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// As in Register, fields at their default are left out of the hash to stay consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (Host.Length != 0)
        {
            hash ^= Host.GetHashCode();
        }
        if (Port != 0)
        {
            hash ^= Port.GetHashCode();
        }
        if (ControlPolicy.Length != 0)
        {
            hash ^= ControlPolicy.GetHashCode();
        }
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// Tag 16 is field 2 as a varint (2*8+0); tag 26 is field 3 length-delimited (3*8+2).
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Host.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Host);
        }
        if (Port != 0)
        {
            output.WriteRawTag(16);
            output.WriteUInt32(Port);
        }
        if (ControlPolicy.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(ControlPolicy);
        }

        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// For example, Port 8080 needs a two-byte varint (8080 is at least 128 and below 16384), plus
    /// one tag byte, adding 3.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (Host.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(Host);
        }
        if (Port != 0)
        {
            size += 1 + CodedOutputStream.ComputeUInt32Size(Port);
        }
        if (ControlPolicy.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ControlPolicy);
        }

        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    /// <summary>
    /// Only non-default values from other are copied, so an empty Host or a zero Port in other
    /// never clears this message's value.
    /// </summary>
    public void MergeFrom(AdapterConnectionSettings? other)
    {
        if (other is null)
        {
            return;
        }
        if (other.Host.Length != 0)
        {
            Host = other.Host;
        }
        if (other.Port != 0)
        {
            Port = other.Port;
        }
        if (other.ControlPolicy.Length != 0)
        {
            ControlPolicy = other.ControlPolicy;
        }

        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        // Same loop as in Register: it ends on tag 0 or an end-group tag, and unmatched tags go to
        // the unknown set.
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
            {
                return;
            }

            switch (tag)
            {
                default:
                {
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                }
                case 10:
                {
                    Host = input.ReadString();
                    break;
                }
                case 16:
                {
                    Port = input.ReadUInt32();
                    break;
                }
                case 26:
                {
                    ControlPolicy = input.ReadString();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A shared static parser that builds a fresh instance for each parse.
    /// </summary>
    private static readonly MessageParser<AdapterConnectionSettings> _parser = new(() => new AdapterConnectionSettings());
    public static MessageParser<AdapterConnectionSettings> Parser => _parser;
}
