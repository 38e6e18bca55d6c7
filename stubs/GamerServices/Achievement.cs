// Stand-in for XNA's GamerServices achievements (Achievement, AchievementCollection): the collection is empty.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class Achievement
    {
        public string Key { get; internal set; }
        public bool IsEarned { get; internal set; }

        public Stream GetPicture() { return Stream.Null; }
    }

    public class AchievementCollection
    {
        private readonly List<Achievement> items = new List<Achievement>();

        public int Count { get { return items.Count; } }
        public Achievement this[int index] { get { return items[index]; } }
    }
}
