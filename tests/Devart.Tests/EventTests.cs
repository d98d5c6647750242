/*
 * Checks that the connection raises its InfoMessage, Notification and Error events with the
 * server's own messages. The nested Schema fixture is built once for the class and hands
 * TestSchema a PL/pgSQL function that raises a notice. The first test calls that function and then
 * provokes a warning, the second passes a NOTIFY between two connections, and the third provokes
 * an error with LocalFailover on. The theories run with Pooling=false and with Protocol=2, where
 * some message fields do not arrive.
 */
namespace Devart.Tests
{
    using System.Collections.Generic;
    using Devart.Data.PostgreSql;
    using Xunit;

    /// <summary>
    /// Job P10: InfoMessage, Notification and Error events.
    /// </summary>
    public class EventTests : IClassFixture<EventTests.Schema>
    {
        public class Schema : TestSchema
        {
            /// <summary>
            /// say raises the notice "said &lt;t&gt;" before it returns 7, so one call gives both a
            /// scalar result and an info message.
            /// </summary>
            public Schema() : base("t_evt", "CREATE FUNCTION t_evt.say(t text) RETURNS int LANGUAGE plpgsql AS "
                + "'BEGIN RAISE NOTICE ''said %'', t; RETURN 7; END'")
            {
            }
        }

        [Theory]
        [InlineData("Pooling=false", "00000", "25P01")]
        [InlineData("Protocol=2", null, null)] // protocol 2 messages carry no SQLSTATE
        public void InfoMessageCarriesNoticeFromFunctionAndServerWarning(string extra, string noticeCode, string warningCode)
        {
            using (var connection = TestServer.Open(extra))
            {
                var messages = new List<PgSqlError>();
                // Each error in every event's Errors collection is appended, so the count below
                // would catch doubled or merged messages.
                connection.InfoMessage += (sender, e) => { foreach (PgSqlError error in e.Errors) messages.Add(error); };

                using (var command = new PgSqlCommand("SELECT t_evt.say(:t)", connection))
                {
                    command.Parameters.AddWithValue("t", "hello");
                    Assert.Equal(7, command.ExecuteScalar());
                }
                // ROLLBACK outside a transaction: the server answers with a WARNING.
                TestServer.Scalar(connection, "ROLLBACK");

                // Exactly two messages arrive, in call order: the notice from say, then the
                // warning from ROLLBACK. With Pooling=false the codes are 00000 and 25P01; with
                // Protocol=2 both are null.
                Assert.Equal(2, messages.Count);
                Assert.Equal("said hello", messages[0].Message);
                Assert.Equal(Severity.Notice, messages[0].Severity);
                Assert.Equal(noticeCode, messages[0].ErrorCode);
                Assert.Equal("there is no transaction in progress", messages[1].Message);
                Assert.Equal(Severity.Warning, messages[1].Severity);
                Assert.Equal(warningCode, messages[1].ErrorCode);
            }
        }

        [Theory]
        [InlineData("Pooling=false", "the payload")]
        [InlineData("Protocol=2", "")] // protocol 2 carries no payload
        public void NotificationArrivesWithSenderPidChannelAndPayload(string extra, string payload)
        {
            using (var listener = TestServer.Open(extra))
            using (var sender = TestServer.Open())
            {
                var received = new List<PgSqlNotificationEventArgs>();
                listener.Notification += (s, e) => received.Add(e);
                // LISTEN has to run on the listener before the sender's NOTIFY, or the listener
                // never receives the notification.
                TestServer.Scalar(listener, "LISTEN t_evt_channel");

                var senderPid = TestServer.BackendPid(sender);
                TestServer.Scalar(sender, "NOTIFY t_evt_channel, 'the payload'");
                // The listener has sent nothing since the NOTIFY, so nothing has been read yet.
                Assert.Empty(received);

                // The notification is read with the listener's next command.
                Assert.Equal(1, TestServer.Scalar(listener, "SELECT 1"));
                var notification = Assert.Single(received);
                Assert.Equal(senderPid, notification.ProcessId);
                Assert.Equal("t_evt_channel", notification.Condition);
                // The payload is an empty string under Protocol=2, not null.
                Assert.Equal(payload, notification.AdditionalMessage);
                TestServer.Scalar(listener, "UNLISTEN t_evt_channel");
            }
        }

        /// <summary>ErrorTests checks the event without LocalFailover.</summary>
        [Fact]
        public void ErrorEventCarriesTheServerErrorWithLocalFailover()
        {
            using (var connection = TestServer.Open())
            {
                connection.LocalFailover = true;
                var errors = new List<PgSqlError>();
                connection.Error += (sender, e) => errors.Add(e.Error);

                // LocalFailover does not swallow the error: the exception still reaches the
                // caller, and the handler has already seen the same error once.
                var thrown = Assert.Throws<PgSqlException>(() => TestServer.Scalar(connection, "SELECT * FROM t_evt_missing_table"));
                var error = Assert.Single(errors);
                Assert.Equal("42P01", error.ErrorCode);
                Assert.Equal("relation \"t_evt_missing_table\" does not exist", error.Message);
                Assert.Equal(thrown.ErrorCode, error.ErrorCode);
                // A plain query error leaves the connection open and usable.
                Assert.Equal(1, TestServer.Scalar(connection, "SELECT 1"));
            }
        }
    }
}
