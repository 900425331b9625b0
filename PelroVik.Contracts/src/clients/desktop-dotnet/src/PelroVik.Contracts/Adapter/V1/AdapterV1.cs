/*
 * Defines two wire messages: one locomotive's observed state, and a snapshot that carries a list
 * of those observations. Encoding runs from WriteTo through WriteRawMessage into InternalWriteTo,
 * and CalculateSize must count exactly the bytes that method writes. Decoding runs from
 * MergeFrom(CodedInputStream) through ReadRawMessage into InternalMergeFrom, which fills the
 * existing instance rather than resetting it. A field still at its default (empty string, zero,
 * false, DirectionUnknown) is neither written nor merged, so on the wire it cannot be told apart
 * from an absent field. Fields with unrecognised tags are kept and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelroVik.Contracts.Adapter.V1 {

  /// <summary>
  /// Full normalized locomotive observation.
  /// Canonical transport delivers the whole entity on first sight and on every
  /// property change; deltas are not separate messages. A literal zero value
  /// means "unknown"; fields are never cleared by the absence of data.
  /// revision increases monotonically per locomotive; command_id is the command
  /// that produced this agreed state.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class LocomotiveObservation : pb::IMessage<LocomotiveObservation>
      , pb::IBufferMessage {
    /// <summary>
    /// A single parser shared by all callers; its factory makes a new empty observation for each
    /// parse, which InternalMergeFrom then fills.
    /// </summary>
    private static readonly pb::MessageParser<LocomotiveObservation> _parser = new pb::MessageParser<LocomotiveObservation>(() => new LocomotiveObservation());
    /// <summary>
    /// Holds any field whose tag the switch in InternalMergeFrom does not handle, so Clone,
    /// MergeFrom and WriteTo carry it along; it stays null until such a field is read.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<LocomotiveObservation> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 12 is this message's position in the file descriptor's MessageTypes list; reflection
      // and the JSON used by ToString both depend on it pointing at this type.
      get { return global::PelroVik.Contracts.Adapter.V1.AdapterV1Reflection.Descriptor.MessageTypes[12]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LocomotiveObservation() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LocomotiveObservation(LocomotiveObservation other) : this() {
      // Strings and scalars are assigned directly because strings are immutable; the two maps
      // below are cloned so the copy's map entries can be changed without touching the source.
      locomotiveId_ = other.locomotiveId_;
      speed_ = other.speed_;
      direction_ = other.direction_;
      functions_ = other.functions_.Clone();
      emergencyStopped_ = other.emergencyStopped_;
      revision_ = other.revision_;
      commandId_ = other.commandId_;
      contextId_ = other.contextId_;
      busy_ = other.busy_;
      functionConfidence_ = other.functionConfidence_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LocomotiveObservation Clone() {
      return new LocomotiveObservation(this);
    }

    /// <summary>Field number for the "locomotive_id" field.</summary>
    public const int LocomotiveIdFieldNumber = 1;
    /// <summary>
    /// Starts as empty, not null; the setter throws ArgumentNullException on null, and an empty
    /// value is skipped on write.
    /// </summary>
    private string locomotiveId_ = "";
    /// <summary>
    /// Stable logical locomotive identity (canonical id or decoder address).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string LocomotiveId {
      get { return locomotiveId_; }
      set {
        locomotiveId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "speed" field.</summary>
    public const int SpeedFieldNumber = 2;
    /// <summary>
    /// Zero is the unwritten default, so MergeFrom cannot use a zero speed to overwrite a nonzero
    /// one. -0.0 also compares equal to 0D here and is dropped on write, yet Equals compares bits
    /// and treats it as different from 0.0.
    /// </summary>
    private double speed_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Speed {
      get { return speed_; }
      set {
        speed_ = value;
      }
    }

    /// <summary>Field number for the "direction" field.</summary>
    public const int DirectionFieldNumber = 3;
    /// <summary>
    /// DirectionUnknown is the default; it is skipped on write and never replaces a known direction
    /// in MergeFrom.
    /// </summary>
    private global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection direction_ = global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection.DirectionUnknown;
    /// <summary>
    /// Direction requested/observed on the normalized contract.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection Direction {
      get { return direction_; }
      set {
        direction_ = value;
      }
    }

    /// <summary>Field number for the "functions" field.</summary>
    public const int FunctionsFieldNumber = 4;
    /// <summary>
    /// Each map entry is a small message: key as field 1 varint (tag 8 = 1&lt;&lt;3|0), value as
    /// field 2 varint (tag 16 = 2&lt;&lt;3|0), and the whole entry under tag 34 = 4&lt;&lt;3|2,
    /// length-delimited.
    /// </summary>
    private static readonly pbc::MapField<int, bool>.Codec _map_functions_codec
        = new pbc::MapField<int, bool>.Codec(pb::FieldCodec.ForInt32(8, 0), pb::FieldCodec.ForBool(16, false), 34);
    /// <summary>
    /// Read-only reference with no setter; callers change entries in place through Functions, and
    /// Clone and MergeFrom copy entries rather than sharing the map.
    /// </summary>
    private readonly pbc::MapField<int, bool> functions_ = new pbc::MapField<int, bool>();
    /// <summary>
    /// Agreed function states by standard function number (F0 == 0).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<int, bool> Functions {
      get { return functions_; }
    }

    /// <summary>Field number for the "emergency_stopped" field.</summary>
    public const int EmergencyStoppedFieldNumber = 5;
    /// <summary>
    /// False is the unwritten default, so MergeFrom can set this flag but never clear it.
    /// </summary>
    private bool emergencyStopped_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool EmergencyStopped {
      get { return emergencyStopped_; }
      set {
        emergencyStopped_ = value;
      }
    }

    /// <summary>Field number for the "revision" field.</summary>
    public const int RevisionFieldNumber = 6;
    /// <summary>
    /// Written as a plain int64 varint: a negative revision costs ten bytes, and zero is not
    /// written at all.
    /// </summary>
    private long revision_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public long Revision {
      get { return revision_; }
      set {
        revision_ = value;
      }
    }

    /// <summary>Field number for the "command_id" field.</summary>
    public const int CommandIdFieldNumber = 7;
    /// <summary>
    /// Null is rejected by the setter; empty is the unwritten default, and MergeFrom keeps the
    /// current id when the other message has an empty one.
    /// </summary>
    private string commandId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string CommandId {
      get { return commandId_; }
      set {
        commandId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "context_id" field.</summary>
    public const int ContextIdFieldNumber = 8;
    /// <summary>
    /// Same rules as CommandId: a null assignment throws, and an empty value is neither written nor
    /// merged.
    /// </summary>
    private string contextId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ContextId {
      get { return contextId_; }
      set {
        contextId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "busy" field.</summary>
    public const int BusyFieldNumber = 9;
    /// <summary>
    /// Like EmergencyStopped, false is never written, so MergeFrom can only turn this on.
    /// </summary>
    private bool busy_;
    /// <summary>
    /// Whether a command for this locomotive is still in flight.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Busy {
      get { return busy_; }
      set {
        busy_ = value;
      }
    }

    /// <summary>Field number for the "function_confidence" field.</summary>
    public const int FunctionConfidenceFieldNumber = 10;
    /// <summary>
    /// Key again as field 1 varint (tag 8), value as field 2 length-delimited string (tag 18 =
    /// 2&lt;&lt;3|2), and each entry under tag 82 = 10&lt;&lt;3|2.
    /// </summary>
    private static readonly pbc::MapField<int, string>.Codec _map_functionConfidence_codec
        = new pbc::MapField<int, string>.Codec(pb::FieldCodec.ForInt32(8, 0), pb::FieldCodec.ForString(18, ""), 82);
    /// <summary>
    /// Read-only reference like functions_; the keys need not match those in Functions.
    /// </summary>
    private readonly pbc::MapField<int, string> functionConfidence_ = new pbc::MapField<int, string>();
    /// <summary>
    /// Per-function agreement keyed by function number.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::MapField<int, string> FunctionConfidence {
      get { return functionConfidence_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as LocomotiveObservation);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(LocomotiveObservation other) {
      // Returns false for null and true for the same instance, then compares field by field. The
      // maps must hold the same key/value pairs, and unknown fields must match too.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (LocomotiveId != other.LocomotiveId) return false;
      // A bitwise comparison, so two NaN speeds with identical bits are equal, while 0.0 and -0.0
      // are not.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Speed, other.Speed)) return false;
      if (Direction != other.Direction) return false;
      if (!Functions.Equals(other.Functions)) return false;
      if (EmergencyStopped != other.EmergencyStopped) return false;
      if (Revision != other.Revision) return false;
      if (CommandId != other.CommandId) return false;
      if (ContextId != other.ContextId) return false;
      if (Busy != other.Busy) return false;
      if (!FunctionConfidence.Equals(other.FunctionConfidence)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Default-valued fields add nothing, and maps are always mixed in, so messages that Equals
      // calls equal get the same hash.
      int hash = 1;
      if (LocomotiveId.Length != 0) hash ^= LocomotiveId.GetHashCode();
      if (Speed != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Speed);
      if (Direction != global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection.DirectionUnknown) hash ^= Direction.GetHashCode();
      hash ^= Functions.GetHashCode();
      if (EmergencyStopped != false) hash ^= EmergencyStopped.GetHashCode();
      if (Revision != 0L) hash ^= Revision.GetHashCode();
      if (CommandId.Length != 0) hash ^= CommandId.GetHashCode();
      if (ContextId.Length != 0) hash ^= ContextId.GetHashCode();
      if (Busy != false) hash ^= Busy.GetHashCode();
      hash ^= FunctionConfidence.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as diagnostic JSON through JsonFormatter, which relies on the
      // Descriptor above.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo below, so that method defines the actual
      // bytes.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in field-number order, each only when non-default; tag 10 = 1<<3|2
      // marks a length-prefixed string.
      if (LocomotiveId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(LocomotiveId);
      }
      if (Speed != 0D) {
        // Tag 17 = 2<<3|1 marks a fixed 64-bit value, so the double always takes eight bytes after
        // the tag.
        output.WriteRawTag(17);
        output.WriteDouble(Speed);
      }
      if (Direction != global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection.DirectionUnknown) {
        // Tag 24 = 3<<3|0; the enum is written as its numeric value in a varint.
        output.WriteRawTag(24);
        output.WriteEnum((int) Direction);
      }
      // Writes one tagged entry per key; an empty map writes nothing.
      functions_.WriteTo(ref output, _map_functions_codec);
      if (EmergencyStopped != false) {
        output.WriteRawTag(40);
        output.WriteBool(EmergencyStopped);
      }
      if (Revision != 0L) {
        output.WriteRawTag(48);
        output.WriteInt64(Revision);
      }
      if (CommandId.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(CommandId);
      }
      if (ContextId.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(ContextId);
      }
      if (Busy != false) {
        output.WriteRawTag(72);
        output.WriteBool(Busy);
      }
      functionConfidence_.WriteTo(ref output, _map_functionConfidence_codec);
      // Unknown fields kept from parsing go last, after all known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must mirror InternalWriteTo term for term. Every tag here fits in one byte because the
      // field numbers are at most 10, which is why each term is "1 +".
      int size = 0;
      if (LocomotiveId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LocomotiveId);
      }
      if (Speed != 0D) {
        // One tag byte plus eight fixed bytes for the double; bools below are one tag byte plus
        // one value byte.
        size += 1 + 8;
      }
      if (Direction != global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection.DirectionUnknown) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Direction);
      }
      size += functions_.CalculateSize(_map_functions_codec);
      if (EmergencyStopped != false) {
        size += 1 + 1;
      }
      if (Revision != 0L) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(Revision);
      }
      if (CommandId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CommandId);
      }
      if (ContextId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ContextId);
      }
      if (Busy != false) {
        size += 1 + 1;
      }
      size += functionConfidence_.CalculateSize(_map_functionConfidence_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(LocomotiveObservation other) {
      // A null argument is ignored. Non-default scalars in other overwrite this, and map entries
      // are copied key by key, with other's value winning for a shared key. Example: this.Speed
      // 3.5 merged with other.Speed 0 stays 3.5.
      if (other == null) {
        return;
      }
      if (other.LocomotiveId.Length != 0) {
        LocomotiveId = other.LocomotiveId;
      }
      if (other.Speed != 0D) {
        Speed = other.Speed;
      }
      if (other.Direction != global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection.DirectionUnknown) {
        Direction = other.Direction;
      }
      functions_.MergeFrom(other.functions_);
      if (other.EmergencyStopped != false) {
        EmergencyStopped = other.EmergencyStopped;
      }
      if (other.Revision != 0L) {
        Revision = other.Revision;
      }
      if (other.CommandId.Length != 0) {
        CommandId = other.CommandId;
      }
      if (other.ContextId.Length != 0) {
        ContextId = other.ContextId;
      }
      if (other.Busy != false) {
        Busy = other.Busy;
      }
      functionConfidence_.MergeFrom(other.functionConfidence_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage drives InternalMergeFrom on this instance, so any fields already set stay
      // unless the input overwrites them.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or at the end of the enclosing length-delimited
      // message, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Low three bits equal to 4 mean an end-group marker; returning hands that marker back to
      // the caller that opened the group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // Matches on the full tag, so a known field number arriving with another wire type goes to
      // default and is stored as unknown.
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a scalar field appears more than once, each read overwrites the last, so the
            // final occurrence wins.
            LocomotiveId = input.ReadString();
            break;
          }
          case 17: {
            Speed = input.ReadDouble();
            break;
          }
          case 24: {
            // Cast without range checking, so a numeric value this enum does not name is still
            // kept in Direction.
            Direction = (global::PelroVik.Contracts.Adapter.V1.LocomotiveDirection) input.ReadEnum();
            break;
          }
          case 34: {
            // Each occurrence of tag 34 carries one entry; a key that is repeated takes the value
            // read last.
            functions_.AddEntriesFrom(ref input, _map_functions_codec);
            break;
          }
          case 40: {
            EmergencyStopped = input.ReadBool();
            break;
          }
          case 48: {
            Revision = input.ReadInt64();
            break;
          }
          case 58: {
            CommandId = input.ReadString();
            break;
          }
          case 66: {
            ContextId = input.ReadString();
            break;
          }
          case 72: {
            Busy = input.ReadBool();
            break;
          }
          case 82: {
            // Same as Functions: one entry per occurrence of tag 82, and the later value wins for
            // a repeated key.
            functionConfidence_.AddEntriesFrom(ref input, _map_functionConfidence_codec);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Snapshot that pairs a command id and a context id with a list of locomotive observations,
  /// encoded and merged the same way as LocomotiveObservation.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class FullStateSnapshot : pb::IMessage<FullStateSnapshot>
      , pb::IBufferMessage {
    private static readonly pb::MessageParser<FullStateSnapshot> _parser = new pb::MessageParser<FullStateSnapshot>(() => new FullStateSnapshot());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<FullStateSnapshot> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 13 in the same descriptor's MessageTypes list, directly after
      // LocomotiveObservation.
      get { return global::PelroVik.Contracts.Adapter.V1.AdapterV1Reflection.Descriptor.MessageTypes[13]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FullStateSnapshot() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FullStateSnapshot(FullStateSnapshot other) : this() {
      commandId_ = other.commandId_;
      contextId_ = other.contextId_;
      // RepeatedField.Clone also clones each message element, so changing an observation in the
      // copy leaves the source snapshot unchanged.
      locomotives_ = other.locomotives_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FullStateSnapshot Clone() {
      return new FullStateSnapshot(this);
    }

    /// <summary>Field number for the "command_id" field.</summary>
    public const int CommandIdFieldNumber = 1;
    private string commandId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string CommandId {
      get { return commandId_; }
      set {
        commandId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "context_id" field.</summary>
    public const int ContextIdFieldNumber = 2;
    private string contextId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ContextId {
      get { return contextId_; }
      set {
        contextId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "locomotives" field.</summary>
    public const int LocomotivesFieldNumber = 3;
    /// <summary>
    /// Tag 26 = 3&lt;&lt;3|2: each observation is written as its own length-delimited embedded
    /// message and parsed with LocomotiveObservation.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation> _repeated_locomotives_codec
        = pb::FieldCodec.ForMessage(26, global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation.Parser);
    /// <summary>
    /// Read-only reference; callers add or remove observations in place.
    /// </summary>
    private readonly pbc::RepeatedField<global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation> locomotives_ = new pbc::RepeatedField<global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation>();
    /// <summary>
    /// Normalized read model for every known locomotive.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation> Locomotives {
      get { return locomotives_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as FullStateSnapshot);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(FullStateSnapshot other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (CommandId != other.CommandId) return false;
      if (ContextId != other.ContextId) return false;
      // Compares the lists element by element in order, so the same observations in a different
      // order are not equal.
      if(!locomotives_.Equals(other.locomotives_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (CommandId.Length != 0) hash ^= CommandId.GetHashCode();
      if (ContextId.Length != 0) hash ^= ContextId.GetHashCode();
      // The list hash depends on element order, which matches the ordered comparison in Equals.
      hash ^= locomotives_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (CommandId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(CommandId);
      }
      if (ContextId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ContextId);
      }
      // Writes one tagged entry per observation in list order; an empty list writes nothing.
      locomotives_.WriteTo(ref output, _repeated_locomotives_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (CommandId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CommandId);
      }
      if (ContextId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ContextId);
      }
      // Counts each element's tag byte, its length prefix and its encoded size.
      size += locomotives_.CalculateSize(_repeated_locomotives_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(FullStateSnapshot other) {
      if (other == null) {
        return;
      }
      // As in LocomotiveObservation, an empty id in other leaves the current id in place.
      if (other.CommandId.Length != 0) {
        CommandId = other.CommandId;
      }
      if (other.ContextId.Length != 0) {
        ContextId = other.ContextId;
      }
      // Appends other's observations to the end without matching on LocomotiveId. Merging two
      // snapshots that each hold the same locomotive leaves two entries for it.
      locomotives_.Add(other.locomotives_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            CommandId = input.ReadString();
            break;
          }
          case 18: {
            ContextId = input.ReadString();
            break;
          }
          case 26: {
            // Each occurrence of tag 26 appends one parsed observation, so parsing into a
            // non-empty snapshot adds to its list instead of replacing it.
            locomotives_.AddEntriesFrom(ref input, _repeated_locomotives_codec);
            break;
          }
        }
      }
    }
  }
}

#endregion
