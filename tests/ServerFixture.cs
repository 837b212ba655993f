/*
 * Starts the HTTP server once for all tests in the "Server" collection, on a port picked at run
 * time, and gives them an HttpClient aimed at it. The server's callback logs each message and its
 * data to Calls under a lock, then returns whatever the current Answer delegate builds, so tests
 * set Answer before sending and read Calls afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.Common.Base;
using Xunit;

namespace ObdeNix.ALPR.WebServer.Tests
{
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// MyHttpServer started once for the run on a free port, with a WrapperFunc that records what it is handed and answers through Answer
    /// </summary>
    public class ServerFixture
    {
        public readonly List<KeyValuePair<WRAPPER_MESSAGE_ENUM, object>> Calls = new List<KeyValuePair<WRAPPER_MESSAGE_ENUM, object>>();
        public Func<WRAPPER_MESSAGE_ENUM, object, APIResponse> Answer;
        public readonly int Port;
        public readonly HttpClient Client;

        public ServerFixture()
        {
            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped again so the server can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            MyHttpServer.Instance.Start(Port, (message, data) =>
            {
                lock (Calls)
                {
                    Calls.Add(new KeyValuePair<WRAPPER_MESSAGE_ENUM, object>(message, data));
                }

                // Answer is read on each call, not captured at start, so a test can swap it
                // between requests.
                return Answer(message, data);
            });
            Client = new HttpClient { BaseAddress = new Uri("http://localhost:" + Port) };
        }

        public object LastData(WRAPPER_MESSAGE_ENUM message)
        {
            lock (Calls)
            {
                // Last throws when the message never arrived, so call this only after the request
                // that should send it.
                return Calls.Last(x => x.Key == message).Value;
            }
        }
    }
}
