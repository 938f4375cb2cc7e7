/*
 * Integration tests drive two Comm components whose ports are linked to each other, covering open
 * rules, data transfer, line-state mirroring, error events, buffer control and RTS/CTS
 * handshaking. Each test builds fresh components and records every OnComm event code in a per-port
 * queue. Because events arrive asynchronously, tests poll those queues with WaitFor. Dispose
 * closes both ports so the next test can open them again, and parallel runs are disabled because
 * every test uses the same two ports.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Comm64;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Comm64.Tests {
    /// <summary>
    /// Two Comm components on the stand-in's null-modem pair: a on COM1, b on COM2.
    /// </summary>
    public class PortTests:IDisposable 
{
        private readonly Comm a = new Comm { CommPort = 1 };
        private readonly Comm b = new Comm { CommPort = 2 };
        /// <summary>
        /// OnComm handlers fill these queues while the test thread polls them, so they are
        /// concurrent queues.
        /// </summary>
        private readonly ConcurrentQueue<int> aEvents = new ConcurrentQueue<int>();
        private readonly ConcurrentQueue<int> bEvents = new ConcurrentQueue<int>();

        public PortTests() 
{
            // Captures CommEvent at the moment each event fires, so a test can later check which
            // codes arrived.
            a.OnComm += () => aEvents.Enqueue(a.CommEvent);
            b.OnComm += () => bEvents.Enqueue(b.CommEvent);
        }

        public void Dispose() 
{
            // xUnit calls Dispose after each test, which frees COM1 and COM2 for the next one.
            a.PortOpen = false;
            b.PortOpen = false;
        }

        private void Open() 
{
            a.PortOpen = true;
            b.PortOpen = true;
        }

        /// <summary>
        /// Polls every 10 ms for up to 3 seconds, then checks once more, so a condition met right
        /// at the deadline still passes; it returns false on timeout.
        /// </summary>
        private static bool WaitFor(Func<bool> condition) 
{
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 3000) 
{
                Thread.Sleep(10);
            }
            return condition();
        }

        [Fact]
        public void OpenRefusesABusyOrMissingPortAndSizesWhileOpen() 
{
            a.PortOpen = true;
            // While a holds COM1, opening a second Comm on COM1 fails, and so does opening the
            // absent COM9.
            Assert.Throws<comPortOperationFailed>(() => new Comm { CommPort = 1 }.PortOpen = true);
            Assert.Throws<comPortOperationFailed>(() => new Comm { CommPort = 9 }.PortOpen = true);
            // Buffer size may change only while the port is closed.
            Assert.Throws<comPortIsOpen>(() => a.InBufferSize = 2048);
            a.PortOpen = false;
            // Reopening after a close succeeds, so closing releases the port.
            a.PortOpen = true;
            Assert.True(a.PortOpen);
            // Disposing a frees COM1, which lets c open it below.
            a.Dispose();
            // Five data bits with two stop bits is accepted when assigned but rejected when the
            // port opens.
            b.Settings = "9600,n,5,2";
            Assert.Throws<comPortOperationFailed>(() => b.PortOpen = true);
            b.Settings = "9600,n,8,2";
            b.PortOpen = true;
            var c = new Comm { CommPort = 1 };
            c.PortOpen = true;
            c.PortOpen = false;
        }

        [Fact]
        public void TextSentAtOneEndIsReadAtTheOther() 
{
            // Both ends need matching settings for bytes to arrive intact.
            b.Settings = a.Settings;
            Open();
            a.writeString("hello");
            // The write raises code 1 at a and code 2 at b.
            Assert.True(WaitFor(() => bEvents.Contains(2) && aEvents.Contains(1)));
            Assert.Equal("hello", b.readString(5));
            // Output writes like writeString, and Input returns all three buffered characters.
            a.Output = "abc";
            Assert.True(WaitFor(() => b.InBufferCount == 3));
            Assert.Equal("abc", b.Input);
            a.TxTimeout = 100;
            a.writeBytes(new byte[] { 1, 2, 3 });
            Assert.True(WaitFor(() => b.InBufferCount == 3));
            Assert.Equal(new byte[] { 1, 2, 3 }, b.readBytes(3));
            // Matching settings give no 1004, which the break test provokes with mismatched stop
            // bits.
            Assert.DoesNotContain(1004, bEvents);
        }

        [Fact]
        public void LineChangesReachThePeer() 
{
            Open();
            // Right after open, b sees DSR, CD and CTS held, which follow a's DTR and RTS.
            Assert.True(b.DSRHolding && b.CDHolding && b.CTSHolding);
            a.DTREnable = false;
            // Line state changes at once, while events 4 and 5 are awaited separately.
            Assert.False(b.DSRHolding);
            Assert.False(b.CDHolding);
            Assert.True(WaitFor(() => bEvents.Contains(4) && bEvents.Contains(5)));
            a.RTSEnable = false;
            Assert.False(b.CTSHolding);
            Assert.True(WaitFor(() => bEvents.Contains(3)));
        }

        [Fact]
        public void BreakFramingAndOverrunRaiseErrorEvents() 
{
            // A 1024-byte input buffer lets the 1100-byte write below overflow it and raise 1008.
            b.InBufferSize = 1024;
            Open();
            a.Break = true;
            Assert.True(WaitFor(() => bEvents.Contains(1001)));
            // Mismatched stop bits between a and b are expected to give 1004 at b.
            a.Settings = "9600,n,8,2";
            b.Settings = "9600,n,8,1";
            a.writeString("x");
            Assert.True(WaitFor(() => bEvents.Contains(1004)));
            a.writeBytes(new byte[1100]);
            Assert.True(WaitFor(() => bEvents.Contains(1008)));
        }

        [Fact]
        public void ReadingTheEofCharRaisesEof() 
{
            Open();
            // EOFEnable is set after opening, so it takes effect on an open port.
            b.EOFEnable = true;
            a.writeBytes(new byte[] { 65, b.EOFChar });
            Assert.True(WaitFor(() => b.InBufferCount == 2));
            b.readBytes(2);
            // Code 7 is awaited only after the read, so it comes from reading the EOF byte.
            Assert.True(WaitFor(() => bEvents.Contains(7)));
        }

        [Fact]
        public void BufferCountsReportAndClear() 
{
            Open();
            a.writeString("12345");
            Assert.True(WaitFor(() => b.InBufferCount == 5));
            // Assigning 0 to InBufferCount discards received bytes.
            b.InBufferCount = 0;
            Assert.Equal(0, b.InBufferCount);
            // With RTS/CTS at a and b's RTS low, "abc" stays queued in a's output buffer, so the
            // count is 3.
            a.Handshaking = FLOWTYPES.RtsCts;
            b.RTSEnable = false;
            a.writeString("abc");
            Assert.Equal(3, a.OutBufferCount);
            // After the queue is cleared, raising b's RTS must deliver nothing, which shows the
            // bytes were discarded.
            a.OutBufferCount = 0;
            Thread.Sleep(400);
            b.RTSEnable = true;
            Thread.Sleep(200);
            Assert.Equal(0, b.InBufferCount);
        }

        [Fact]
        public void RtsCtsHoldsBytesUntilThePeerRaisesRts() 
{
            Open();
            a.Handshaking = FLOWTYPES.RtsCts;
            b.RTSEnable = false;
            a.writeString("wait");
            // The 300 ms pause gives the bytes time to arrive if flow control were failing to hold
            // them.
            Thread.Sleep(300);
            Assert.Equal(0, b.InBufferCount);
            // Raising RTS releases the four held bytes.
            b.RTSEnable = true;
            Assert.True(WaitFor(() => b.InBufferCount == 4));
            Assert.Equal("wait", b.readString(4));
        }

        [Fact]
        public void NullDisgardDropsReceivedNulls() 
{
            Open();
            // Nulls are dropped on receive, so four bytes sent leave two buffered.
            b.NullDisgard = true;
            a.writeBytes(new byte[] { 0, 65, 0, 66 });
            Assert.True(WaitFor(() => b.InBufferCount == 2));
            // readString(0) returns everything buffered, here "AB".
            Assert.Equal("AB", b.readString(0));
        }

        [Fact]
        public void PortExistsOnlyForThePortsThatAreThere() 
{
            // PortExists checks any port number, not only a's own.
            Assert.True(a.PortExists(1));
            Assert.False(a.PortExists(9));
        }

        [Fact]
        public void PortNamesComeFromTheSerialPortsThatAreThere() 
{
            Assert.Equal("COM2", a.getPortName(2));
            // getPortName returns an empty string for a port that is not present.
            Assert.Equal(string.Empty, a.getPortName(9));
            Assert.Equal("COM1", a.PortName);
            // PortName follows CommPort when it changes on a closed component.
            a.CommPort = 3;
            Assert.Equal("COM3", a.PortName);
        }
    }
}
