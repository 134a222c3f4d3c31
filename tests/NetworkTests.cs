/*
 * Checks the Photon events with code 181 that carry a capture and its finish from the master to
 * the other clients. Room sets the static PhotonNetwork state for a given local actor and master.
 * Sent runs one master session the first time it is read and caches both payloads for every test
 * here. Client builds a session as actor 2, and Deliver hands a fabricated EventData to the
 * networking client. Frozen treats the local player's X position freeze as the sign that a capture
 * holds it.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    public class NetworkTests
    {
        static void Room(int local, int master)
        {
            PhotonNetwork.InRoom = true;
            PhotonNetwork.LocalPlayer = new Player(local);
            PhotonNetwork.MasterClient = local == master ? PhotonNetwork.LocalPlayer : new Player(master);
        }

        /// <summary>What the master sends when it captures and throws player 2 (a remote player).</summary>
        static readonly Lazy<(object[] Capture, object[] Finish)> Sent = new Lazy<(object[], object[])>(() =>
        {
            using var s = new Session();
            Room(1, 1);
            s.Bite(s.Level.Players[1]);
            s.Run(2.2f);
            // Exactly two such events are expected, first the capture and then the finish, both
            // addressed only to the other clients.
            var sent = PhotonNetwork.Outbox.Where(e => e.Code == 181).ToList();
            Assert.Equal(2, sent.Count);
            Assert.All(sent, e => Assert.Equal(ReceiverGroup.Others, e.Options.Receivers));
            // On the master side, player 2 ends this run at health 10.
            Assert.Equal(10, s.Level.Players[1].playerHealth.health);
            // Lazy<T> in its default mode caches an exception, so a failed assertion here fails
            // every later read of Sent.Value.
            return ((object[])sent[0].Content, (object[])sent[1].Content);
        });

        /// <summary>A client (actor 2, whose local player has view 2) in the master's room.</summary>
        static Session Client()
        {
            var s = new Session();
            Room(2, 1);
            // The local view is set to 2 so that it matches the 2 carried in the payloads.
            s.Local.photonView.ViewID = 2;
            s.Level.Players[1].photonView.ViewID = 1;
            return s;
        }

        static void Deliver(object[] data, int sender = 1, byte code = 181) =>
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = code, Sender = sender, CustomData = data });

        static bool Frozen => (PlayerController.instance.rb.constraints & RigidbodyConstraints.FreezePositionX) != 0;

        [Fact]
        public void MasterSendsCaptureAndFinishAndTheClientReplaysThem()
        {
            var (capture, finish) = Sent.Value;
            // Elements 1 to 3 must be 1000, 2 and 2f (a float, not a double), and element 4 is a
            // positive int token that the finish repeats.
            Assert.Equal(new object[] { 1000, 2, 2f }, capture.Skip(1).Take(3));
            Assert.True((int)capture[4] > 0);
            Assert.Equal(7, finish.Length);
            Assert.Equal(new object[] { 1000, 2, capture[4] }, finish.Skip(1).Take(3));
            // Elements 4 and 6 must form a vector of length 24 (24² = 576) and element 5 must be
            // 8; the fault cases below push each of these out of range.
            Assert.Equal(576f, (float)finish[4] * (float)finish[4] + (float)finish[6] * (float)finish[6], 1);
            Assert.Equal(8f, finish[5]);

            using var s = Client();
            Deliver(capture);
            s.Run(0.5f);
            Assert.True(Frozen);
            // Replaying the capture freezes the client but changes no health on it.
            Assert.Equal(100, s.Local.playerHealth.health);
            Deliver(finish);
            // The finish releases the player as soon as it is delivered, with no frames run.
            Assert.False(Frozen);
            Assert.Equal(100, s.Local.playerHealth.health);
        }

        [Theory]
        [InlineData("other sender")]
        [InlineData("other code")]
        [InlineData("short")]
        [InlineData("seconds as double")]
        [InlineData("zero token")]
        [InlineData("NaN seconds")]
        public void ClientDropsABadCapture(string fault)
        {
            // The payload is cloned because Sent's arrays are shared by every case.
            var data = (object[])Sent.Value.Capture.Clone();
            // Four elements leaves out the token at index 4.
            if (fault == "short") data = data.Take(4).ToArray();
            if (fault == "seconds as double") data[3] = 2.0;
            if (fault == "zero token") data[4] = 0;
            if (fault == "NaN seconds") data[3] = float.NaN;
            using var s = Client();
            Deliver(data, fault == "other sender" ? 3 : 1, fault == "other code" ? (byte)180 : (byte)181);
            s.Run(0.2f);
            // Each fault must leave the client unfrozen, so the capture was dropped.
            Assert.False(Frozen);
        }

        [Theory]
        [InlineData("too fast")]
        [InlineData("downward")]
        [InlineData("too high")]
        [InlineData("infinite")]
        [InlineData("negative token")]
        [InlineData("long")]
        [InlineData("stale token")]
        public void ClientDropsABadOrStaleFinish(string fault)
        {
            var (capture, finish) = Sent.Value;
            var data = (object[])finish.Clone();
            // Each fault changes one field or the length; the token at index 3 is also checked
            // against the active capture.
            if (fault == "too fast") data[4] = 41f;
            if (fault == "downward") data[5] = -1f;
            if (fault == "too high") data[5] = 16f;
            if (fault == "infinite") data[6] = float.PositiveInfinity;
            if (fault == "negative token") data[3] = -1;
            if (fault == "long") data = data.Append(0f).ToArray();
            // A token one above the capture's does not match it.
            if (fault == "stale token") data[3] = (int)data[3] + 1;
            using var s = Client();
            Deliver(capture);
            Deliver(data);
            // After the bad finish the capture must still hold.
            Assert.True(Frozen);
            Deliver(finish);
            // The second genuine finish is a duplicate, so the log must show exactly one release
            // line.
            Deliver(finish);
            Assert.False(Frozen);
            Assert.Single(s.Log.Split('\n'), l => l.Contains("Jenny released capture"));
        }
    }
}
