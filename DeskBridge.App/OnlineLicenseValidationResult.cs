/*
 * Holds the outcome of an online license check as immutable data.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace DeskBridge.App;

/// <summary>
/// As a positional record it compares by value, and ValidUntilUtc can be null.
/// </summary>
public sealed record OnlineLicenseValidationResult(
    bool IsValid,
    string Status,
    string Message,
    string Plan,
    string PlanLabel,
    DateTimeOffset? ValidUntilUtc,
    string EntitlementToken);
