/*
 * Plain data shapes for device state. DeviceReqDto carries a device's power, brightness, colour
 * and per-segment colours. Segment maps its properties to camelCase JSON names through attributes.
 * DeviceInfoByThird holds its on and area flags as int rather than bool.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriroZa
{
    public struct RGB
    {
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
    public class DeviceReqDto
    {
        public string Name { get; set; }
        public string DeviceId { get; set; }
        public string Hostname { get; set; }
        public bool IsOn { get; set; }
        public bool IsRZOn { get; set; }
        public int Brightness { get; set; }
        public RGB RGB { get; set; }
        public string SkuId { get; set; }
        public string BleVersionSoft { get; set; }
        public bool IsUdpOnline { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly built instance has no null Segments unless one is
        /// assigned later.
        /// </summary>
        public List<Segment> Segments { get; set; } = new List<Segment>();
    }

    public class Segment
    {
        /// <summary>
        /// System.Text.Json reads and writes this property as "segmentIndex", not under its C#
        /// name.
        /// </summary>
        [JsonPropertyName("segmentIndex")]
        public int RankIndex { get; set; }             //在这设备灯带中的序号
        [JsonPropertyName("areaIndex")]
        public int AreaIndex { get; set; }             //在这设备灯内的序号
        /// <summary>
        /// The initializer gives "#FFFFFF", and it stays that way when the JSON omits "color".
        /// </summary>
        [JsonPropertyName("color")]
        public string Color { get; set; } = "#FFFFFF";
    }

    public class DeviceInfoByThird
    {
        public string Name { set; get; }
        public string SkuType { set; get; }
        public int SegmentNums { set; get; }
        public string SkuId { set; get; }
        public string Hostname { set; get; }
        public string DeviceId { set; get; }
        public bool IsUdpOnline { get; set; }
        public string BleVersionSoft { get; set; }
        /// <summary>
        /// 是否开启区域
        /// </summary>
        public int IsRzOn { get; set; }
        /// <summary>
        /// 是否开启
        /// </summary>
        public int IsOn { get; set; }

    }
}
