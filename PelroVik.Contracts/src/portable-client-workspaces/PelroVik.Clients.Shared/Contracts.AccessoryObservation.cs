/*
 * Declares an accessory command request whose Address must lie between -9999999 and 9999999 and
 * whose Port must lie between 0 and 99999.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace PelroVik.Contracts;

public sealed record AccessoryCommandRequest([property: Range(-9999999, 9999999)] int Address, [property: Range(0, 99999)] int Port, bool Set);
