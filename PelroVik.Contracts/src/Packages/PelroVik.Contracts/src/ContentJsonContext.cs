/*
 * Writes SetupDigitalSystemRequest values, and arrays of them, straight to a Utf8JsonWriter, and
 * builds the JSON contracts for those arrays and for SetupDto. Each public contract property
 * caches the type info it gets from Options. The Create_ methods supply that metadata: a converter
 * registered at run time wins if there is one. Otherwise they wire in the write handlers shown
 * here and, for SetupDto, a constructor-based creator. The array handler passes each element to
 * the single-object handler. SetupDigitalSystemRequestCtorParamInit describes how reading maps
 * JSON properties onto constructor parameters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using System;
using PelroVik.Contracts;

#nullable disable annotations

namespace PelroVik.Contracts
{
    public sealed partial class ContentJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Property order in the output is fixed as digitalSystemId, roles, systemIndex, with the
        /// names taken from the PropName_ fields.
        /// </summary>
        private void SetupDigitalSystemRequestSerializeHandler(Utf8JsonWriter writer, global::PelroVik.Contracts.SetupDigitalSystemRequest value)
        {
            // A null request becomes a JSON null rather than an empty object, so a null array
            // element is written as null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_digitalSystemId, value.DigitalSystemId);
            // Only the property name is written here; the roles value itself is left to
            // IReadOnlyListStringSerializeHandler.
            writer.WritePropertyName(PropName_roles);
            IReadOnlyListStringSerializeHandler(writer, value.Roles);
            // SystemIndex is always written, even when it equals its default of 1.
            writer.WriteNumber(PropName_systemIndex, value.SystemIndex);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Position values must match the constructor's parameter order, because deserialization
        /// fills constructor arguments by position.
        /// </summary>
        private static JsonParameterInfoValues[] SetupDigitalSystemRequestCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Only SystemIndex has a default: a payload with digitalSystemId and roles but no
                // systemIndex is constructed with SystemIndex 1, while the other two parameters
                // declare no default value.
                Name = "DigitalSystemId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Roles",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "SystemIndex",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = 1,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="global::PelroVik.Contracts.SetupDigitalSystemRequest[]" />.
        /// </summary>
        public JsonTypeInfo<global::PelroVik.Contracts.SetupDigitalSystemRequest[]> SetupDigitalSystemRequestArray
        {
            // The first access looks the contract up through Options and stores it in
            // _SetupDigitalSystemRequestArray; later accesses return the stored instance.
            get => _SetupDigitalSystemRequestArray ??= (JsonTypeInfo<global::PelroVik.Contracts.SetupDigitalSystemRequest[]>)Options.GetTypeInfo(typeof(global::PelroVik.Contracts.SetupDigitalSystemRequest[]));
        }

        private JsonTypeInfo<global::PelroVik.Contracts.SetupDigitalSystemRequest[]> Create_SetupDigitalSystemRequestArray(JsonSerializerOptions options)
        {
            // A converter supplied at run time for this array type takes precedence, and the
            // metadata below is built only when there is none.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelroVik.Contracts.SetupDigitalSystemRequest[]>(options, out JsonTypeInfo<global::PelroVik.Contracts.SetupDigitalSystemRequest[]> jsonTypeInfo))
            {
                // No object creator is set; the write path is supplied through
                // SetupDigitalSystemRequestArraySerializeHandler.
                JsonCollectionInfoValues<global::PelroVik.Contracts.SetupDigitalSystemRequest[]> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = SetupDigitalSystemRequestArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::PelroVik.Contracts.SetupDigitalSystemRequest>(options, collectionInfo);
                // Default number handling means numbers are read and written as plain JSON
                // numbers, not as quoted strings.
                jsonTypeInfo.NumberHandling = default;
            }

            // This is set on both paths, so even a converter-backed contract reports this context
            // as its resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void SetupDigitalSystemRequestArraySerializeHandler(Utf8JsonWriter writer, global::PelroVik.Contracts.SetupDigitalSystemRequest[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Example: an array holding one request and one null writes [{...}, null], and an
            // empty array writes [].
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                SetupDigitalSystemRequestSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for <see cref="global::PelroVik.Contracts.SetupDto" />.
        /// </summary>
        public JsonTypeInfo<global::PelroVik.Contracts.SetupDto> SetupDto
        {
            // As with the array contract, the SetupDto type info is looked up once through Options
            // and then cached in _SetupDto.
            get => _SetupDto ??= (JsonTypeInfo<global::PelroVik.Contracts.SetupDto>)Options.GetTypeInfo(typeof(global::PelroVik.Contracts.SetupDto));
        }

        private JsonTypeInfo<global::PelroVik.Contracts.SetupDto> Create_SetupDto(JsonSerializerOptions options)
        {
            // A run-time custom converter for SetupDto bypasses the object metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelroVik.Contracts.SetupDto>(options, out JsonTypeInfo<global::PelroVik.Contracts.SetupDto> jsonTypeInfo))
            {
                // The args indices 0 to 7 are cast in SetupDto's constructor order, so they must
                // stay in step with SetupDtoCtorParamInit and with the type list used to find the
                // constructor.
                JsonObjectInfoValues<global::PelroVik.Contracts.SetupDto> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PelroVik.Contracts.SetupDto(
                        ((global::System.Guid)args[0]),
                        ((string)args[1]),
                        ((string)args[2]),
                        ((string)args[3]),
                        ((global::System.DateTimeOffset)args[4]),
                        ((global::System.DateTimeOffset)args[5]),
                        ((global::PelroVik.Contracts.ContentReferenceDto)args[6]),
                        ((global::PelroVik.Contracts.ContentReferenceDto)args[7])),
                    PropertyMetadataInitializer = _ => SetupDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = SetupDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::PelroVik.Contracts.SetupDto).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {typeof(global::System.Guid), typeof(string), typeof(string), typeof(string), typeof(global::System.DateTimeOffset), typeof(global::System.DateTimeOffset), typeof(global::PelroVik.Contracts.ContentReferenceDto), typeof(global::PelroVik.Contracts.ContentReferenceDto)}, null)!,
                    SerializeHandler = SetupDtoSerializeHandler
                };

                // Builds the object contract from objectInfo, with property and
                // constructor-parameter metadata supplied through the initializer delegates.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PelroVik.Contracts.SetupDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Ties the contract to this context whether it came from a custom converter or from
            // the metadata above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
