using System.Threading;

namespace Comm64 {
    public partial class Comm 
{
        /// <summary>
        /// Reads up to count bytes that wait at the open port and returns how many it read.
        /// </summary>
        private unsafe int Comm_Read(byte[] bBuffer, int count) 
{
            var num = 0;
            Monitor.Enter(_lockHandle);
            try 
{
                if (_commHandle > 0 && count > 0) 
{
                    fixed (byte* pBuffer = bBuffer) 
{
                        ReadFile(_commHandle, pBuffer, count, &num, 0);
                    }
                }
            }
            finally 
{
                Monitor.Exit(_lockHandle);
            }
            return num;
        }

        /// <summary>
        /// Writes count bytes straight to the port, waiting at most the write timeout, and
        /// returns how many the port accepted.
        /// </summary>
        private unsafe int Comm_WriteFileTime(byte[] bBuffer, int count) 
{
            var num = 0;
            Monitor.Enter(_lockHandle);
            try 
{
                if (_commHandle > 0 && count > 0) 
{
                    fixed (byte* pBuffer = bBuffer) 
{
                        WriteFile(_commHandle, pBuffer, count, &num, 0);
                    }
                }
            }
            finally 
{
                Monitor.Exit(_lockHandle);
            }
            return num;
        }
    }
}
