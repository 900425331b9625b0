/*
 * Runs one adapter operation request against an ECoS station and publishes the outcome as an
 * AdapterMessage. The request is checked first. It then either tests the connection or reads the
 * locomotive roster, and ToImportEntry maps each locomotive into an import entry. An exception
 * accepted by the catch filter becomes a result with Success false and the exception's message.
 * Any other exception escapes, and no result is published.
 */
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.ECoS;

namespace PelroVik.Adapter.ECoS;

public sealed partial class ECoSAdapterRuntime
{
    private async Task ExecuteOperationAsync(AdapterOperationRequest request)
    {
        var result = new AdapterOperationResult { OperationId = request.OperationId };
        try
        {
            // A request passes only with a GUID-shaped OperationId, a non-blank host and a port
            // from 1 to 65535. A port of 0 or 70000 throws here and ends as an error result with
            // this message.
            if (!Guid.TryParse(request.OperationId, out _) ||
                string.IsNullOrWhiteSpace(request.TargetHost) ||
                request.TargetPort is < 1 or > 65535)
                throw new ArgumentException("Invalid ECoS adapter operation.");
            if (request.Kind == AdapterOperationKind.TestConnection)
            {
                // Connected is set to true only after this call returns. A failing test throws
                // instead, so an error result carries no ConnectionTest.
                var (info, state) = await connection.TestConnectionAsync(request.TargetHost, request.TargetPort, stoppingToken);
                result.ConnectionTest = new AdapterConnectionTestResult
                {
                    Connected = true,
                    ProtocolVersion = info.ProtocolVersion,
                    ApplicationVersion = info.ApplicationVersion,
                    HardwareVersion = info.HardwareVersion,
                    Status = StateText(state)
                };
                result.Success = true;
            }
            else if (request.Kind == AdapterOperationKind.ReadRollingStock)
            {
                var locomotives = await connection.ReadRosterAsync(request.TargetHost, request.TargetPort, stoppingToken);
                result.RollingStock.AddRange(locomotives.Select(ToImportEntry));
                // The import is counted only after every locomotive has been read and mapped.
                diagnostics.Import();
                result.Success = true;
            }
            else throw new ArgumentException("Unsupported ECoS adapter operation.");
        }
        catch (Exception exception) when (HandleError(exception, "operation") || exception is ArgumentException)
        {
            // The filter calls HandleError for every exception, and checks for ArgumentException
            // only when HandleError returns false.
            result.Success = false;
            result.Error = exception.Message;
        }
        // Reached after success and after any caught failure, so the requester gets exactly one
        // result in both cases.
        Publish(new AdapterMessage { ProtocolVersion = 1, AdapterOperationResult = result });
    }

    /// <summary>
    /// Null text fields become "" before decoding. The decoded protocol code supplies both the
    /// protocol and the speed steps, and the numeric ObjectId becomes the string ExternalReference.
    /// </summary>
    private static AdapterRollingStockEntry ToImportEntry(ECoSLocomotive value)
    {
        var decoder = ECoSDecoderProtocolCodec.Decode(value.Protocol);
        var entry = new AdapterRollingStockEntry
        {
            ExternalReference = value.ObjectId.ToString(),
            Name = value.Name,
            Address = value.Address,
            Protocol = decoder.ObraLinProtocol,
            SpeedSteps = decoder.SpeedSteps,
            Favorite = value.Favorite,
            LocomotiveType = ECoSLocomotiveTypeCodec.Decode(value.LocomotiveType ?? "")
        };
        // Functions without Exists are skipped. A null description becomes "" both for the name
        // and icon decoding and for the stored Description.
        foreach (var function in value.Functions.Where(function => function.Exists))
        {
            var (name, icon) = ECoSFunctionIconCodec.Decode(function.Description ?? "");
            entry.Functions.Add(new AdapterRollingStockFunction
            {
                FunctionNumber = function.Number,
                Description = function.Description ?? "",
                Momentary = function.Momentary,
                Name = name,
                IconKey = icon
            });
        }
        return entry;
    }
}
