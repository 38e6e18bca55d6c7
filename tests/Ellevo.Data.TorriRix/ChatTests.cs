using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using QuadeRex.Authentication;
using Storm.Tests.IpcClient;
using Xunit;
using static Storm.Tests.IpcClient.FakeServer;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class ChatTests
    {
        private static readonly DateTime Morning = new DateTime(2026, 12, 17, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>The chat server's side: answers each request by its name, with rows in the order of the fields asked.</summary>
        private static void Serve(FakeServer server)
        {
            try
            {
                server.AcceptLogin();
                while (true)
                {
                    var request = server.Read();
                    switch (request.Request)
                    {
                        case "GET_USER_INFO":
                            Reply(server, request, StreamEnd, Row(("screenname", "Alice"), ("color", null), ("icon", null)));
                            break;
                        case "GET_CHAT_ROOMS":
                            Reply(server, request, StreamEnd, Row(("chatroom", "Metals")), Row(("chatroom", "Energy")));
                            break;
                        case "JOIN_CHAT_ROOM":
                            Reply(server, request, 0,
                                Message(Morning.AddMinutes(5), "alice", "Alice", "Thanks"),
                                Message(Morning, "bob", "Bob", "Crude is up"));
                            // a message comes: the room's messages again, with it
                            Reply(server, request, 0,
                                Message(Morning.AddMinutes(5), "alice", "Alice", "Thanks"),
                                Message(Morning, "bob", "Bob", "Crude is up"),
                                Message(Morning.AddMinutes(2), "bob", "Bob", "Gas too"));
                            break;
                        case "ADVISE_PARTICIPANTS":
                        case "GET_CHAT_MEMBERS":
                            Reply(server, request, request.Request == "GET_CHAT_MEMBERS" ? StreamEnd : 0,
                                Participant("bob", "Bob"),
                                Participant("alice", "Alice"));
                            break;
                        case "ADVISE_INVITATIONS":
                            Reply(server, request, 0);
                            break;
                        default:
                            server.Reply(request.StreamId, StreamEnd | Error, "Not served here.", null);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        // Rows of requests that name no fields come in the order of the fields the query selects.
        private static Dictionary<string, object> Message(DateTime time, string login, string screenName, string text)
            => Row(("chatmessagedatetime", time), ("login", login), ("color", null), ("icon", null), ("screenname", screenName), ("chatmessage", text));

        private static Dictionary<string, object> Participant(string login, string screenName)
            => Row(("login", login), ("color", null), ("icon", null), ("screenname", screenName), ("loggedin", 1), ("inroom", 1));

        private static Dictionary<string, object> Row(params (string Name, object Value)[] values)
            => values.ToDictionary(value => value.Name, value => value.Value);

        /// <summary>Sends rows: their values in the order of the fields asked, or, when none were asked, a GV6 table that names its columns.</summary>
        private static void Reply(FakeServer server, (int StreamId, string Service, string Request, string Fields, string Conditions) request, long code, params Dictionary<string, object>[] rows)
        {
            var asked = request.Fields.Split(',', StringSplitOptions.RemoveEmptyEntries);
            var names = asked.Length > 0 ? asked : rows.FirstOrDefault()?.Keys.ToArray() ?? Array.Empty<string>();
            var values = rows.SelectMany(row => names.Select(name => row.TryGetValue(name.Trim(), out var value) ? value : null)).Select(value => value switch
            {
                string text => V(10).Concat(S16(text)).ToArray(),
                DateTime time => V(31).Concat(I64(time.Ticks)).ToArray(),
                int number => V(3).Concat(I32(number)).ToArray(),
                _ => V(0),
            });
            var table = Table(rows.Length, names.Length, values.ToArray());
            if (asked.Length == 0)
                table = table.Take(8).Concat(names.SelectMany(S16)).Concat(table.Skip(8)).ToArray();
            server.Reply(request.StreamId, code | (asked.Length == 0 ? 2L << 5 : 0), null, table);
        }

        private static void WaitUntil(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(done(), "timed out");
        }

        [Fact]
        public void JoinedChatRoomShowsItsMessagesInTimeOrderWithTheirSenders()
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            using var server = new FakeServer();
            using var connection = server.Connect(SecureCredentials.TryMake("alice", "pw"));
            new Thread(() => Serve(server)) { IsBackground = true }.Start();

            // the hub as GvIpcMarketConnection.GetChatService makes it over its chat connection
            var hub = new ChatServiceHub(connection, new ThreadPoolSynchronizationContext(), null);
            using var service = hub.GetPerThreadService();
            using var room = service.JoinChatRoom(new ChatRoomInfo("Energy", ChatRoomType.PreDefined));

            WaitUntil(() => room.Messages.Count == 3 && service.AvailableRooms.Count == 2);
            Assert.Equal(new[] { ("Bob", "Crude is up", false), ("Bob", "Gas too", false), ("Alice", "Thanks", true) },
                room.Messages.Select(message => (message.Sender.Name, message.Text, message.Sender.IsLocal)));
            Assert.Equal(new[] { "Energy", "Metals" }, service.AvailableRooms.Select(info => info.Name));
            Assert.Equal("alice", service.AccountName);
        }
    }
}
