/*
 * Supplies System.Text.Json metadata and direct writers for TrackPlanDto arrays,
 * TurnoutCommandIntervalRequest, UserDto and UserDto arrays, as one part of the partial
 * ContentJsonContext. Each public property fills a cached backing field once from
 * Options.GetTypeInfo and returns that instance on later reads. Each Create_ method first asks
 * whether the options supply a custom converter for the type. Only when they do not does it
 * describe constructor parameters, read-only properties and a serialize handler. The serialize
 * handlers write straight to a Utf8JsonWriter, and each array handler passes every element to its
 * element type's handler in index order.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PelroVik.Contracts;

public sealed partial class ContentJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Writes the array as a JSON array with one entry per element, each produced by
    /// TrackPlanDtoSerializeHandler in index order. A zero-length array produces an empty JSON
    /// array.
    /// </summary>
    private void TrackPlanDtoArraySerializeHandler(
        Utf8JsonWriter writer, TrackPlanDto[]? value)
    {
        // The null check must come before WriteStartArray so that a null array becomes a single
        // JSON null token rather than an opened array.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Length; i++)
        {
            TrackPlanDtoSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Gets the JsonTypeInfo metadata for
    /// TurnoutCommandIntervalRequest.
    /// </summary>
    public JsonTypeInfo<TurnoutCommandIntervalRequest>
        TurnoutCommandIntervalRequest => _TurnoutCommandIntervalRequest ??=
        (JsonTypeInfo<TurnoutCommandIntervalRequest>)(
            object)Options.GetTypeInfo(typeof(
            TurnoutCommandIntervalRequest));

    /// <summary>
    /// Builds the metadata for TurnoutCommandIntervalRequest. If
    /// TryGetTypeInfoForRuntimeCustomConverter finds a converter on the options, its info is used
    /// as is and the object description below is skipped. On both paths OriginatingResolver is then
    /// set to this context before returning.
    /// </summary>
    private
        JsonTypeInfo<TurnoutCommandIntervalRequest>
        Create_TurnoutCommandIntervalRequest(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<
            TurnoutCommandIntervalRequest>(
            options, out JsonTypeInfo<TurnoutCommandIntervalRequest> jsonTypeInfo))
        {
            // ObjectCreator is null, so instances are never built without arguments. The
            // parameterized creator receives the bound values in args and unboxes args[0] as an
            // int, so the parameter metadata must list exactly one int at position 0. The
            // attribute provider looks up that single-int instance constructor by reflection,
            // including non-public ones.
            var objectInfo =
                new JsonObjectInfoValues<TurnoutCommandIntervalRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator =
                        static args => new TurnoutCommandIntervalRequest(
                        (int)args[0]),
                    PropertyMetadataInitializer = _ =>
                        TurnoutCommandIntervalRequestPropInit(options),
                    ConstructorParameterMetadataInitializer =
                        TurnoutCommandIntervalRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () =>
                        typeof(TurnoutCommandIntervalRequest)
                        .GetConstructor(
                        BindingFlags.Public
                        | BindingFlags.NonPublic
                        | BindingFlags.Instance, null,
                        new[]
                        {
                            typeof(int)
                        }, null),
                    SerializeHandler =
                        TurnoutCommandIntervalRequestSerializeHandler
                };

            // CreateObjectInfo combines the options with the description above. A null
            // NumberHandling sets no per-type override, so the number handling on the options
            // applies.
            jsonTypeInfo = JsonMetadataServices
                .CreateObjectInfo<TurnoutCommandIntervalRequest>(
                options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Runs after either branch, so converter-backed metadata is marked as coming from this
        // context as well.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the single int property. The getter reads TurnoutCommandIntervalMs, but the setter
    /// always throws InvalidOperationException. On reads the value can therefore only reach the
    /// object through the constructor parameter with the same name. The attribute provider resolves
    /// the property by name and int type.
    /// </summary>
    private static JsonPropertyInfo[]
        TurnoutCommandIntervalRequestPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[1];

        var info0 =
            new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TurnoutCommandIntervalRequest),
                Converter = null,
                Getter = static
                    obj => ((TurnoutCommandIntervalRequest)obj)
                    .TurnoutCommandIntervalMs,
                Setter = static (obj, value) =>
                    throw new InvalidOperationException(
                    "Setting init-only properties is not supported in"
                    + " source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TurnoutCommandIntervalMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(
                    TurnoutCommandIntervalRequest).GetProperty(
                    "TurnoutCommandIntervalMs", BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, typeof(int),
                    Type.EmptyTypes, null)
            };
        properties[0] = JsonMetadataServices.CreatePropertyInfo(
            options, info0);
        // Marks the property as required. Reading JSON that lacks it fails instead of silently
        // constructing the request with an interval of 0.
        properties[0].IsRequired = true;

        return properties;
    }

    /// <summary>
    /// Writes a non-null request as an object with one number member, using the cached name in
    /// PropName_turnoutCommandIntervalMs. For example, an interval of 250 produces an object whose
    /// only member has the number 250. A null request is written as JSON null.
    /// </summary>
    private void TurnoutCommandIntervalRequestSerializeHandler(
        Utf8JsonWriter writer, TurnoutCommandIntervalRequest? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_turnoutCommandIntervalMs,
            value.TurnoutCommandIntervalMs);
        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[]
        TurnoutCommandIntervalRequestCtorParamInit()
    {
        // Parameter metadata for the constructor. Its Name matches the property's PropertyName,
        // and this lets an incoming JSON value bind to position 0. With no default value and
        // IsNullable false, the int cannot be omitted or null.
        return new JsonParameterInfoValues[1]
        {
            new JsonParameterInfoValues
            {
                Name = "TurnoutCommandIntervalMs",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
    }

    /// <summary>Gets the JsonTypeInfo metadata for UserDto.</summary>
    public JsonTypeInfo<UserDto> UserDto =>
        _UserDto ??= (JsonTypeInfo<UserDto>)(
        object)Options.GetTypeInfo(typeof(UserDto));

    /// <summary>
    /// Builds the UserDto metadata following the same pattern as the request type above. It defers
    /// to a custom converter when the options provide one, and sets OriginatingResolver on both
    /// paths.
    /// </summary>
    private JsonTypeInfo<UserDto> Create_UserDto(
        JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<
            UserDto>(options, out JsonTypeInfo<UserDto> jsonTypeInfo))
        {
            // The creator unboxes args[0] as Guid and args[2] as bool and casts args[1] and
            // args[3]. The order Guid, string, bool, UserPermissionsDto must therefore match the
            // Position values in UserDtoCtorParamInit and the signature used for the reflective
            // constructor lookup. A mismatch would cause an invalid cast when an object is read.
            var objectInfo =
                new JsonObjectInfoValues<UserDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator =
                        static args => new UserDto(
                        (Guid)args[0], (string)args[1],
                        (bool)args[2],
                        (UserPermissionsDto)args[3]),
                    PropertyMetadataInitializer = _ =>
                        UserDtoPropInit(options),
                    ConstructorParameterMetadataInitializer =
                        UserDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () =>
                        typeof(UserDto).GetConstructor(
                        BindingFlags.Public
                        | BindingFlags.NonPublic
                        | BindingFlags.Instance, null,
                        new[]
                        {
                            typeof(Guid),
                            typeof(string),
                            typeof(bool),
                            typeof(UserPermissionsDto)
                        }, null),
                    SerializeHandler = UserDtoSerializeHandler
                };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<UserDto>(
                options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns four property descriptors at indices 0 to 3, in the order Id, Name, HasPassword,
    /// Permissions. Each getter casts the object to UserDto. Every setter throws, so values read
    /// from JSON reach the object only through the constructor.
    /// </summary>
    private static JsonPropertyInfo[] UserDtoPropInit(
        JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[4];

        var info0 = new JsonPropertyInfoValues<Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UserDto),
            Converter = null,
            Getter = static obj => ((UserDto)obj).Id,
            Setter = static (obj, value) =>
                throw new InvalidOperationException(
                "Setting init-only properties is not supported"
                + " in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () =>
                typeof(UserDto).GetProperty(
                    "Id", BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.Instance, null,
                    typeof(Guid), Type.EmptyTypes, null)
        };
        // Id is a Guid with no custom converter, so the converter registered on the options for
        // Guid handles it.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(
            options, info0);

        var info1 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UserDto),
            Converter = null,
            Getter = static obj => ((UserDto)obj).Name,
            Setter = static (obj, value) =>
                throw new InvalidOperationException(
                "Setting init-only properties is not supported"
                + " in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () =>
                typeof(UserDto).GetProperty(
                    "Name", BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.Instance, null,
                    typeof(string), Type.EmptyTypes, null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(
            options, info1);
        // Name is declared string? in its descriptor but flagged non-nullable for getting and
        // setting. When the options respect nullable annotations, a null Name is rejected in both
        // directions.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        var info2 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UserDto),
            Converter = null,
            Getter = static obj => ((UserDto)obj).HasPassword,
            Setter = static (obj, value) =>
                throw new InvalidOperationException(
                "Setting init-only properties is not supported"
                + " in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "HasPassword",
            JsonPropertyName = null,
            AttributeProviderFactory = static () =>
                typeof(UserDto).GetProperty(
                    "HasPassword",
                    BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance, null,
                    typeof(bool), Type.EmptyTypes, null)
        };
        // HasPassword is a plain bool with no nullability flags; its JSON value is true or false.
        properties[2] = JsonMetadataServices.CreatePropertyInfo(
            options, info2);

        var info3 = new JsonPropertyInfoValues<UserPermissionsDto>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(UserDto),
            Converter = null,
            Getter = static obj => ((UserDto)obj).Permissions,
            Setter = static (obj, value) =>
                throw new InvalidOperationException(
                "Setting init-only properties is not supported"
                + " in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Permissions",
            JsonPropertyName = null,
            AttributeProviderFactory = static () =>
                typeof(UserDto).GetProperty(
                    "Permissions",
                    BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance, null,
                    typeof(UserPermissionsDto),
                    Type.EmptyTypes, null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo(
            options, info3);
        // Permissions receives the same non-nullable flags as Name. A null permissions value is
        // rejected when the options enforce nullable annotations.
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        return properties;
    }
    /// <summary>
    /// Writes a non-null user as an object whose members come in a fixed order: id, name,
    /// hasPassword, then the nested permissions. Property names come from the cached PropName_
    /// fields rather than being encoded on each call. The Guid is written as a JSON string.
    /// </summary>
    private void UserDtoSerializeHandler(
        Utf8JsonWriter writer, UserDto? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_id, value.Id);
        writer.WriteString(PropName_name, value.Name);
        writer.WriteBoolean(PropName_hasPassword, value.HasPassword);
        // The member name is written here, and its value is left to
        // UserPermissionsDtoSerializeHandler. The nested handler must write exactly one value, an
        // object or null, for the surrounding object to stay well formed.
        writer.WritePropertyName(PropName_permissions);
        UserPermissionsDtoSerializeHandler(writer, value.Permissions);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists the four constructor parameters at positions 0 to 3. Their names match the property
    /// names so that JSON members bind to the matching arguments. None has a default value, and
    /// none is marked nullable.
    /// </summary>
    private static JsonParameterInfoValues[] UserDtoCtorParamInit()
    {
        return new JsonParameterInfoValues[4]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "HasPassword",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Permissions",
                ParameterType = typeof(UserPermissionsDto),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
    }

    /// <summary>Gets the JsonTypeInfo metadata for UserDto[].</summary>
    public JsonTypeInfo<UserDto[]> UserDtoArray =>
        _UserDtoArray ??= (JsonTypeInfo<UserDto[]>)(
        object)Options.GetTypeInfo(typeof(UserDto[]));

    /// <summary>
    /// Builds metadata for UserDto[] from the element type UserDto. ObjectCreator is null, and
    /// SerializeHandler points at UserDtoArraySerializeHandler for writing. A custom converter on
    /// the options again takes precedence over this description.
    /// </summary>
    private JsonTypeInfo<UserDto[]> Create_UserDtoArray(
        JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<
            UserDto[]>(options, out JsonTypeInfo<UserDto[]> jsonTypeInfo))
        {
            var arrayInfo =
                new JsonCollectionInfoValues<UserDto[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = UserDtoArraySerializeHandler
                };

            // CreateArrayInfo is given the element type as its type argument. The array's element
            // handling therefore depends on the UserDto metadata resolved through the same
            // options.
            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<UserDto>(
                options, arrayInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes each element through UserDtoSerializeHandler in index order. A null element becomes
    /// JSON null inside the array, and a null array becomes JSON null. For example, an array of two
    /// users yields an array holding two objects of four members each.
    /// </summary>
    private void UserDtoArraySerializeHandler(
        Utf8JsonWriter writer, UserDto[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Length; i++)
        {
            UserDtoSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Gets the JsonTypeInfo metadata for UserLoginRequest.
    /// </summary>
    public JsonTypeInfo<UserLoginRequest> UserLoginRequest =>
        _UserLoginRequest ??= (JsonTypeInfo<UserLoginRequest>)(
            object)Options.GetTypeInfo(typeof(UserLoginRequest));
}
