/*
 * Declares the data shapes for staff attendance: clock results, corrections and manual entries,
 * staff badges, photo-capture challenges, and per-shift and per-user summary rows. These types
 * only carry values and contain no logic or validation.
 */
namespace Melvavel.LocalApi.Staff;

/// <summary>
/// Only ClockOutAt and Note may be null, so a correction always has to supply a clock-in time.
/// </summary>
public sealed record AttendanceCorrection(DateTimeOffset ClockInAt, DateTimeOffset? ClockOutAt, string? Note);

public sealed record ManualAttendance(Guid UserId, DateTimeOffset ClockInAt, DateTimeOffset? ClockOutAt, string? Note);

/// <summary>
/// HoursWorked is null when it is omitted, and At is a DateTime while the input records use
/// DateTimeOffset.
/// </summary>
public sealed record ClockResult(string Action, string DisplayName, DateTime At, double? HoursWorked = null);

public sealed record StaffBadge(Guid Id, string DisplayName, string Username);

public sealed record CaptureRequest(Guid EmployeeId);

public sealed record CaptureChallenge(Guid Id, DateTime ExpiresAt);

public sealed record AttendancePhoto(Guid Id, string Action, DateTime CapturedAt);

public sealed class AttendanceDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = "";
    public string Role { get; set; }
    public DateTime ClockInAt { get; set; }
    public DateTime? ClockOutAt { get; set; }
    public double Hours { get; set; }
    public bool Corrected { get; set; }
    public string? Note { get; set; }
}

public sealed class AttendanceSummary
{
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = "";
    public int Days { get; set; }
    public int Shifts { get; set; }
    public double Hours { get; set; }
    public int OpenShifts { get; set; }
    /// <summary>
    /// This is nullable, so a summary row can exist without any clock-in time.
    /// </summary>
    public DateTime? LastClockInAt { get; set; }
}
