// Stand-in for XNA's GamerServices leaderboards (reader, writer, entries, identity, key, outcome): nothing is read or written.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum LeaderboardKey { BestScoreLifeTime, BestScoreRecent, BestTimeLifeTime, BestTimeRecent }

    public enum LeaderboardOutcome { None, Win, Loss, Tie }

    public struct LeaderboardIdentity
    {
        public LeaderboardKey Key { get; private set; }
        public int GameMode { get; private set; }

        public static LeaderboardIdentity Create(LeaderboardKey key, int gameMode)
        {
            return new LeaderboardIdentity { Key = key, GameMode = gameMode };
        }
    }

    public class LeaderboardEntry
    {
        public Gamer Gamer { get; internal set; }
        public long Rating { get; set; }
        public PropertyDictionary Columns { get; } = new PropertyDictionary();
    }

    public class PropertyDictionary
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetValue(string key, LeaderboardOutcome value) { values[key] = value; }
        public void SetValue(string key, DateTime value) { values[key] = value; }
    }

    public class LeaderboardWriter
    {
        public LeaderboardEntry GetLeaderboard(LeaderboardIdentity id) { return new LeaderboardEntry(); }
    }

    public class LeaderboardReader : IDisposable
    {
        public LeaderboardIdentity LeaderboardIdentity { get; private set; }
        public ReadOnlyCollection<LeaderboardEntry> Entries { get; } = new ReadOnlyCollection<LeaderboardEntry>(new List<LeaderboardEntry>());

        public static IAsyncResult BeginRead(LeaderboardIdentity id, Gamer pivot, int pageSize, AsyncCallback callback, object state)
        {
            return new CompletedResult(new LeaderboardReader { LeaderboardIdentity = id });
        }

        public static LeaderboardReader EndRead(IAsyncResult result) { return (LeaderboardReader)result.AsyncState; }

        public void Dispose() { }
    }
}
