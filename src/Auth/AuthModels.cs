namespace Melvavel.LocalApi.Auth;

/// Returned by a successful login: the access token, its expiry, the user and,
/// optionally, the device it was issued for.
public sealed record LoginSuccess(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    UserInfo User,
    Guid? DeviceId = null,
    string? DeviceName = null);

/// Discriminated result of an auth attempt.
public abstract record AuthResult;

/// Credentials valid; the login carries the access token.
public sealed record AuthSucceeded(LoginSuccess Login) : AuthResult;

/// The attempt failed, with a code and a message.
public sealed record AuthFailed(string Code, string Message) : AuthResult;

/// Not a failure: a second factor is required before a token is issued.
/// ChallengeId identifies the challenge until ExpiresAt.
public sealed record AuthMfaRequired(Guid ChallengeId, DateTimeOffset ExpiresAt) : AuthResult;
