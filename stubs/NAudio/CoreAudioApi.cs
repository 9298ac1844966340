// Stand-in for NAudio's Core Audio API (Windows' audio endpoints through COM), with only the members
// that Program.cs calls. The audio endpoints are the lines of the device file that AUDIO_DEVICES names:
// the first "render NAME" line is the default output device.
using System;
using System.IO;
using System.Linq;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render }

    public enum Role { Console }

    public class MMDevice
    {
        public string FriendlyName { get; set; }
    }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            string line = File.ReadLines(Environment.GetEnvironmentVariable("AUDIO_DEVICES"))
                .FirstOrDefault(l => l.StartsWith("render "));
            if (line == null)
            {
                throw new InvalidOperationException("No default audio endpoint.");
            }
            return new MMDevice { FriendlyName = line.Substring("render ".Length).Trim() };
        }
    }
}
