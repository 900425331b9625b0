#pragma warning disable CS8489
namespace PelroVik.Contracts {
    /// <summary>
    ///Source generated JSON type metadata.
    ///</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ContentRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FeedbackDiagnosticsSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.MobileRegistrationDefaults))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.BackupPreviewDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.BackupRestoreRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.BackupRestoreResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.BackupClientResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.UserDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.UserDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LoginUserDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.UserRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.UserLoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.UserSessionDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SponsoringDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SponsoringLicenseRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SponsoringLicenseResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SponsoringAdminStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.TrackPanelRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SetupRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ActivateSetupRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LibraryDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LibraryDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.TrackPlanDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.TrackPlanDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.TrackPanelDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SetupDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SetupDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ActiveSetupResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SystemStatus))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonDocument))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(object))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FavoriteRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotivePageDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.CatalogEntryDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DecoderRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DecoderDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FunctionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FunctionDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FunctionDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.CollectionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.CollectionDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.CollectionDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.MembershipRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Guid[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.MediaDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.MediaDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.MediaLimitsDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDatabaseImageDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDatabaseImageDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDatabaseSearchDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDatabaseFacetDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDatabaseFacetDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDatabaseImageRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FunctionTemplateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FunctionTemplateDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FunctionTemplateDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ApplyFunctionTemplateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ControlSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveRuntimeUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ControlCommandRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ControlCommandResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ThrottleWorkspaceData))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SimulatorExternalState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.MonitorSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.MonitorExport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ClientStatusSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.ComponentDiagnosticsSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryCatalogDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRouteRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRouteDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRouteDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryControlSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRuntimeUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryCommandRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRouteExecutionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRouteExecution))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryRouteExecution[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SimulatorAccessoryState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SimulatorAccessoryFailure))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.TrackPanelDrawingDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SaveTrackPanelRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.TrackElementRequest[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DigitalSystemRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.TurnoutCommandIntervalRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DigitalSystemEnabledRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DigitalSystemDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DigitalSystemDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SetupDigitalSystemRequest[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.SetupDigitalSystemDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDigitalBindingRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.LocomotiveDigitalBindingDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryDigitalBindingRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.AccessoryDigitalBindingDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DigitalSystemRuntimeState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DigitalSystemCommandRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.FeedbackControlSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.DigitalSystemConnectionTestDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockImportPreviewRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockImportPreviewDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockImportApplyRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockImportResultDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockTransferDefinitionRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockTransferDefinitionDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockTransferDefinitionDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockTransferFieldDto[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockFileInspectionDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockFilePreviewRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockFilePreviewDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::PelroVik.Contracts.RollingStockFileApplyRequest))]
    public sealed partial class ContentJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver {
        /// <inheritdoc/>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options) {
            if (type == typeof(bool)) {
                return Create_Boolean(options);
            }

            if (type == typeof(bool?)) {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(decimal)) {
                return Create_Decimal(options);
            }

            if (type == typeof(double)) {
                return Create_Double(options);
            }

