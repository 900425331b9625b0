using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record ContentRequest(string Title, string Body);
public sealed record MobileRegistrationDefaults(string? HostName)
{
    public int LocalPort { get; init; } = 50051;
    public int PublicPort { get; init; } = 50061;
    public int ContentLocalPort { get; init; } = 6234;
    public int ContentPublicPort { get; init; } = 6234;
    public int RtpMidiLocalPort { get; init; } = 5004;
    public int RtpMidiPublicPort { get; init; } = 5004;
    public int MonitorLocalPort { get; init; } = 6236;
    public int MonitorPublicPort { get; init; } = 6236;
    public int SecurityLocalPort { get; init; } = 6235;
    public int SecurityPublicPort { get; init; } = 6235;
}

public sealed record BackupPreviewDto(
    Guid BackupId,
    DateTimeOffset CreatedAtUtc,
    string ApplicationVersion,
    string EncryptionMode,
    string Compression,
    int SchemaVersion,
    IReadOnlyList<string> Sections);

public sealed record BackupRestoreRequest(string SourcePath, string? Passphrase, string? SourceKeyPath, bool CreatePreRestoreBackup);
public sealed record BackupRestoreResult(DateTimeOffset RestoredAtUtc, string? PreRestoreBackupPath, IReadOnlyList<string> Categories);
public sealed record BackupClientResult(string Path);


public sealed record UserDto(Guid UserId, string UserName, string? DisplayName, bool CanControlLocomotives, bool CanConfigure, bool IsAdmin, bool Active, DateTimeOffset CreatedAtUtc);
public sealed record LoginUserDto(Guid UserId, string UserName, string? DisplayName, bool Active);
public sealed record UserRequest(string UserName, string? Password, string? DisplayName, bool CanControlLocomotives, bool CanConfigure, bool IsAdmin, bool Active);
public sealed record UserLoginRequest(string UserName, string Password);
public sealed record UserSessionDto(
    string Token,
    UserDto User);

public sealed record SponsoringDto(
    bool Licensed,
    string? LicenseType,
    string? CustomerName,
    string? ActivationCode,
    DateTimeOffset? ValidFromUtc,
    DateTimeOffset? ValidUntilUtc,
    DateTimeOffset? ImportedAtUtc);

public sealed record SponsoringLicenseRequest(string? LicenseToken);

public sealed record SponsoringLicenseResult(SponsoringDto Status);

public sealed record SponsoringAdminStatus(bool TokenConfigured, SponsoringDto Status);
public sealed record TrackPanelRequest(string Name, string? Description, int ZoomPercent = 100, decimal PanX = 0m, decimal PanY = 0m, int CanvasWidth = 754, int CanvasHeight = 354, string? PanelData = null, byte[]? ImageBytes = null);
public sealed record SetupRequest(string Name);
public sealed record ActivateSetupRequest(
    Guid? ActiveLibraryId,
    Guid? ActiveTrackPlanId,
    Guid? ActiveTrackPanelId);

public sealed record LibraryDto(Guid LibraryId, string Name, DateTimeOffset CreatedAtUtc, AccessoryDto? Accessory = null);
public sealed record TrackPlanDto(Guid LibraryId, Guid TrackPlanId, string Name, string? Description, DateTimeOffset CreatedAtUtc);
public sealed record TrackPanelDto(Guid LibraryId, Guid TrackPlanId, Guid TrackPanelId, string Name, string? Description, DateTimeOffset CreatedAtUtc, int ZoomPercent = 100, decimal PanX = 0m, decimal PanY = 0m, int CanvasWidth = 754, int CanvasHeight = 354, string? PanelData = null, byte[]? ImageBytes = null, bool HasImage = false);
public sealed record SetupDto(
    Guid SetupId,
    string Name,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    Guid? ActiveLibraryId,
    string? ActiveLibraryName,
    Guid? ActiveTrackPlanId,
    string? ActiveTrackPlanName,
    Guid? ActiveTrackPanelId,
    string? ActiveTrackPanelName);
public sealed record ActiveSetupResponse(SetupDto? ActiveSetup);

