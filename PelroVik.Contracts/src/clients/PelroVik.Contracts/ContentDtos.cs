/*
 * Declares the JSON contract records for users, sponsoring licences, libraries, track plans and
 * panels, setups, system status, locomotives with decoders, functions, collections and media, live
 * control and monitoring snapshots, accessories and routes, digital systems and their bindings,
 * and rolling-stock imports. It ends with a source-generated serializer context for them. The
 * positional records compare by value, but list and array members compare by reference. The
 * preview records return a SourceSha256 or PreviewHandle, and the matching apply request carries
 * that value back. The context uses web defaults: camelCase property names, case-insensitive
 * matching and numbers readable from quoted strings.
 */
using System.Text.Json;

namespace PelroVik.Contracts;

/// <summary>Datenbestandssicht ohne Geheimnisse; Anschlussangaben werden nicht ausgegeben.</summary>
public sealed record FeedbackDiagnosticsSnapshot(
    string ClassId, string Timebase, IReadOnlyList<DigitalFeedbackControllerSnapshot>? Controllers,
    bool HasStaleTelemetry, IReadOnlyList<FeedbackDiagnosticsEventDto>? Events);
/// <summary>Öffentliche Registrierungsbotschaft ohne externe Systemnummer.</summary>
public sealed record MobileRegistrationDefaults(bool MobileRegistrationEnabled);

// ---------- Benutzer-Verzeichnis ----------
public sealed record UserDto(Guid Id, string DisplayName, bool HasPassword, string? CreatedAtUtc);
/// <summary>
/// Password is nullable, so a user can be sent without one. UserDto exposes only HasPassword, never
/// the value.
/// </summary>
public sealed record UserRequest(string DisplayName, string? Password);
/// <summary>
/// Carries only the password. Which user it applies to is not part of the body.
/// </summary>
public sealed record UserLoginRequest(string Password);
/// <summary>
/// Only Id and DisplayName from UserDto, with no password state or creation time.
/// </summary>
public sealed record UserSessionDto(Guid Id, string DisplayName);
/// <summary>
/// LicenseExpiresAt is a DateTimeOffset and keeps its offset in JSON, unlike the string
/// CreatedAtUtc fields of the other records.
/// </summary>
public sealed record SponsoringDto(
    bool SponsoringFeaturesEnabled, bool LicenseActive, DateTimeOffset? LicenseExpiresAt,
    string? StatusMessage, bool OnlineProductionReferencesAvailable);
public sealed record SponsoringLicenseRequest(string? LicenseKey);
/// <summary>
/// Mirrors SponsoringDto but has no OnlineProductionReferencesAvailable, and its StatusMessage is
/// declared non-nullable.
/// </summary>
public sealed record SponsoringLicenseResult(
    bool SponsoringFeaturesEnabled, bool LicenseActive, DateTimeOffset? LicenseExpiresAt,
    string StatusMessage);
/// <summary>
/// Available and AdministrationAuthorized are independent flags. The other three repeat fields of
/// SponsoringDto.
/// </summary>
public sealed record SponsoringAdminStatus(
    bool Available, bool AdministrationAuthorized, bool SponsoringFeaturesEnabled,
    bool LicenseActive, bool OnlineProductionReferencesAvailable);

// ---------- Familien / Gleisbildpläne / Anlagen ----------
public sealed record TrackPanelRequest(string Name);
/// <summary>
/// TrackPanelId and PanelDataJson are optional. PanelDataJson travels as a raw JSON string, so this
/// contract does not check its content.
/// </summary>
public sealed record SetupRequest(string Name, Guid? TrackPanelId, string? PanelDataJson);
/// <summary>
/// Same single ConfirmedClose flag as the backup, control and import requests. Omitted in JSON, it
/// binds false.
/// </summary>
public sealed record ActivateSetupRequest(bool ConfirmedClose);
/// <summary>
/// ModelScaleIndex and AirGapIndex are plain ints with no range expressed here. TrackPlanId is
/// optional and TrackPanelIds is a list, so a library links to at most one plan but any number of
/// panels.
/// </summary>
public sealed record LibraryDto(
    Guid Id, string Manufacturer, string Name, string? Era,
    int ModelScaleIndex, int AirGapIndex, string? Snippet,
    bool HasOutsideImage, bool HasInsideImage,
    Guid? TrackPlanId, IReadOnlyList<Guid> TrackPanelIds, string? CreatedAtUtc);
