/*
 * Request body carrying which cash register to open and its opening float.
 */
namespace Melvavel.LocalApi.Cash;

public sealed record OpenSessionRequest(Guid CashRegisterId, decimal OpeningFloat);
