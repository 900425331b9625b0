/*
 * Supplies System.Text.Json metadata and direct write routines for the contract types
 * ControlAccessory, ControlCommandRequest and ContentRequest. The public ControlAccessory and
 * ControlCommandRequest properties fetch their JsonTypeInfo from Options on first read and cache
 * it. The options resolver in turn calls the matching Create_ method, which assembles object
 * metadata from a constructor delegate, property descriptors, constructor parameter descriptors
 * and a serialize handler. Reading always goes through the parameterized constructor, because
 * every property setter here throws. Writing can use the handlers, which emit properties in a
 * fixed order under the shared PropName_ names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PelroVik.Contracts;

public sealed partial class ContentJsonContext : JsonSerializerContext
{
    /// <summary>
    /// The first read asks Options for the type info and keeps it in _ControlAccessory, so later
    /// reads skip the lookup. The cast assumes the options resolve ControlAccessory to a
    /// JsonTypeInfo&lt;ControlAccessory&gt;.
    /// </summary>
    public JsonTypeInfo<ControlAccessory> ControlAccessory
    {
        get => _ControlAccessory ??= (JsonTypeInfo<ControlAccessory>)Options.GetTypeInfo(typeof(ControlAccessory));
    }

    private JsonTypeInfo<ControlAccessory> Create_ControlAccessory(JsonSerializerOptions options)
    {
        // If the options carry a custom converter for ControlAccessory, the type info built around
        // that converter is used and none of the object metadata below is built.
        // OriginatingResolver is still set on both paths.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelroVik.Contracts.ControlAccessory>(options, out JsonTypeInfo<global::PelroVik.Contracts.ControlAccessory> jsonTypeInfo))
        {
            // ObjectCreator is null, so no parameterless construction is possible. Instances come
            // only from the three-argument constructor, whose args array is indexed by the
            // Position values in ControlAccessoryCtorParamInit (Data 0, Runtime 1, DigitalBinding
            // 2). If those positions and the casts in the delegate disagreed, the cast would throw
            // at read time.
            JsonObjectInfoValues<global::PelroVik.Contracts.ControlAccessory> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::PelroVik.Contracts.ControlAccessory((global::PelroVik.Contracts.AccessoryDto)args[0], (global::PelroVik.Contracts.AccessoryRuntimeState)args[1], (global::PelroVik.Contracts.AccessoryDigitalBindingDto)args[2]),
                PropertyMetadataInitializer = _ => ControlAccessoryPropInit(options),
                ConstructorParameterMetadataInitializer = ControlAccessoryCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ControlAccessory).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::PelroVik.Contracts.AccessoryDto), typeof(global::PelroVik.Contracts.AccessoryRuntimeState), typeof(global::PelroVik.Contracts.AccessoryDigitalBindingDto)], null),
                SerializeHandler = ControlAccessorySerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling sets no per-type override, so number handling for this type
            // falls back to what the options specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Marks this context as the source of the type info, including when it came from a runtime
        // converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds the three property descriptors in declaration order Data, Runtime, DigitalBinding.
    /// The JSON names are not fixed here: JsonPropertyName is null, so the options decide them from
    /// PropertyName.
    /// </summary>
    private static JsonPropertyInfo[] ControlAccessoryPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[3];

        var info0 = new JsonPropertyInfoValues<global::PelroVik.Contracts.AccessoryDto>
        {
            // The Setter throws because the properties are init-only. Values therefore reach an
            // instance only through the matching constructor parameters, never by assignment after
            // construction.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ControlAccessory),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ControlAccessory)obj).Data,
            Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Data",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ControlAccessory).GetProperty("Data", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::PelroVik.Contracts.AccessoryDto), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Data and Runtime are marked non-nullable for both reading and writing. When the options
        // respect nullable annotations, a null for either is rejected. DigitalBinding at the third
        // slot keeps the defaults, since it is declared nullable.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new JsonPropertyInfoValues<global::PelroVik.Contracts.AccessoryRuntimeState>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ControlAccessory),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ControlAccessory)obj).Runtime,
            Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Runtime",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ControlAccessory).GetProperty("Runtime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::PelroVik.Contracts.AccessoryRuntimeState), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        // The descriptor is typed with the nullable annotation. The attribute lookup still passes
        // typeof(AccessoryDigitalBindingDto), which is the same Type for a reference type.
        var info2 = new JsonPropertyInfoValues<global::PelroVik.Contracts.AccessoryDigitalBindingDto?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ControlAccessory),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ControlAccessory)obj).DigitalBinding,
            Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "DigitalBinding",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ControlAccessory).GetProperty("DigitalBinding", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::PelroVik.Contracts.AccessoryDigitalBindingDto), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        return properties;
    }

    /// <summary>
    /// Writes a ControlAccessory without the converter pipeline. A null instance becomes a JSON
    /// null. Otherwise it writes one object whose three keys come from the PropName_ fields rather
    /// than the options, in the order data, runtime, digitalBinding, and hands each value to its
    /// own type's handler.
    /// </summary>
    private void ControlAccessorySerializeHandler(Utf8JsonWriter writer, global::PelroVik.Contracts.ControlAccessory? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_data);
        AccessoryDtoSerializeHandler(writer, value.Data);
        writer.WritePropertyName(PropName_runtime);
        AccessoryRuntimeStateSerializeHandler(writer, value.Runtime);
        writer.WritePropertyName(PropName_digitalBinding);
        // DigitalBinding may be null, and that value is passed to the nested handler as it is.
        AccessoryDigitalBindingDtoSerializeHandler(writer, value.DigitalBinding);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Maps JSON members to constructor arguments by name. DigitalBinding has a default of null, so
    /// JSON without it still constructs, with DigitalBinding null. Data and Runtime have no
    /// default. If the options require constructor parameters to be present, these two must appear;
    /// otherwise a missing one is passed as null.
    /// </summary>
    private static JsonParameterInfoValues[] ControlAccessoryCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Data",
            ParameterType = typeof(global::PelroVik.Contracts.AccessoryDto),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Runtime",
            ParameterType = typeof(global::PelroVik.Contracts.AccessoryRuntimeState),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "DigitalBinding",
            ParameterType = typeof(global::PelroVik.Contracts.AccessoryDigitalBindingDto),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        }
    };

    /// <summary>
    /// Follows the same pattern as Create_ControlAccessory, but the constructor takes eight
    /// arguments: two Guids, a nullable double, a string, a nullable int, a nullable bool, a
    /// nullable Guid and a nullable DateTimeOffset. An absent nullable value arrives as null in its
    /// args slot; for example, args[2] null casts to (double?)null.
    /// </summary>
    private JsonTypeInfo<ControlCommandRequest> Create_ControlCommandRequest(JsonSerializerOptions options)
    {
        // A custom converter registered for ControlCommandRequest in the options takes precedence,
        // and the object metadata below is then not built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelroVik.Contracts.ControlCommandRequest>(options, out JsonTypeInfo<global::PelroVik.Contracts.ControlCommandRequest> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::PelroVik.Contracts.ControlCommandRequest> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::PelroVik.Contracts.ControlCommandRequest((global::System.Guid)args[0], (global::System.Guid)args[1], (double?)args[2], (string)args[3], (int?)args[4], (bool?)args[5], (global::System.Guid?)args[6], (global::System.DateTimeOffset?)args[7]),
                PropertyMetadataInitializer = _ => ControlCommandRequestPropInit(options),
                ConstructorParameterMetadataInitializer = ControlCommandRequestCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ControlCommandRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::System.Guid), typeof(global::System.Guid), typeof(double?), typeof(string), typeof(int?), typeof(bool?), typeof(global::System.Guid?), typeof(global::System.DateTimeOffset?)], null),
                SerializeHandler = ControlCommandRequestSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // No per-type number handling is set, so the options' setting applies.
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// The first read resolves the type info through Options and caches it in
    /// _ControlCommandRequest. Later reads return the cached instance.
    /// </summary>
    public JsonTypeInfo<ControlCommandRequest> ControlCommandRequest
    {
        get => _ControlCommandRequest ??= (JsonTypeInfo<ControlCommandRequest>)Options.GetTypeInfo(typeof(ControlCommandRequest));
    }

    /// <summary>
    /// Describes three string properties: Name, Slug and Description. No nullability flags are set
    /// on any of them, so each accepts null when read or written.
    /// </summary>
    private static JsonPropertyInfo[] ContentRequestPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[3];

        var info0 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ContentRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ContentRequest)obj).Name,
            Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ContentRequest).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Each descriptor is created from the options as soon as it is filled in. The array slot,
        // 0 for Name, 1 for Slug and 2 for Description, sets the property order.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ContentRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ContentRequest)obj).Slug,
            Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Slug",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ContentRequest).GetProperty("Slug", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ContentRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ContentRequest)obj).Description,
            Setter = static (_, _) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Description",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ContentRequest).GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        return properties;
    }

    /// <summary>
    /// Writes a ContentRequest directly. A null instance becomes a JSON null; otherwise all three
    /// keys are always written.
    /// </summary>
    private void ContentRequestSerializeHandler(Utf8JsonWriter writer, global::PelroVik.Contracts.ContentRequest? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Utf8JsonWriter.WriteString writes a JSON null for a null string. A request with Slug
        // null therefore still gets a slug key with a null value, not an omitted key.
        writer.WriteString(PropName_name, value.Name);
        writer.WriteString(PropName_slug, value.Slug);
        writer.WriteString(PropName_description, value.Description);
        writer.WriteEndObject();
    }

    /// <summary>
    /// All three parameters are nullable and have no default. JSON that lacks, say, Description
    /// passes null at Position 2, unless the options require constructor parameters to be present.
    /// </summary>
    private static JsonParameterInfoValues[] ContentRequestCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new()
        {
            Name = "Slug",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new()
        {
            Name = "Description",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        }
    };
}