/// <summary>
/// HasImage, like HasOutsideImage and HasInsideImage above, reports presence only. No image bytes
/// travel in these records.
/// </summary>
public sealed record TrackPlanDto(
    Guid Id, string Name, string? Snippet,
    bool HasImage, string? CreatedAtUtc);
/// <summary>
/// Reports only HasData. The panel's drawing content is not part of this record.
/// </summary>
public sealed record TrackPanelDto(Guid Id, string Name, bool HasData, string? CreatedAtUtc);
/// <summary>
/// PreviousAllocationsJson is a raw JSON string, like PanelDataJson in SetupRequest, so its
/// structure is not typed here.
/// </summary>
public sealed record SetupDto(
    Guid Id, string Name, Guid? TrackPanelId, bool HasPanelData,
    bool IsActive, string? LastActivatedAtUtc, string? PreviousAllocationsJson, string? CreatedAtUtc);
/// <summary>
/// LibraryJson is a string, so the receiver parses it separately from the typed Setup.
/// </summary>
public sealed record ActiveSetupResponse(SetupDto Setup, string LibraryJson);

// ---------- Systemstatus ----------
public sealed record SystemStatus(
    string ImportState,          // "none" | "partial" | "complete"
    int LocomotiveCount, int TrackPanelCount, int SetupCount,
    string? ActiveSetupName,
    string ActionMode,           // "simulator" | "digital"
    bool ActionLocked,
    string EmergencyStopState,   // "clear" | "engaged" | "not-verified"
    string ActivationState,      // "stopped" | "stopped-digital" | "running" | "starting" | "stopping" | "faulted"
    string? StateReason,
    IReadOnlyList<ClientStatusSnapshot> RegisteredClients);

// ---------- Lokomotiven ----------
public sealed record LocomotiveRequest(
    string Manufacturer, string ArticleNumber, string Name,
    string? ModelType, int ModelClassOrdinal, int MaxSpeedKph, int? WheelSpacingMm,
    string? ManufacturerImageUrl,
    string? ManufacturerWikipediaUrl,
    bool OutlineScale, bool Motorized, bool Trailer,
    double? Length, double? WeightLoaded, int? AxleCount,
    bool IsAvailableInOperation, bool? IsAvailableInMoreRail,
    string? AvailabilityDate, string? ProductionEndDate,
    string? StateOperationalStatus, string? StateHazardStatus,
    string? StateReleaseStatus, string? StateInformation,
    IReadOnlyDictionary<string, double>? PhysicalMeasurements,
    bool IsDatabaseVisible, bool? OwnedByUs, string? Era);
/// <summary>
/// A single flag body. If it is omitted in JSON, IsFavorite binds false.
/// </summary>
public sealed record FavoriteRequest(bool IsFavorite);
/// <summary>
/// Holds the fields of LocomotiveRequest in the same order, with Id in front and IsFavorite and
/// CreatedAtUtc at the end. A field added to one record needs the same change in the other to keep
/// the shapes aligned. PhysicalMeasurements keys stay as written, because web defaults camel-case
/// property names but not dictionary keys.
/// </summary>
public sealed record LocomotiveDto(
    Guid Id, string Manufacturer, string ArticleNumber, string Name,
    string? ModelType, int ModelClassOrdinal, int MaxSpeedKph, int? WheelSpacingMm,
    string? ManufacturerImageUrl,
    string? ManufacturerWikipediaUrl,
    bool OutlineScale, bool Motorized, bool Trailer,
    double? Length, double? WeightLoaded, int? AxleCount,
    bool IsAvailableInOperation, bool? IsAvailableInMoreRail,
    string? AvailabilityDate, string? ProductionEndDate,
    string? StateOperationalStatus, string? StateHazardStatus,
    string? StateReleaseStatus, string? StateInformation,
    IReadOnlyDictionary<string, double>? PhysicalMeasurements,
    bool IsDatabaseVisible, bool? OwnedByUs, string? Era,
    bool IsFavorite, string? CreatedAtUtc);