public sealed record SystemStatus(
    int LocomotiveCount,
    bool MasterPower,
    bool PowerSimulation,
    DateTimeOffset ServerTimeUtc);

public sealed record LocomotiveRequest(int Address, string Protocol, string Name, int SpeedSteps, bool Favorite, string? LocomotiveType, string? Details, string FunctionsJson);

public sealed record FavoriteRequest(bool Favorite);

public sealed record LocomotiveDto(
    Guid LibraryId,
    Guid Id,
    int Address,
    string Protocol,
    string Name,
    int SpeedSteps,
    bool Favorite,
    string? LocomotiveType,
    string? Details,
    string FunctionsJson,
    DateTimeOffset CreatedAtUtc)
{
    public string? ExternalReference { get; init; }
    public bool AddressConfirmed { get; init; }
    public bool Commissioned { get; init; } = true;
}

public sealed record LocomotivePageDto(
    IReadOnlyList<LocomotiveDto> Items,
    int Total,
    int Skip,
    int Limit);

public sealed record CatalogEntryDto(
    Guid Id,
    string? Manufacturer,
    int? Address,
    string? Article,
    string? LocomotiveClass,
    int? MaxSpeed,
    string? Protocol,
    string? Description);

public sealed record DecoderRequest(Guid Id, int Address, string? Name, int Order);

public sealed record DecoderDto(
    Guid LibraryId,
    Guid Id,
    Guid LocomotiveId,
    int Address,
    string? Name,
    int Order);

public sealed record FunctionRequest(Guid Id, int Address, string? Name);

public sealed record FunctionDto(
    Guid LibraryId,
    Guid Id,
    Guid DecoderId,
    int Address,
    string? Name,
    bool State,
    int GroupId = 0,
    bool Momentary = false,
    bool AlwaysOff = false,
    bool ActiveWhenDirection = false,
    byte DirectionMask = 0b11,
    bool ClearsOnDirectionChange = false,
    bool AutomaticTimer = false,
    int DelayTenthSeconds = 0,
    string IconKey = "generic");

public sealed record CollectionRequest(Guid Id, Guid? ParentId, string Name);

public sealed record CollectionDto(
    Guid LibraryId,
    Guid Id,
    Guid? ParentId,
    string Name);

public sealed record MembershipRequest(
    Guid LibraryId,
    Guid? CollectionId,
    Guid LocomotiveId);

public sealed record MediaDto(Guid LibraryId, Guid Id, string OwnerType, Guid OwnerId, string Kind, string MediaType, string FileName, DateTimeOffset CreatedAtUtc);
public sealed record MediaLimitsDto(int MaxImageBytes, int MaxDocumentBytes);

public sealed record LocomotiveDatabaseImageDto(Guid Id, Guid LocomotiveDatabaseId, string ImageKind, string FileName, string Url, string? ContentType, long SizeBytes, bool IsCover, int SortOrder, DateTimeOffset ImportedAtUtc);

public sealed record LocomotiveDatabaseSearchDto(
    Guid Id,
    string ExternalReference,
    string Manufacturer,
    int Address,
    bool AddressConfirmed,
    string Article,
    string LocomotiveClass,
    int MaxSpeed,
    string Protocol,
    string Description,
    string? StartYear,
    string? EndYear,
    bool IsBasedOnRealLocomotive,
    int SpeedSteps,
    string? LocomotiveType,
    int FunctionCount,
    string Category,
    bool IsCommissioned,
    string? Details,
    string FunctionsJson,
    IReadOnlyList<LocomotiveDatabaseImageDto> Images,
    DateTimeOffset LastImportedAtUtc,
    IReadOnlyList<string> Functions);

public sealed record LocomotiveDatabaseFacetDto(string Value, int Count);

public sealed record LocomotiveDatabaseImageRequest(string ImageKind, string FileName, string Url, string? ContentType, long SizeBytes, bool IsCover, int SortOrder);

public sealed record FunctionTemplateRequest(string Name, IReadOnlyList<int> Addresses);

public sealed record FunctionTemplateDto(Guid LibraryId, Guid Id, string Name, IReadOnlyList<int> Addresses, DateTimeOffset CreatedAtUtc);

