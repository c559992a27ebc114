namespace Melvavel.LocalApi.Staff;

// ---- Clock ----------------------------------------------------------------

public sealed record ClockRequest(string Username, string Pin, Guid? EmployeeId = null, Guid? ChallengeId = null, string? PhotoDataUrl = null);