/// <summary>
/// Page metadata sits beside the items. With PageSize 20 and TotalCount 45, a full listing spans
/// three pages, and the last one holds five items.
/// </summary>
public sealed record LocomotivePageDto(int Page, int PageSize, int TotalCount, IReadOnlyList<LocomotiveDto> Items);
/// <summary>Einzelner Katalogwert von MoreRailAPI, die Werkseinstellungen und die bewusst ausgegebenen Parameter.</summary>
public sealed record CatalogEntryDto(
    string Key, string Category, string Type, string DisplayName, string DisplayNameDe, string Url);
/// <summary>Decoder-Stammdaten (Phase 3a). Das vollständige Werte-Array kommt nie ans Web — der Server
/// liefert redigierte Anzeigewerte über CatalogEntryDto (?detailed=true). [api-0005].</summary>
public sealed record DecoderRequest(
    string Manufacturer, string Name, string? ArticleNumber, string? Rail, string? Plug,
    int Address, int ProtocolIndex2, byte[]? Values);
/// <summary>
/// LocomotiveId ties the decoder to one locomotive. Address and ProtocolIndex2 are plain ints with
/// no range expressed here, and HasValues stands in for the request's byte array.
/// </summary>
public sealed record DecoderDto(
    Guid Id, Guid LocomotiveId, string Manufacturer, string Name, string? ArticleNumber,
    string? Rail, string? Plug, int Address, int ProtocolIndex2,
    bool HasValues, string? CreatedAtUtc);
/// <summary>
/// Only the user-editable parts. Number, Category and FactoryState2 from FunctionDto are absent, so
/// this body cannot carry them.
/// </summary>
public sealed record FunctionRequest(string UserInfo1, string UserInfo2, int IconIndex);
/// <summary>
/// FactoryState2 is a byte, so a JSON value outside 0 to 255 fails to deserialize.
/// </summary>
public sealed record FunctionDto(
    Guid Id, Guid LocomotiveId, int Number, string UserInfo1, string UserInfo2,
    int IconIndex, string Category, byte FactoryState2);
/// <summary>
/// LocomotiveIds is optional here, while MembershipRequest below requires a list.
/// </summary>
public sealed record CollectionRequest(string Name, IReadOnlyList<Guid>? LocomotiveIds);
/// <summary>
/// LocomotiveIds is declared non-nullable in the reply, unlike the optional list in
/// CollectionRequest.
/// </summary>
public sealed record CollectionDto(Guid Id, string Name, IReadOnlyList<Guid> LocomotiveIds, string? CreatedAtUtc);
/// <summary>
/// Carries only the id list. The collection it targets is not part of the body.
/// </summary>
public sealed record MembershipRequest(IReadOnlyList<Guid> LocomotiveIds);

// ---------- Lokomotiv-Medien (api-0004) ----------
public sealed record MediaDto(Guid Id, string Slot, string Filename, string Mime, int Bytes, string? UploadedAtUtc);
/// <summary>Serverseitige Grenzen (Bytes), damit das Web sie aus einer Quelle spiegelt statt zweitens festzuschreiben.</summary>
public sealed record MediaLimitsDto(int MaximumImageBytes, int MaximumDecoderProgramBytes, int DecoderProgramAdditionalEntityBudget);

/// <summary>Ein zur Verfügung gestelltes Piktogrammbild (Start- und Stopp-Zustandsbild).
/// Bildquelle der Lokomotivendatenbank (Spec 30). Hält nur die Metadaten; das Bild
/// wird über den Medienendpunkt ausgeliefert.</summary>
public sealed record LocomotiveDatabaseImageDto(Guid Id, int SortOrder, string Filename, string Mime, int Bytes);

/// <summary>Sortierte Katalogwerte einer Datenbankfamilie nach der MoreRail-XML.</summary>
/// <param name="Id">Stabile, nicht änderbare Kennung (aus der Schlüssel-Abflachung).</param>
/// <param name="Value">Anzeigewert; für Farben sowohl der ARGB-Anzeigewert als auch das
/// zusätzliche Attribut <c>Color</c>, falls abweichend.</param>
/// <param name="Aliases">Synonyme/Aliase, die der Suchmaske hinzugefügt werden.</param>
/// <param name="Description">Knappe Erläuterung für Läufer (bzw. Enum-Eintrag).</param>
/// <param name="IsStructural">Strukturkennzeichen: Kontextkategorie (zählt nicht als echter
/// Treffer) oder exakter Technikkürzel-Treffer.</param>
public sealed record LocomotiveDatabaseFacetDto(
    string Id, string Label, string Value, string Group,
    string? GroupLabel, IReadOnlyList<string> Aliases, string? Description, int SortOrder,
    bool IsStructural);

