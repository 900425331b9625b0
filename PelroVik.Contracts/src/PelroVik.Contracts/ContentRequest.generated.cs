/*
 * Supplies System.Text.Json metadata for the login user record, arrays of it and the locomotive
 * visual record, so these types can be read and written through a JsonSerializerContext. Each
 * public JsonTypeInfo property fetches its info once from Options and caches it in a backing
 * field. The Create_ methods build that info from three parts: a property initializer, a
 * constructor-parameter initializer and a fast-path serialize handler. Reading fills objects
 * through their parameterized constructors, because each property setter here throws. Writing goes
 * through the handlers, which emit fields in a fixed order and call one another for nested objects
 * and array elements.
 */
namespace PelroVik.Contracts;

using System.Text.Json.Serialization;

public sealed partial class ContentJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds per-property metadata for LocomotiveVisualDto: three string members and one
    /// ImageReferenceDto member. Each one gets a getter that casts the boxed object back to the
    /// record and a setter that refuses writes.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LocomotiveVisualDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Four slots, one for each serialized member. The order of the slots is the order the
        // metadata lists the properties.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            // Property names are used exactly as declared, because JsonPropertyName is null. The
            // attribute provider runs a reflection lookup only when it is invoked, so attributes
            // are not read unless something asks for them.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.LocomotiveVisualDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.LocomotiveVisualDto)obj).Type,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Type",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LocomotiveVisualDto).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Turns the value bag into live property metadata bound to the caller's options, so
        // converters and naming come from those options.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Marks the string as non-nullable both when read and when written. The serializer can
        // then treat a null Type as a nullability violation wherever the options enforce
        // annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.LocomotiveVisualDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.LocomotiveVisualDto)obj).SymbolKey,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SymbolKey",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LocomotiveVisualDto).GetProperty("SymbolKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // SymbolKey gets the same treatment as Type: it is read through the getter, setting it
        // throws, and it is flagged non-nullable in both directions.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.LocomotiveVisualDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.LocomotiveVisualDto)obj).SymbolColor,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SymbolColor",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LocomotiveVisualDto).GetProperty("SymbolColor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // SymbolColor completes the three non-nullable strings.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        // PrimaryImage is the only member with no nullability flags. This matches its constructor
        // parameter below, which is declared nullable.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::PelroVik.Contracts.ImageReferenceDto>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.LocomotiveVisualDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.LocomotiveVisualDto)obj).PrimaryImage,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "PrimaryImage",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LocomotiveVisualDto).GetProperty("PrimaryImage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::PelroVik.Contracts.ImageReferenceDto), global::System.Array.Empty<global::System.Type>(), null),
        };
        // The nested image reference uses whatever metadata the options resolve for
        // ImageReferenceDto.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::PelroVik.Contracts.ImageReferenceDto>(options, info3);
        return properties;
    }

    /// <summary>
    /// Writes a LocomotiveVisualDto directly with the Utf8JsonWriter and skips the general
    /// converter path. The output is an object with four members in a fixed order: type, symbol
    /// key, symbol color and primary image.
    /// </summary>
    private void LocomotiveVisualDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelroVik.Contracts.LocomotiveVisualDto? value)
    {
        // A null record becomes the JSON literal null, not an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_type, value.Type);
        writer.WriteString(PropName_symbolKey, value.SymbolKey);
        writer.WriteString(PropName_symbolColor, value.SymbolColor);
        // The name is written first and the value is handed to the image handler. The nested
        // object or value therefore lands immediately after the primaryImage key.
        writer.WritePropertyName(PropName_primaryImage);
        ImageReferenceDtoSerializeHandler(writer, value.PrimaryImage);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the four constructor parameters used when deserializing. Their positions 0 to 3
    /// give the order in which arguments are gathered for the constructor.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LocomotiveVisualDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Only the fourth parameter, PrimaryImage, is marked nullable. None of the four has a
            // default value, so none can be filled from a default.
            Name = "Type",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "SymbolKey",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "SymbolColor",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "PrimaryImage",
            ParameterType = typeof(global::PelroVik.Contracts.ImageReferenceDto),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <summary>
    /// Cached type info for LoginUserDto. The first read asks Options.GetTypeInfo and stores the
    /// result, and later reads return the stored instance.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto> LoginUserDto
    {
        get => _LoginUserDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto>)Options.GetTypeInfo(typeof(global::PelroVik.Contracts.LoginUserDto));
    }

    /// <summary>
    /// Produces the JsonTypeInfo for LoginUserDto against the given options.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto> Create_LoginUserDto(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the helper succeeds, its info is used as is and the object metadata below is never
        // built. Either way, the originating resolver is set afterwards.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelroVik.Contracts.LoginUserDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PelroVik.Contracts.LoginUserDto>
            {
                // There is no parameterless creator, so objects are built only through the
                // constructor. The lambda casts args by position: index 0 to Guid, index 1 to
                // string, index 2 to bool. The positions in LoginUserDtoCtorParamInit must keep
                // this order.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::PelroVik.Contracts.LoginUserDto((global::System.Guid)args[0], (string?)args[1], (bool)args[2]),
                PropertyMetadataInitializer = _ => LoginUserDtoPropInit(options),
                ConstructorParameterMetadataInitializer = LoginUserDtoCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LoginUserDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Guid), typeof(string), typeof(bool), }, null),
                SerializeHandler = LoginUserDtoSerializeHandler,
            };

            // Combines the property initializer, the constructor parameters and the serialize
            // handler into one object type info.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PelroVik.Contracts.LoginUserDto>(options, objectInfo);
            // Null means this type adds no number-handling override, so the options-level setting
            // applies.
            jsonTypeInfo.NumberHandling = null;
        }

        // Records this context as the resolver that produced the info. This is also done for info
        // returned by the runtime-converter helper.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds metadata for the three LoginUserDto members: Id, Name and HasPassword.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LoginUserDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.LoginUserDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.LoginUserDto)obj).Id,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LoginUserDto).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Id is a Guid, a value type, so it needs no nullability flags.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.LoginUserDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.LoginUserDto)obj).Name,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LoginUserDto).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        // Name is flagged non-nullable for both reading and writing, even though the constructor
        // lambda casts its argument as string?.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.LoginUserDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.LoginUserDto)obj).HasPassword,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "HasPassword",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.LoginUserDto).GetProperty("HasPassword", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        // HasPassword is a bool, so like Id it has no nullability flags.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
        return properties;
    }

    /// <summary>
    /// Writes a LoginUserDto as an object with id, name and hasPassword, in that order, or writes
    /// null for a null record.
    /// </summary>
    private void LoginUserDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelroVik.Contracts.LoginUserDto? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Utf8JsonWriter writes a Guid as a quoted string in the standard hyphenated form of
        // 8-4-4-4-12 hex digits.
        writer.WriteString(PropName_id, value.Id);
        writer.WriteString(PropName_name, value.Name);
        // HasPassword is written as a JSON true or false, not as a string.
        writer.WriteBoolean(PropName_hasPassword, value.HasPassword);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Constructor parameters for LoginUserDto. Their positions 0, 1 and 2 must match the casts in
    /// the parameterized creator.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LoginUserDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // None of the three parameters is nullable or has a default value.
            Name = "Id",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "HasPassword",
            ParameterType = typeof(bool),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Cached type info for arrays of LoginUserDto. Like the single-record property, it is resolved
    /// through Options on first read.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto[]> LoginUserDtoArray
    {
        get => _LoginUserDtoArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto[]>)Options.GetTypeInfo(typeof(global::PelroVik.Contracts.LoginUserDto[]));
    }

    /// <summary>
    /// Produces collection metadata for LoginUserDto[]. It falls back to a runtime custom
    /// converter's info when the helper returns one.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto[]> Create_LoginUserDtoArray(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelroVik.Contracts.LoginUserDto[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.LoginUserDto[]> jsonTypeInfo))
        {
            var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::PelroVik.Contracts.LoginUserDto[]>
            {
                // A null creator means the library's array handling builds the array itself when
                // reading.
                ObjectCreator = null,
                SerializeHandler = LoginUserDtoArraySerializeHandler,
            };

            // The generic argument is the element type, LoginUserDto. The element metadata is
            // therefore the same LoginUserDto info described above.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::PelroVik.Contracts.LoginUserDto>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Like the object case, this stamps this context as the resolver that produced the info.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes an array of login users by calling the single-record handler for each element in
    /// index order.
    /// </summary>
    private void LoginUserDtoArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelroVik.Contracts.LoginUserDto[]? value)
    {
        // A null array writes null. An empty array still reaches the loop and produces [].
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // A null element is passed through, and the record handler writes null for it. For
        // example, an array of two records plus one null element gives [{…},{…},null].
        for (int i = 0; i < value.Length; i++)
        {
            LoginUserDtoSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached type info for MediaDto. It is fetched from Options on first access and reused
    /// afterwards.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.MediaDto> MediaDto
    {
        get => _MediaDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.MediaDto>)Options.GetTypeInfo(typeof(global::PelroVik.Contracts.MediaDto));
    }
}
