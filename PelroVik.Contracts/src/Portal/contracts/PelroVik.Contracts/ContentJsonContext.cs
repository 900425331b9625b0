#pragma warning disable CS8669

namespace PelroVik.Contracts;

public sealed partial class ContentJsonContext
    : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the six property descriptors for TemplateFunctionRequest against the given options;
    /// the array index of each entry fixes its position in the metadata and matches the order in
    /// which the serialize handler below writes the same properties.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TemplateFunctionRequestPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // Sized for exactly the six properties filled below; adding a property to the type without
        // growing this array and filling the new slot would leave the metadata out of step with
        // the handler.
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        // FunctionNumber is an int, so it gets no nullability flags; a JSON number read for it is
        // assigned through the plain setter, because the property is mutable.
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.TemplateFunctionRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).FunctionNumber,
            Setter = static (obj, value) => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).FunctionNumber = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "FunctionNumber",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.TemplateFunctionRequest).GetProperty("FunctionNumber", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<System.Type>(), null),
        };
        // CreatePropertyInfo binds the descriptor to these options, so naming policy and
        // converters come from the options, since this descriptor leaves Converter and
        // JsonPropertyName null.
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.TemplateFunctionRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).Name,
            Setter = static (obj, value) => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).Name = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.TemplateFunctionRequest).GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), System.Array.Empty<System.Type>(), null),
        };
        // Name is a non-nullable string, so the two flags set next record that a null is not
        // expected from the getter or for the setter; whether that is enforced is up to the
        // options.
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        // NameEn follows the same pattern as Name: a string with a direct setter, flagged
        // non-nullable once its info is created.
        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.TemplateFunctionRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).NameEn,
            Setter = static (obj, value) => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).NameEn = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "NameEn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.TemplateFunctionRequest).GetProperty("NameEn", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), System.Array.Empty<System.Type>(), null),
        };
        // Stored in slot 2, directly after Name, keeping the metadata order identical to the order
        // the handler writes.
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        // IconKey is the third non-nullable string property and is treated exactly like Name and
        // NameEn.
        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.TemplateFunctionRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).IconKey,
            Setter = static (obj, value) => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).IconKey = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IconKey",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.TemplateFunctionRequest).GetProperty("IconKey", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), System.Array.Empty<System.Type>(), null),
        };
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;
        // Mode is the last of the four string properties; like the others it is assigned directly
        // on read and flagged non-nullable.
        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.TemplateFunctionRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).Mode,
            Setter = static (obj, value) => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).Mode = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Mode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.TemplateFunctionRequest).GetProperty("Mode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), System.Array.Empty<System.Type>(), null),
        };
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;
        // SortOrder is the second int property and, like FunctionNumber, receives no nullability
        // flags because a value type cannot hold null.
        var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.TemplateFunctionRequest),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).SortOrder,
            Setter = static (obj, value) => ((global::PelroVik.Contracts.TemplateFunctionRequest)obj).SortOrder = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SortOrder",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.TemplateFunctionRequest).GetProperty("SortOrder", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<System.Type>(), null),
        };
        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);
        // The finished array lists FunctionNumber, Name, NameEn, IconKey, Mode and SortOrder in
        // that order.
        return properties;
    }

    /// <summary>
    /// Writes a TemplateFunctionRequest as one JSON object without consulting the property
    /// metadata, so a change to the property list has to be made both here and in the initializer
    /// above.
    /// </summary>
    private void TemplateFunctionRequestSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::PelroVik.Contracts.TemplateFunctionRequest? value)
    {
        // A null request becomes a single JSON null literal instead of an empty object, and
        // nothing else is written for it.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // With FunctionNumber 3 and SortOrder 10, the output starts and ends with those values as
        // bare JSON numbers, because WriteNumber emits numeric tokens rather than strings.
        writer.WriteNumber(PropName_functionNumber, value.FunctionNumber);
        // WriteString emits a JSON null when the string is null, so this handler itself does not
        // reject null text values for the four string properties.
        writer.WriteString(PropName_name, value.Name);
        writer.WriteString(PropName_nameEn, value.NameEn);
        writer.WriteString(PropName_iconKey, value.IconKey);
        writer.WriteString(PropName_mode, value.Mode);
        writer.WriteNumber(PropName_sortOrder, value.SortOrder);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The cached <see cref="System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}" /> for <see cref="global::PelroVik.Contracts.ThrottleWorkspaceData" />.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.ThrottleWorkspaceData> ThrottleWorkspaceData
    {
        // The first read resolves the info through Options.GetTypeInfo and stores it in the
        // backing field, and later reads return the stored instance; two threads reading at once
        // may each resolve it, and the later assignment is the one kept.
        get => _ThrottleWorkspaceData ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.ThrottleWorkspaceData>)Options.GetTypeInfo(typeof(global::PelroVik.Contracts.ThrottleWorkspaceData));
    }

    /// <summary>
    /// Produces the ThrottleWorkspaceData type info for the given options. It returns a
    /// converter-backed info when the options supply one, and otherwise an object info built from
    /// this context's metadata.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.ThrottleWorkspaceData> Create_ThrottleWorkspaceData(System.Text.Json.JsonSerializerOptions options)
    {
        // When the options hold a custom converter for ThrottleWorkspaceData, the info it yields
        // is used and none of the metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelroVik.Contracts.ThrottleWorkspaceData>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelroVik.Contracts.ThrottleWorkspaceData> jsonTypeInfo))
        {
            var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PelroVik.Contracts.ThrottleWorkspaceData>
            {
                // ObjectCreator is null because the type is created only through its constructor.
                // The argument array is positional: args[0] is the Guid array, args[1] the string
                // and args[2] the nullable Guid. A reordered constructor would need this lambda
                // and ThrottleWorkspaceDataCtorParamInit changed together.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::PelroVik.Contracts.ThrottleWorkspaceData((global::System.Guid[])args[0], (global::System.String)args[1], (global::System.Nullable<global::System.Guid>)args[2]),
                PropertyMetadataInitializer = _ => ThrottleWorkspaceDataPropInit(options),
                ConstructorParameterMetadataInitializer = ThrottleWorkspaceDataCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ThrottleWorkspaceData).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new System.Type[]{
                    typeof(global::System.Guid[]),
                    typeof(global::System.String),
                    typeof(global::System.Nullable<global::System.Guid>)
                }, null),
                SerializeHandler = ThrottleWorkspaceDataSerializeHandler,
            };
            // The property initializer delegate captures the options passed to this method rather
            // than reading the context's own Options, so the property infos are bound to the same
            // options as the object info.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PelroVik.Contracts.ThrottleWorkspaceData>(options, objectInfo);
            // Number handling is left at its default; none of this type's three properties is
            // numeric.
            jsonTypeInfo.NumberHandling = default;
        }
        // Both branches mark this context as the originating resolver, so the returned info is
        // tied to this context whichever path produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds the three descriptors for ThrottleWorkspaceData, whose values can be read from an
    /// instance but are supplied only through constructor arguments.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ThrottleWorkspaceDataPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // Three slots, filled in the order LocomotiveIds, View, FocusedId, which is also the
        // constructor's parameter order.
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid[]>
        {
            // The setter throws InvalidOperationException because the property is init-only, so
            // deserialization must deliver its value through the constructor; the same holds for
            // View and FocusedId.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ThrottleWorkspaceData),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ThrottleWorkspaceData)obj).LocomotiveIds,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "LocomotiveIds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ThrottleWorkspaceData).GetProperty("LocomotiveIds", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid[]), System.Array.Empty<System.Type>(), null),
        };
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid[]>(options, info0);
        // The Guid array is flagged non-nullable, as is the View string below.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ThrottleWorkspaceData),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ThrottleWorkspaceData)obj).View,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "View",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ThrottleWorkspaceData).GetProperty("View", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), System.Array.Empty<System.Type>(), null),
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // FocusedId is a Nullable<Guid>, so no nullability flags are set and null is an ordinary
        // value for it.
        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.ThrottleWorkspaceData),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.ThrottleWorkspaceData)obj).FocusedId,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "FocusedId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.ThrottleWorkspaceData).GetProperty("FocusedId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Guid>), System.Array.Empty<System.Type>(), null),
        };
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info2);
        return properties;
    }

    /// <summary>
    /// Writes ThrottleWorkspaceData as one JSON object in the order LocomotiveIds, View, FocusedId,
    /// handing the two non-string values to other metadata of this context.
    /// </summary>
    private void ThrottleWorkspaceDataSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::PelroVik.Contracts.ThrottleWorkspaceData? value)
    {
        // A null instance is written as a JSON null literal and the method returns without opening
        // an object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The property name is written first and GuidArraySerializeHandler then writes the
        // matching value, so these two calls must stay adjacent and in this order.
        writer.WritePropertyName(PropName_locomotiveIds);
        GuidArraySerializeHandler(writer, value.LocomotiveIds);
        // View is written like the strings above, producing a JSON null if the string happens to
        // be null.
        writer.WriteString(PropName_view, value.View);
        writer.WritePropertyName(PropName_focusedId);
        // FocusedId goes through JsonSerializer with the NullableGuid type info, so an absent id
        // appears as JSON null and a present one as the Guid's string form.
        System.Text.Json.JsonSerializer.Serialize(writer, value.FocusedId, NullableGuid);
        // Closing the object after FocusedId completes the three-property record begun by
        // WriteStartObject.
        writer.WriteEndObject();
    }
}