/// <summary>Die ausgelieferte Lokomotivendatenbank (Spec 30): Katalog, Begriffe, Bildquelle
/// und die sechs fest zugewiesenen Kategorie-Symbole.</summary>
public sealed record LocomotiveDatabaseSearchDto(
    string TaxonomySchemaVersion, string Language,
    LocomotiveDatabaseFacetDto[] Facets, LocomotiveDatabaseImageDto[] Images,
    Guid[] CategorySymbolIds);

/// <summary>
/// Bytes travels as a Base64 string in JSON, about four characters for every three bytes. A
/// 300000-byte image therefore becomes a 400000-character string.
/// </summary>
public sealed record LocomotiveDatabaseImageRequest(byte[] Bytes, string Mime);

/// <summary>
/// Same UserInfo1, UserInfo2 and IconIndex fields as FunctionRequest, plus a Name for the template
/// itself.
/// </summary>
public sealed record FunctionTemplateRequest(string Name, string UserInfo1, string UserInfo2, int IconIndex);
public sealed record FunctionTemplateDto(Guid Id, string Name, string UserInfo1, string UserInfo2, int IconIndex, string? CreatedAtUtc);
/// <summary>
/// Refers to a template only by TemplateId. The function or locomotive it is applied to is not in
/// the body.
/// </summary>
public sealed record ApplyFunctionTemplateRequest(Guid TemplateId);

// ---------- Steuerung (Snapshots werden nie aufgereiht) ----------
public sealed record ControlSnapshot(
    Guid LocomotiveId, bool Online, uint Revision, string Source,
    int DecoderAddress, string Direction, int Speed, int MaxSpeed,
    int ActiveSpeedStep, int SpeedStepCount,
    uint Functions, uint KnownFunctions, uint FeedbackModuleFunctions,
    int FunctionBankStart, int FunctionBankCount, int ProtocolIndex2,
    int ModelClassOrdinal, string ModelClassLabel, string Timebase,
    int SessionRecovery, int LastCommandResult, string InterfaceStatus,
    string EmergencyStopState);
/// <summary>
/// Wraps a ControlSnapshot with a FromOwner flag, the same pattern AccessoryRuntimeUpdate uses for
/// accessory snapshots.
/// </summary>
public sealed record LocomotiveRuntimeUpdate(ControlSnapshot Snapshot, bool FromOwner);
/// <summary>
/// One record serves every command. Direction, Speed, Function and Enabled are nullable, so a given
/// Command string carries only the fields it needs.
/// </summary>
public sealed record ControlCommandRequest(
    string Command, string? Direction, int? Speed, int? Function, bool? Enabled,
    int Revision, bool ConfirmedClose);
public sealed record ControlCommandResult(string Status, string? Message);
/// <summary>
/// Locomotives, Functions and the three ActiveSetup fields are strings, not typed lists. Clients is
/// a typed array of ClientStatusSnapshot.
/// </summary>
public sealed record ThrottleWorkspaceData(
    string Locomotives, string Functions, string ActiveSetupName, string ActiveSetupBoard,
    string ActiveSetupDigital, ClientStatusSnapshot[] Clients, string ServerIpAddress);
/// <summary>
/// The three uint masks hold 32 bit positions each. The clock fields are plain ints with no unit
/// expressed here.
/// </summary>
public sealed record SimulatorExternalState(
    bool Connected, string EffectDirection, int EffectSpeed, int InputRefreshClock,
    uint PolarityMask, uint FunctionMask, uint OutputMask, int TakeoverClock, int EmergencyStopClock);
/// <summary>
/// RttMilliseconds and ExpectedInterval are nullable alongside the RttQuality string.
/// FeedbackDiagnostics is optional and nests the snapshot declared at the top.
/// </summary>
public sealed record MonitorSnapshot(
    int SampleId, DateTimeOffset DisplayedAtUtc, DateTimeOffset LongPressEligibleAtUtc,
    string PreviousSampleId, string RttQuality, int? RttMilliseconds,
    string ConnectionState, string SystemHealth, string? ExpectedInterval,
    bool HasStaleTelemetry, FeedbackDiagnosticsSnapshot? FeedbackDiagnostics);
