// Plain stand-in for AForge.Video.DirectShow, which is not served: it lets DirectShow.cs compile;
// the camera list is always empty.
using System;
using System.Collections.Generic;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public string Name { get; set; }
    }

    public class FilterInfoCollection
    {
        private readonly List<FilterInfo> devices = new List<FilterInfo>();

        public FilterInfoCollection(Guid category) { }

        public int Count { get { return devices.Count; } }

        public FilterInfo this[int index] { get { return devices[index]; } }
    }

    public class VideoCaptureDevice
    {
    }
}
