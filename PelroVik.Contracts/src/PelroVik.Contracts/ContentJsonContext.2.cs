/*
 * Supplies System.Text.Json metadata for AccessoryDigitalBindingDto and
 * AccessoryDigitalBindingRequest, and constructor-parameter metadata for a snapshot type, as part
 * of a partial JsonSerializerContext. Each public JsonTypeInfo property resolves its metadata once
 * through Options and caches it in a backing field. Create_AccessoryDigitalBindingDto assembles
 * the DTO's metadata from three parts: property descriptors, constructor-parameter descriptors and
 * a direct-write serialize handler. Deserialization builds the DTO only through its five-argument
 * constructor, so the property positions, the constructor-parameter positions and the args indices
 * must stay in step.
 */
namespace PelroVik.Contracts;

public sealed partial class ContentJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Lazily cached metadata for AccessoryDigitalBindingDto. The first read asks Options for the
    /// type info and stores the cast result in the backing field, and later reads return the stored
    /// instance. The ??= is not atomic, so two threads reading it for the first time may both
    /// resolve it, and one of the results is kept.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PelroVik.Contracts.AccessoryDigitalBindingDto> AccessoryDigitalBindingDto
    {
        get => _AccessoryDigitalBindingDto ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PelroVik.Contracts.AccessoryDigitalBindingDto>)Options.GetTypeInfo(typeof(PelroVik.Contracts.AccessoryDigitalBindingDto));
    }

    /// <summary>
    /// Builds the JsonTypeInfo for AccessoryDigitalBindingDto against the given options. If the
    /// options supply their own converter for the type, that converter's type info is used
    /// unchanged. Otherwise an object contract is built from the initializer delegates below.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<AccessoryDigitalBindingDto> Create_AccessoryDigitalBindingDto(System.Text.Json.JsonSerializerOptions options)
    {
        // When this returns true, jsonTypeInfo already comes from a custom converter registered on
        // options, and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PelroVik.Contracts.AccessoryDigitalBindingDto>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<PelroVik.Contracts.AccessoryDigitalBindingDto> jsonTypeInfo))
        {
            // ObjectCreator is null because the type is built only through its parameterized
            // constructor. The args array is filled by parameter Position, so args[0] to args[4]
            // must match the order in AccessoryDigitalBindingDtoCtorParamInit and the type list in
            // ConstructorAttributeProviderFactory. Otherwise a cast here throws
            // InvalidCastException, or the constructor lookup fails.
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<PelroVik.Contracts.AccessoryDigitalBindingDto>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new PelroVik.Contracts.AccessoryDigitalBindingDto((global::System.Guid)args[0], (global::System.Guid)args[1], (global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryStateDigitalMappingDto>)args[2], (string?)args[3], (string)args[4]),
                PropertyMetadataInitializer = _ => AccessoryDigitalBindingDtoPropInit(options),
                ConstructorParameterMetadataInitializer = AccessoryDigitalBindingDtoCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(PelroVik.Contracts.AccessoryDigitalBindingDto).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [typeof(global::System.Guid), typeof(global::System.Guid), typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryStateDigitalMappingDto>), typeof(string), typeof(string)], null),
                SerializeHandler = AccessoryDigitalBindingDtoSerializeHandler
            };

            // CreateObjectInfo ties the creator, the property and parameter initializers and the
            // serialize handler into one contract. The initializers run only when the contract is
            // first used, not here.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<PelroVik.Contracts.AccessoryDigitalBindingDto>(options, objectInfo);
            // A null NumberHandling leaves number handling to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Both branches mark this context as the resolver that produced the metadata, including
        // when a custom converter supplied it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns one JsonPropertyInfo per serialized member, five in all, in the same order as the
    /// constructor parameters. Each getter casts the boxed object back to the DTO.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AccessoryDigitalBindingDtoPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // The array size must equal the number of infoN blocks below. Adding a DTO member without
        // resizing it throws IndexOutOfRangeException on first use.
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            // Every setter in this method throws InvalidOperationException. Values are delivered
            // only through the constructor, so each property is read-only as far as the serializer
            // is concerned.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PelroVik.Contracts.AccessoryDigitalBindingDto),
            Converter = null,
            Getter = static obj => ((PelroVik.Contracts.AccessoryDigitalBindingDto)obj).AccessoryId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AccessoryId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PelroVik.Contracts.AccessoryDigitalBindingDto).GetProperty(nameof(PelroVik.Contracts.AccessoryDigitalBindingDto.AccessoryId), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), System.Array.Empty<System.Type>(), null),
        };
        // AttributeProviderFactory is a delegate, so reflection on AccessoryId runs only if
        // attribute data is actually requested.
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PelroVik.Contracts.AccessoryDigitalBindingDto),
            Converter = null,
            Getter = static obj => ((PelroVik.Contracts.AccessoryDigitalBindingDto)obj).DigitalSystemId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DigitalSystemId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PelroVik.Contracts.AccessoryDigitalBindingDto).GetProperty(nameof(PelroVik.Contracts.AccessoryDigitalBindingDto.DigitalSystemId), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), System.Array.Empty<System.Type>(), null),
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info1);
        // StateMappings is typed as IReadOnlyList, so its elements go through the list's own
        // metadata. On the fast path, the dedicated list handler writes them.
        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryStateDigitalMappingDto>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PelroVik.Contracts.AccessoryDigitalBindingDto),
            Converter = null,
            Getter = static obj => ((PelroVik.Contracts.AccessoryDigitalBindingDto)obj).StateMappings,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "StateMappings",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PelroVik.Contracts.AccessoryDigitalBindingDto).GetProperty(nameof(PelroVik.Contracts.AccessoryDigitalBindingDto.StateMappings), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryStateDigitalMappingDto>), System.Array.Empty<System.Type>(), null),
        };
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryStateDigitalMappingDto>>(options, info2);
        // StateMappings is flagged non-nullable for both reading and writing, so the serializer's
        // nullability checks, when enabled, reject a null list in either direction.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        // ExternalReference is declared string?, and unlike StateMappings and Protocol it gets no
        // non-nullable flags, so null passes through in both directions.
        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PelroVik.Contracts.AccessoryDigitalBindingDto),
            Converter = null,
            Getter = static obj => ((PelroVik.Contracts.AccessoryDigitalBindingDto)obj).ExternalReference,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExternalReference",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PelroVik.Contracts.AccessoryDigitalBindingDto).GetProperty(nameof(PelroVik.Contracts.AccessoryDigitalBindingDto.ExternalReference), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

        // Protocol is a non-nullable string, but its constructor parameter has a default, so a
        // payload may omit it.
        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PelroVik.Contracts.AccessoryDigitalBindingDto),
            Converter = null,
            Getter = static obj => ((PelroVik.Contracts.AccessoryDigitalBindingDto)obj).Protocol,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Protocol",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(PelroVik.Contracts.AccessoryDigitalBindingDto).GetProperty(nameof(PelroVik.Contracts.AccessoryDigitalBindingDto.Protocol), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
        };
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
        // As with StateMappings, these flags let nullability checks reject null for Protocol while
        // still allowing the property to be absent from the input.
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Writes the DTO straight to the writer without consulting property metadata. The member order
    /// is fixed as AccessoryId, DigitalSystemId, StateMappings, ExternalReference, Protocol, and
    /// the precomputed PropName_ fields supply the names.
    /// </summary>
    private void AccessoryDigitalBindingDtoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, PelroVik.Contracts.AccessoryDigitalBindingDto? value)
    {
        // A null DTO becomes the JSON literal null rather than an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Each Guid is written through WriteString, so the IDs appear as JSON strings rather than
        // numbers.
        writer.WriteStartObject();
        writer.WriteString(PropName_accessoryId, value.AccessoryId);
        writer.WriteString(PropName_digitalSystemId, value.DigitalSystemId);
        // The property name is written first, and the list handler then emits the array value, or
        // null if it handles a null list.
        writer.WritePropertyName(PropName_stateMappings);
        IReadOnlyListAccessoryStateDigitalMappingDtoSerializeHandler(writer, value.StateMappings);
        // For a null ExternalReference, WriteString writes the name with a JSON null value, so the
        // key is always present in the output.
        writer.WriteString(PropName_externalReference, value.ExternalReference);
        writer.WriteString(PropName_protocol, value.Protocol);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the DTO constructor's five parameters so that JSON properties can be matched to
    /// arguments. Position indexes the args array used by
    /// ObjectWithParameterizedConstructorCreator.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AccessoryDigitalBindingDtoCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // AccessoryId and DigitalSystemId have no default, so a payload must supply them for
            // the constructor to receive real values.
            Name = "AccessoryId",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "DigitalSystemId",
            ParameterType = typeof(global::System.Guid),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "StateMappings",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryStateDigitalMappingDto>),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ExternalReference",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Protocol",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = "dcc",
            IsNullable = false
        }
    };

    /// <summary>
    /// Same caching pattern as AccessoryDigitalBindingDto. The type info for
    /// AccessoryDigitalBindingRequest is resolved through Options on first read and reused
    /// afterwards.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<PelroVik.Contracts.AccessoryDigitalBindingRequest> AccessoryDigitalBindingRequest => _AccessoryDigitalBindingRequest ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<PelroVik.Contracts.AccessoryDigitalBindingRequest>)Options.GetTypeInfo(typeof(PelroVik.Contracts.AccessoryDigitalBindingRequest));

    /// <summary>
    /// Parameter descriptors for a nine-argument snapshot constructor, in Position order 0 to 8.
    /// The first seven parameters have no default. ContentReady defaults to true and RouteStates to
    /// null, so older payloads without those two members still deserialize.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AccessoryControlSnapshotCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // RuntimeId, ContextId and Revision are value types marked non-nullable. AdapterId, at
            // Position 6, is a nullable Guid with no default, so it is expected in the payload but
            // may hold null.
            Name = "RuntimeId",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ContextId",
            ParameterType = typeof(global::System.Guid),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Revision",
            ParameterType = typeof(long),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ActiveSetup",
            ParameterType = typeof(global::PelroVik.Contracts.ActiveSetupResponse),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Accessories",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.ControlAccessory>),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "Routes",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryRouteDto>),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "AdapterId",
            ParameterType = typeof(global::System.Guid?),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ContentReady",
            ParameterType = typeof(bool),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = true,
            IsNullable = false
        },
        new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "RouteStates",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryRouteRuntimeState>),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        }
    };
}
