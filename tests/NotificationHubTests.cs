/*
 * Tests the agent's SignalR NotificationHub with two long-polling clients. Each Client records
 * calls of three hub methods in a thread-safe queue, and WaitFor polls that queue. The test
 * triggers tray-UI and registration events and checks that both clients receive them. It then
 * stops one client and shows that later events reach only the other client. A raw poll on the
 * stopped connection's token shows that the server dropped it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Agent.Service.Tests
{
    public class NotificationHubTests
    {
        private sealed class Client : IDisposable
        {
            public readonly HubConnection Connection = new HubConnection(AgentProcess.BaseUrl);
            public readonly IHubProxy Hub;
            /// <summary>
            /// Filled from SignalR callback threads while the test thread reads it, hence a
            /// concurrent queue.
            /// </summary>
            public readonly ConcurrentQueue<(string Method, JObject Args)> Received = new ConcurrentQueue<(string, JObject)>();

            public Client()
            {
                Hub = Connection.CreateHubProxy("NotificationHub");
                foreach (var method in new[] { "OnNotifyEvent", "OnNotifyConnectionStatusEvent", "OnNotifyRemoteRenameInstrumentEventArgs" })
                {
                    // Each handler captures its own loop variable, so every entry is tagged with
                    // the method that delivered it.
                    Hub.On<JObject>(method, args => Received.Enqueue((method, args)));
                }
                // Waits up to 30 seconds to connect; the assertion then fails the test if the
                // connection is not up.
                Connection.Start(new LongPollingTransport()).Wait(TimeSpan.FromSeconds(30));
                Assert.Equal(ConnectionState.Connected, Connection.State);
            }

            /// <summary>
            /// Rescans the whole queue on each call, so the count includes everything received
            /// since the client connected.
            /// </summary>
            public int Count(string method, Func<JObject, bool> match) => Received.Count(r => r.Method == method && match(r.Args));

            /// <summary>
            /// Polls every 200 ms until at least count matching calls have arrived, and fails after
            /// 30 seconds.
            /// </summary>
            public void WaitFor(string method, Func<JObject, bool> match, int count = 1)
            {
                var end = DateTime.UtcNow.AddSeconds(30);
                while (Count(method, match) < count)
                {
                    Assert.True(DateTime.UtcNow < end, $"{method} not received");
                    Thread.Sleep(200);
                }
            }

            public void Dispose() => Connection.Dispose();
        }

        [Fact]
        public void ClientsThatCalledStartNotifyReceiveTheNotificationsAndADisconnectedClientIsDropped()
        {
            using (var agent = new AgentProcess())
            {
                agent.Start();
                using (var first = new Client())
                using (var second = new Client())
                {
                    // Only the first client calls StartNotify, yet the loop below expects both to
                    // receive the events.
                    first.Hub.Invoke("StartNotify").Wait(TimeSpan.FromSeconds(30));
                    // Marks the tray-UI event among rename notifications by its instrument name.
                    Func<JObject, bool> trayUi = a => (string)a["instrumentName"] == "--opentrayui--";
                    agent.PostJson("agent/general/opentrayui");
                    // Registration produces both the start-up message and the DeviceConnect status
                    // checked below.
                    agent.Register();
                    foreach (var client in new[] { first, second })
                    {
                        client.WaitFor("OnNotifyRemoteRenameInstrumentEventArgs", trayUi);
                        client.WaitFor("OnNotifyEvent", a => (string)a["notifyItem"]["message"] == "---------------------- Start-up complete");
                        client.WaitFor("OnNotifyConnectionStatusEvent", a => (string)a["connectionType"] == "DeviceConnect");
                    }

                    // The token is saved before Stop so that the raw poll at 442 can use the
                    // dropped connection.
                    var token = second.Connection.ConnectionToken;
                    second.Connection.Stop();
                    agent.PostJson("agent/general/opentrayui");
                    // Waiting for the first client's second tray event means the event has gone
                    // out before the stopped client's count is checked.
                    first.WaitFor("OnNotifyRemoteRenameInstrumentEventArgs", trayUi, 2);
                    Assert.Equal(1, second.Count("OnNotifyRemoteRenameInstrumentEventArgs", trayUi));

                    // The server has dropped the stopped connection: a poll on it is told to disconnect.
                    var poll = agent.Http.GetStringAsync("signalr/poll?transport=longPolling&clientProtocol=2.1&connectionToken="
                        + WebUtility.UrlEncode(token) + "&connectionData=" + WebUtility.UrlEncode("[{\"name\":\"notificationhub\"}]")).Result;
                    Assert.Equal(1, (int)JObject.Parse(poll)["D"]);
                }
            }
        }
    }
}
