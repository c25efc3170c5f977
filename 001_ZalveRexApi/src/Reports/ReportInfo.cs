/*
 * Catalog entry for a report: its key, title, description, whether it takes a period, optional
 * filters and client rendering.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace ZalveRex.Api.Reports;

public sealed record ReportInfo(
    string Key,
    string Title,
    string Description,
    bool UsesPeriod,
    IReadOnlyList<string>? Filters = null,
    bool ClientRendered = false);
