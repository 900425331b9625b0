/*
 * Declares request records for binding a locomotive to a digital channel and for creating and
 * applying function templates. The DataAnnotations attributes placed on the generated properties
 * are the only validation these records declare.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelroVik.Contracts;

/// <summary>
/// Range accepts null, so an omitted Channel passes validation, while a supplied value must lie
/// between 1 and 255: 0 and 256 both fail.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(
        [property: Range(1, 255)] int? Channel);

/// <summary>
/// Only Name is validated: it is required and limited to 80 characters. Omitted trailing members
/// take their defaults, for example ColorOn "Cyan", ColorOff "Default", both include flags true,
/// Nfg URHGA and Blocked Not.
/// </summary>
public sealed record FunctionTemplateRequest(
        [property: Required, MaxLength(80)] string Name,
        string Normative,
        Guid? TrainDataSystemId,
        int Ndu1,
        int Nddg1,
        int Ddgw1,
        int Filtob,
        int Filtlb,
        int Ndu1conf,
        int Cty1conf,
        int Cty2conf,
        int Cty3conf,
        int Cty4conf,
        int Rangfh,
        int Konv,
        int Ackfahr,
        int Acksemof,
        int Blindans,
        int Lue,
        int Nlm,
        int Telf,
        int Acvs,
        int Abmw,
        string imageOff,
        string imageOffLimited,
        string imageOn,
        string imageOnLimited,
        string? IconOn = null,
        string? IconOff = null,
        string ColorOn = "Cyan",
        string ColorOff = "Default",
        string? DbKey = null,
        bool IncludeCustomConf = true,
        bool IncludeUserConf = true,
        LocomotiveFunctionBehavior Nfg = LocomotiveFunctionBehavior.URHGA,
        LocomotiveManualControlMode Blocked = LocomotiveManualControlMode.Not);

public sealed record ApplyFunctionTemplateRequest(
        int TargetFunction);
