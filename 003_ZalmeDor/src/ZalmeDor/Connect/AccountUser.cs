/*
 * Account identity that each provider's ReadMe function builds from its account JSON.
 */
namespace ZalmeDor.Connect;

public sealed record AccountUser(string Id, string Login, string Name, string Avatar, string Url);
