/*
 * Wraps a ConnectionPointSet in an immutable settings object, with shared built-in instances
 * created once by the static constructor. Make maps a null or empty set to the shared Empty
 * instance, whose set is null. Any other result of Make holds at least one connection point.
 */
namespace Ellevo.Connectivity.IpcClient
{
    public sealed class ServerSettings
    {
        public static ServerSettings Default1 { get; }

        public static ServerSettings Default2 { get; }

        public static ServerSettings Empty { get; }

        static ServerSettings()
        {
            // Empty is built first, with a null set, and Make returns it for missing input.
            Empty = new ServerSettings(null);

            var connectionPoint1 = ConnectionPoint.Binary("secondary.marketserver.example");
            var connectionPoint2 = ConnectionPoint.SslBinary("ssl6.marketserver.example");
            var connectionPoint3 = ConnectionPoint.Binary("primary.marketserver.example");
            var connectionPoint4 = ConnectionPoint.Http("https://primary.marketserver.example");
            var connectionPoint5 = ConnectionPoint.Binary("tertiary.marketserver.example");
            var connectionPoint6 = ConnectionPoint.Http("https://tertiary.marketserver.example");

            // Both default sets hold the same six points and differ only in order. Set 1 lists
            // them as 1 to 6, while set 2 lists 1, 2, 3, 6, 5, 4. The first three points lead in
            // both sets, and only the order of the two HTTP points and the last binary point
            // changes.
            var connectionPointSet1 = new ConnectionPointSet(
                new ConnectionPoint[] { connectionPoint1, connectionPoint2, connectionPoint3, connectionPoint4, connectionPoint5, connectionPoint6 },
                environment: null);

            var connectionPointSet2 = new ConnectionPointSet(
                new ConnectionPoint[] { connectionPoint1, connectionPoint2, connectionPoint3, connectionPoint6, connectionPoint5, connectionPoint4 },
                environment: null);

            Default1 = new ServerSettings(connectionPointSet1);
            Default2 = new ServerSettings(connectionPointSet2);
        }

        /// <summary>
        /// Creates a <see cref="ServerSettings"/> object based on a given <see cref="ConnectionPointSet"/> object.
        /// </summary>
        /// <param name="set">A part of server connection settings. Can be null.</param>
        public static ServerSettings Make(ConnectionPointSet set)
        {
            // IsDefaultOrEmpty covers both a default collection and a zero-length one, and either
            // case yields Empty.
            if (set is null || set.ConnectionPoints.IsDefaultOrEmpty)
                return Empty;

            return new ServerSettings(set);
        }

        /// <summary>
        /// Because the constructor is private, instances can be created only through Make and the
        /// static constructor.
        /// </summary>
        private ServerSettings(ConnectionPointSet set)
        {
            ConnectionPointSet = set;
        }

        public ConnectionPointSet ConnectionPointSet { get; }
    }
}
