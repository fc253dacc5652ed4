// Stand-in for WMI on Mono, where the framework's System.Management is not implemented. It
// answers only the video-controller query that GpuDetector makes, with one adapter a line of the
// text file that the environment variable VIDEO_CONTROLLERS names.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private const string VIDEO_CONTROLLER_QUERY = "SELECT Name FROM Win32_VideoController";
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public List<ManagementObject> Get()
        {
            if (!string.Equals(_query, VIDEO_CONTROLLER_QUERY, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only the video-controller query is answered: " + _query);

            var adapters = new List<ManagementObject>();
            string listPath = Environment.GetEnvironmentVariable("VIDEO_CONTROLLERS");
            // Unset, or no such file: a machine with no adapters.
            if (string.IsNullOrEmpty(listPath) || !File.Exists(listPath))
                return adapters;

            foreach (var line in File.ReadAllLines(listPath))
                adapters.Add(new ManagementObject(line));
            return adapters;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string _name;

        internal ManagementObject(string name)
        {
            _name = name;
        }

        // Win32_VideoController's Name is the only property asked for.
        public object this[string propertyName] =>
            propertyName == "Name" ? _name : throw new ArgumentException("Not found: " + propertyName);
    }
}
