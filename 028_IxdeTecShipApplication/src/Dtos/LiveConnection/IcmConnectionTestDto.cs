/*
 * Immutable records that carry one connection test run: its start time and total duration, the
 * checks it ran, and titled sections of diagnostic text lines.
 */
using System;
using System.Collections.Generic;

namespace IxdeTec.Ship.Application.Dtos.LiveConnection
{
    public record IcmConnectionTestDto(
        DateTime StartedAt,
        long DurationMs,
        IReadOnlyList<IcmConnectionCheckDto> Checks,
        IReadOnlyList<IcmDiagnosticsSectionDto> Diagnostics);

    public record IcmDiagnosticsSectionDto(
        string Title,
        IReadOnlyList<string> Lines);

    /// <summary>
    /// Each check has its own DurationMs, apart from the run's total, and Fix holds text lines.
    /// </summary>
    public record IcmConnectionCheckDto(
        string Id,
        string Title,
        string Status,
        string Result,
        string Detail,
        long DurationMs,
        IReadOnlyList<string> Fix);
}