/// <summary>
/// Repeats SampleId and the two timestamps of MonitorSnapshot. ReconnectChronology adds a list of
/// complete MonitorSnapshot records.
/// </summary>
public sealed record MonitorExport(
    int SampleId, DateTimeOffset DisplayedAtUtc, DateTimeOffset LongPressEligibleAtUtc,
    IReadOnlyList<MonitorSnapshot> ReconnectChronology);
/// <summary>
/// Every state field is a string except EmergencyStopConflict. SystemStatus and
/// ThrottleWorkspaceData embed these records.
/// </summary>
public sealed record ClientStatusSnapshot(
    string ClientName, string WifiState, string ServerState, string ClockState,
    string ExpectedRtt, string Freshness, bool EmergencyStopConflict);
/// <summary>
/// OffsetMilliseconds is a decimal, so fractional offsets keep exact decimal digits. ReconnectCount
/// is a uint and cannot go negative.
/// </summary>
public sealed record ComponentDiagnosticsSnapshot(
    string Rtt, decimal? OffsetMilliseconds, int RefreshInterval,
    int LastGoodDataAgeMilliseconds, string ServerReason, uint ReconnectCount);
/// <summary>
/// MomentaryMode is a string, not a bool or enum, so its allowed values are not expressed by this
/// type.
/// </summary>
public sealed record AccessoryRequest(string Name, string MomentaryMode);
public sealed record AccessoryDto(Guid Id, string Name, string MomentaryMode, int Revision, string? CreatedAtUtc);
public sealed record AccessoryRouteRequest(string Name);
/// <summary>
/// ControlCount and MembershipDegraded summarise the route. Its member list is not part of this
/// record.
/// </summary>
public sealed record AccessoryRouteDto(Guid Id, string Name, int ControlCount, bool MembershipDegraded, string? CreatedAtUtc);
/// <summary>
/// On is nullable, so a snapshot can report no known switch state. ExecutionId is a long, like the
/// execution ids in AccessoryRouteExecution and SimulatorAccessoryState.
/// </summary>
public sealed record AccessoryControlSnapshot(Guid AccessoryId, bool? On, int Revision, string Source, long ExecutionId);
public sealed record AccessoryRuntimeUpdate(AccessoryControlSnapshot Snapshot, bool FromOwner);
/// <summary>
/// On is a required bool here, unlike the nullable On of the snapshot. Revision travels with each
/// command.
/// </summary>
public sealed record AccessoryCommandRequest(string Command, bool On, int Revision);
/// <summary>
/// A single Mode flag. A field of the same name appears in AccessoryRouteExecution.
/// </summary>
public sealed record AccessoryRouteExecutionRequest(bool Mode);
/// <summary>
/// Reason and ExecutionId are nullable next to the Status string. SimulatorControls lists one
/// simulator state per accessory.
/// </summary>
public sealed record AccessoryRouteExecution(
    string Status, string? Reason, long? ExecutionId, bool Mode,
    SimulatorAccessoryState[] SimulatorControls);
/// <summary>
/// Failures is an array, and each entry holds three independent flags: Position, Direct and Motor.
/// </summary>
public sealed record SimulatorAccessoryState(Guid AccessoryId, bool On, int Revision, long LastExecutionId, SimulatorAccessoryFailure[] Failures);
public sealed record SimulatorAccessoryFailure(bool Position, bool Direct, bool Motor);
/// <summary>
/// Size fields carry their unit in the name (Mm, Seconds). TextLabels and RailCrossings may be null
/// while Elements is required, and SchemaVersion and GeometryVersion are separate ints.
/// </summary>
public sealed record TrackPanelDrawingDto(
    int SchemaVersion, int GeometryVersion, int GridMm, int SignalOffsetMm,
    int BracketLengthMm, int TriggerLengthMm, int RouteSeconds,
    IReadOnlyList<TrackTextLabelDto>? TextLabels,
    IReadOnlyList<TrackRailCrossingDto>? RailCrossings,
    IReadOnlyList<TrackElementDto> Elements);
