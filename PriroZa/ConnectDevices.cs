/*
 * Sends lighting commands as JSON over UDP to port 4003 of each device's Hostname, and loads the
 * device list through a named-pipe request. GetAllDeviceInfo fills deviceAllInfos and clears the
 * two switched-on caches that ThirdSendColor reads and fills. Before sending colours,
 * ThirdSendColor may send one switch-on packet and one 0xB1 segment-mode frame per device per
 * load. It then builds a 0xB0 frame, or hands H6608 and H6609 to SendThirdNewRazerColor for a 0xB4
 * frame. Each binary frame is 0xBB, a big-endian two-byte payload length, the type byte, the
 * payload and an XOR checksum, sent Base64-encoded under razer.pt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using TouchSocket.NamedPipe;
using ColorTranslator = System.Drawing.ColorTranslator;

namespace PriroZa
{
    class ConnectDevices
    {
        /// <summary>
        /// Shared by both colour-frame senders; the switch, brightness and plain-colour methods
        /// instead create and dispose a client for each send.
        /// </summary>
        private readonly UdpClient _uniUdpClient = new UdpClient();
        /// <summary>
        /// Frames for these SKUs always carry gradient flag 0, whatever isGradientOff the caller
        /// passes.
        /// </summary>
        private readonly List<string> _gradientOffSkus = new List<string>
        {
            "H610A", "H6056", "H6047", "H610B", "H6046", "H6608", "H6609", "H606A", "H6065", "H6066", "H6067", "H6061",
        };
        private int SEND_UNI_PORT = 4003;
        /// <summary>
        /// Set while GetAllDeviceInfo is loading; a call that finds it already set sends no pipe
        /// request.
        /// </summary>
        private Boolean isLoading = false;
        private PipeClient Client { get; set; }
        /// <summary>
        /// Stays null until a pipe reply passes the "Hostname" check in GetAllDeviceInfo.
        /// </summary>
        public List<DeviceInfoByThird> deviceAllInfos { get; set; }
        /// <summary>
        /// Devices already switched on by ThirdSendColor, so later colour sends skip the switch-on
        /// packet; both lists are reset whenever the device list is reloaded.
        /// </summary>
        private List<string> isOnDevice = new List<string>();
        /// <summary>
        /// DeviceIds whose segment-mode frame was sent successfully since the last device-list
        /// load.
        /// </summary>
        private List<string> isRzOnDevice = new List<string>();

        /// <summary>
        /// The pipe client is used only by GetAllDeviceInfo.
        /// </summary>
        public ConnectDevices(PipeClient _Client)
        {
            Client = _Client;
        }
        public async  Task GetAllDeviceInfo()
        {
            // The flag is copied before the try so that the finally block clears it only when this
            // call was the one that set it.
            var isRunning = isLoading;
            try
            {
                if (!isRunning)
                {
                    isLoading = true;
                    string executionName = "DeviceAllInfo";
                    var sendToPipeClientInfo = new PipeSendInfo()
                    {
                        ExecutionName = executionName,
                        DeviceName = executionName,
                        ExecutionInfo = executionName
                    };
                    // The same name is used as the request key and in all three request fields.
                    var info = Client.DoRequest(JsonSerializer.Serialize(sendToPipeClientInfo), executionName);
                    // An empty reply, or one without "Hostname", leaves the previous list and
                    // caches untouched; a reply that passes the check but is not a valid list
                    // makes Deserialize throw out of this method.
                    if (!String.IsNullOrEmpty(info) && info.Contains("Hostname"))
                    {
                        deviceAllInfos = JsonSerializer.Deserialize<List<DeviceInfoByThird>>(info);
                        // New device states arrive with the list, so the cached switch-ons are
                        // dropped and every device can be switched on again.
                        isOnDevice = new List<string>();
                        isRzOnDevice = new List<string>();
                    }
                }
            }
            finally
            {
                if (!isRunning)
                {
                    isLoading = false;
                }
            }
        }

       /// <summary>
       /// Sends one colorwc colour with colorTemInKelvin 0. Empty Hostname or DeviceId gives
       /// DEVICEID_ERROR. A Hostname that is not an IP literal makes IPAddress.Parse throw inside
       /// the try, giving NINE_ERROR.
       /// </summary>
       public int ThirdControlDeviceColor( DeviceReqDto deviceReqDto)
        {
            if(string.IsNullOrEmpty(deviceReqDto.Hostname)|| string.IsNullOrEmpty(deviceReqDto.DeviceId))
            {
                return (int)ResponseCode.DEVICEID_ERROR;
            }
            var cmd = new 
            {
                colorwc = new
                {
                    color = new
                    {
                        r = deviceReqDto.RGB.R,
                        g = deviceReqDto.RGB.G,
                        b = deviceReqDto.RGB.B
                    },
                    colorTemInKelvin = 0
                }
            };

            var msg = JsonSerializer.Serialize(cmd);
            // The serialized JSON holds only ASCII names and digits, so these bytes read the same
            // as UTF-8.
            var data = Encoding.Default.GetBytes(msg);
            try
            {
                using (var client = new UdpClient())
                {
                    client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(deviceReqDto.Hostname), SEND_UNI_PORT));
                }
            }
            catch (Exception e)
            {
                return (int)ResponseCode.NINE_ERROR;
            }

            return (int)ResponseCode.SUCCESS;
        }

       /// <summary>
       /// The gradient flag is 0 when isGradientOff is 0 and 1 for any other value, unless the SKU
       /// is in _gradientOffSkus. Segment colours are matched by RankIndex 1 through segmentNums.
       /// </summary>
       public int ThirdSendColor(DeviceReqDto deviceReqDto,int segmentNums,int isGradientOff)
       {
            if(deviceReqDto == null|| string.IsNullOrEmpty(deviceReqDto.Hostname) || string.IsNullOrEmpty(deviceReqDto.DeviceId))
            {
                return (int)ResponseCode.DEVICEID_ERROR;
            }
            try
            {
                // The device is switched on once per device-list load, and only if the cached
                // state reports it off; a switch-on that fails to send is tried again next time.
                if (isOnDevice==null|| !isOnDevice.Contains(deviceReqDto.DeviceId))
                {
                    // Only a device whose cached state says off gets a switch-on packet. One
                    // reported on is never added to the cache, so this check repeats on each call
                    // without sending anything.
                    if (!deviceReqDto.IsOn)
                    {
                        // The Contains recheck keeps the list free of duplicate ids.
                        if (ThirdControlSwitch(deviceReqDto, true) == (int)ResponseCode.SUCCESS && !isOnDevice.Contains(deviceReqDto.DeviceId))
                        {
                             isOnDevice.Add(deviceReqDto.DeviceId);
                        }
                    }
                }

               
                    // Same once-per-device rule for the segment mode, which is toggled with the 0xB1
                    // frame.
                    if (isRzOnDevice == null || !isRzOnDevice.Contains(deviceReqDto.DeviceId))
                    {
                        if (!deviceReqDto.IsRZOn)
                        {
                            if (ControlRZSwitch(deviceReqDto, true) == (int)ResponseCode.SUCCESS && !isRzOnDevice.Contains(deviceReqDto.DeviceId))
                            {
                                isRzOnDevice.Add(deviceReqDto.DeviceId);
                            }
                        }
                    }
                

               // These two SKUs use the 0xB4 layout. SendThirdNewRazerColor returns nothing, so
               // SUCCESS here only means no exception was thrown.
               if (deviceReqDto.SkuId == "H6609" || deviceReqDto.SkuId =="H6608")
               {
                    SendThirdNewRazerColor(deviceReqDto, segmentNums, deviceReqDto.BleVersionSoft);
                    return (int)ResponseCode.SUCCESS;
               }


                int gradientOn = isGradientOff == 0 ? 0 : 1;
                var colors = new List<byte>();
                // Payload starts with the gradient flag and then the segment count cast to a byte,
                // so counts above 255 wrap.
                colors.Add((byte)(_gradientOffSkus.Contains(deviceReqDto.SkuId ?? "")?0:gradientOn));
                colors.Add((byte)(segmentNums));

                // The first segment with a matching RankIndex wins. A missing segment sends black,
                // and segments ranked outside 1..segmentNums are ignored. ColorTranslator.FromHtml
                // accepts "#RRGGBB" and named colours and throws on anything else, which gives
                // NINE_ERROR.
                for (int i = 1; i <= segmentNums; i++)
                {
                    var segment = deviceReqDto.Segments?.FirstOrDefault(x => x.RankIndex == i);
                    if (segment != null)
                    {
                        var color = ColorTranslator.FromHtml(segment.Color);
                        colors.Add(color.R);
                        colors.Add(color.G);
                        colors.Add(color.B);
                    }
                    else
                    {
                        colors.Add(0);
                        colors.Add(0);
                        colors.Add(0);
                    }
                }

                // The length covers the payload only. For example, 3 segments give 2 + 3×3 = 11
                // payload bytes, so the header is BB 00 0B B0.
                List<byte> RAZER_BLE_CMD = new List<byte> { 0xBB, (byte)(colors.Count >> 8 & 0xFF), (byte)(colors.Count & 0xFF), 0xB0 };
                RAZER_BLE_CMD.AddRange(colors);

                // XOR of every header and payload byte, appended as the final byte.
                byte checksum = 0x00;
                for (int i = 0; i < RAZER_BLE_CMD.Count; i++)
                {
                    checksum ^= RAZER_BLE_CMD.ElementAt(i);
                }
                RAZER_BLE_CMD.Add(checksum);

                var cmd = new
                {
                    razer = new
                    {
                        pt = Convert.ToBase64String(RAZER_BLE_CMD.ToArray())
                    }
                };

                var msg = JsonSerializer.Serialize(cmd);
                var data = Encoding.Default.GetBytes(msg);
                // The send is started without being awaited, so SUCCESS is returned once it is
                // issued. Only synchronous failures such as a bad Hostname reach the catch.
                _uniUdpClient.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Parse(deviceReqDto.Hostname), SEND_UNI_PORT));
            }
            catch (Exception e)
            {
                return (int)ResponseCode.NINE_ERROR;
            }

            return (int)ResponseCode.SUCCESS;
        }
        /// <summary>
        /// Picks the entry count. With no more segments than segmentNums it is segmentNums;
        /// otherwise H6608 gets 42, sent as 48 entries, and other SKUs get 28 on bleVersionSoft
        /// "3.05.00" or 36 otherwise. A null Segments list throws at the first check, and
        /// ThirdSendColor's catch turns that into NINE_ERROR.
        /// </summary>
        void SendThirdNewRazerColor(DeviceReqDto deviceReqDto,int segmentNums,string bleVersionSoft)
        {
            int Num = segmentNums;
            // With no more colours than segments, Num stays segmentNums and this order gives the
            // flag bytes of the 10-segment frame.
            List<int> order = new List<int> { 2, 2, 5, 3, 3, 5, 2, 5, 3, 3, 3 };
            if (deviceReqDto.Segments.Count <= segmentNums)
            {
                Num = segmentNums;
            }   else         if (deviceReqDto.SkuId == "H6608")
            {
                Num = 42;
             order = new List<int> { 2, 2, 5, 3, 3, 5, 2, 5, 3, 3, 3 ,2,2,2,2,2,2};
            } else
            {
                if(bleVersionSoft == "3.05.00")
                {
                    order = new List<int> { 2, 2, 4, 2, 2, 4, 2, 4, 2, 2, 2 };
             Num = 28;
                }   else
                {
                 Num = 36;
                }


            }

            if (order==null|| order.Count < 1)
                return;

            List<byte> RAZER_NEW_CMD = new List<byte>();
            // Both SKUs routed here by ThirdSendColor are in _gradientOffSkus, so from that caller
            // this flag byte is 0.
            RAZER_NEW_CMD.Add((byte)(_gradientOffSkus.Contains(deviceReqDto.SkuId ?? "")?0:1));
            // Ten segments take 11 entries, the last repeating the first.
            if(Num == 10)
            {
                // Each entry is four bytes: R, G, B and a flag.
                RAZER_NEW_CMD.Add((byte)(Num+1));
                int orderIndex = 0;
                for (int i = 1; i <= Num; i++)
                {
                    var segment = deviceReqDto.Segments?.FirstOrDefault(x => x.RankIndex == i);
                    if (segment != null)
                    {
                        var color = GetColorByString(segment.Color);
                        RAZER_NEW_CMD.Add(color.R);
                        RAZER_NEW_CMD.Add(color.G);
                        RAZER_NEW_CMD.Add(color.B);
                                        // The flag for segment i comes from order[i-1]; a missing
                                        // segment gets flag 1 instead.
                                        RAZER_NEW_CMD.Add((byte)order[orderIndex]);
                    }  else
                    {
                        RAZER_NEW_CMD.Add(0);
                        RAZER_NEW_CMD.Add(0);
                        RAZER_NEW_CMD.Add(0);
                                        RAZER_NEW_CMD.Add(1);
                    }


                    orderIndex++;

                    // After the tenth segment, segment 1's colour is sent again with flag 1.
                    // Without a RankIndex 1 segment, _segment is null and the next line throws.
                    if(i == Num)
                    {
                        var  _segment = deviceReqDto.Segments?.FirstOrDefault(x => x.RankIndex == 1);
                                        var _color = GetColorByString(_segment.Color);
                        RAZER_NEW_CMD.Add(_color.R);
                        RAZER_NEW_CMD.Add(_color.G);
                        RAZER_NEW_CMD.Add(_color.B);
                        RAZER_NEW_CMD.Add(1);
                        orderIndex++;
                    }



                }
            }  else
            {
                // Entries 1 to 35 get flag 1, and entry 36 onward get flag 2. With 36 entries only
                // the last has flag 2; with 48, thirteen do; with 28, none do.
                int segmentCount = Num == 42?48:Num;
            RAZER_NEW_CMD.Add((byte)(segmentCount));
                for (int i = 1; i <= segmentCount; i++)
                {
                    if (i < 36)
                    {
                        var segment = deviceReqDto.Segments?.FirstOrDefault(x => x.RankIndex == i);
                        if (segment != null)
                        {
                            var color = GetColorByString(segment.Color);
                            RAZER_NEW_CMD.Add(color.R);
                            RAZER_NEW_CMD.Add(color.G);
                            RAZER_NEW_CMD.Add(color.B);
                            RAZER_NEW_CMD.Add(1);
                        }
                        else
                        {
                            RAZER_NEW_CMD.Add(0);
                            RAZER_NEW_CMD.Add(0);
                            RAZER_NEW_CMD.Add(0);
                            RAZER_NEW_CMD.Add(1);
                        }
                    }
                    else
                    {
                        var segment = deviceReqDto.Segments?.FirstOrDefault(x => x.RankIndex == i);
                        if (segment != null)
                        {
                            var color = GetColorByString(segment.Color);
                            RAZER_NEW_CMD.Add(color.R);
                            RAZER_NEW_CMD.Add(color.G);
                            RAZER_NEW_CMD.Add(color.B);
                        }
                        else
                        {
                            RAZER_NEW_CMD.Add(0);
                            RAZER_NEW_CMD.Add(0);
                            RAZER_NEW_CMD.Add(0);
                        }
                        RAZER_NEW_CMD.Add(2);
                    }
                }
            }


            // Payload length is two bytes plus four per entry. For example, 10 segments give 2 +
            // 11×4 = 46 (BB 00 2E B4), and 48 entries give 194 (BB 00 C2 B4).
            List<byte> RAZER_NEW_BLE_CMD = new List<byte> { 0xBB, (byte)(RAZER_NEW_CMD.Count >> 8 & 0xFF), (byte)(RAZER_NEW_CMD.Count & 0xFF), 0xB4 };
            RAZER_NEW_BLE_CMD.AddRange(RAZER_NEW_CMD);

            byte checksum = 0x00;
            for (int i = 0; i < RAZER_NEW_BLE_CMD.Count; i++)
            {
                checksum ^= RAZER_NEW_BLE_CMD.ElementAt(i);
            }
            RAZER_NEW_BLE_CMD.Add(checksum);

            var cmd = new
            {
                razer = new
                {
                    pt = Convert.ToBase64String(RAZER_NEW_BLE_CMD.ToArray())
                }
            };

            var msg = JsonSerializer.Serialize(cmd);
            var data = Encoding.Default.GetBytes(msg);
            // Not awaited, and the method returns nothing, so the caller cannot tell whether the
            // datagram went out.
            _uniUdpClient.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Parse(deviceReqDto.Hostname), SEND_UNI_PORT));
           
            
        }

        /// <summary>
        /// ColorTranslator.FromHtml parses "#RRGGBB" or a colour name and throws on text it cannot
        /// parse; alpha is dropped.
        /// </summary>
        RGB GetColorByString(string colorSegment)
        {
            System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(colorSegment);

            return new RGB
            {
                R = color.R,
                G = color.G,
                B = color.B
            };
        }

        /// <summary>
        /// Sends turn.val as 1 for on and 0 for off. ThirdSendColor calls this with true and uses
        /// the SUCCESS result to fill isOnDevice.
        /// </summary>
        public int ThirdControlSwitch(DeviceReqDto deviceReqDto, Boolean isOn)
        {
            if (string.IsNullOrEmpty(deviceReqDto.Hostname) || string.IsNullOrEmpty(deviceReqDto.DeviceId))
            {
                return (int)ResponseCode.DEVICEID_ERROR;
            }

            var cmd = new
            {
                turn = new
                {
                    val = isOn ? 1 : 0
                }
            };
            var msg = JsonSerializer.Serialize(cmd);
            var data = Encoding.Default.GetBytes(msg);
            try
            {
                using (var client = new UdpClient())
                {
                    client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(deviceReqDto.Hostname), SEND_UNI_PORT));
                }
            }
            catch (Exception e)
            {
                return (int)ResponseCode.NINE_ERROR;
            }

            return (int)ResponseCode.SUCCESS;
        }

       /// <summary>
       /// Brightness is sent unchanged, with no range check here.
       /// </summary>
       public int ThirdControlBrightness(DeviceReqDto deviceReqDto)
       {
            if (string.IsNullOrEmpty(deviceReqDto.Hostname) || string.IsNullOrEmpty(deviceReqDto.DeviceId))
            {
                return (int)ResponseCode.DEVICEID_ERROR;
            }
            var cmd = new  { 
                 brightness = new
                {
                    val = deviceReqDto.Brightness
                }
            };

            var msg = JsonSerializer.Serialize(cmd);
            var data = Encoding.Default.GetBytes(msg);
            try
            {
                using (var client = new UdpClient())
                {
                    client.Send(data, data.Length,new IPEndPoint(IPAddress.Parse(deviceReqDto.Hostname), SEND_UNI_PORT));
                }
            }
            catch (Exception e)
            {
                return (int)ResponseCode.NINE_ERROR;
            }

            return (int)ResponseCode.SUCCESS;
        }
        /// <summary>
        /// Builds a one-byte 0xB1 frame: on is BB 00 01 B1 01 with checksum 0x0A, and off is BB 00
        /// 01 B1 00 with checksum 0x0B. There is no Hostname check, so an empty or non-IP Hostname
        /// fails in IPAddress.Parse and returns NINE_ERROR.
        /// </summary>
        public int ControlRZSwitch(DeviceReqDto razerReqDto, bool IsRzOn)
        {
            
            var RAZER_BLE_CMD = new List<byte> { (byte)(IsRzOn ? 0x01 : 0x00) };

            var RAZER_TASK_BLE_HEADER = new List<byte>
            {
                0xBB,
                (byte)(RAZER_BLE_CMD.Count >> 8 & 0xFF),
                (byte)(RAZER_BLE_CMD.Count & 0xFF),
                0xB1
            };

            RAZER_TASK_BLE_HEADER.AddRange(RAZER_BLE_CMD);

            byte checksum = 0x00;
            for (int i = 0; i < RAZER_TASK_BLE_HEADER.Count; i++)
            {
                checksum ^= RAZER_TASK_BLE_HEADER.ElementAt(i);
            }
            RAZER_TASK_BLE_HEADER.Add(checksum);

            var cmd = new
            {
                razer = new
                {
                    pt = Convert.ToBase64String(RAZER_TASK_BLE_HEADER.ToArray())
                }
            };

            var msg = JsonSerializer.Serialize(cmd);
            var data = Encoding.Default.GetBytes(msg);

            try
            {
                using (var client = new UdpClient())
                {
                    client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(razerReqDto.Hostname), SEND_UNI_PORT));
                }

            }
            catch (Exception e)
            {
                return (int)ResponseCode.NINE_ERROR;
            }
            return (int)ResponseCode.SUCCESS;
        }

    }
}
