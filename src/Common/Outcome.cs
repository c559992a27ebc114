using Microsoft.AspNetCore.Http;

namespace Melvavel.LocalApi.Common;

/// <summary>
/// Résultat d'une opération du socle, partagé par les domaines.
/// Value est typée à l'appelant ; StatusCode prend par défaut la sémantique HTTP (201 pour
/// un domaine qui crée) ; un Error non nul donne une réponse Json { error } au code donné.
/// </summary>
public sealed record Outcome<T>(T? Value, int StatusCode, string? Error)
{
    /// <summary>Succès : 200 si le domaine ne passe rien d'autre, 201 pour une création.</summary>
    public static Outcome<T> Ok(T value, int statusCode = 200) => new(value, statusCode, null);

    /// <summary>Échec portant le code HTTP choisi par la règle métier.</summary>
    public static Outcome<T> Fail(int statusCode, string error) =>
        new(default, statusCode, error);

    /// <summary>
    /// These shortcuts fix the status code so callers cannot pair a 404 or 409 rule with the wrong
    /// number.
    /// </summary>
    public static Outcome<T> BadRequest(string error) => Fail(400, error);
    public static Outcome<T> NotFound(string error) => Fail(404, error);
    public static Outcome<T> Forbidden(string error) => Fail(403, error);
    public static Outcome<T> Conflict(string error) => Fail(409, error);

    // Mapping sur les routes Minimal API : 201 + Location pour une création, sinon le Json
    // au code porté.
    public IResult ToResult(string? location = null) =>
        Error is not null
            ? Results.Json(new { error = Error }, statusCode: StatusCode)
            : StatusCode == 201
                ? Results.Created(location, Value)
                : Results.Json(Value, statusCode: StatusCode);
}
