/*
 * These tests check how protocolDecoder frames and logs traffic over loopback TCP. The constructor
 * connects the decoder's socket to a listener on an OS-chosen port and keeps the accepted socket
 * as the peer, and Dispose closes both and deletes the temporary log file. Receiving is polled:
 * each step calls checkForNewMessage, then appends getNewLogMessage to the log field, and
 * readUntilLogged repeats this until the expected text shows up. The tests cover split and noisy
 * input, ASCII sends, the memory and file logs, and sockets that are null, reset or closed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ripProtocolDecoder
{
    // Each test drives a protocolDecoder on a real loopback connection, with the accepted socket as the peer.
    public class protocolDecoderTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which the constructor reads back
        /// from LocalEndpoint.
        /// </summary>
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        Socket sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
        Socket peer;
        string logFileName = Path.GetTempFileName();
        protocolDecoder decoder;
        string log = "";   // what getNewLogMessage has returned so far

        public protocolDecoderTests()
        {
            listener.Start();
            sock.Connect((IPEndPoint)listener.LocalEndpoint);
            // The listener was started before the connect, so the connection is already waiting
            // and the accept returns.
            peer = listener.AcceptSocket();
            decoder = new protocolDecoder(sock, logFileName);
        }

        public void Dispose()
        {
            sock.Close();
            peer.Close();
            listener.Stop();
            File.Delete(logFileName);
        }

        void peerSends(string text)
        {
            peer.Send(Encoding.ASCII.GetBytes(text));
        }

        // Calls checkForNewMessage until the log holds the text, for two seconds at most.
        void readUntilLogged(string text)
        {
            // Data that never arrives ends the loop after two seconds, and the assertion below
            // then fails with the log collected so far.
            DateTime giveUp = DateTime.Now.AddSeconds(2);
            while (!log.Contains(text) && DateTime.Now < giveUp)
            {
                Thread.Sleep(10);
                decoder.checkForNewMessage();
                // getNewLogMessage hands out only text not yet fetched, so appending it builds the
                // whole log.
                log += decoder.getNewLogMessage();
            }
            Assert.Contains(text, log);
        }

        [Fact]
        public void receivingDropsTextBeforeBraceJoinsSplitMessagesAndKeepsOrder()
        {
            Assert.Equal("", decoder.getNewMessage());
            // The raw chunk is logged, but the text before '{' is dropped and the unfinished body
            // is held back, so no message comes out yet.
            peerSends("noise{fir");
            readUntilLogged("noise{fir");
            Assert.Equal("", decoder.getNewMessage());

            // "st}" completes "first" and a second body follows, and both come out in order
            // without braces.
            peerSends("st}{second}");
            readUntilLogged("{second}");
            Assert.Equal("first", decoder.getNewMessage());
            Assert.Equal("second", decoder.getNewMessage());
            Assert.Equal("", decoder.getNewMessage());
        }

        [Fact]
        public void sendingWrapsInBracesAsAsciiUntilCloseIsRequested()
        {
            // 'é' is outside ASCII, so the encoder sends '?' and the peer gets "{caf?}".
            decoder.sendMessageString("caf\u00e9");
            byte[] received = new byte[100];
            peer.ReceiveTimeout = 2000;
            Assert.Equal("{caf?}", Encoding.ASCII.GetString(received, 0, peer.Receive(received)));

            decoder.clearLog();
            long logFileLength = new FileInfo(logFileName).Length;
            // Once closing is requested, a send reaches neither the peer within 0.2 seconds nor
            // the memory or file log.
            decoder.requestSocketClose = true;
            decoder.sendMessageString("late");
            Assert.False(peer.Poll(200000, SelectMode.SelectRead));
            Assert.Equal("", decoder.getNewLogMessage());
            Assert.Equal(logFileLength, new FileInfo(logFileName).Length);
        }

        [Fact]
        public void logHoldsAllTrafficInMemoryAndInTheFile()
        {
            decoder.sendMessageString("out");
            peerSends("{in}");
            readUntilLogged("{in}");
            peerSends("-{b}");
            readUntilLogged("-{b}");

            // only a received chunk that starts with '{' gets a time stamp
            Assert.Matches(@"^Sending \{out\}\r\n[^{]+:\{in\}\r\n-\{b\}\r\n$", log);
            Assert.Equal(log, File.ReadAllText(logFileName));
            Assert.Equal("", decoder.getNewLogMessage());

            decoder.sendMessageString("again");
            // clearLog discards the unfetched "Sending {again}" entry.
            decoder.clearLog();
            Assert.Equal("", decoder.getNewLogMessage());
        }

        [Fact]
        public void noOrBrokenSocketOnlyLogsSends()
        {
            protocolDecoder unconnected = new protocolDecoder(null, logFileName);
            unconnected.checkForNewMessage();
            unconnected.sendMessageString("x");
            Assert.Equal("Sending {x}\r\n", unconnected.getNewLogMessage());

            // A zero linger timeout makes Close reset the connection, which breaks the decoder's
            // socket.
            peer.LingerState = new LingerOption(true, 0);
            peer.Close();
            Assert.True(sock.Poll(2000000, SelectMode.SelectRead));
            decoder.checkForNewMessage();
            decoder.sendMessageString("after");
            Assert.Equal("Sending {after}\r\n", decoder.getNewLogMessage());

            // a peer that closes normally drops the socket too, so later checks leave the log file alone
            Socket closing = new Socket(SocketType.Stream, ProtocolType.Tcp);
            closing.Connect((IPEndPoint)listener.LocalEndpoint);
            listener.AcceptSocket().Close();
            protocolDecoder closed = new protocolDecoder(closing, logFileName);
            Assert.True(closing.Poll(2000000, SelectMode.SelectRead));
            File.Delete(logFileName);
            closed.checkForNewMessage();
            // Neither check recreates the log file, so the first check has dropped the socket.
            closed.checkForNewMessage();
            Assert.False(File.Exists(logFileName));
            closing.Close();
        }
    }
}
