/*
 * Checks that a Comm that was never opened rejects every write and read, through methods and
 * properties alike, with comPortIsNotOpen.
 */
using Comm64;
using Xunit;

namespace Comm64.Tests {
    public class ClosedPortTests 
{
        [Fact]
        public void WritingAndReadingAClosedPortThrows() 
{
            var comm = new Comm();
            Assert.Throws<comPortIsNotOpen>(() => comm.writeString("x"));
            Assert.Throws<comPortIsNotOpen>(() => comm.writeBytes(new byte[] { 1 }));
            Assert.Throws<comPortIsNotOpen>(() => comm.readString(1));
            Assert.Throws<comPortIsNotOpen>(() => comm.readBytes(1));
            // Input is a property, so simply reading it must throw.
            Assert.Throws<comPortIsNotOpen>(() => comm.Input);
        }
    }
}