/// <summary>
/// Pairs an int Revision with a complete drawing. The panel id is not part of the body.
/// </summary>
public sealed record SaveTrackPanelRequest(int Revision, TrackPanelDrawingDto Drawing);
/// <summary>
/// Id is a string, not a Guid. HardwareOutput and FunctionOwner are optional.
/// </summary>
public sealed record TrackElementRequest(
    string Id, string Name, string Type, int X, int Y, int Direction,
    string? Digital, string? Configuration, int? HardwareOutput,
    DecoderFunctionOwnerRequest? FunctionOwner);
/// <summary>
/// Timeouts and intervals are ints named in milliseconds. PermittedOutputMask spans 32 bit
/// positions, SetupBinding is required and TurnoutCommandIntervals may be null.
/// </summary>
public sealed record DigitalSystemRequest(
    string DisplayName, string ProtocolFamily, string Host, int Port, int ConnectTimeoutMs,
    int RequestTimeoutMs, int HeartbeatTimeoutMs, int ReconnectIntervalMs,
    int StopTimeoutMs, uint PermittedOutputMask, bool StartWithEnabledSystems,
    bool Enabled, SetupDigitalSystemRequest SetupBinding,
    IReadOnlyList<TurnoutCommandIntervalRequest>? TurnoutCommandIntervals);
/// <summary>
/// DigitalSystemDto also uses this record unchanged, so request and reply share one interval shape.
/// </summary>
public sealed record TurnoutCommandIntervalRequest(int IntervalMs, int Direction);
public sealed record DigitalSystemEnabledRequest(bool Enabled);
/// <summary>
/// Repeats DigitalSystemRequest without Enabled, and adds Id, FeedbackControllerKind,
/// SchemaSupportsTurnoutCommandIntervals and CreatedAtUtc. SetupBinding comes back as
/// SetupDigitalSystemDto.
/// </summary>
public sealed record DigitalSystemDto(
    Guid Id, string DisplayName, string ProtocolFamily, DigitalFeedbackControllerKind FeedbackControllerKind,
    string Host, int Port, int ConnectTimeoutMs,
    int RequestTimeoutMs, int HeartbeatTimeoutMs, int ReconnectIntervalMs, int StopTimeoutMs,
    uint PermittedOutputMask, bool StartWithEnabledSystems, SetupDigitalSystemDto SetupBinding,
    IReadOnlyList<TurnoutCommandIntervalRequest>? TurnoutCommandIntervals, bool SchemaSupportsTurnoutCommandIntervals,
    string? CreatedAtUtc);
/// <summary>
/// Three values per digital system. The context registers arrays of this record and of
/// SetupDigitalSystemDto, so setup bindings travel as lists.
/// </summary>
public sealed record SetupDigitalSystemRequest(Guid DigitalSystemId, bool Enabled, bool StartWithActivatedSetup);
/// <summary>
/// LocomotiveAddressDefinitionId defaults to null. Three-argument constructions compile, and JSON
/// without the field binds null.
/// </summary>
public sealed record SetupDigitalSystemDto(
    Guid DigitalSystemId, bool Enabled, bool StartWithActivatedSetup,
    Guid? LocomotiveAddressDefinitionId = null);
/// <summary>
/// AddressDefinitionId defaults to null. PermittedOutputMask is nullable independently of the
/// OutputsPermitted flag.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(
    int Address, bool OutputsPermitted, uint? PermittedOutputMask, Guid? AddressDefinitionId = null);
/// <summary>
/// AddressDefinitionId defaults to default(Guid) rather than null. Unlike the request, the reply
/// has no absent state for this id.
/// </summary>
public sealed record LocomotiveDigitalBindingDto(
    Guid LocomotiveId, int Address, bool OutputsPermitted, uint? PermittedOutputMask,
    Guid AddressDefinitionId = default);
/// <summary>
/// Roles is a single string and OffTimeMs an int. The reply record below has the same four fields.
/// </summary>
public sealed record AccessoryDigitalBindingRequest(
    string Roles, int Direction, int OffTimeMs, uint PermittedOutputMask);
public sealed record AccessoryDigitalBindingDto(string Roles, int Direction, int OffTimeMs, uint PermittedOutputMask);

/// <summary>
/// Every state field is a string, so availability, transport and fault values are not constrained
/// by the type.
/// </summary>
public sealed record DigitalSystemRuntimeState(
    Guid DigitalSystemId, string Availability, string Timebase,
    string Transport, string LastEvent, string Fault);
