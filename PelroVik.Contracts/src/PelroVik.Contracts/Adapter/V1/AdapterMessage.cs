/*
 * Represents one adapter protocol message as a protobuf message: an unsigned protocol version plus
 * at most one payload chosen from nineteen kinds, covering registration, capabilities, heartbeats,
 * and locomotive, accessory, digital-system and feedback traffic. The active payload lives in a
 * single object field, and a case field records which kind it is; every payload property reads and
 * writes that shared pair. Serialization goes from WriteTo to InternalWriteTo, with CalculateSize
 * giving the matching byte count. Parsing goes from Parser or MergeFrom(CodedInputStream) to
 * InternalMergeFrom, which keeps unrecognised fields so that writing the message again reproduces
 * them. Cloning, merging, equality and hashing all follow the same rule: only the active case
 * counts.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace PelroVik.Contracts.Adapter.V1;

/// <summary>
/// The debugger shows the JSON text from ToString instead of the raw fields. IBufferMessage lets
/// the protobuf library read and write through the span-based ParseContext and WriteContext paths.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class AdapterMessage : global::Google.Protobuf.IMessage<AdapterMessage>, global::Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// Names which payload is active. Each value except None equals the payload's protobuf field
    /// number, so the case number and the field number always match.
    /// </summary>
    public enum PayloadOneofCase
    {
        /// <summary>
        /// Means no payload is set. A new instance starts here, and it comes back after
        /// ClearPayload or after assigning null to any payload property.
        /// </summary>
        None = 0,
        /// <summary>
        /// Field numbers 10 to 13 fit in a one-byte wire tag. Every payload from 20 upward needs a
        /// two-byte tag, as CalculateSize shows.
        /// </summary>
        Register = 10,
        Capabilities = 11,
        Heartbeat = 12,
        HardwareConnectionChanged = 13,
        /// <summary>
        /// The first of three cases, 20 to 22, that all carry a LocomotiveObservation. Only the
        /// case value tells them apart.
        /// </summary>
        LocomotiveStateChanged = 20,
        LocomotiveFunctionChanged = 21,
        EmergencyStopStateChanged = 22,
        FullStateSnapshot = 23,
        LocomotiveCommandFailed = 24,
        /// <summary>
        /// External command cases (25, 33, 41) carry command messages rather than observations, as
        /// their property types show.
        /// </summary>
        ExternalLocomotiveCommand = 25,
        AccessoryStateChanged = 30,
        AccessoryFullStateSnapshot = 31,
        AccessoryCommandFailed = 32,
        ExternalAccessoryCommand = 33,
        DigitalSystemStateChanged = 40,
        ExternalDigitalSystemCommand = 41,
        FeedbackStateChanged = 50,
        FeedbackFullStateSnapshot = 51,
        AdapterOperationResult = 60,
    }
    /// <summary>
    /// Field 1 is a varint. Its wire tag is (1 &lt;&lt; 3) | 0 = 8, the value InternalWriteTo
    /// writes and InternalMergeFrom matches.
    /// </summary>
    public const int ProtocolVersionFieldNumber = 1;
    //
    // 摘要:
    //     Field number for the "register" field.
    //
    public const int RegisterFieldNumber = 10;
    //
    // 摘要:
    //     Field number for the "capabilities" field.
    //
    public const int CapabilitiesFieldNumber = 11;
    //
    // 摘要:
    //     Field number for the "heartbeat" field.
    //
    public const int HeartbeatFieldNumber = 12;
    //
    // 摘要:
    //     Field number for the "hardware_connection_changed" field.
    //
    public const int HardwareConnectionChangedFieldNumber = 13;
    //
    // 摘要:
    //     Field number for the "locomotive_state_changed" field.
    //
    public const int LocomotiveStateChangedFieldNumber = 20;
    //
    // 摘要:
    //     Field number for the "locomotive_function_changed" field.
    //
    public const int LocomotiveFunctionChangedFieldNumber = 21;
    //
    // 摘要:
    //     Field number for the "emergency_stop_state_changed" field.
    //
    public const int EmergencyStopStateChangedFieldNumber = 22;
    //
    // 摘要:
    //     Field number for the "full_state_snapshot" field.
    //
    public const int FullStateSnapshotFieldNumber = 23;
    //
    // 摘要:
    //     Field number for the "locomotive_command_failed" field.
    //
    public const int LocomotiveCommandFailedFieldNumber = 24;
    //
    // 摘要:
    //     Field number for the "external_locomotive_command" field.
    //
    public const int ExternalLocomotiveCommandFieldNumber = 25;
    //
    // 摘要:
    //     Field number for the "accessory_state_changed" field.
    //
    public const int AccessoryStateChangedFieldNumber = 30;
    //
    // 摘要:
    //     Field number for the "accessory_full_state_snapshot" field.
    //
    public const int AccessoryFullStateSnapshotFieldNumber = 31;
    //
    // 摘要:
    //     Field number for the "accessory_command_failed" field.
    //
    public const int AccessoryCommandFailedFieldNumber = 32;
    //
    // 摘要:
    //     Field number for the "external_accessory_command" field.
    //
    public const int ExternalAccessoryCommandFieldNumber = 33;
    //
    // 摘要:
    //     Field number for the "digital_system_state_changed" field.
    //
    public const int DigitalSystemStateChangedFieldNumber = 40;
    //
    // 摘要:
    //     Field number for the "external_digital_system_command" field.
    //
    public const int ExternalDigitalSystemCommandFieldNumber = 41;
    //
    // 摘要:
    //     Field number for the "feedback_state_changed" field.
    //
    public const int FeedbackStateChangedFieldNumber = 50;
    //
    // 摘要:
    //     Field number for the "feedback_full_state_snapshot" field.
    //
    public const int FeedbackFullStateSnapshotFieldNumber = 51;
    //
    // 摘要:
    //     Field number for the "adapter_operation_result" field.
    //
    public const int AdapterOperationResultFieldNumber = 60;

    /// <summary>
    /// One shared parser for the type. Its factory gives each parse a new empty AdapterMessage to
    /// merge the input into.
    /// </summary>
    private static readonly global::Google.Protobuf.MessageParser<AdapterMessage> _parser = new global::Google.Protobuf.MessageParser<AdapterMessage>(() => new AdapterMessage());

    /// <summary>
    /// Holds the fields InternalMergeFrom did not recognise, so they are written back, counted,
    /// compared, hashed and cloned. It stays null until the first unknown field is read.
    /// </summary>
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;
    /// <summary>
    /// Backing value for ProtocolVersion. Zero is the default, and it is never written to the wire
    /// or copied by MergeFrom.
    /// </summary>
    private uint protocolVersion_;
    /// <summary>
    /// The active payload, stored as object and cast by whichever property matches payloadCase_.
    /// Its runtime type is not enough to find the case, because cases 20 to 22 share one type.
    /// </summary>
    private object payload_;
    /// <summary>
    /// Must always agree with payload_. Each payload setter and ClearPayload update both together,
    /// and every getter checks this value before casting.
    /// </summary>
    private PayloadOneofCase payloadCase_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.MessageParser<AdapterMessage> Parser
    {
        // Parser.ParseFrom and related methods return new instances filled through
        // InternalMergeFrom.
        get { return _parser; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor
    {
        // Index 0 is this message's position among the message types in the reflection descriptor
        // for the adapter contract file.
        get { return global::PelroVik.Contracts.Adapter.V1.AdapterV1Reflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor
    {
        // The interface member returns the same static descriptor, so reflection gives the same
        // answer through an instance or through the type.
        get { return Descriptor; }
    }

    /// <summary>
    /// Leaves ProtocolVersion at 0, the payload case at None and no unknown fields, which is also
    /// the state that serializes to zero bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AdapterMessage()
    {
    }

    /// <summary>
    /// Deep copy. The active payload and the unknown fields are cloned, so changing the copy never
    /// touches the source's sub-messages.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AdapterMessage(AdapterMessage other)
        : this()
    {
        protocolVersion_ = other.protocolVersion_;
        // Only the active case is cloned. For None no branch matches, and the copy keeps no
        // payload.
        switch (other.PayloadCase)
        {
            case PayloadOneofCase.Register:
                // Assigning through the property sets payloadCase_ as well as payload_, so the
                // copy's case matches the source's case.
                Register = other.Register.Clone();
                break;
            case PayloadOneofCase.Capabilities:
                Capabilities = other.Capabilities.Clone();
                break;
            case PayloadOneofCase.Heartbeat:
                Heartbeat = other.Heartbeat.Clone();
                break;
            case PayloadOneofCase.HardwareConnectionChanged:
                HardwareConnectionChanged = other.HardwareConnectionChanged.Clone();
                break;
            case PayloadOneofCase.LocomotiveStateChanged:
                LocomotiveStateChanged = other.LocomotiveStateChanged.Clone();
                break;
            case PayloadOneofCase.LocomotiveFunctionChanged:
                LocomotiveFunctionChanged = other.LocomotiveFunctionChanged.Clone();
                break;
            // Cases 20, 21 and 22 clone the same LocomotiveObservation type. The property used
            // here is what gives the copy its case.
            case PayloadOneofCase.EmergencyStopStateChanged:
                EmergencyStopStateChanged = other.EmergencyStopStateChanged.Clone();
                break;
            case PayloadOneofCase.FullStateSnapshot:
                FullStateSnapshot = other.FullStateSnapshot.Clone();
                break;
            case PayloadOneofCase.LocomotiveCommandFailed:
                LocomotiveCommandFailed = other.LocomotiveCommandFailed.Clone();
                break;
            case PayloadOneofCase.ExternalLocomotiveCommand:
                ExternalLocomotiveCommand = other.ExternalLocomotiveCommand.Clone();
                break;
            case PayloadOneofCase.AccessoryStateChanged:
                AccessoryStateChanged = other.AccessoryStateChanged.Clone();
                break;
            case PayloadOneofCase.AccessoryFullStateSnapshot:
                AccessoryFullStateSnapshot = other.AccessoryFullStateSnapshot.Clone();
                break;
            case PayloadOneofCase.AccessoryCommandFailed:
                AccessoryCommandFailed = other.AccessoryCommandFailed.Clone();
                break;
            case PayloadOneofCase.ExternalAccessoryCommand:
                ExternalAccessoryCommand = other.ExternalAccessoryCommand.Clone();
                break;
            case PayloadOneofCase.DigitalSystemStateChanged:
                DigitalSystemStateChanged = other.DigitalSystemStateChanged.Clone();
                break;
            case PayloadOneofCase.ExternalDigitalSystemCommand:
                ExternalDigitalSystemCommand = other.ExternalDigitalSystemCommand.Clone();
                break;
            case PayloadOneofCase.FeedbackStateChanged:
                FeedbackStateChanged = other.FeedbackStateChanged.Clone();
                break;
            case PayloadOneofCase.FeedbackFullStateSnapshot:
                FeedbackFullStateSnapshot = other.FeedbackFullStateSnapshot.Clone();
                break;
            case PayloadOneofCase.AdapterOperationResult:
                AdapterOperationResult = other.AdapterOperationResult.Clone();
                break;
        }

        // Unknown fields are copied last, so a cloned message writes the same unrecognised bytes
        // as the source.
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AdapterMessage Clone()
    {
        // Returns a new instance through the copy constructor, so Clone is as deep as that
        // constructor.
        return new AdapterMessage(this);
    }

    /// <summary>
    /// Any uint is accepted. A value of 0 is treated as unset by serialization, hashing and
    /// MergeFrom.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ProtocolVersion
    {
        get
        {
            return protocolVersion_;
        }
        set
        {
            protocolVersion_ = value;
        }
    }

    /// <summary>
    /// Case 10, field tag 82. Reading returns null whenever another case, or None, is active.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.Register Register
    {
        get
        {
            // The cast cannot fail, because payload_ only holds a Register object while the case
            // is Register.
            return (payloadCase_ == PayloadOneofCase.Register) ? ((global::PelroVik.Contracts.Adapter.V1.Register)payload_) : null;
        }
        set
        {
            // Stores the given reference without copying it. Later changes to that object show up
            // in this message, and MergeFrom can change it in place.
            payload_ = value;
            // Assigning null clears the payload whatever case was active. For example, setting
            // Register to null while a Heartbeat is set drops the Heartbeat too.
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.Register);
        }
    }

    /// <summary>
    /// Case 11, field tag 90. Assigning a value replaces any other active payload, because all
    /// cases share payload_.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.Capabilities Capabilities
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.Capabilities) ? ((global::PelroVik.Contracts.Adapter.V1.Capabilities)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.Capabilities);
        }
    }

    /// <summary>
    /// Case 12, field tag 98. Same single-slot rules as Register: a getter for another case returns
    /// null, and a null assignment clears any case.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.Heartbeat Heartbeat
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.Heartbeat) ? ((global::PelroVik.Contracts.Adapter.V1.Heartbeat)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.Heartbeat);
        }
    }

    /// <summary>
    /// Case 13, field tag 106, the last one-byte tag. The property name and its
    /// HardwareConnectionObservation type differ, so go by the case, not the type.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.HardwareConnectionObservation HardwareConnectionChanged
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.HardwareConnectionChanged) ? ((global::PelroVik.Contracts.Adapter.V1.HardwareConnectionObservation)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.HardwareConnectionChanged);
        }
    }

    /// <summary>
    /// Case 20. It carries the same LocomotiveObservation type as cases 21 and 22, so the case set
    /// here decides which field number goes on the wire (tag bytes 162, 1).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation LocomotiveStateChanged
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.LocomotiveStateChanged) ? ((global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.LocomotiveStateChanged);
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation LocomotiveFunctionChanged
    {
        get
        {
            // Returns null when a LocomotiveObservation was assigned through
            // LocomotiveStateChanged or EmergencyStopStateChanged, even though payload_ holds the
            // same type.
            return (payloadCase_ == PayloadOneofCase.LocomotiveFunctionChanged) ? ((global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.LocomotiveFunctionChanged);
        }
    }

    /// <summary>
    /// Case 22, tag bytes 178, 1. This is the third case that shares LocomotiveObservation.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation EmergencyStopStateChanged
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.EmergencyStopStateChanged) ? ((global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.EmergencyStopStateChanged);
        }
    }

    /// <summary>
    /// Case 23, tag bytes 186, 1. Like every payload, it is kept by reference when assigned.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.FullStateSnapshot FullStateSnapshot
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.FullStateSnapshot) ? ((global::PelroVik.Contracts.Adapter.V1.FullStateSnapshot)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.FullStateSnapshot);
        }
    }

    /// <summary>
    /// Case 24, tag bytes 194, 1, carrying a LocomotiveCommandFailed message.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.LocomotiveCommandFailed LocomotiveCommandFailed
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.LocomotiveCommandFailed) ? ((global::PelroVik.Contracts.Adapter.V1.LocomotiveCommandFailed)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.LocomotiveCommandFailed);
        }
    }

    /// <summary>
    /// Case 25, tag bytes 202, 1. The payload type is LocomotiveCommand, even though the property
    /// name starts with External.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.LocomotiveCommand ExternalLocomotiveCommand
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.ExternalLocomotiveCommand) ? ((global::PelroVik.Contracts.Adapter.V1.LocomotiveCommand)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.ExternalLocomotiveCommand);
        }
    }

    /// <summary>
    /// Case 30, tag bytes 242, 1, carrying an AccessoryObservation.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.AccessoryObservation AccessoryStateChanged
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.AccessoryStateChanged) ? ((global::PelroVik.Contracts.Adapter.V1.AccessoryObservation)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.AccessoryStateChanged);
        }
    }

    /// <summary>
    /// Case 31, tag bytes 250, 1. This is the last tag whose second byte is 1.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.AccessoryFullStateSnapshot AccessoryFullStateSnapshot
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.AccessoryFullStateSnapshot) ? ((global::PelroVik.Contracts.Adapter.V1.AccessoryFullStateSnapshot)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.AccessoryFullStateSnapshot);
        }
    }

    /// <summary>
    /// Case 32, tag bytes 130, 2: tag 258 has low seven bits 2, plus the continuation bit gives
    /// 130, and 258 &gt;&gt; 7 gives 2.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.AccessoryCommandFailed AccessoryCommandFailed
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.AccessoryCommandFailed) ? ((global::PelroVik.Contracts.Adapter.V1.AccessoryCommandFailed)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.AccessoryCommandFailed);
        }
    }

    /// <summary>
    /// Case 33, tag bytes 138, 2, carrying an AccessoryCommand.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.AccessoryCommand ExternalAccessoryCommand
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.ExternalAccessoryCommand) ? ((global::PelroVik.Contracts.Adapter.V1.AccessoryCommand)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.ExternalAccessoryCommand);
        }
    }

    /// <summary>
    /// Case 40, tag bytes 194, 2, carrying a DigitalSystemObservation.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.DigitalSystemObservation DigitalSystemStateChanged
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.DigitalSystemStateChanged) ? ((global::PelroVik.Contracts.Adapter.V1.DigitalSystemObservation)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.DigitalSystemStateChanged);
        }
    }

    /// <summary>
    /// Case 41, tag bytes 202, 2, carrying a DigitalSystemCommand.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.DigitalSystemCommand ExternalDigitalSystemCommand
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.ExternalDigitalSystemCommand) ? ((global::PelroVik.Contracts.Adapter.V1.DigitalSystemCommand)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.ExternalDigitalSystemCommand);
        }
    }

    /// <summary>
    /// Case 50, tag bytes 146, 3, carrying a FeedbackObservation.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.FeedbackObservation FeedbackStateChanged
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.FeedbackStateChanged) ? ((global::PelroVik.Contracts.Adapter.V1.FeedbackObservation)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.FeedbackStateChanged);
        }
    }

    /// <summary>
    /// Case 51, tag bytes 154, 3, carrying a FeedbackFullStateSnapshot.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.FeedbackFullStateSnapshot FeedbackFullStateSnapshot
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.FeedbackFullStateSnapshot) ? ((global::PelroVik.Contracts.Adapter.V1.FeedbackFullStateSnapshot)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.FeedbackFullStateSnapshot);
        }
    }

    /// <summary>
    /// Case 60, the highest field number here. Tag 482 = 60 * 8 + 2 is written as bytes 226, 3.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelroVik.Contracts.Adapter.V1.AdapterOperationResult AdapterOperationResult
    {
        get
        {
            return (payloadCase_ == PayloadOneofCase.AdapterOperationResult) ? ((global::PelroVik.Contracts.Adapter.V1.AdapterOperationResult)payload_) : null;
        }
        set
        {
            payload_ = value;
            payloadCase_ = ((value == null) ? PayloadOneofCase.None : PayloadOneofCase.AdapterOperationResult);
        }
    }

    /// <summary>
    /// Read-only. To change the case, assign a payload property or call ClearPayload.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PayloadOneofCase PayloadCase
    {
        get
        {
            return payloadCase_;
        }
    }

    /// <summary>
    /// Drops the payload without touching ProtocolVersion or unknown fields. Afterwards every
    /// payload getter returns null.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPayload()
    {
        payloadCase_ = PayloadOneofCase.None;
        payload_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        // A null argument, or an object of another type, becomes null through the as cast, so the
        // typed overload returns false.
        return Equals(other as AdapterMessage);
    }

    /// <summary>
    /// Value equality: version, payload, case and unknown fields must all match. Payload
    /// sub-messages are compared with their own Equals.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AdapterMessage other)
    {
        if (other == null)
        {
            return false;
        }

        // Same instance short-circuits to true before any field is compared.
        if (object.ReferenceEquals(other, this))
        {
            return true;
        }

        if (ProtocolVersion != other.ProtocolVersion)
        {
            return false;
        }

        // Each payload getter returns null unless its case is active, so for most properties both
        // sides give null and object.Equals returns true. Only the active case compares real
        // values.
        if (!object.Equals(Register, other.Register))
        {
            return false;
        }

        if (!object.Equals(Capabilities, other.Capabilities))
        {
            return false;
        }

        if (!object.Equals(Heartbeat, other.Heartbeat))
        {
            return false;
        }

        if (!object.Equals(HardwareConnectionChanged, other.HardwareConnectionChanged))
        {
            return false;
        }

        if (!object.Equals(LocomotiveStateChanged, other.LocomotiveStateChanged))
        {
            return false;
        }

        if (!object.Equals(LocomotiveFunctionChanged, other.LocomotiveFunctionChanged))
        {
            return false;
        }

        if (!object.Equals(EmergencyStopStateChanged, other.EmergencyStopStateChanged))
        {
            return false;
        }

        if (!object.Equals(FullStateSnapshot, other.FullStateSnapshot))
        {
            return false;
        }

        if (!object.Equals(LocomotiveCommandFailed, other.LocomotiveCommandFailed))
        {
            return false;
        }

        if (!object.Equals(ExternalLocomotiveCommand, other.ExternalLocomotiveCommand))
        {
            return false;
        }

        if (!object.Equals(AccessoryStateChanged, other.AccessoryStateChanged))
        {
            return false;
        }

        if (!object.Equals(AccessoryFullStateSnapshot, other.AccessoryFullStateSnapshot))
        {
            return false;
        }

        if (!object.Equals(AccessoryCommandFailed, other.AccessoryCommandFailed))
        {
            return false;
        }

        if (!object.Equals(ExternalAccessoryCommand, other.ExternalAccessoryCommand))
        {
            return false;
        }

        if (!object.Equals(DigitalSystemStateChanged, other.DigitalSystemStateChanged))
        {
            return false;
        }

        if (!object.Equals(ExternalDigitalSystemCommand, other.ExternalDigitalSystemCommand))
        {
            return false;
        }

        if (!object.Equals(FeedbackStateChanged, other.FeedbackStateChanged))
        {
            return false;
        }

        if (!object.Equals(FeedbackFullStateSnapshot, other.FeedbackFullStateSnapshot))
        {
            return false;
        }

        if (!object.Equals(AdapterOperationResult, other.AdapterOperationResult))
        {
            return false;
        }

        // Cases 20 to 22 share one type, so the case itself is part of equality. Two messages
        // whose active cases differ are never equal.
        if (PayloadCase != other.PayloadCase)
        {
            return false;
        }

        // object.Equals treats two null sets as equal. A message that read an unknown field
        // differs from one that did not.
        return object.Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Must agree with Equals: equal messages give equal hashes, because the same parts are mixed
    /// in under the same conditions.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Starts at 1 and combines with XOR. An empty message hashes to 1, since the version 0 and
        // case None (0) add nothing.
        int hash = 1;
        // Skipping zero matches how zero is treated elsewhere: an unset version and a version of 0
        // hash the same.
        if (ProtocolVersion != 0)
        {
            hash ^= ProtocolVersion.GetHashCode();
        }

        // Only the active case's payload is hashed, so at most one of these branches runs.
        if (payloadCase_ == PayloadOneofCase.Register)
        {
            hash ^= Register.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.Capabilities)
        {
            hash ^= Capabilities.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.Heartbeat)
        {
            hash ^= Heartbeat.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.HardwareConnectionChanged)
        {
            hash ^= HardwareConnectionChanged.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveStateChanged)
        {
            hash ^= LocomotiveStateChanged.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveFunctionChanged)
        {
            hash ^= LocomotiveFunctionChanged.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.EmergencyStopStateChanged)
        {
            hash ^= EmergencyStopStateChanged.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.FullStateSnapshot)
        {
            hash ^= FullStateSnapshot.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveCommandFailed)
        {
            hash ^= LocomotiveCommandFailed.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.ExternalLocomotiveCommand)
        {
            hash ^= ExternalLocomotiveCommand.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryStateChanged)
        {
            hash ^= AccessoryStateChanged.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryFullStateSnapshot)
        {
            hash ^= AccessoryFullStateSnapshot.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryCommandFailed)
        {
            hash ^= AccessoryCommandFailed.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.ExternalAccessoryCommand)
        {
            hash ^= ExternalAccessoryCommand.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.DigitalSystemStateChanged)
        {
            hash ^= DigitalSystemStateChanged.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.ExternalDigitalSystemCommand)
        {
            hash ^= ExternalDigitalSystemCommand.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.FeedbackStateChanged)
        {
            hash ^= FeedbackStateChanged.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.FeedbackFullStateSnapshot)
        {
            hash ^= FeedbackFullStateSnapshot.GetHashCode();
        }

        if (payloadCase_ == PayloadOneofCase.AdapterOperationResult)
        {
            hash ^= AdapterOperationResult.GetHashCode();
        }

        // Mixing in the case number separates the shared-type cases. The same
        // LocomotiveObservation under case 20 or 21 gives hashes that differ by 20 ^ 21 = 1 in the
        // lowest bit.
        hash ^= (int)payloadCase_;
        // A null set adds nothing, so a message with no unknown fields hashes as if the step were
        // absent.
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }

        return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString()
    {
        // Produces JSON for diagnostics, which the DebuggerDisplay attribute on the class also
        // shows.
        return global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output)
    {
        // Hands this message to the stream's raw writer, which calls InternalWriteTo through
        // IBufferMessage, so the field order is set there.
        output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalWriteTo(ref global::Google.Protobuf.WriteContext output)
    {
        // A zero version is omitted entirely, so a reader sees 0 either way.
        if (ProtocolVersion != 0)
        {
            output.WriteRawTag(8);
            output.WriteUInt32(ProtocolVersion);
        }

        if (payloadCase_ == PayloadOneofCase.Register)
        {
            // 82 = (10 << 3) | 2: field 10 with wire type 2, length-delimited. WriteMessage puts
            // the sub-message's length before its bytes.
            output.WriteRawTag(82);
            output.WriteMessage(Register);
        }

        if (payloadCase_ == PayloadOneofCase.Capabilities)
        {
            output.WriteRawTag(90);
            output.WriteMessage(Capabilities);
        }

        if (payloadCase_ == PayloadOneofCase.Heartbeat)
        {
            output.WriteRawTag(98);
            output.WriteMessage(Heartbeat);
        }

        if (payloadCase_ == PayloadOneofCase.HardwareConnectionChanged)
        {
            output.WriteRawTag(106);
            output.WriteMessage(HardwareConnectionChanged);
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveStateChanged)
        {
            // Field numbers of 16 and above give tags of 128 or more, so they take two varint
            // bytes. 162 = (20 << 3) | 2 is written as 34 with the continuation bit (162), then 1.
            output.WriteRawTag(162, 1);
            output.WriteMessage(LocomotiveStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveFunctionChanged)
        {
            output.WriteRawTag(170, 1);
            output.WriteMessage(LocomotiveFunctionChanged);
        }

        if (payloadCase_ == PayloadOneofCase.EmergencyStopStateChanged)
        {
            output.WriteRawTag(178, 1);
            output.WriteMessage(EmergencyStopStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.FullStateSnapshot)
        {
            output.WriteRawTag(186, 1);
            output.WriteMessage(FullStateSnapshot);
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveCommandFailed)
        {
            output.WriteRawTag(194, 1);
            output.WriteMessage(LocomotiveCommandFailed);
        }

        if (payloadCase_ == PayloadOneofCase.ExternalLocomotiveCommand)
        {
            output.WriteRawTag(202, 1);
            output.WriteMessage(ExternalLocomotiveCommand);
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryStateChanged)
        {
            output.WriteRawTag(242, 1);
            output.WriteMessage(AccessoryStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryFullStateSnapshot)
        {
            output.WriteRawTag(250, 1);
            output.WriteMessage(AccessoryFullStateSnapshot);
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryCommandFailed)
        {
            // Tag 258 for field 32. Its varint bytes are 130, 2, while InternalMergeFrom matches
            // the decoded value 258.
            output.WriteRawTag(130, 2);
            output.WriteMessage(AccessoryCommandFailed);
        }

        if (payloadCase_ == PayloadOneofCase.ExternalAccessoryCommand)
        {
            output.WriteRawTag(138, 2);
            output.WriteMessage(ExternalAccessoryCommand);
        }

        if (payloadCase_ == PayloadOneofCase.DigitalSystemStateChanged)
        {
            output.WriteRawTag(194, 2);
            output.WriteMessage(DigitalSystemStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.ExternalDigitalSystemCommand)
        {
            output.WriteRawTag(202, 2);
            output.WriteMessage(ExternalDigitalSystemCommand);
        }

        if (payloadCase_ == PayloadOneofCase.FeedbackStateChanged)
        {
            // Field 50: (50 << 3) | 2 = 402 = 3 * 128 + 18, so the bytes are 18 | 128 = 146, then
            // 3.
            output.WriteRawTag(146, 3);
            output.WriteMessage(FeedbackStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.FeedbackFullStateSnapshot)
        {
            output.WriteRawTag(154, 3);
            output.WriteMessage(FeedbackFullStateSnapshot);
        }

        if (payloadCase_ == PayloadOneofCase.AdapterOperationResult)
        {
            output.WriteRawTag(226, 3);
            output.WriteMessage(AdapterOperationResult);
        }

        // Unknown fields go last, after all known fields, keeping bytes this type could not read.
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// Returns the exact byte count InternalWriteTo produces. It must change with every tag or
    /// field change there, because the size becomes the length prefix when this message is nested.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize()
    {
        int size = 0;
        if (ProtocolVersion != 0)
        {
            // One tag byte plus the varint size of the value. For example, version 300 needs 2
            // varint bytes, so the field adds 3.
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeUInt32Size(ProtocolVersion);
        }

        if (payloadCase_ == PayloadOneofCase.Register)
        {
            // One byte for tag 82. ComputeMessageSize adds the payload's length prefix and its
            // body.
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(Register);
        }

        if (payloadCase_ == PayloadOneofCase.Capabilities)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(Capabilities);
        }

        if (payloadCase_ == PayloadOneofCase.Heartbeat)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(Heartbeat);
        }

        if (payloadCase_ == PayloadOneofCase.HardwareConnectionChanged)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(HardwareConnectionChanged);
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveStateChanged)
        {
            // Two bytes because the tag value 162 is at least 128. The same holds for every
            // payload from field 20 up to 60.
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(LocomotiveStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveFunctionChanged)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(LocomotiveFunctionChanged);
        }

        if (payloadCase_ == PayloadOneofCase.EmergencyStopStateChanged)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(EmergencyStopStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.FullStateSnapshot)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(FullStateSnapshot);
        }

        if (payloadCase_ == PayloadOneofCase.LocomotiveCommandFailed)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(LocomotiveCommandFailed);
        }

        if (payloadCase_ == PayloadOneofCase.ExternalLocomotiveCommand)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(ExternalLocomotiveCommand);
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryStateChanged)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(AccessoryStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryFullStateSnapshot)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(AccessoryFullStateSnapshot);
        }

        if (payloadCase_ == PayloadOneofCase.AccessoryCommandFailed)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(AccessoryCommandFailed);
        }

        if (payloadCase_ == PayloadOneofCase.ExternalAccessoryCommand)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(ExternalAccessoryCommand);
        }

        if (payloadCase_ == PayloadOneofCase.DigitalSystemStateChanged)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(DigitalSystemStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.ExternalDigitalSystemCommand)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(ExternalDigitalSystemCommand);
        }

        if (payloadCase_ == PayloadOneofCase.FeedbackStateChanged)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(FeedbackStateChanged);
        }

        if (payloadCase_ == PayloadOneofCase.FeedbackFullStateSnapshot)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(FeedbackFullStateSnapshot);
        }

        if (payloadCase_ == PayloadOneofCase.AdapterOperationResult)
        {
            size += 2 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(AdapterOperationResult);
        }

        if (_unknownFields != null)
        {
            // The unknown set's size includes its own tags, so no separate tag bytes are added
            // here.
            size += _unknownFields.CalculateSize();
        }

        return size;
    }

    /// <summary>
    /// Merges other into this message, following protobuf merge rules. A non-zero version
    /// overwrites, and a payload either merges into the same case or replaces a different one.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AdapterMessage other)
    {
        // A null source is ignored rather than raising an error.
        if (other == null)
        {
            return;
        }

        // A zero version in the source is treated as unset, so merging can never reset a non-zero
        // version to 0.
        if (other.ProtocolVersion != 0)
        {
            ProtocolVersion = other.ProtocolVersion;
        }

        // When the source has no payload (None), the current payload is left as it is.
        switch (other.PayloadCase)
        {
            case PayloadOneofCase.Register:
                // The getter returns null when a different case is active. A new empty message
                // then replaces the current payload, and the case switches to the source's.
                if (Register == null)
                {
                    Register = new global::PelroVik.Contracts.Adapter.V1.Register();
                }

                // When the case already matches, this changes the existing sub-message in place. A
                // reference that was assigned to the property earlier sees the merged values. The
                // source's sub-message is never stored.
                Register.MergeFrom(other.Register);
                break;
            case PayloadOneofCase.Capabilities:
                if (Capabilities == null)
                {
                    Capabilities = new global::PelroVik.Contracts.Adapter.V1.Capabilities();
                }

                Capabilities.MergeFrom(other.Capabilities);
                break;
            case PayloadOneofCase.Heartbeat:
                if (Heartbeat == null)
                {
                    Heartbeat = new global::PelroVik.Contracts.Adapter.V1.Heartbeat();
                }

                Heartbeat.MergeFrom(other.Heartbeat);
                break;
            case PayloadOneofCase.HardwareConnectionChanged:
                if (HardwareConnectionChanged == null)
                {
                    HardwareConnectionChanged = new global::PelroVik.Contracts.Adapter.V1.HardwareConnectionObservation();
                }

                HardwareConnectionChanged.MergeFrom(other.HardwareConnectionChanged);
                break;
            case PayloadOneofCase.LocomotiveStateChanged:
                if (LocomotiveStateChanged == null)
                {
                    LocomotiveStateChanged = new global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation();
                }

                LocomotiveStateChanged.MergeFrom(other.LocomotiveStateChanged);
                break;
            case PayloadOneofCase.LocomotiveFunctionChanged:
                if (LocomotiveFunctionChanged == null)
                {
                    LocomotiveFunctionChanged = new global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation();
                }

                LocomotiveFunctionChanged.MergeFrom(other.LocomotiveFunctionChanged);
                break;
            case PayloadOneofCase.EmergencyStopStateChanged:
                if (EmergencyStopStateChanged == null)
                {
                    EmergencyStopStateChanged = new global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation();
                }

                // Cases 20 to 22 merge only when the exact case matches. A LocomotiveStateChanged
                // payload here is replaced, not merged, by a source EmergencyStopStateChanged.
                EmergencyStopStateChanged.MergeFrom(other.EmergencyStopStateChanged);
                break;
            case PayloadOneofCase.FullStateSnapshot:
                if (FullStateSnapshot == null)
                {
                    FullStateSnapshot = new global::PelroVik.Contracts.Adapter.V1.FullStateSnapshot();
                }

                FullStateSnapshot.MergeFrom(other.FullStateSnapshot);
                break;
            case PayloadOneofCase.LocomotiveCommandFailed:
                if (LocomotiveCommandFailed == null)
                {
                    LocomotiveCommandFailed = new global::PelroVik.Contracts.Adapter.V1.LocomotiveCommandFailed();
                }

                LocomotiveCommandFailed.MergeFrom(other.LocomotiveCommandFailed);
                break;
            case PayloadOneofCase.ExternalLocomotiveCommand:
                if (ExternalLocomotiveCommand == null)
                {
                    ExternalLocomotiveCommand = new global::PelroVik.Contracts.Adapter.V1.LocomotiveCommand();
                }

                ExternalLocomotiveCommand.MergeFrom(other.ExternalLocomotiveCommand);
                break;
            case PayloadOneofCase.AccessoryStateChanged:
                if (AccessoryStateChanged == null)
                {
                    AccessoryStateChanged = new global::PelroVik.Contracts.Adapter.V1.AccessoryObservation();
                }

                AccessoryStateChanged.MergeFrom(other.AccessoryStateChanged);
                break;
            case PayloadOneofCase.AccessoryFullStateSnapshot:
                if (AccessoryFullStateSnapshot == null)
                {
                    AccessoryFullStateSnapshot = new global::PelroVik.Contracts.Adapter.V1.AccessoryFullStateSnapshot();
                }

                AccessoryFullStateSnapshot.MergeFrom(other.AccessoryFullStateSnapshot);
                break;
            case PayloadOneofCase.AccessoryCommandFailed:
                if (AccessoryCommandFailed == null)
                {
                    AccessoryCommandFailed = new global::PelroVik.Contracts.Adapter.V1.AccessoryCommandFailed();
                }

                AccessoryCommandFailed.MergeFrom(other.AccessoryCommandFailed);
                break;
            case PayloadOneofCase.ExternalAccessoryCommand:
                if (ExternalAccessoryCommand == null)
                {
                    ExternalAccessoryCommand = new global::PelroVik.Contracts.Adapter.V1.AccessoryCommand();
                }

                ExternalAccessoryCommand.MergeFrom(other.ExternalAccessoryCommand);
                break;
            case PayloadOneofCase.DigitalSystemStateChanged:
                if (DigitalSystemStateChanged == null)
                {
                    DigitalSystemStateChanged = new global::PelroVik.Contracts.Adapter.V1.DigitalSystemObservation();
                }

                DigitalSystemStateChanged.MergeFrom(other.DigitalSystemStateChanged);
                break;
            case PayloadOneofCase.ExternalDigitalSystemCommand:
                if (ExternalDigitalSystemCommand == null)
                {
                    ExternalDigitalSystemCommand = new global::PelroVik.Contracts.Adapter.V1.DigitalSystemCommand();
                }

                ExternalDigitalSystemCommand.MergeFrom(other.ExternalDigitalSystemCommand);
                break;
            case PayloadOneofCase.FeedbackStateChanged:
                if (FeedbackStateChanged == null)
                {
                    FeedbackStateChanged = new global::PelroVik.Contracts.Adapter.V1.FeedbackObservation();
                }

                FeedbackStateChanged.MergeFrom(other.FeedbackStateChanged);
                break;
            case PayloadOneofCase.FeedbackFullStateSnapshot:
                if (FeedbackFullStateSnapshot == null)
                {
                    FeedbackFullStateSnapshot = new global::PelroVik.Contracts.Adapter.V1.FeedbackFullStateSnapshot();
                }

                FeedbackFullStateSnapshot.MergeFrom(other.FeedbackFullStateSnapshot);
                break;
            case PayloadOneofCase.AdapterOperationResult:
                if (AdapterOperationResult == null)
                {
                    AdapterOperationResult = new global::PelroVik.Contracts.Adapter.V1.AdapterOperationResult();
                }

                AdapterOperationResult.MergeFrom(other.AdapterOperationResult);
                break;
        }

        // Unknown fields from both sides are combined, so neither side's unrecognised data is
        // lost.
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input)
    {
        // Reads from the stream through ParseContext, which ends in InternalMergeFrom. Existing
        // field values are merged into, not reset.
        input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until input ends, dispatching each to its field. Tags that are not recognised go
    /// to the unknown set instead of failing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(ref global::Google.Protobuf.ParseContext input)
    {
        uint num;
        // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
        // loop.
        while ((num = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group. Parsing of this message stops there and leaves
            // the tag for the enclosing reader.
            if ((num & 7u) == 4)
            {
                break;
            }

            switch (num)
            {
                default:
                    // Any other tag, including a known field number with an unexpected wire type,
                    // is stored in _unknownFields and written back unchanged later.
                    _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8u:
                    // A repeated version field simply overwrites the earlier value, so the last
                    // one in the input wins.
                    ProtocolVersion = input.ReadUInt32();
                    break;
                // Decoded tag 82 is field 10, length-delimited. A fresh message is built rather
                // than filling the current one in place.
                case 82u:
                {
                    global::PelroVik.Contracts.Adapter.V1.Register value = new global::PelroVik.Contracts.Adapter.V1.Register();
                    // If a Register is already active, its content is copied into the new message
                    // first. Two Register fields in one input therefore merge into one.
                    if (payloadCase_ == PayloadOneofCase.Register)
                    {
                        value.MergeFrom(Register);
                    }

                    // Reads the length prefix and then that many bytes into value. If reading
                    // fails, the current payload is not yet replaced.
                    input.ReadMessage(value);
                    // Assigning through the setter switches the case. A Register followed by a
                    // Heartbeat in the input leaves only the Heartbeat.
                    Register = value;
                    break;
                }
                case 90u:
                {
                    global::PelroVik.Contracts.Adapter.V1.Capabilities value = new global::PelroVik.Contracts.Adapter.V1.Capabilities();
                    if (payloadCase_ == PayloadOneofCase.Capabilities)
                    {
                        value.MergeFrom(Capabilities);
                    }

                    input.ReadMessage(value);
                    Capabilities = value;
                    break;
                }
                case 98u:
                {
                    global::PelroVik.Contracts.Adapter.V1.Heartbeat value = new global::PelroVik.Contracts.Adapter.V1.Heartbeat();
                    if (payloadCase_ == PayloadOneofCase.Heartbeat)
                    {
                        value.MergeFrom(Heartbeat);
                    }

                    input.ReadMessage(value);
                    Heartbeat = value;
                    break;
                }
                case 106u:
                {
                    global::PelroVik.Contracts.Adapter.V1.HardwareConnectionObservation value = new global::PelroVik.Contracts.Adapter.V1.HardwareConnectionObservation();
                    if (payloadCase_ == PayloadOneofCase.HardwareConnectionChanged)
                    {
                        value.MergeFrom(HardwareConnectionChanged);
                    }

                    input.ReadMessage(value);
                    HardwareConnectionChanged = value;
                    break;
                }
                // Decoded tag 162 for field 20 matches the two written bytes 162, 1. The case
                // values here are tag numbers, not raw bytes.
                case 162u:
                {
                    global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation value = new global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation();
                    if (payloadCase_ == PayloadOneofCase.LocomotiveStateChanged)
                    {
                        value.MergeFrom(LocomotiveStateChanged);
                    }

                    input.ReadMessage(value);
                    LocomotiveStateChanged = value;
                    break;
                }
                case 170u:
                {
                    global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation value = new global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation();
                    if (payloadCase_ == PayloadOneofCase.LocomotiveFunctionChanged)
                    {
                        value.MergeFrom(LocomotiveFunctionChanged);
                    }

                    input.ReadMessage(value);
                    LocomotiveFunctionChanged = value;
                    break;
                }
                case 178u:
                {
                    global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation value = new global::PelroVik.Contracts.Adapter.V1.LocomotiveObservation();
                    if (payloadCase_ == PayloadOneofCase.EmergencyStopStateChanged)
                    {
                        value.MergeFrom(EmergencyStopStateChanged);
                    }

                    input.ReadMessage(value);
                    EmergencyStopStateChanged = value;
                    break;
                }
                case 186u:
                {
                    global::PelroVik.Contracts.Adapter.V1.FullStateSnapshot value = new global::PelroVik.Contracts.Adapter.V1.FullStateSnapshot();
                    if (payloadCase_ == PayloadOneofCase.FullStateSnapshot)
                    {
                        value.MergeFrom(FullStateSnapshot);
                    }

                    input.ReadMessage(value);
                    FullStateSnapshot = value;
                    break;
                }
                case 194u:
                {
                    global::PelroVik.Contracts.Adapter.V1.LocomotiveCommandFailed value = new global::PelroVik.Contracts.Adapter.V1.LocomotiveCommandFailed();
                    if (payloadCase_ == PayloadOneofCase.LocomotiveCommandFailed)
                    {
                        value.MergeFrom(LocomotiveCommandFailed);
                    }

                    input.ReadMessage(value);
                    LocomotiveCommandFailed = value;
                    break;
                }
                case 202u:
                {
                    global::PelroVik.Contracts.Adapter.V1.LocomotiveCommand value = new global::PelroVik.Contracts.Adapter.V1.LocomotiveCommand();
                    if (payloadCase_ == PayloadOneofCase.ExternalLocomotiveCommand)
                    {
                        value.MergeFrom(ExternalLocomotiveCommand);
                    }

                    input.ReadMessage(value);
                    ExternalLocomotiveCommand = value;
                    break;
                }
                case 242u:
                {
                    global::PelroVik.Contracts.Adapter.V1.AccessoryObservation value = new global::PelroVik.Contracts.Adapter.V1.AccessoryObservation();
                    if (payloadCase_ == PayloadOneofCase.AccessoryStateChanged)
                    {
                        value.MergeFrom(AccessoryStateChanged);
                    }

                    input.ReadMessage(value);
                    AccessoryStateChanged = value;
                    break;
                }
                case 250u:
                {
                    global::PelroVik.Contracts.Adapter.V1.AccessoryFullStateSnapshot value = new global::PelroVik.Contracts.Adapter.V1.AccessoryFullStateSnapshot();
                    if (payloadCase_ == PayloadOneofCase.AccessoryFullStateSnapshot)
                    {
                        value.MergeFrom(AccessoryFullStateSnapshot);
                    }

                    input.ReadMessage(value);
                    AccessoryFullStateSnapshot = value;
                    break;
                }
                // Tag 258 is field 32 (32 * 8 + 2), the decoded form of the bytes 130, 2.
                case 258u:
                {
                    global::PelroVik.Contracts.Adapter.V1.AccessoryCommandFailed value = new global::PelroVik.Contracts.Adapter.V1.AccessoryCommandFailed();
                    if (payloadCase_ == PayloadOneofCase.AccessoryCommandFailed)
                    {
                        value.MergeFrom(AccessoryCommandFailed);
                    }

                    input.ReadMessage(value);
                    AccessoryCommandFailed = value;
                    break;
                }
                case 266u:
                {
                    global::PelroVik.Contracts.Adapter.V1.AccessoryCommand value = new global::PelroVik.Contracts.Adapter.V1.AccessoryCommand();
                    if (payloadCase_ == PayloadOneofCase.ExternalAccessoryCommand)
                    {
                        value.MergeFrom(ExternalAccessoryCommand);
                    }

                    input.ReadMessage(value);
                    ExternalAccessoryCommand = value;
                    break;
                }
                // Tag 322 is field 40 (40 * 8 + 2). Merging with an existing value happens only
                // when case 40 itself is active.
                case 322u:
                {
                    global::PelroVik.Contracts.Adapter.V1.DigitalSystemObservation value = new global::PelroVik.Contracts.Adapter.V1.DigitalSystemObservation();
                    if (payloadCase_ == PayloadOneofCase.DigitalSystemStateChanged)
                    {
                        value.MergeFrom(DigitalSystemStateChanged);
                    }

                    input.ReadMessage(value);
                    DigitalSystemStateChanged = value;
                    break;
                }
                case 330u:
                {
                    global::PelroVik.Contracts.Adapter.V1.DigitalSystemCommand value = new global::PelroVik.Contracts.Adapter.V1.DigitalSystemCommand();
                    if (payloadCase_ == PayloadOneofCase.ExternalDigitalSystemCommand)
                    {
                        value.MergeFrom(ExternalDigitalSystemCommand);
                    }

                    input.ReadMessage(value);
                    ExternalDigitalSystemCommand = value;
                    break;
                }
                // Tag 402 is field 50 (50 * 8 + 2), the decoded form of the bytes 146, 3.
                case 402u:
                {
                    global::PelroVik.Contracts.Adapter.V1.FeedbackObservation value = new global::PelroVik.Contracts.Adapter.V1.FeedbackObservation();
                    if (payloadCase_ == PayloadOneofCase.FeedbackStateChanged)
                    {
                        value.MergeFrom(FeedbackStateChanged);
                    }

                    input.ReadMessage(value);
                    FeedbackStateChanged = value;
                    break;
                }
                case 410u:
                {
                    global::PelroVik.Contracts.Adapter.V1.FeedbackFullStateSnapshot value = new global::PelroVik.Contracts.Adapter.V1.FeedbackFullStateSnapshot();
                    if (payloadCase_ == PayloadOneofCase.FeedbackFullStateSnapshot)
                    {
                        value.MergeFrom(FeedbackFullStateSnapshot);
                    }

                    input.ReadMessage(value);
                    FeedbackFullStateSnapshot = value;
                    break;
                }
                // Tag 482 is field 60 (60 * 8 + 2). This is the last known field, and any higher
                // tag goes to the default unknown branch.
                case 482u:
                {
                    global::PelroVik.Contracts.Adapter.V1.AdapterOperationResult value = new global::PelroVik.Contracts.Adapter.V1.AdapterOperationResult();
                    if (payloadCase_ == PayloadOneofCase.AdapterOperationResult)
                    {
                        value.MergeFrom(AdapterOperationResult);
                    }

                    input.ReadMessage(value);
                    AdapterOperationResult = value;
                    break;
                }
            }
        }
    }
}
