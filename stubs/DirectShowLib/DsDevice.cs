// Stand-in for DirectShowLib (DirectShow is Windows-only): lists the video input devices in index order,
// on Linux from /sys/class/video4linux/videoN/name (or the folder that $VIDEO4LINUX_DIR names), then, while
// $BIGEYE_FRAMES is set, the Bigeye camera's stand-in (the host hands the app a capture of those frames).
using System;
using System.IO;
using System.Linq;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public class DsDevice
    {
        private static readonly string VideoDevices = Environment.GetEnvironmentVariable("VIDEO4LINUX_DIR") ?? "/sys/class/video4linux";

        public string Name { get; }

        private DsDevice(string name) => Name = name;

        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            if (filterCategory != FilterCategory.VideoInputDevice)
                return [];
            var devices = Directory.Exists(VideoDevices)
                ? Directory.GetDirectories(VideoDevices, "video*")
                    .OrderBy(dir => int.Parse(Path.GetFileName(dir)[5..]))
                    .Select(dir => new DsDevice(File.ReadAllText(Path.Combine(dir, "name")).Trim()))
                : [];
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BIGEYE_FRAMES")))
                devices = devices.Append(new DsDevice("Bigeye (BIGEYE_FRAMES)"));
            return devices.ToArray();
        }
    }
}