/// <summary>
/// Unlike the positional records, this one binds from JSON through init properties. Omitted
/// properties keep their initializers: a missing Command is an empty string, a missing Mask is 0
/// and missing flags are false. PowerAction and TurnoutAddressDefinitionId are optional.
/// </summary>
public sealed record DigitalSystemCommandRequest {
    public string Command { get; init; } = "";
    public bool Enabled { get; init; }
    public bool ConfirmedClose { get; init; }
    /// <summary>
    /// A uint, so a JSON value below 0 or above 4294967295 fails to deserialize.
    /// </summary>
    public uint Mask { get; init; }
    public string? PowerAction { get; init; }
    public Guid? TurnoutAddressDefinitionId { get; init; }
    public int TurnoutDirection { get; init; }
}
/// <summary>
/// Each section mask is a uint with 32 bit positions; for example, an OccupiedMask of 0x5 has bits
/// 0 and 2 set. MonotonicClockSeconds is a double, and the epochs are strings.
/// </summary>
public sealed record FeedbackControlSnapshot(
    Guid DigitalSystemId, uint BinaryStateSequence, uint FeedbackCounter,
    uint KnownSections, uint OccupiedMask, uint ShortMask, uint NonDcMask,
    uint TurnoutPortFeedbackMask, bool PowerIsOn, string PowerEpoch, string CommandReleaseEpoch,
    bool CorrespondenceEnabled, double MonotonicClockSeconds);
/// <summary>
/// DeviceConfirmed and a Message make up the whole outcome of a connection test.
/// </summary>
public sealed record DigitalSystemConnectionTestDto(bool DeviceConfirmed, string Message);

/// <summary>
/// Xml carries the whole document as one string in the body. Set is a string that the preview
/// record repeats.
/// </summary>
public sealed record RollingStockImportPreviewRequest(string Xml, string Set);
/// <summary>
/// Counts are split by outcome. SourceSha256 has a counterpart in the PreviewSha256 of
/// RollingStockImportApplyRequest.
/// </summary>
public sealed record RollingStockImportPreviewDto(
    string Set, int ValidRecords, int InvalidRecords, int ParserSkippedRecords,
    int Created, int Replaced, int UnchangedSkipped, int TransferredMedia,
    int OmittedMediaSlots, string SourceSha256, bool MoreRailVerified);
/// <summary>
/// Sends Xml and Set again, together with PreviewSha256 and the ConfirmedClose flag.
/// </summary>
public sealed record RollingStockImportApplyRequest(
    string Xml, string Set, string PreviewSha256, bool ConfirmedClose);
/// <summary>
/// Applied and AlreadyApplied are separate flags, and the full preview counts come back with the
/// result.
/// </summary>
public sealed record RollingStockImportResultDto(
    bool Applied, bool AlreadyApplied, RollingStockImportPreviewDto Preview);

/// <summary>
/// FieldOrderJson is a raw JSON string. RecordStartXpath is required and RecordTerminatorXpath is
/// optional.
/// </summary>
public sealed record RollingStockTransferDefinitionRequest(
    string Name, string FieldOrderJson, string RecordStartXpath, string? RecordTerminatorXpath,
    string HeaderEncoding, bool SkipRecordsWithoutRequiredIdentity);
/// <summary>
/// Adds Id, FormatVersion and SavedAt to the request fields. SavedAt is a DateTimeOffset, not a
/// string.
/// </summary>
public sealed record RollingStockTransferDefinitionDto(
    Guid Id, string Name, string FieldOrderJson, string RecordStartXpath, string? RecordTerminatorXpath,
    string HeaderEncoding, bool SkipRecordsWithoutRequiredIdentity, int FormatVersion, DateTimeOffset SavedAt);
/// <summary>
/// SchemaOrder and HeaderPosition are separate ints. PrimaryAction, HiddenActions and Rules are
/// plain strings.
/// </summary>
public sealed record RollingStockTransferFieldDto(
    int SchemaOrder, int HeaderPosition, string DisplayName, string XmlKey, string XmlParentXpath,
    string ValueType, bool CanBeEmpty, string NodeKind, string PrimaryAction, string HiddenActions, string Rules);
/// <summary>
/// CandidateKind and CandidateId identify the inspected candidate. SelectedDefinition may be null,
/// and Fields lists the transfer fields.
/// </summary>
public sealed record RollingStockFileInspectionDto(
    string CandidateKind, long CandidateId, string Filename, string Mime, int HeaderFieldCount,
    RollingStockTransferDefinitionDto? SelectedDefinition, RollingStockTransferFieldDto[] Fields);
