/*
 * Contract for a game source: identity, presence flag, client process names, watch specs, a string
 * stamp, and a scan returning games.
 */
using System.Collections.Generic;

namespace ZalmeDor.Games
{
    internal interface IGameSource
    {
        string Id { get; }
        string Name { get; }
        bool Present { get; }
        string[] ClientProcesses { get; }
        IEnumerable<WatchSpec> Watch { get; }
        string Stamp();
        List<GameInfo> Scan();
    }
}
