/*
 * Declares the request body for an accessory route and its steps. Name is required, and Type uses
 * the AccessoryType enum, whereas AccessoryRouteDto holds an int.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using PelroVik.Contracts;

namespace PelroVik.Contracts;

public sealed record AccessoryRouteRequest(
        [property: Required] string Name,
        int RowNumReturn,
        AccessoryType Type,
        string obraLinCommand,
        bool RouteActiv,
        long Timeout,
        long TimeoutCorr,
        long TimeoutAct,
        AccessoryRouteStepRequest[] Steps);