public sealed record ApplyFunctionTemplateRequest(Guid TemplateId, bool ReplaceExisting);

public sealed record ControlSnapshot(
    IReadOnlyList<LocomotiveDto> Locomotives,
    bool MasterPower,
    bool PowerSimulation);

public sealed record LocomotiveRuntimeUpdate(
    int Address,
    int Throttle,
    int Direction,
    int SpeedSteps,
    IReadOnlyList<int> ActiveFunctions,
    IReadOnlyList<int> ActiveFx = null!)
{
    public IReadOnlyList<int> ActiveFx { get; init; } = ActiveFx ?? Array.Empty<int>();
}

public sealed record ControlCommandRequest(
    int? LocomotiveAddress,
    string Kind,
    bool MasterPower,
    int Throttle,
    int Direction,
    int? FunctionAddress,
    bool? FunctionState,
    string? StationKey = null,
    int? MaxDialingSteps = null,
    int? FunctionActivation = null);

public sealed record ControlCommandResult(
    bool Executed,
    string Message,
    string? SimulatorUrl,
    string? SimulatorLocomotiveCreationUrl,
    LocomotiveDto? SimulatorProvisionedLocomotive = null,
    LocomotiveRuntimeUpdate? Runtime = null,
    string? Mode = null,
    string? StationKey = null,
    int? DialingStep = null,
    int? MaxDialingSteps = null,
    int? DialingProgressPercent = null,
    int? SpeedProfile = null,
    bool? OutsideSpeedProfileRange = null,
    FunctionTemplateDto? SimulatorProvisionedFunctionTemplate = null,
    LocomotiveRuntimeUpdate? Target = null,
    LocomotiveRuntimeUpdate? TriggerTarget = null,
    IReadOnlyList<LocomotiveRuntimeUpdate>? Targets = null)
{
    public bool Handled { get; init; } = true;
}

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ContentRequest))]
[JsonSerializable(typeof(FeedbackDiagnosticsSnapshot))]
[JsonSerializable(typeof(MobileRegistrationDefaults))]
[JsonSerializable(typeof(BackupPreviewDto))]
[JsonSerializable(typeof(BackupRestoreRequest))]
[JsonSerializable(typeof(BackupRestoreResult))]
[JsonSerializable(typeof(BackupClientResult))]
[JsonSerializable(typeof(UserDto))]
[JsonSerializable(typeof(UserDto[]))]
[JsonSerializable(typeof(LoginUserDto[]))]
[JsonSerializable(typeof(UserRequest))]
[JsonSerializable(typeof(UserLoginRequest))]
[JsonSerializable(typeof(UserSessionDto))]
[JsonSerializable(typeof(SponsoringDto))]
[JsonSerializable(typeof(SponsoringLicenseRequest))]
[JsonSerializable(typeof(SponsoringLicenseResult))]
[JsonSerializable(typeof(SponsoringAdminStatus))]
[JsonSerializable(typeof(TrackPanelRequest))]
[JsonSerializable(typeof(SetupRequest))]
[JsonSerializable(typeof(ActivateSetupRequest))]
[JsonSerializable(typeof(LibraryDto))]
[JsonSerializable(typeof(LibraryDto[]))]
[JsonSerializable(typeof(TrackPlanDto))]
[JsonSerializable(typeof(TrackPlanDto[]))]
[JsonSerializable(typeof(TrackPanelDto[]))]
[JsonSerializable(typeof(SetupDto))]
[JsonSerializable(typeof(SetupDto[]))]
[JsonSerializable(typeof(ActiveSetupResponse))]
[JsonSerializable(typeof(SystemStatus))]
[JsonSerializable(typeof(System.Text.Json.JsonDocument))]
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(LocomotiveRequest))]
[JsonSerializable(typeof(FavoriteRequest))]
[JsonSerializable(typeof(LocomotiveDto))]
[JsonSerializable(typeof(LocomotivePageDto))]
[JsonSerializable(typeof(CatalogEntryDto[]))]
[JsonSerializable(typeof(DecoderRequest))]
[JsonSerializable(typeof(DecoderDto))]
[JsonSerializable(typeof(FunctionRequest))]
[JsonSerializable(typeof(FunctionDto))]
[JsonSerializable(typeof(FunctionDto[]))]
[JsonSerializable(typeof(CollectionRequest))]
[JsonSerializable(typeof(CollectionDto))]
[JsonSerializable(typeof(CollectionDto[]))]
[JsonSerializable(typeof(MembershipRequest))]
[JsonSerializable(typeof(Guid[]))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(MediaDto))]
[JsonSerializable(typeof(MediaDto[]))]
[JsonSerializable(typeof(MediaLimitsDto))]
[JsonSerializable(typeof(LocomotiveDatabaseImageDto))]
[JsonSerializable(typeof(LocomotiveDatabaseImageDto[]))]
[JsonSerializable(typeof(LocomotiveDatabaseSearchDto))]
[JsonSerializable(typeof(LocomotiveDatabaseFacetDto))]
[JsonSerializable(typeof(LocomotiveDatabaseFacetDto[]))]
[JsonSerializable(typeof(LocomotiveDatabaseImageRequest))]
[JsonSerializable(typeof(FunctionTemplateRequest))]
[JsonSerializable(typeof(FunctionTemplateDto))]
[JsonSerializable(typeof(FunctionTemplateDto[]))]
[JsonSerializable(typeof(ApplyFunctionTemplateRequest))]
[JsonSerializable(typeof(ControlSnapshot))]
[JsonSerializable(typeof(LocomotiveRuntimeUpdate))]
[JsonSerializable(typeof(ControlCommandRequest))]
[JsonSerializable(typeof(ControlCommandResult))]
[JsonSerializable(typeof(ThrottleWorkspaceData))]
[JsonSerializable(typeof(SimulatorExternalState))]
[JsonSerializable(typeof(MonitorSnapshot))]
[JsonSerializable(typeof(MonitorExport))]
[JsonSerializable(typeof(ClientStatusSnapshot))]
[JsonSerializable(typeof(ComponentDiagnosticsSnapshot))]
[JsonSerializable(typeof(AccessoryRequest))]
[JsonSerializable(typeof(AccessoryDto))]
[JsonSerializable(typeof(AccessoryDto[]))]
[JsonSerializable(typeof(AccessoryCatalogDto[]))]
[JsonSerializable(typeof(AccessoryRouteRequest))]
[JsonSerializable(typeof(AccessoryRouteDto))]
[JsonSerializable(typeof(AccessoryRouteDto[]))]
[JsonSerializable(typeof(AccessoryControlSnapshot))]
[JsonSerializable(typeof(AccessoryRuntimeUpdate))]
[JsonSerializable(typeof(AccessoryCommandRequest))]
[JsonSerializable(typeof(AccessoryRouteExecutionRequest))]
[JsonSerializable(typeof(AccessoryRouteExecution))]
[JsonSerializable(typeof(AccessoryRouteExecution[]))]
[JsonSerializable(typeof(SimulatorAccessoryState))]
[JsonSerializable(typeof(SimulatorAccessoryFailure))]
[JsonSerializable(typeof(TrackPanelDrawingDto))]
[JsonSerializable(typeof(SaveTrackPanelRequest))]
[JsonSerializable(typeof(TrackElementRequest[]))]
[JsonSerializable(typeof(DigitalSystemRequest))]
[JsonSerializable(typeof(TurnoutCommandIntervalRequest))]
[JsonSerializable(typeof(DigitalSystemEnabledRequest))]
[JsonSerializable(typeof(DigitalSystemDto))]
[JsonSerializable(typeof(DigitalSystemDto[]))]
[JsonSerializable(typeof(SetupDigitalSystemRequest[]))]
[JsonSerializable(typeof(SetupDigitalSystemDto[]))]
[JsonSerializable(typeof(LocomotiveDigitalBindingRequest))]
[JsonSerializable(typeof(LocomotiveDigitalBindingDto))]
[JsonSerializable(typeof(AccessoryDigitalBindingRequest))]
[JsonSerializable(typeof(AccessoryDigitalBindingDto))]
[JsonSerializable(typeof(DigitalSystemRuntimeState))]
[JsonSerializable(typeof(DigitalSystemCommandRequest))]
[JsonSerializable(typeof(FeedbackControlSnapshot))]
[JsonSerializable(typeof(DigitalSystemConnectionTestDto))]
[JsonSerializable(typeof(RollingStockImportPreviewRequest))]
[JsonSerializable(typeof(RollingStockImportPreviewDto))]
[JsonSerializable(typeof(RollingStockImportApplyRequest))]
[JsonSerializable(typeof(RollingStockImportResultDto))]
[JsonSerializable(typeof(RollingStockTransferDefinitionRequest))]
[JsonSerializable(typeof(RollingStockTransferDefinitionDto))]
[JsonSerializable(typeof(RollingStockTransferDefinitionDto[]))]
[JsonSerializable(typeof(RollingStockTransferFieldDto[]))]
[JsonSerializable(typeof(RollingStockFileInspectionDto))]
[JsonSerializable(typeof(RollingStockFilePreviewRequest))]
[JsonSerializable(typeof(RollingStockFilePreviewDto))]
[JsonSerializable(typeof(RollingStockFileApplyRequest))]
[System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
public sealed partial class ContentJsonContext : JsonSerializerContext
{
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RollingStockImportSourceDtoPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).ExternalReference,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExternalReference",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("ExternalReference", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).Name,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).Address,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Address",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("Address", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int?), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });

        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).Protocol,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Protocol",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("Protocol", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).SpeedSteps,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SpeedSteps",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("SpeedSteps", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(int?), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });

        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).Favorite,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Favorite",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("Favorite", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });

        properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).LocomotiveType,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LocomotiveType",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("LocomotiveType", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockImportFunctionDto>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).Functions,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Functions",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("Functions", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockImportFunctionDto>), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });
        properties[7].IsGetNullable = false;
        properties[7].IsSetNullable = false;

        properties[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<System.Collections.Generic.IReadOnlyDictionary<string, string>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::PelroVik.Contracts.RollingStockImportSourceDto),
            Converter = null,
            Getter = static obj => ((global::PelroVik.Contracts.RollingStockImportSourceDto)obj).Details,
            Setter = static (obj, _) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Details",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::PelroVik.Contracts.RollingStockImportSourceDto).GetProperty("Details", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(System.Collections.Generic.IReadOnlyDictionary<string, string>), types: global::System.Array.Empty<System.Type>(), modifiers: null)!,
        });

        return properties;
    }

    private void RollingStockImportSourceDtoSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::PelroVik.Contracts.RollingStockImportSourceDto? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_externalReference, value.ExternalReference);
        writer.WriteString(PropName_name, value.Name);
        writer.WritePropertyName(PropName_address);
        System.Text.Json.JsonSerializer.Serialize(writer, value.Address, NullableInt32);
        writer.WriteString(PropName_protocol, value.Protocol);
        writer.WritePropertyName(PropName_speedSteps);
        System.Text.Json.JsonSerializer.Serialize(writer, value.SpeedSteps, NullableInt32);
        writer.WriteBoolean(PropName_favorite, value.Favorite);
        writer.WriteString(PropName_locomotiveType, value.LocomotiveType);
        writer.WritePropertyName(PropName_functions);
        this.IReadOnlyListRollingStockImportFunctionDtoSerializeHandler(writer, value.Functions);
        writer.WritePropertyName(PropName_details);
        this.IReadOnlyDictionaryStringStringSerializeHandler(writer, value.Details);
        writer.WriteEndObject();
    }

    private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RollingStockImportSourceDtoCtorParamInit() =>
    [
        new()
        {
            Name = "ExternalReference",
            ParameterType = typeof(string),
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
            Name = "Address",
            ParameterType = typeof(int?),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Protocol",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "SpeedSteps",
            ParameterType = typeof(int?),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Favorite",
            ParameterType = typeof(bool),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "LocomotiveType",
            ParameterType = typeof(string),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Functions",
            ParameterType = typeof(System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockImportFunctionDto>),
            Position = 7,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Details",
            ParameterType = typeof(System.Collections.Generic.IReadOnlyDictionary<string, string>),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    ];

}
