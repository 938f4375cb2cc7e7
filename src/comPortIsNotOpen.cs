/*
 * Exception that Comm throws when an operation needs an open port.
 */
using System;

namespace Comm64 {
    public class comPortIsNotOpen:Exception 
{
        public comPortIsNotOpen(string message) : base(message) 
{
        }
    }
}
