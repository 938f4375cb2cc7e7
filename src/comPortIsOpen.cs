/*
 * Exception thrown when a setting cannot change while the port is open.
 */
using System;

namespace Comm64 {
    public class comPortIsOpen:Exception 
{
        public comPortIsOpen(string message) : base(message) 
{
        }
    }
}