            if (type == typeof(double?)) {
                return Create_NullableDouble(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryAddressDto)) {
                return Create_AccessoryAddressDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryCatalogDto)) {
                return Create_AccessoryCatalogDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryCatalogDto[])) {
                return Create_AccessoryCatalogDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryCommandRequest)) {
                return Create_AccessoryCommandRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryControlSnapshot)) {
                return Create_AccessoryControlSnapshot(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryDigitalBindingDto)) {
                return Create_AccessoryDigitalBindingDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryDigitalBindingRequest)) {
                return Create_AccessoryDigitalBindingRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryDto)) {
                return Create_AccessoryDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryDto[])) {
                return Create_AccessoryDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRequest)) {
                return Create_AccessoryRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteDto)) {
                return Create_AccessoryRouteDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteDto[])) {
                return Create_AccessoryRouteDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteExecution)) {
                return Create_AccessoryRouteExecution(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteExecution[])) {
                return Create_AccessoryRouteExecutionArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteExecutionRequest)) {
                return Create_AccessoryRouteExecutionRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteRequest)) {
                return Create_AccessoryRouteRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteRuntimeState)) {
                return Create_AccessoryRouteRuntimeState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteStepDto)) {
                return Create_AccessoryRouteStepDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteStepRequest)) {
                return Create_AccessoryRouteStepRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRouteStepResult)) {
                return Create_AccessoryRouteStepResult(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRuntimeState)) {
                return Create_AccessoryRuntimeState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryRuntimeUpdate)) {
                return Create_AccessoryRuntimeUpdate(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AccessoryStateDigitalMappingDto)) {
                return Create_AccessoryStateDigitalMappingDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ActivateSetupRequest)) {
                return Create_ActivateSetupRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ActiveSetupResponse)) {
                return Create_ActiveSetupResponse(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AdapterCapabilities)) {
                return Create_AdapterCapabilities(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AdapterHardwareStatus)) {
                return Create_AdapterHardwareStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.AdapterStatus)) {
                return Create_AdapterStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ApplyFunctionTemplateRequest)) {
                return Create_ApplyFunctionTemplateRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.BackupClientResult)) {
                return Create_BackupClientResult(options);
            }

            if (type == typeof(global::PelroVik.Contracts.BackupPreviewDto)) {
                return Create_BackupPreviewDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.BackupRestoreRequest)) {
                return Create_BackupRestoreRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.BackupRestoreResult)) {
                return Create_BackupRestoreResult(options);
            }

            if (type == typeof(global::PelroVik.Contracts.CatalogEntryDto)) {
                return Create_CatalogEntryDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.CatalogEntryDto[])) {
                return Create_CatalogEntryDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ClientDrivingCommand)) {
                return Create_ClientDrivingCommand(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ClientStatusSnapshot)) {
                return Create_ClientStatusSnapshot(options);
            }

            if (type == typeof(global::PelroVik.Contracts.CollectionDto)) {
                return Create_CollectionDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.CollectionDto[])) {
                return Create_CollectionDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.CollectionRequest)) {
                return Create_CollectionRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ComponentDiagnosticsSnapshot)) {
                return Create_ComponentDiagnosticsSnapshot(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ConnectedClientStatus)) {
                return Create_ConnectedClientStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ContentReferenceDto)) {
                return Create_ContentReferenceDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ContentRequest)) {
                return Create_ContentRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ControlAccessory)) {
                return Create_ControlAccessory(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ControlCommandRequest)) {
                return Create_ControlCommandRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ControlCommandResult)) {
                return Create_ControlCommandResult(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ControlLocomotive)) {
                return Create_ControlLocomotive(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ControlSnapshot)) {
                return Create_ControlSnapshot(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DatabaseStatus)) {
                return Create_DatabaseStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DecoderDto)) {
                return Create_DecoderDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DecoderRequest)) {
                return Create_DecoderRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalOutputCommandDto)) {
                return Create_DigitalOutputCommandDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalSystemCommandRequest)) {
                return Create_DigitalSystemCommandRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalSystemConnectionTestDto)) {
                return Create_DigitalSystemConnectionTestDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalSystemDto)) {
                return Create_DigitalSystemDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalSystemDto[])) {
                return Create_DigitalSystemDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalSystemEnabledRequest)) {
                return Create_DigitalSystemEnabledRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalSystemRequest)) {
                return Create_DigitalSystemRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.DigitalSystemRuntimeState)) {
                return Create_DigitalSystemRuntimeState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FavoriteRequest)) {
                return Create_FavoriteRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FeedbackControlSnapshot)) {
                return Create_FeedbackControlSnapshot(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FeedbackDiagnosticsSnapshot)) {
                return Create_FeedbackDiagnosticsSnapshot(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FeedbackPortRuntimeState)) {
                return Create_FeedbackPortRuntimeState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FeedbackSourceStatus)) {
                return Create_FeedbackSourceStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FeedbackUpdate)) {
                return Create_FeedbackUpdate(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FunctionDto)) {
                return Create_FunctionDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FunctionDto[])) {
                return Create_FunctionDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FunctionRequest)) {
                return Create_FunctionRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FunctionRuntimeState)) {
                return Create_FunctionRuntimeState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FunctionTemplateDto)) {
                return Create_FunctionTemplateDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FunctionTemplateDto[])) {
                return Create_FunctionTemplateDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.FunctionTemplateRequest)) {
                return Create_FunctionTemplateRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ImageReferenceDto)) {
                return Create_ImageReferenceDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LibraryDto)) {
                return Create_LibraryDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LibraryDto[])) {
                return Create_LibraryDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDatabaseFacetDto)) {
                return Create_LocomotiveDatabaseFacetDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDatabaseFacetDto[])) {
                return Create_LocomotiveDatabaseFacetDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDatabaseImageDto)) {
                return Create_LocomotiveDatabaseImageDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDatabaseImageDto[])) {
                return Create_LocomotiveDatabaseImageDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDatabaseImageRequest)) {
                return Create_LocomotiveDatabaseImageRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDatabasePictureDto)) {
                return Create_LocomotiveDatabasePictureDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDatabaseSearchDto)) {
                return Create_LocomotiveDatabaseSearchDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDigitalBindingDto)) {
                return Create_LocomotiveDigitalBindingDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDigitalBindingRequest)) {
                return Create_LocomotiveDigitalBindingRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveDto)) {
                return Create_LocomotiveDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotivePageDto)) {
                return Create_LocomotivePageDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveRequest)) {
                return Create_LocomotiveRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveRuntimeState)) {
                return Create_LocomotiveRuntimeState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveRuntimeUpdate)) {
                return Create_LocomotiveRuntimeUpdate(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LocomotiveVisualDto)) {
                return Create_LocomotiveVisualDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LoginUserDto)) {
                return Create_LoginUserDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.LoginUserDto[])) {
                return Create_LoginUserDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MediaDto)) {
                return Create_MediaDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MediaDto[])) {
                return Create_MediaDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MediaLimitsDto)) {
                return Create_MediaLimitsDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MembershipRequest)) {
                return Create_MembershipRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MobileRegistrationDefaults)) {
                return Create_MobileRegistrationDefaults(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MonitorEntry)) {
                return Create_MonitorEntry(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MonitorExport)) {
                return Create_MonitorExport(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MonitorExportFilter)) {
                return Create_MonitorExportFilter(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MonitorSnapshot)) {
                return Create_MonitorSnapshot(options);
            }

            if (type == typeof(global::PelroVik.Contracts.MonitorSystem)) {
                return Create_MonitorSystem(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ProjectSponsorDto)) {
                return Create_ProjectSponsorDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RailComRuntimeState)) {
                return Create_RailComRuntimeState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockFileApplyRequest)) {
                return Create_RollingStockFileApplyRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockFileColumnDto)) {
                return Create_RollingStockFileColumnDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockFileInspectionDto)) {
                return Create_RollingStockFileInspectionDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockFileIssueDto)) {
                return Create_RollingStockFileIssueDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockFilePreviewDto)) {
                return Create_RollingStockFilePreviewDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockFilePreviewRequest)) {
                return Create_RollingStockFilePreviewRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockFileSheetDto)) {
                return Create_RollingStockFileSheetDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportApplyRequest)) {
                return Create_RollingStockImportApplyRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportDecisionDto)) {
                return Create_RollingStockImportDecisionDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportFunctionDto)) {
                return Create_RollingStockImportFunctionDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportMatchDto)) {
                return Create_RollingStockImportMatchDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportPreviewDto)) {
                return Create_RollingStockImportPreviewDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportPreviewItemDto)) {
                return Create_RollingStockImportPreviewItemDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportPreviewRequest)) {
                return Create_RollingStockImportPreviewRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportResultDto)) {
                return Create_RollingStockImportResultDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockImportSourceDto)) {
                return Create_RollingStockImportSourceDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockTransferDefinitionDto)) {
                return Create_RollingStockTransferDefinitionDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockTransferDefinitionDto[])) {
                return Create_RollingStockTransferDefinitionDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockTransferDefinitionRequest)) {
                return Create_RollingStockTransferDefinitionRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockTransferFieldDto)) {
                return Create_RollingStockTransferFieldDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockTransferFieldDto[])) {
                return Create_RollingStockTransferFieldDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.RollingStockTransferMappingDto)) {
                return Create_RollingStockTransferMappingDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SaveTrackPanelRequest)) {
                return Create_SaveTrackPanelRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ServerComponentDiagnostics)) {
                return Create_ServerComponentDiagnostics(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ServerStatus)) {
                return Create_ServerStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SetupDigitalSystemDto)) {
                return Create_SetupDigitalSystemDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SetupDigitalSystemDto[])) {
                return Create_SetupDigitalSystemDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SetupDigitalSystemRequest)) {
                return Create_SetupDigitalSystemRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SetupDigitalSystemRequest[])) {
                return Create_SetupDigitalSystemRequestArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SetupDto)) {
                return Create_SetupDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SetupDto[])) {
                return Create_SetupDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SetupRequest)) {
                return Create_SetupRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SimulatorAccessoryFailure)) {
                return Create_SimulatorAccessoryFailure(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SimulatorAccessoryState)) {
                return Create_SimulatorAccessoryState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SimulatorExternalState)) {
                return Create_SimulatorExternalState(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SponsoringAdminStatus)) {
                return Create_SponsoringAdminStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SponsoringDto)) {
                return Create_SponsoringDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SponsoringLicenseRequest)) {
                return Create_SponsoringLicenseRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SponsoringLicenseResult)) {
                return Create_SponsoringLicenseResult(options);
            }

            if (type == typeof(global::PelroVik.Contracts.SystemStatus)) {
                return Create_SystemStatus(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TemplateFunctionRequest)) {
                return Create_TemplateFunctionRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.ThrottleWorkspaceData)) {
                return Create_ThrottleWorkspaceData(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackElementDto)) {
                return Create_TrackElementDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackElementRequest)) {
                return Create_TrackElementRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackElementRequest[])) {
                return Create_TrackElementRequestArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackFeedbackBinding)) {
                return Create_TrackFeedbackBinding(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackFlexGeometry)) {
                return Create_TrackFlexGeometry(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackGraphicConfiguration)) {
                return Create_TrackGraphicConfiguration(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackPanelDrawingDto)) {
                return Create_TrackPanelDrawingDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackPanelDto)) {
                return Create_TrackPanelDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackPanelDto[])) {
                return Create_TrackPanelDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackPanelRequest)) {
                return Create_TrackPanelRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackPlanDto)) {
                return Create_TrackPlanDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TrackPlanDto[])) {
                return Create_TrackPlanDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.TurnoutCommandIntervalRequest)) {
                return Create_TurnoutCommandIntervalRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.UserDto)) {
                return Create_UserDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.UserDto[])) {
                return Create_UserDtoArray(options);
            }

            if (type == typeof(global::PelroVik.Contracts.UserLoginRequest)) {
                return Create_UserLoginRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.UserPermissionsDto)) {
                return Create_UserPermissionsDto(options);
            }

            if (type == typeof(global::PelroVik.Contracts.UserRequest)) {
                return Create_UserRequest(options);
            }

            if (type == typeof(global::PelroVik.Contracts.UserSessionDto)) {
                return Create_UserSessionDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<int, bool>)) {
                return Create_DictionaryInt32Boolean(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, string>)) {
                return Create_IReadOnlyDictionaryStringString(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryAddressDto>)) {
                return Create_IReadOnlyListAccessoryAddressDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryRouteDto>)) {
                return Create_IReadOnlyListAccessoryRouteDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryRouteRuntimeState>)) {
                return Create_IReadOnlyListAccessoryRouteRuntimeState(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryRouteStepDto>)) {
                return Create_IReadOnlyListAccessoryRouteStepDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryRouteStepRequest>)) {
                return Create_IReadOnlyListAccessoryRouteStepRequest(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryRouteStepResult>)) {
                return Create_IReadOnlyListAccessoryRouteStepResult(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AccessoryStateDigitalMappingDto>)) {
                return Create_IReadOnlyListAccessoryStateDigitalMappingDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.AdapterStatus>)) {
                return Create_IReadOnlyListAdapterStatus(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.ConnectedClientStatus>)) {
                return Create_IReadOnlyListConnectedClientStatus(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.ControlAccessory>)) {
                return Create_IReadOnlyListControlAccessory(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.ControlLocomotive>)) {
                return Create_IReadOnlyListControlLocomotive(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.DigitalOutputCommandDto>)) {
                return Create_IReadOnlyListDigitalOutputCommandDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.FeedbackPortRuntimeState>)) {
                return Create_IReadOnlyListFeedbackPortRuntimeState(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.FeedbackSourceStatus>)) {
                return Create_IReadOnlyListFeedbackSourceStatus(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.FeedbackUpdate>)) {
                return Create_IReadOnlyListFeedbackUpdate(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.FunctionDto>)) {
                return Create_IReadOnlyListFunctionDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.FunctionRuntimeState>)) {
                return Create_IReadOnlyListFunctionRuntimeState(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.LocomotiveDatabaseFacetDto>)) {
                return Create_IReadOnlyListLocomotiveDatabaseFacetDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.LocomotiveDatabaseImageDto>)) {
                return Create_IReadOnlyListLocomotiveDatabaseImageDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.LocomotiveDatabasePictureDto>)) {
                return Create_IReadOnlyListLocomotiveDatabasePictureDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.LocomotiveDto>)) {
                return Create_IReadOnlyListLocomotiveDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.MonitorEntry>)) {
                return Create_IReadOnlyListMonitorEntry(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.MonitorSystem>)) {
                return Create_IReadOnlyListMonitorSystem(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockFileColumnDto>)) {
                return Create_IReadOnlyListRollingStockFileColumnDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockFileIssueDto>)) {
                return Create_IReadOnlyListRollingStockFileIssueDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockFileSheetDto>)) {
                return Create_IReadOnlyListRollingStockFileSheetDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockImportDecisionDto>)) {
                return Create_IReadOnlyListRollingStockImportDecisionDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockImportFunctionDto>)) {
                return Create_IReadOnlyListRollingStockImportFunctionDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockImportMatchDto>)) {
                return Create_IReadOnlyListRollingStockImportMatchDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockImportPreviewItemDto>)) {
                return Create_IReadOnlyListRollingStockImportPreviewItemDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.RollingStockTransferMappingDto>)) {
                return Create_IReadOnlyListRollingStockTransferMappingDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.TrackElementDto>)) {
                return Create_IReadOnlyListTrackElementDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.TrackElementRequest>)) {
                return Create_IReadOnlyListTrackElementRequest(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::PelroVik.Contracts.TrackPanelDto>)) {
                return Create_IReadOnlyListTrackPanelDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Guid>)) {
                return Create_IReadOnlyListGuid(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<int>)) {
                return Create_IReadOnlyListInt32(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>)) {
                return Create_IReadOnlyListString(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::PelroVik.Contracts.TemplateFunctionRequest>)) {
                return Create_ListTemplateFunctionRequest(options);
            }

            if (type == typeof(global::System.DateTimeOffset)) {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.DateTimeOffset?)) {
                return Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(global::System.Guid)) {
                return Create_Guid(options);
            }

            if (type == typeof(global::System.Guid?)) {
                return Create_NullableGuid(options);
            }

            if (type == typeof(global::System.Guid[])) {
                return Create_GuidArray(options);
            }

            if (type == typeof(global::System.Text.Json.JsonDocument)) {
                return Create_JsonDocument(options);
            }

            if (type == typeof(global::System.TimeSpan)) {
                return Create_TimeSpan(options);
            }

            if (type == typeof(int)) {
                return Create_Int32(options);
            }

            if (type == typeof(int?)) {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long)) {
                return Create_Int64(options);
            }

            if (type == typeof(object)) {
                return Create_Object(options);
            }

            if (type == typeof(string)) {
                return Create_String(options);
            }

            if (type == typeof(string[])) {
                return Create_StringArray(options);
            }

            if (type == typeof(uint)) {
                return Create_UInt32(options);
            }

            return null;
        }
    }
}
