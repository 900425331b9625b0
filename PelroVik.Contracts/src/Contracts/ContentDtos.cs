/*
 * Declares the data contracts the program passes between its parts: a static class of registry and
 * profile constants, and records for users, sponsoring, track panels and setups, locomotives,
 * accessories and routes, digital systems, diagnostics, and rolling stock import and file
 * transfer. None of the types holds logic or shared state. The records get value equality,
 * with-expressions and, where they are positional, deconstruction from the language. Many types
 * come in pairs, a Request a caller fills in and a Dto that adds members such as Id or runtime
 * state. Because several pairs list their parameters in different orders, positional construction
 * must follow each record's own order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelroVik.Contracts;

/// <summary>
/// The members are const, so their values are compiled into every assembly that reads them;
/// changing one takes effect in another assembly only after that assembly is rebuilt.
/// </summary>
public static class MobileRegistrationDefaults
{
    /// <summary>
    /// The verbatim string keeps each backslash single. The path points into Wow6432Node, the
    /// registry view Windows gives 32-bit software on 64-bit systems.
    /// </summary>
    public const string SoftwarePath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\DORDERIX-ELECTRONIC\pelroVik";

    public const string DatabaseFileValue = "DBPath";

    public const string ServerConfigPathValue = "ServerConfigPath";

    public const string ProfileMode = "local-first";

    public const string CentralScope = "central";

    public const string LocalScope = "local";
}

/// <summary>
/// Search and CollectionIds may be null. The record sets no bounds on Page or PageSize.
/// </summary>
public record ContentRequest(
    int Page,
    int PageSize,
    string? Search,
    IReadOnlyList<Guid>? CollectionIds);

/// <summary>
/// The six counts sit beside HasErrors and nullable FileName and Message, so a preview can carry an
/// error message and counts at the same time.
/// </summary>
public record BackupPreviewDto(
    bool HasErrors,
    string? FileName,
    string? Message,
    int CollectionCount,
    int LocomotiveCount,
    int SetupCount,
    int LibraryCount,
    int AccessoryCount,
    int AccessoryRouteCount);

public record BackupRestoreRequest(string FileName, string ContentBase64);

/// <summary>
/// Wraps the preview so a restore result reports what was read even when Restored is false.
/// </summary>
public record BackupRestoreResult(
    BackupPreviewDto Preview,
    bool Restored,
    int InstallationPreferenceCount);

public record BackupClientResult(
    bool Succeeded,
    int TargetVersion,
    string Message,
    string[] Changes);
/// <summary>
/// Nineteen positional parameters make up the constructor. The four language properties below are
/// init-only and outside it: set them with an object initializer. Deconstruct leaves them out, but
/// equality and with-expressions include them.
/// </summary>
public record UserDto(
    bool IsActive,
    bool IsSponsored,
    bool PickVisible,
    bool PickSortable,
    bool LocoSearchable,
    bool SetupVisible,
    bool LibaryVisible,
    bool MonitorVisible,
    Guid ReadCollectionId,
    Guid WriteCollectionId,
    Guid UseResourcesCollectionId,
    Guid CurrentSetupCollectionId,
    string Owner,
    string ConnectionString,
    bool IsAdmin,
    bool DisableOtherUsers,
    string Language,
    DateTime AdminAccessUntilUtc,
    string? AdditionalData)
{
    public string? InstallationLanguage { get; init; }

    public string? InstallationLanguages { get; init; }

    public string? ServerLanguage { get; init; }

    public string? ServerLanguages { get; init; }
}
/// <summary>
/// Holds a subset of UserDto's fields. Owner, ConnectionString, the visibility flags and the
/// current setup collection have no counterpart here.
/// </summary>
public record UserRequest(bool IsActive, Guid ReadCollectionId, Guid WriteCollectionId, Guid UseResourcesCollectionId, bool IsAdmin, bool DisableOtherUsers, string Language);
public record UserLoginRequest(string Username, string Password);
public record UserSessionDto(bool Authenticated, UserDto? User);

/// <summary>
/// Every field except SponsorLevel and IsSponsor is nullable, so a partial status can be sent.
/// </summary>
public record SponsoringDto(
    string SponsorLevel,
    bool IsSponsor,
    DateTime? SponsorVerifiedUntilUtc,
    DateTime? LastSponsoringAtUtc,
    bool? WasClampedToMaximum,
    string? WarningText,
    DateTime? AdminAccessUntilUtc);
public record SponsoringLicenseRequest(string LicenseKey);
public record SponsoringLicenseResult(string Message, SponsoringDto Sponsoring);
public record SponsoringAdminStatus(string Message, DateTime AdminAccessUntilUtc);

/// <summary>
/// Parameter order is Id, Name, AdditionalData, YAxisPointsDown, while TrackPanelRequest puts
/// YAxisPointsDown before AdditionalData. Named arguments avoid swapping them when copying between
/// the two.
/// </summary>
public record TrackPanelDto(Guid Id, string Name, string? AdditionalData = null, bool YAxisPointsDown = false);
public record TrackPanelRequest(string Name, bool YAxisPointsDown, string? AdditionalData = null);

/// <summary>
/// The three collection ids are init-only and stay null unless set in an initializer. The same trio
/// appears on SetupDto.
/// </summary>
public record SetupRequest(Guid TrackPanelId, bool DefaultByPanel, bool YAxisPointsDown = false)
{
    public Guid? LibraryCollectionId { get; init; }
    public Guid? LocomotiveCollectionId { get; init; }
    public Guid? AccessoryCollectionId { get; init; }
}
public record ActivateSetupRequest(Guid SetupId);
/// <summary>
/// LibraryDto puts Imported before AdditionalData, and TrackPlanDto below reverses the two. Both
/// are bool/string pairs, so a swap fails to compile and is not silent.
/// </summary>
public record LibraryDto(Guid Id, string Name, bool Imported, string? AdditionalData);
public record TrackPlanDto(Guid Id, string Name, string? AdditionalData, bool Imported);
public record TrackPanelDrawingDto(TrackPanelDto Panel, IReadOnlyList<TrackElementDto> Elements);

/// <summary>
/// PanelId is nullable and is separate from the panel fields inside Panel.
/// </summary>
public record SaveTrackPanelRequest(TrackPanelRequest Panel, IReadOnlyList<TrackElementRequest> Elements, Guid? PanelId);
/// <summary>
/// The TrackPanel member is typed TrackPlanDto, not TrackPanelDto.
/// </summary>
public record SetupDto(Guid Id, TrackPlanDto TrackPanel, SetupOrigin Origin, bool IsActive, bool IsDefaultByPanel, bool YAxisPointsDown = false)
{
    public Guid? LibraryCollectionId { get; init; }
    public Guid? LocomotiveCollectionId { get; init; }
    public Guid? AccessoryCollectionId { get; init; }
}
public record ActiveSetupResponse(SetupDto Setup);

/// <summary>
/// CurrentUser and ActiveSetup are nullable. A status can report Authenticated without a user
/// object, because nothing in the record links the two.
/// </summary>
public record SystemStatus(
    string Name,
    string Version,
    bool DatabaseConnected,
    bool UserManagement,
    bool UserSwitchingAvailable,
    bool HasConfiguration,
    bool RequiresPassword,
    bool Authenticated,
    UserDto? CurrentUser,
    SetupDto? ActiveSetup,
    string? ConnectionName,
    int MinimumTrackPanelCards);
/// <summary>
/// Only the first six parameters are required. For example, new LocomotiveRequest("t", 3, "a", 1,
/// "s", "n") leaves Road through AdditionalData null. The init properties that follow also stay
/// null unless an initializer sets them.
/// </summary>
public record LocomotiveRequest(string TemplateId, int Adresse, string Seite, int Version, string Serial, string Name, string? Road = null, string? Railroad = null, string? Series = null, string? Class = null, string? Comment = null, Guid? MediaId = null, string? AdditionalData = null)
{
    public string? LongAddress { get; init; }
    public string? Orientation { get; init; }
    public string? Category { get; init; }
    public string? Length { get; init; }
    public string? Manufacturer { get; init; }
    public string? Technology { get; init; }
    public string? Scale { get; init; }
    public int? MaximumSpeedKph { get; init; }
    public string? SimulationLightsJson { get; init; }
    public string? SimulationSoundsJson { get; init; }
    public string? SimulationBehaviorJson { get; init; }

    /// <summary>
    /// Optional, and outside the constructor. Like the other RequestId members in this file, it
    /// still counts in record equality.
    /// </summary>
    public Guid? RequestId { get; init; }
}
public record FavoriteRequest(bool IsFavorite);

/// <summary>
/// Record equality compares the int[] members by reference. Two DecoderDto values with equal array
/// contents but different array instances are not equal.
/// </summary>
public record DecoderDto(LocomotiveProtocol Protocol, LocomotiveSpeedSteps SpeedSteps, int[] AddressPositions, int[] SpeedPositions, int[] DirectionPositions, int[] ShuntPositions, string AxisConfigJson, Guid OwnerUserId);
/// <summary>
/// Matches DecoderDto except for OwnerUserId, which only the Dto carries.
/// </summary>
public record DecoderRequest(LocomotiveProtocol Protocol, LocomotiveSpeedSteps SpeedSteps, int[] AddressPositions, int[] SpeedPositions, int[] DirectionPositions, int[] ShuntPositions, string AxisConfigJson);

/// <summary>
/// A nominal record: every member is an init property, and an unset one keeps its default
/// (Guid.Empty, 0, null, false).
/// </summary>
public record FunctionDto
{
    public Guid Id { get; init; }
    public int FunctionNumber { get; init; }
    public string? Name { get; init; }
    public string? ImagePath { get; init; }
    public bool PersistBetweenAddressChanges { get; init; }
}
public record FunctionRequest
{
    public int FunctionNumber { get; init; }
    public string? Name { get; init; }
    public string? ImagePath { get; init; }
    public bool PersistBetweenAddressChanges { get; init; }
}
public record CollectionRequest(string Name);
public record CollectionDto(Guid Id, string Name, bool IsSystem);
public record MembershipRequest(string ContentKind, Guid ContentId, Guid CollectionId);

/// <summary>
/// The string members initialized to null! are null until an initializer assigns them. The null!
/// only silences the nullable warning and supplies no value.
/// </summary>
public record LocomotiveDto
{
    public Guid Id { get; init; }
    public bool IsStandalone { get; init; }
    public string TemplateId { get; init; } = null!;
    public string TemplateVersion { get; init; } = null!;
    public int Adresse { get; init; }
    public string Seite { get; init; } = null!;
    public int Version { get; init; }
    public string Serial { get; init; } = null!;
    public string Name { get; init; } = null!;
    public string? Road { get; init; }
    public string? Railroad { get; init; }
    public string? Series { get; init; }
    public string? Class { get; init; }
    public string? Comment { get; init; }
    public Guid? MediaId { get; init; }
    public string? AdditionalData { get; init; }

    public string? ManufacturerId { get; init; }
    public string? DeviceId { get; init; }
    public string? SourcePath { get; init; }
    public LocomotiveProtocol? Protocol { get; init; }

    public string? SettlingDescriptionId { get; init; }

    public string? SettlingDescriptionPath { get; init; }

    public string? SettlingDescriptionHash { get; init; }

    /// <summary>
    /// Starts from LocomotiveSettlingConfig.Default when no initializer sets Settling.
    /// </summary>
    public LocomotiveSettlingConfig Settling { get; init; } = LocomotiveSettlingConfig.Default;

    public DateTime? LastSelectedAtUtc { get; init; }
    public bool IsFavorite { get; init; }
    public string? LongAddress { get; init; }
    public string? Orientation { get; init; }
    public string? Category { get; init; }
    public string? Length { get; init; }
    public string? Manufacturer { get; init; }
    public string? Technology { get; init; }
    public string? Scale { get; init; }
    public int? MaximumSpeedKph { get; init; }
    public string? SimulationLightsJson { get; init; }
    public string? SimulationSoundsJson { get; init; }
    public string? SimulationBehaviorJson { get; init; }
    /// <summary>
    /// Defaults to an empty list through the collection expression, so an unset Tags is never null.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string? OwnedComment { get; init; }
    public string? OwnedTags { get; init; }
    /// <summary>
    /// Same null! rule: Runtime is null unless set explicitly.
    /// </summary>
    public LocomotiveRuntimeState Runtime { get; init; } = null!;
    public LocomotiveDigitalBindingDto? DigitalBinding { get; init; }
}

/// <summary>
/// Page, PageSize and TotalCount are carried next to Items. The record does not tie TotalCount to
/// Items.Count.
/// </summary>
public record LocomotivePageDto(IReadOnlyList<LocomotiveDto> Items, int Page, int PageSize, int TotalCount);

/// <summary>
/// AllowedContentTypes defaults to an empty array rather than null.
/// </summary>
public record MediaLimitsDto
{
    public long ImageBytes { get; init; }
    public long PackageBytes { get; init; }
    public long Width { get; init; }
    public long Height { get; init; }
    public string[] AllowedContentTypes { get; init; } = [];
}

/// <summary>
/// Only the last three parameters are optional and default to null. The list members are compared
/// by reference in equality.
/// </summary>
public record LocomotiveDatabaseImageDto(
    string Id,
    string ProviderId,
    string CatalogNumber,
    string Name,
    string ImageUri,
    IReadOnlyList<string> Classes,
    IReadOnlyList<string> Types,
    IReadOnlyList<string> Series,
    IReadOnlyList<string> Platforms,
    IReadOnlyList<string> Gauges,
    IReadOnlyList<int> Addresses,
    string SortKey,
    string DataFormat,
    string? Manufacturer = null,
    string? DeviceVersion = null,
    string? Protocol = null);

/// <summary>
/// The array and list members default to empty and Message to null, so a result built from Images
/// and TotalCount alone still has non-null collections.
/// </summary>
public record LocomotiveDatabaseSearchDto(IReadOnlyList<LocomotiveDatabaseImageDto> Images, int TotalCount)
{
    public int SearchedPackageCount { get; init; }
    public long SearchedSize { get; init; }
    public int LocomotiveImageCount { get; init; }
    public int ProblemCount { get; init; }
    public string[] ProviderIds { get; init; } = [];
    public string[] SelectedProviderIds { get; init; } = [];
    public IReadOnlyList<LocomotiveDatabaseFacetDto> Facets { get; init; } = [];
    public string? Message { get; init; }
}
public record LocomotiveDatabaseFacetDto(string Type, IReadOnlyList<string> Values);
public record LocomotiveDatabaseImageRequest(byte[] Content);

public record FunctionTemplateRequest(string Name);
/// <summary>
/// Functions is outside the constructor and defaults to empty.
/// </summary>
public record FunctionTemplateDto(Guid Id, string Name)
{
    public IReadOnlyList<FunctionDto> Functions { get; init; } = [];
}
public record ApplyFunctionTemplateRequest(Guid TemplateId);

/// <summary>
/// DigitalBinding defaults to null, so the three-argument form builds a locomotive with no binding.
/// </summary>
public record ControlLocomotive(LocomotiveDto Data, IReadOnlyList<FunctionDto> Functions, LocomotiveRuntimeState Runtime, LocomotiveDigitalBindingDto? DigitalBinding = null);
/// <summary>
/// Only DataVersion is required. SetupId, Locomotives and Timestamp default to null.
/// </summary>
public record ControlSnapshot(int DataVersion, Guid? SetupId = null, IReadOnlyList<ControlLocomotive>? Locomotives = null, int? Timestamp = null);

/// <summary>
/// Twenty-three positional values, mostly int. Adjacent values of the same type swap silently, so
/// named arguments are the reliable way to build it.
/// </summary>
public record ThrottleWorkspaceData(
    int CurrentVersion,
    int VoltageVersion,
    int Timestamp,
    int[] ConnectedAddresses,
    int[] SelectedAddresses,
    int ReferenceAddress,
    ControlDirection Direction,
    int SpeedPercent,
    int VoltagePercent,
    int VoltageCorrection,
    int VoltageOffset,
    bool VoltageCorrectionEnabled,
    int ManualSpeedIncrement,
    int TargetSpeed,
    int ManualSpeed,
    int RawSpeed,
    int ActualSpeed,
    string? WorkingState,
    int WorkingStepSize,
    int FluentTargetSpeed,
    int FluentStartSpeed,
    int FluentDuration,
    int FluentElapsed);

public record SimulatorExternalState(
    bool LanternLeft,
    bool LanternRight,
    bool ManualSplitCoupler,
    bool AutomaticSplitCoupler);

/// <summary>
/// Events is a long array. Equality compares it by reference, not by content.
/// </summary>
public record MonitorSnapshot(long[] Events, long Timestamp);

public record MonitorExport(string Application, string Version, DateTimeOffset ExportedAt, MonitorSnapshot Snapshot, string Diagnostics, string Local);

/// <summary>
/// Component, Status and ObservedAt are required and every metric defaults to null, so a snapshot
/// can report just a state.
/// </summary>
public record ClientStatusSnapshot(
    string Component,
    string Status,
    DateTimeOffset ObservedAt,
    string? Version = null,
    string? Error = null,
    long? ErrorCount = null,
    string? Operation = null,
    long? MemoryBytes = null,
    string? CpuSeconds = null,
    long? UptimeSeconds = null,
    long? ClientProcessCount = null,
    long? MemoryLimitBytes = null,
    long? MemoryHighWatermarkBytes = null,
    long? DiagnosticMarkerLine = null);

/// <summary>
/// ObservedAt is a string here, while ClientStatusSnapshot uses DateTimeOffset. The counters
/// default to 0 and the text fields to null.
/// </summary>
public record ComponentDiagnosticsSnapshot(
    string Component,
    string ObservedAt,
    int SocketOpenCount = 0,
    int SocketCloseCount = 0,
    int ControlCommandCount = 0,
    int FallbackPollCount = 0,
    string? LastSocketClose = null,
    string? LastSnapshot = null,
    string? LastControlEvent = null,
    string[]? RuntimeErrorComponents = null,
    int BusyRuntimeErrors = 0,
    int BackgroundRuntimeErrors = 0,
    int NotificationCount = 0,
    int ProblemPromptCount = 0,
    int NetworkFailureCount = 0,
    int TrackPageFrame = 0,
    int TrackPageChange = 0,
    string? NotificationThrottle = null,
    string? LastBackgroundRuntimeError = null,
    string? ReportReason = null,
    string? DiagnosticMarkerLine = null);

/// <summary>
/// The defaults give, for example, new AccessoryRequest("t", 5, "n") MatrixRow 0, MatrixColumn 0,
/// MatrixRows 1, MatrixColumns 1 and DigitalFormat 2. MediaId and RequestId are init-only extras.
/// </summary>
public record AccessoryRequest(string TemplateId, int Address, string Name, string? ImagePath = null, string? AdditionalData = null, string? FunctionType = null, int MatrixRow = 0, int MatrixColumn = 0, int MatrixRows = 1, int MatrixColumns = 1, string? DefaultSelection = null, int DigitalFormat = 2, string? Channel = null, string? SwitchingTime = null, string? Description = null, string? BoardPosition = null)
{
    public Guid? MediaId { get; init; }
    public Guid? RequestId { get; init; }
}

/// <summary>
/// Same field order as AccessoryRequest, with Id first and IsStandalone inserted after
/// AdditionalData, and no defaults. Runtime uses the null! pattern.
/// </summary>
public record AccessoryDto(Guid Id, string TemplateId, int Address, string Name, string? ImagePath, string? AdditionalData, bool IsStandalone, string? FunctionType, int MatrixRow, int MatrixColumn, int MatrixRows, int MatrixColumns, string? DefaultSelection, int DigitalFormat, string? Channel, string? SwitchingTime, string? Description, string? BoardPosition)
{
    public Guid? MediaId { get; init; }
    public AccessoryRuntimeState Runtime { get; init; } = null!;
    public AccessoryDigitalBindingDto? DigitalBinding { get; init; }
}

public record CatalogEntryDto(int AddressFrom, int AddressTo, string ImagePath, string? Name, string? AdditionalData);

/// <summary>
/// Ten positional values, eight of them int port numbers in close/throw pairs. Keeping the pairs in
/// order matters because they swap without a compile error.
/// </summary>
public record AccessoryRouteStepRequest(int DelayMilliseconds, bool StopPath, int ClosePort1, int ThrowPort1, int ClosePort2, int ThrowPort2, int ClosePort3, int ThrowPort3, int ClosePort4, int ThrowPort4);

public record AccessoryRouteRequest(string Name, string? AdditionalData, IReadOnlyList<AccessoryRouteStepRequest> Steps)
{
    public Guid? RequestId { get; init; }
}
/// <summary>
/// Steps reuses the request step type. State is null until set, and SelectedStep and Timestamp
/// default to 0.
/// </summary>
public record AccessoryRouteDto(Guid Id, string Name, string? AdditionalData, IReadOnlyList<AccessoryRouteStepRequest> Steps)
{
    public string State { get; init; } = null!;
    public int SelectedStep { get; init; }
    public int Timestamp { get; init; }
}

public record AccessoryControlSnapshot(Guid Id, int DataVersion, Guid? SetupId, int Timestamp, AccessoryDto Data);

public record AccessoryRuntimeUpdate(AccessoryControlSnapshot Snapshot);

public record AccessoryCommandRequest(bool SwitchActive);

/// <summary>
/// SetCvs holds named tuples of CV number, mask and optional activate and deactivate bytes. The
/// tuple names exist only at compile time.
/// </summary>
public record AccessoryDigitalBindingRequest(
    AccessoryDigitalExecution Execution,
    AccessoryDigitalSettingKind SettingKind,
    IReadOnlyList<(int Cv, byte Mask, byte? Activate, byte? Deactivate)>? SetCvs,
    IReadOnlyList<byte>? ResetCvs,
    PortAction? BeforePortAction,
    PortAction? AfterPortAction,
    PortAction? BeforeRouteAction,
    PortAction? AfterRouteAction,
    PortAction? BeforeLocomotiveRouteAction,
    PortAction? AfterLocomotiveRouteAction);

public record AccessoryRouteExecutionRequest(Guid RouteId, string Name, string State, int Timestamp)
{
    public Guid? RequestId { get; init; }
};
public record AccessoryRouteExecution(Guid Id, Guid RouteId, string Name, string State, int Timestamp, DateTime UpdatedAtUtc);

public record SimulatorAccessoryState(string State, Guid? RouteId, string? RouteName, int ConfirmedPorts, PortAction Port1, PortAction Port2, PortAction Port3, PortAction Port4);
public record SimulatorAccessoryFailure(string State, Guid? FirstFailingPortRouteId, string? FirstFailingPortRouteName, int ConfirmedPorts, PortAction FirstFailingPort, string BlockedRouteName, int BlockedRouteStepOrdinal, PortAction BlockedPort, string FailureMessage);

/// <summary>
/// Carries fewer settings than DigitalSystemRequest: the format, timing and flag fields there have
/// no counterpart here. IsBuiltIn and AdditionalData exist only here.
/// </summary>
public record DigitalSystemDto(Guid Id, string Name, DigitalDataFormat DataFormat, string IpAddress, int Port, string Protocol, DigitalSystemTransferMode TransferMode, int TcpRemotePort, string AudioPlayer, string Translator, int LocomotiveServerId, bool CentralCommandsEnabled, bool IsBuiltIn = false, string? AdditionalData = null);

/// <summary>
/// The Dto groups ids by side (system, locomotive binding, accessory binding for A, then for B),
/// while TrackSectionRequest groups them by kind (A then B). All six are Guid?, so mixing the
/// orders compiles and swaps values silently.
/// </summary>
public record TrackSectionDto(Guid Id, string Name, int DataVersion, Guid? DigitalSystemAId, Guid? LocomotiveBindingAId, Guid? AccessoryBindingAId, Guid? DigitalSystemBId, Guid? LocomotiveBindingBId, Guid? AccessoryBindingBId, TrackSectionStateSource State, string ClientMessage);
public record TrackSectionRequest(string Name, Guid? DigitalSystemAId, Guid? DigitalSystemBId, Guid? LocomotiveBindingAId, Guid? LocomotiveBindingBId, Guid? AccessoryBindingAId, Guid? AccessoryBindingBId, TrackSectionStateSource State, string ClientMessage);

/// <summary>
/// Twenty-five positional parameters with no defaults, several adjacent bool and int runs. Named
/// arguments keep them from shifting.
/// </summary>
public record DigitalSystemRequest(string Name, DigitalDataFormat DataFormat, string IpAddress, int Port, string Protocol, DigitalSystemTransferMode TransferMode, int TcpRemotePort, string AudioPlayer, string Translator, int LocomotiveServerId, DigitalNumberFormat AddressFormat, DigitalNumberFormat SpeedFormat, DigitalSpeedSteps SpeedSteps, DigitalCommandPreset CommandPreset, int TurnoutCommandIntervalMilliseconds, int TurnoutActiveDurationMilliseconds, bool StatusInformationRequested, bool CentralCommandsEnabled, bool StateResetEnabled, bool UpdateLocomotivesAfterCommand, bool UpdateAccessoriesAfterCommand, bool CanChangeCommandStation, int X10HouseLetter, int X10CommandSpace, bool X10ExtendedTurnout);
public record TurnoutCommandIntervalRequest(int Milliseconds);
public record DigitalSystemEnabledRequest(bool CentralCommandsEnabled);

/// <summary>
/// Connections is a list of IGrouping values keyed by DigitalDataFormat, each group holding
/// strings.
/// </summary>
public record DigitalSystemConnectionTestDto(IReadOnlyList<IGrouping<DigitalDataFormat, string>> Connections);

public record LocomotiveDigitalBindingRequest(bool UseAddress, bool PreferDigitalSpeedSteps, Guid? DigitalSystemId, LocomotiveDigitalExecution Execution, int DigitalDriveStageCount, IReadOnlyList<SetupDigitalSystemRequest>? SegmentPlan);
/// <summary>
/// The positional parameters share names and types with the base record, so they feed the base
/// constructor. Equality also checks the runtime type, so this Dto never equals a plain request
/// with the same values. DigitalSystem is nullable.
/// </summary>
public record LocomotiveDigitalBindingDto(bool UseAddress, bool PreferDigitalSpeedSteps, Guid? DigitalSystemId, LocomotiveDigitalExecution Execution, int DigitalDriveStageCount, IReadOnlyList<SetupDigitalSystemRequest>? SegmentPlan) : LocomotiveDigitalBindingRequest(UseAddress, PreferDigitalSpeedSteps, DigitalSystemId, Execution, DigitalDriveStageCount, SegmentPlan) { public DigitalSystemDto? DigitalSystem { get; init; } }
/// <summary>
/// Built the same way as the locomotive binding Dto, but DigitalSystem is declared non-null with
/// null!, so it is null until an initializer sets it.
/// </summary>
public record AccessoryDigitalBindingDto(AccessoryDigitalExecution Execution, AccessoryDigitalSettingKind SettingKind, IReadOnlyList<(int Cv, byte Mask, byte? Activate, byte? Deactivate)>? SetCvs, IReadOnlyList<byte>? ResetCvs, PortAction? BeforePortAction, PortAction? AfterPortAction, PortAction? BeforeRouteAction, PortAction? AfterRouteAction, PortAction? BeforeLocomotiveRouteAction, PortAction? AfterLocomotiveRouteAction) : AccessoryDigitalBindingRequest(Execution, SettingKind, SetCvs, ResetCvs, BeforePortAction, AfterPortAction, BeforeRouteAction, AfterRouteAction, BeforeLocomotiveRouteAction, AfterLocomotiveRouteAction) { public Guid Id { get; init; } public DigitalSystemDto DigitalSystem { get; init; } = null!; }

/// <summary>
/// DigitalSystemId and the embedded DigitalSystem are both nullable and independent, so a state can
/// carry an id without the object.
/// </summary>
public record DigitalSystemRuntimeState(Guid Id, Guid? DigitalSystemId, ExecutionTarget ExecutionTarget, Guid? ClientLocomotiveId, int DataVersion, int Value, int SimulatedValue, DigitalSystemDto? DigitalSystem);

public record DigitalSystemCommandRequest(bool TurnoutActive, int? CvNumber, byte? CvValue, bool? CvFunctionActive, int? RegisterNumber, byte? RegisterValue, bool? BindResetFunctionActive, bool ConfirmCentralCommands);
public record FeedbackControlSnapshot(int DataVersion, IReadOnlyList<DigitalSystemRuntimeState> DigitalSystems);

public record RollingStockImportPreviewRequest(string SourcePath, string? PreferredFormat)
{
    public Guid? RequestId { get; init; }
};
/// <summary>
/// HasWarnings and HasErrors are separate flags. MarkersDetected and MarkersImported are reported
/// side by side without a rule tying them.
/// </summary>
public record RollingStockImportPreviewDto(
    string Format,
    bool HasWarnings,
    bool HasErrors,
    string Text,
    string DiagnosticsText,
    int MarkersDetected,
    int MarkersImported,
    string SourcePath);

/// <summary>
/// BackupId and RequestId are optional init members beyond the four positional values.
/// </summary>
public record RollingStockImportApplyRequest(
    string SourcePath,
    string? PreferredFormat,
    bool AllowWarnings,
    bool ReplaceMarkers)
{
    public Guid? BackupId { get; init; }
    public Guid? RequestId { get; init; }
}
public record RollingStockImportResultDto(
    bool ImportDone,
    string Message);

/// <summary>
/// Fields is an ordered list of field definitions, each with its own Byte position and ValueType.
/// </summary>
public record RollingStockTransferDefinitionRequest(
    Guid DigitalSystemId,
    int LocomotiveStatusAddress,
    int RequiredDataFormatVersion,
    int RequiredReservedExtensionSize,
    IReadOnlyList<RollingStockTransferFieldDto> Fields)
{
    public Guid? RequestId { get; init; }
}

/// <summary>
/// Same values as the request, with Id added and RequestId dropped.
/// </summary>
public record RollingStockTransferDefinitionDto(
    Guid Id,
    Guid DigitalSystemId,
    int LocomotiveStatusAddress,
    int RequiredDataFormatVersion,
    int RequiredReservedExtensionSize,
    IReadOnlyList<RollingStockTransferFieldDto> Fields);

public record RollingStockTransferFieldDto(
    string GroupId,
    string GroupLabel,
    string FieldId,
    string Label,
    int Byte,
    RollingStockTransferValueType ValueType);

/// <summary>
/// PayloadSize, DataFormat and ReservedExtensionSize are nullable. The two checksum ints sit beside
/// HasChecksum and are always present.
/// </summary>
public record RollingStockFileInspectionDto(
    RollingStockFileTransferStatus Status,
    RollingStockFileTransferRole Role,
    string FileLabel,
    int? PayloadSize,
    InterfaceGroupDataFormat? DataFormat,
    int? ReservedExtensionSize,
    int ChecksumExpected,
    int ChecksumActual,
    bool HasChecksum,
    string ChecksumAlgorithm,
    bool WroteCompleteFile);

public record RollingStockFilePreviewRequest(string FilePath, Guid? DestinationLocomotiveId)
{
    public Guid? RequestId { get; init; }
}
public record RollingStockFilePreviewDto(
    bool HasWarnings,
    bool HasErrors,
    string Text,
    string DiagnosticsText,
    RollingStockFileInspectionDto Inspection);

/// <summary>
/// DigitalSystemId is required here, while DestinationLocomotiveId may be null.
/// </summary>
public record RollingStockFileApplyRequest(
    string FilePath,
    Guid? DestinationLocomotiveId,
    bool AllowWarnings,
    RollingStockFileTransferRole SourceRole,
    Guid DigitalSystemId,
    bool ConfirmCentralCommands)
{
    public Guid? RequestId { get; init; }
}
