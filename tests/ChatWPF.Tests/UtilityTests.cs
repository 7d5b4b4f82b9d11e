/*
 * Exercises Utility's UDP and TCP listeners over loopback port 4200: each test puts a listener in
 * a static field, starts its loop with Azione as callback, sends UTF-8 text from a local peer and
 * checks that Azione got exactly those strings, in order, from loopback. The listener is closed in
 * finally so the port is free for the other test.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ChatWPF.Tests
{
    // Plain (non-async) facts: xunit waits for the async void loop to end after the test and
    // fails the test with any exception that escaped it.
    public class UtilityTests
    {
        /// <summary>
        /// Written from the listener loop and read by the test thread, hence a concurrent queue;
        /// xunit builds a new instance per fact, so each test starts empty.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<IPEndPoint, string>> ricevuti = new ConcurrentQueue<Tuple<IPEndPoint, string>>();

        private void Azione(IPEndPoint ep, string msg)
        {
            ricevuti.Enqueue(Tuple.Create(ep, msg));
        }

        private void VerificaRicevuti(params string[] attesi)
        {
            // Waits at most five seconds for enough callbacks; text and order are then compared as
            // one sequence.
            Assert.True(SpinWait.SpinUntil(() => ricevuti.Count >= attesi.Length, 5000), "messaggi mancanti");
            Assert.Equal(attesi, ricevuti.ToArray().Select(r => r.Item2));
            Assert.All(ricevuti, r => Assert.Equal(IPAddress.Loopback, r.Item1.Address));
        }

        [Fact]
        public void ListenerUdpRiceveNuovoERisposta()
        {
            Utility.ListUdp = new UdpClient(4200);
            Utility.AvviaListenerUdp(Azione);
            var attesi = new[] { "NUOVO|Zoë Müller", "RISPOSTA|José" };
            try
            {
                using (var peer = new UdpClient())
                {
                    foreach (var testo in attesi)
                    {
                        byte[] dati = Encoding.UTF8.GetBytes(testo);
                        peer.Send(dati, dati.Length, new IPEndPoint(IPAddress.Loopback, 4200));
                    }
                }
                VerificaRicevuti(attesi);
            }
            finally
            {
                Utility.ListUdp.Close();
            }
        }

        [Fact]
        public void ListenerTcpRiceveMessaggiInteri()
        {
            Utility.ListTcp = new TcpListener(IPAddress.Loopback, 4200);
            Utility.ListTcp.Start(30);
            Utility.AvviaListenerTcp(Azione);
            var attesi = new[] { "Perché è già così? àèìòù", "Città, caffè e però" };
            try
            {
                // A peer that resets its connection mid-message is dropped, and the loop goes on.
                using (var peer = new TcpClient())
                {
                    peer.Connect(IPAddress.Loopback, 4200);
                    // Only five bytes go out, and zero linger makes disposal reset the connection,
                    // so this text must never reach Azione.
                    peer.GetStream().Write(Encoding.UTF8.GetBytes("Interrotto"), 0, 5);
                    peer.LingerState = new LingerOption(true, 0);
                }
                foreach (var testo in attesi)
                {
                    using (var peer = new TcpClient())
                    {
                        peer.Connect(IPAddress.Loopback, 4200);
                        // Sent in two parts, split inside a letter, as a slow sender would.
                        byte[] dati = Encoding.UTF8.GetBytes(testo);
                        // 0xC3 is the UTF-8 lead byte of letters such as é and à, so the split
                        // lands before its continuation byte; decoding each read alone would
                        // garble that letter.
                        int meta = Array.IndexOf(dati, (byte)0xC3) + 1;
                        peer.GetStream().Write(dati, 0, meta);
                        // The pause lets the first part arrive as its own read.
                        Thread.Sleep(300);
                        peer.GetStream().Write(dati, meta, dati.Length - meta);
                    }
                }
                VerificaRicevuti(attesi);
            }
            finally
            {
                Utility.ListTcp.Stop();
            }
        }
    }
}
