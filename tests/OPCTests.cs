/*
 * Exercises the single shared OPCRead reader against a server registered through ServerProgram.
 * The constructor disconnects the reader, empties the server list, registers one server with three
 * items and selects it as the only browsed server, and Dispose resets both again. Tests change
 * subscriptions through Run, AddItems, CheckItems and RemoveItems and check that Items mirrors
 * them. They push values with SetValue and hook OPCErrorEvent, AddItemError and Disconnected,
 * unhooking in finally blocks because the reader outlives each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OPC;
using OPCAutomation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// OPCRead against the in-memory OPC server stand-in. OPCRead is one shared instance, so each
    /// test starts from a fresh server list and a disconnected reader.
    /// </summary>
    public class OPCTests : IDisposable
    {
        private readonly ServerProgram server;
        private readonly OPCRead opc = OPCRead.opcRead;

        public OPCTests()
        {
            opc.Disconnect();
            ServerProgram.Clear();
            server = ServerProgram.Register("Test.OPC.1");
            server.DefineItem("Line1.Speed", 10.0);
            server.DefineItem("Line1.Temp", 20.0);
            server.DefineItem("Line2.Count", 30);
            // BrowseServers must follow Register for the new server to be listed; Single then
            // fails the setup unless exactly one server is found.
            opc.BrowseServers();
            opc.OPCServer = opc.Servers.Single();
        }

        public void Dispose()
        {
            opc.Disconnect();
            ServerProgram.Clear();
        }

        [Fact]
        public void AddRemoveCheckItems_KeepSubscriptionEqualToList()
        {
            Assert.True(opc.Run(new List<string> { "Line1.Speed" }));
            // The program adds the first pen's tag again right after Run.
            opc.AddItems(new List<string> { "Line1.Speed", "Line1.Temp" });
            // Keys are sorted so the check does not depend on dictionary order; re-adding
            // Line1.Speed still leaves one key for it.
            Assert.Equal(new[] { "Line1.Speed", "Line1.Temp" }, opc.Items.Keys.OrderBy(t => t));

            // CheckItems makes the subscription equal to the given list: Line1.Speed is dropped
            // because it is absent, Line1.Temp stays and Line2.Count is added.
            opc.CheckItems(new List<string> { "Line1.Temp", "Line2.Count" });
            Assert.Equal(new[] { "Line1.Temp", "Line2.Count" }, opc.Items.Keys.OrderBy(t => t));

            // An empty list removes nothing.
            opc.RemoveItems(new List<string>());
            opc.RemoveItems(new List<string> { "Line1.Temp" });
            Assert.Equal(new[] { "Line2.Count" }, opc.Items.Keys);
            // The newly added item already holds the server's defined value 30, with no SetValue
            // call.
            Assert.Equal(30, opc.Items["Line2.Count"].Value);
        }

        [Fact]
        public void ServerValueChange_ReachesSubscribedItemOnly()
        {
            opc.Run(new List<string> { "Line1.Speed" });
            Assert.Equal(10, opc.Items["Line1.Speed"].Value);
            // The third argument to SetValue is the quality the item reports, checked as 0 below.
            server.SetValue("Line1.Speed", 12.5, 0);
            server.SetValue("Line1.Temp", 99.0);   // not subscribed
            // The update is visible at once, so no wait is needed between SetValue and reading the
            // item.
            Assert.Equal(12.5, opc.Items["Line1.Speed"].Value);
            Assert.Equal(0, opc.Items["Line1.Speed"].Quality);
            // The change to the unsubscribed Line1.Temp did not add it to Items.
            Assert.Equal(new[] { "Line1.Speed" }, opc.Items.Keys);
            opc.RemoveItems(new List<string> { "Line1.Speed" });
            server.SetValue("Line1.Speed", 13.0);  // no longer subscribed
            Assert.Empty(opc.Items);
        }

        /// <summary>
        /// Keeps what is posted to it until the test runs it.
        /// </summary>
        private class PostedContext : SynchronizationContext
        {
            public readonly List<Action> Posted = new List<Action>();
            /// <summary>
            /// Send is not overridden, so only Post calls are held back; anything sent still runs
            /// inline.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { Posted.Add(() => d(state)); }
        }

        [Fact]
        public void ServerValueNotANumber_RaisesOPCErrorEventOnRunsContext()
        {
            string fault = null;
            OPCRead.OPCErrorHandler h = (tag, f, details) => fault = tag + ":" + f;
            var ui = new PostedContext();
            opc.OPCErrorEvent += h;
            try
            {
                // Run picks up the current context here, which is why ui is installed before Run
                // and removed before the server raises the change.
                SynchronizationContext.SetSynchronizationContext(ui);
                opc.Run(new List<string> { "Line1.Speed" });
                // The server's thread has no context.
                SynchronizationContext.SetSynchronizationContext(null);
                // A string where a number is expected causes the data error; fault stays null
                // until the posted callback runs, so the event was not raised on the thread that
                // set the value.
                server.SetValue("Line1.Speed", "Off", 0);
                Assert.Null(fault);
                // Single checks that exactly one callback was posted and then runs it.
                ui.Posted.Single()();
            }
            finally
            {
                // Reset again in finally so a failing assertion does not leave ui installed on the
                // test thread.
                SynchronizationContext.SetSynchronizationContext(null);
                opc.OPCErrorEvent -= h;
            }
            Assert.Equal("Line1.Speed:Data Error", fault);
            // The rejected value does not replace the item's defined value of 10.
            Assert.Equal(10, opc.Items["Line1.Speed"].Value);
        }

        [Fact]
        public void DisconnectWhileRunning_RaisesDisconnected()
        {
            int raised = 0;
            EventHandler h = (s, e) => raised++;
            opc.Disconnected += h;
            try
            {
                // Connect and Disconnect without Run raise nothing; only the disconnect after Run
                // counts, so raised ends at 1.
                opc.Connect();
                opc.Disconnect();
                opc.Run(new List<string> { "Line1.Speed" });
                opc.Disconnect();
            }
            finally { opc.Disconnected -= h; }
            Assert.Equal(1, raised);
        }

        [Fact]
        public void AddUnknownItem_RaisesAddItemError()
        {
            var errors = new List<string>();
            OPCRead.OPCErrorHandler h = (tag, fault, details) => errors.Add(tag);
            opc.AddItemError += h;
            try
            {
                // Line9.Missing is not defined on the server, so it alone is reported and the
                // other tag is still subscribed.
                opc.Run(new List<string> { "Line1.Speed", "Line9.Missing" });
            }
            finally { opc.AddItemError -= h; }
            Assert.Equal(new[] { "Line9.Missing" }, errors);
            Assert.Equal(new[] { "Line1.Speed" }, opc.Items.Keys);
        }

        [Fact]
        public void ConnectWithNoServerNamed_RaisesOPCErrorEvent()
        {
            string fault = null;
            OPCRead.OPCErrorHandler h = (tag, f, details) => fault = f;
            opc.OPCErrorEvent += h;
            try
            {
                // With an empty server name both Connect and Run return false instead of throwing,
                // and nothing is subscribed.
                opc.OPCServer = "";
                Assert.False(opc.Connect());
                Assert.False(opc.Run(new List<string> { "Line1.Speed" }));
            }
            finally { opc.OPCErrorEvent -= h; }
            Assert.Equal("Connect Error", fault);
            Assert.False(opc.Connected);
            Assert.Empty(opc.Items);
        }
    }
}