/// <summary>
/// Repeats CandidateKind and CandidateId from the inspection, names a DefinitionId and requires a
/// Confirmation.
/// </summary>
public sealed record RollingStockFilePreviewRequest(
    string CandidateKind, long CandidateId, Guid DefinitionId, FunctionCatalogConfirmationRequest Confirmation);
/// <summary>
/// Accepted, Status and the optional error fields describe the outcome. PreviewHandle has a
/// counterpart in RollingStockFileApplyRequest.
/// </summary>
public sealed record RollingStockFilePreviewDto(
    bool Accepted, string Status, string? ErrorCode, string? ErrorMessage,
    int RowsRead, int ChangedRows, int AppliedRows, int IgnoredRows, int WarningCount,
    int ProvisionalSelectionCount, int UnknownTargetCount, string PreviewHandle,
    IReadOnlyList<RollingStockTransferWarningDto> Warnings);
/// <summary>
/// FunctionCatalogConfirmation defaults to null here, while the preview request requires one.
/// PreviewHandle ties this apply to an earlier preview.
/// </summary>
public sealed record RollingStockFileApplyRequest(
    string CandidateKind, long CandidateId, string PreviewHandle, bool ConfirmedClose,
    FunctionCatalogConfirmationRequest? FunctionCatalogConfirmation = null);

/// <summary>Generated JSON context for ahead-of-time / trimming-friendly serialization.</summary>
[System.Text.Json.Serialization.JsonSourceGenerationOptions(System.Text.Json.JsonSerializerDefaults.Web)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ContentRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FeedbackDiagnosticsSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MobileRegistrationDefaults))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BackupPreviewDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BackupRestoreRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BackupRestoreResult))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BackupClientResult))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UserDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UserDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LoginUserDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UserRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UserLoginRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(UserSessionDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SponsoringDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SponsoringLicenseRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SponsoringLicenseResult))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SponsoringAdminStatus))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrackPanelRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SetupRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ActivateSetupRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LibraryDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LibraryDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrackPlanDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrackPlanDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrackPanelDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SetupDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SetupDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ActiveSetupResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SystemStatus))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JsonDocument))]
[System.Text.Json.Serialization.JsonSerializable(typeof(object))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FavoriteRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotivePageDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CatalogEntryDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DecoderRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DecoderDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FunctionRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FunctionDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FunctionDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CollectionRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CollectionDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(CollectionDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MembershipRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Guid[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(string[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MediaDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MediaDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MediaLimitsDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDatabaseImageDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDatabaseImageDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDatabaseSearchDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDatabaseFacetDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDatabaseFacetDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDatabaseImageRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FunctionTemplateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FunctionTemplateDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FunctionTemplateDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApplyFunctionTemplateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ControlSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveRuntimeUpdate))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ControlCommandRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ControlCommandResult))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ThrottleWorkspaceData))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SimulatorExternalState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MonitorSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(MonitorExport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClientStatusSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ComponentDiagnosticsSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryCatalogDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRouteRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRouteDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRouteDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryControlSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRuntimeUpdate))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryCommandRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRouteExecutionRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRouteExecution))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryRouteExecution[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SimulatorAccessoryState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SimulatorAccessoryFailure))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrackPanelDrawingDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SaveTrackPanelRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TrackElementRequest[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DigitalSystemRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TurnoutCommandIntervalRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DigitalSystemEnabledRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DigitalSystemDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DigitalSystemDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SetupDigitalSystemRequest[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SetupDigitalSystemDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDigitalBindingRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LocomotiveDigitalBindingDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryDigitalBindingRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AccessoryDigitalBindingDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DigitalSystemRuntimeState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DigitalSystemCommandRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(FeedbackControlSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DigitalSystemConnectionTestDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockImportPreviewRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockImportPreviewDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockImportApplyRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockImportResultDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockTransferDefinitionRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockTransferDefinitionDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockTransferDefinitionDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockTransferFieldDto[]))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockFileInspectionDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockFilePreviewRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockFilePreviewDto))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RollingStockFileApplyRequest))]
public sealed partial class ContentJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
