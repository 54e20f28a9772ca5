/*
 * Defines the football feed contract that FootballModule passes to FbOps and FbWatcher; every call
 * takes the caller's FbCache instead of holding its own.
 */
using System.Text.Json.Nodes;

namespace SysaLor.App.Football;

public interface IFootballProvider
{
    Task<JsonArray> Leagues(FbCache c);
    Task<JsonArray> Matches(FbCache c, IReadOnlyList<string> leagues, long from, long to);
    /// <summary>
    /// Single-item lookups return a nullable object, while the list calls always return an array.
    /// </summary>
    Task<JsonObject?> Table(FbCache c, string league);
    Task<JsonObject?> Team(FbCache c, string team);
    Task<JsonObject?> Match(FbCache c, string league, string id);
    Task<JsonArray> Teams(FbCache c, string league);
    Task<JsonArray> SearchTeams(FbCache c, string query);
}
