/*
 * Exception thrown when opening a port fails, whether it is busy, absent or misconfigured.
 */
using System;

namespace Comm64 {
    public class comPortOperationFailed:Exception 
{
        public comPortOperationFailed(string message) : base(message) 
{
        }
    }
}
