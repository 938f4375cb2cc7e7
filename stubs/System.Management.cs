// Stand-in for the part of WMI's System.Management that Comm64 calls, for systems without
// Windows, where WMI is not there. It answers only the Win32_SerialPort query, with one running
// port for each port that the Win32 stand-in (win32.c beside this file) says exists.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Management {
    public class ManagementObjectSearcher:IDisposable 
{
        private readonly string _query;

        [DllImport("win32")]
        private static extern bool GetDefaultCommConfig(string lpszName, byte[] lpCC, ref int lpdwSize);

        public ManagementObjectSearcher(string queryString) 
{
            _query = queryString;
        }

        public ManagementObjectCollection Get() 
{
            var ports = new List<ManagementBaseObject>();
            // Any other query gives an empty collection here, where WMI would run it. Each
            // matching port carries only DeviceID and Availability, while WMI's Win32_SerialPort
            // objects have many more properties.
            if (_query.EndsWith(" from Win32_SerialPort", StringComparison.OrdinalIgnoreCase)) 
{
                for (var n = 1; n <= 256; n++) 
{
                    var size = 0;
                    if (GetDefaultCommConfig("COM" + n, null, ref size)) 
{
                        ports.Add(new ManagementBaseObject(new Dictionary<string, object> 
{
                            { "DeviceID", "COM" + n },
                            { "Availability", (ushort)3 }
                        }));
                    }
                }
            }
            return new ManagementObjectCollection(ports);
        }

        public void Dispose() 
{
        }
    }

    public class ManagementObjectCollection:IEnumerable<ManagementBaseObject>, IDisposable 
{
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects) 
{
            _objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() 
{
        }
    }

    public class ManagementBaseObject 
{
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) 
{
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}
