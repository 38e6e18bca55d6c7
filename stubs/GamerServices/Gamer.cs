// Stand-in for XNA's GamerServices gamers (Gamer, SignedInGamer, SignedInGamerCollection): nobody is ever signed in.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();

        public string Gamertag { get; protected set; }
    }

    public class SignedInGamerCollection
    {
        public SignedInGamer this[PlayerIndex index] { get { return null; } }
    }

    public class SignedInGamer : Gamer
    {
        private SignedInGamer() { }

        public LeaderboardWriter LeaderboardWriter { get; } = new LeaderboardWriter();

        public IAsyncResult BeginGetAchievements(AsyncCallback callback, object state) { return new CompletedResult(state); }

        public AchievementCollection EndGetAchievements(IAsyncResult result) { return new AchievementCollection(); }
    }

    internal class CompletedResult : IAsyncResult
    {
        public CompletedResult(object state) { AsyncState = state; }

        public object AsyncState { get; }
        public System.Threading.WaitHandle AsyncWaitHandle { get { return new System.Threading.ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
    }
}
