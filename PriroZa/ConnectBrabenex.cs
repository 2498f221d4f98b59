/*
 * Lets an outside caller control lights by name through a desktop process reached over a named
 * pipe. InitConnect must succeed first: it logs in with a guid, creates the ConnectDevices
 * instance and loads the device list. Until then, every other method returns PIPECLIENT_ERROR.
 * Each control method checks its arguments and looks the light up by Name in
 * connectDevices.deviceAllInfos. It then builds a DeviceReqDto and passes it to a ConnectDevices
 * sender. The two info methods reload the list and return a reduced JSON projection. Apart from
 * InitConnect, exceptions come back as their message text rather than a code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using System.Text.Json;
using TouchSocket.Core;
using TouchSocket.Sockets;
using System.Collections.Generic;
using TouchSocket.NamedPipe;
using System.Drawing;

namespace PriroZa
{
    /// <summary>
    /// Public entry point: every call returns a numeric ResponseCode as a string, or an exception
    /// message.
    /// </summary>
    public class ConnectBrabenex
    {
        /// <summary>
        /// Set when a new pipe is created and cleared after a rejected login or a failure, so other
        /// methods treat a non-null value as logged in.
        /// </summary>
        private PipeClient pipeClient { get; set; }

        /// <summary>
        /// Created with each new pipe and keeps the cached device list that every lookup below
        /// reads.
        /// </summary>
        private ConnectDevices connectDevices;

        /// <summary>
        /// Requires the desktop app's process to be running. A second call reuses the existing pipe
        /// and only refreshes the device list, so the guid is not sent again.
        /// </summary>
        public int InitConnect(string guidInfo)
        {
            // Matches on process name only. If no process is found, START_ERROR is returned before
            // any pipe is opened.
            var processes = Process.GetProcessesByName("BrabenexDesktop").ToList();
           if(processes.Count < 1)
            {
                return (int)ResponseCode.START_ERROR;
            }

            try
            {
                if (pipeClient != null)
                {
                    if(connectDevices!= null)
                    {
                        // The returned task is not waited on here. Because the reload has no await
                        // inside, it has already finished when the call returns.
                        connectDevices.GetAllDeviceInfo();
                    }
                    return (int)ResponseCode.SUCCESS;
                }
                pipeClient =new PipeClient(".", "BrabenexDesktopPipe");
                var  executionName = "BrabenexPipe";
                // The login message uses one execution name for both ExecutionName and DeviceName
                // and carries the caller's guid as ExecutionInfo.
                var sendToPipeClientInfo = new PipeSendInfo()
                {
                    ExecutionName = executionName,
                    DeviceName = executionName,
                    ExecutionInfo = guidInfo
                };

                // Built before the reply arrives so that a successful login can load the device
                // list straight away.
                connectDevices = new ConnectDevices(pipeClient);
                // The reply is compared as text, so a "0" surrounded by whitespace or other
                // characters counts as a rejection.
                var info = pipeClient.DoRequest(JsonConvert.SerializeObject(sendToPipeClientInfo), executionName);

                // The app replies "0" to accept the guid; any other reply closes the pipe so the
                // next call tries again from the start.
                if (info=="0")
                {
                    connectDevices.GetAllDeviceInfo();
                    return (int)ResponseCode.SUCCESS;
                }    else
                {
                    pipeClient.ClosePipe();
                    pipeClient = null;
                    return (int)ResponseCode.LOGIN_ERROR;
                }
            }
            catch (Exception e)
            {
                // The pipe is dropped on any failure so that pipeClient is only ever non-null
                // after a successful login.
                if(pipeClient != null)
                {
                    pipeClient.ClosePipe();
                    pipeClient = null;
                }
                // Any exception, from creating the pipe or from the request, ends up as
                // NINE_ERROR. Since the method returns int, the message is lost.
                return (int)ResponseCode.NINE_ERROR;
            }
        }
        /// <summary>
        /// Switches one light on or off. It returns a ResponseCode number as text, or an exception
        /// message.
        /// </summary>
        public string DeviceSwitchControl(string skuName,int isOff)
        {
            try
            {
                if(pipeClient == null)
                {
                    return ((int)ResponseCode.PIPECLIENT_ERROR).ToString();
                }

                // An empty name gives DEVICEID_ERROR, while an unknown name gives SKUNAME_ERROR
                // further down.
                if (string.IsNullOrEmpty(skuName))
                {
                    return ((int)ResponseCode.DEVICEID_ERROR).ToString();
                }
                // Devices are looked up by display Name, not SkuId; the first match wins if names
                // repeat.
                var deviceInfo = connectDevices.deviceAllInfos?.FirstOrDefault(f => f.Name == skuName);
                // If no list has been loaded, deviceAllInfos is null, ?. yields null, and the
                // result is SKUNAME_ERROR.
                if (deviceInfo == null)
                {
                    return ((int)ResponseCode.SKUNAME_ERROR).ToString();
                }    else
                {
                    if (!deviceInfo.IsUdpOnline)
                    {  return ((int)ResponseCode.Offline_ERROR).ToString();
                    }
                }

                // Despite its name, isOff 0 means switch off and any other value means switch on.
                var isOn = isOff != 0;

                // ThirdControlSwitch sends the on/off value from its bool argument. It returns
                // DEVICEID_ERROR for an empty hostname or id, and NINE_ERROR if the hostname
                // doesn't parse or the send throws.
                var responseCode = connectDevices.ThirdControlSwitch(new DeviceReqDto()
                {
                    DeviceId = deviceInfo.DeviceId,
                    Hostname = deviceInfo.Hostname,
                    IsOn = isOn,
                }, isOn); 
                return responseCode.ToString();
            }
            catch(Exception ex)
            {
                // Callers get either a number or free text, so they must tell the two apart.
                return ex.Message;
            }
        }
        /// <summary>
        /// Turns a light's segment mode on or off with the same lookup and checks as
        /// DeviceSwitchControl; isOff 0 means off.
        /// </summary>
        public string DeviceRZSwitchControl(string skuName,int isOff)
        {
            try
            {
                if (pipeClient == null)
                {
                    return ((int)ResponseCode.PIPECLIENT_ERROR).ToString();
                }
                if (string.IsNullOrEmpty(skuName))
                {
                    return ((int)ResponseCode.DEVICEID_ERROR).ToString();
                }
                var deviceInfo = connectDevices.deviceAllInfos?.FirstOrDefault(f => f.Name == skuName);
                if (deviceInfo == null)
                {
                    return ((int)ResponseCode.SKUNAME_ERROR).ToString();
                }
                else
                {
                    if (!deviceInfo.IsUdpOnline)
                    {  return ((int)ResponseCode.Offline_ERROR).ToString();
                    }
                }

                var isOn = isOff != 0;
                // ControlRZSwitch reads only Hostname from the request and takes the on/off value
                // from the bool argument.
                var responseCode = connectDevices.ControlRZSwitch(new DeviceReqDto()
                {
                    DeviceId = deviceInfo.DeviceId,
                    Hostname = deviceInfo.Hostname,
                    IsOn = isOn,
                }, isOn);
                return responseCode.ToString();
            }
            catch(Exception ex)
            {
                return ex.Message;
            }
        }


        /// <summary>
        /// Sets brightness on one light. The accepted range is 1 to 255, so 0 and 256 both give
        /// BRIGHT_INFO_ERROR.
        /// </summary>
        public string DeviceBrightnessControl(string skuName,int brightness)
        {
            try
            {
                if (pipeClient == null)
                {
                    return ((int)ResponseCode.PIPECLIENT_ERROR).ToString();
                }

                // Brightness 0 is rejected; use DeviceSwitchControl to turn a light off.
                if (brightness < 1 || brightness > 255)
                {
                    return ((int)ResponseCode.BRIGHT_INFO_ERROR).ToString();
                }

                // There is no empty-name check here, so an empty name reaches the lookup and
                // normally fails with SKUNAME_ERROR.
                var deviceInfo = connectDevices.deviceAllInfos?.FirstOrDefault(f => f.Name == skuName);
                if (deviceInfo == null)
                {
                    return ((int)ResponseCode.SKUNAME_ERROR).ToString();
                }
                else
                {
                    if (!deviceInfo.IsUdpOnline)
                    {  return ((int)ResponseCode.Offline_ERROR).ToString();
                    }
                }

                // The brightness is sent unchanged as the val field of the brightness command.
                var responseCode = connectDevices.ThirdControlBrightness(new DeviceReqDto()
                {
                    DeviceId = deviceInfo.DeviceId,
                    Hostname = deviceInfo.Hostname,
                    Brightness = brightness
                });
                return responseCode.ToString();
            }
            catch(Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Sets one solid colour on one or more lights named in a comma-separated list.
        /// </summary>
        public string DeviceColorControl(string skuName,int r, int g, int b )
        {
            try
            {
                if (pipeClient == null)
                {
                    return ((int)ResponseCode.PIPECLIENT_ERROR).ToString();
                }
                // Every channel is checked to be in 0 to 255 before the byte casts below. For
                // example, g = 300 gives COLOR_INFO_ERROR instead of wrapping to 44.
                if( r < 0 || r > 255 || g < 0 || g > 255 || b < 0 || b > 255)
                {
                    return ((int)ResponseCode.COLOR_INFO_ERROR).ToString();
                }
              
                // One RGB value is built once and shared by every listed light.
                var color = new RGB
                {
                    R = (byte)r,
                    G = (byte)g,
                    B= (byte)b,
                };

                // With no device list loaded every name is unknown.
                if (connectDevices != null)
                {
                    // A comma-separated list; a trailing comma is ignored. It stops at the first
                    // unknown or offline name, so earlier lights may already have changed colour.
                    var skuNames = skuName.TrimEnd(',').Split(',')?.ToList();
                    if(skuNames == null)
                    {
                        return ((int)ResponseCode.SKUNAME_ERROR).ToString();
                    }    else
                    {
                        // Sends one UDP command per name, in list order.
                        foreach (var skuItem in skuNames)
                        {
                            // Names are compared exactly, with no trimming, so "a, b" looks up "
                            // b" with its leading space.
                            var deviceInfo = connectDevices.deviceAllInfos?.FirstOrDefault(x => x.Name == skuItem);
                            if (deviceInfo == null)
                            {
                                return ((int)ResponseCode.SKUNAME_ERROR).ToString();
                            }    else
                            {
                                if (!deviceInfo.IsUdpOnline)
                                {  return ((int)ResponseCode.Offline_ERROR).ToString();
                                }
                            }
                            // The per-device result code is ignored, so send failures are not
                            // reported here.
                            connectDevices.ThirdControlDeviceColor(new DeviceReqDto()
                            {
                                DeviceId = deviceInfo.DeviceId,
                                Hostname = deviceInfo.Hostname,
                                RGB = color,
                            });
                        }
                    }

                }
               
                // Returned after the loop has sent to every listed name, whatever each individual
                // send returned.
                return ((int)ResponseCode.SUCCESS).ToString();
            }
            catch(Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Returns a JSON array with Name, SegmentNums, SkuId and isUdpOnline as 1 or 0 for each
        /// device whose name appears in the comma-separated list.
        /// </summary>
        public string GetDeviceBaseInfoByName(string skuName)
        {
            try
            {
                if (pipeClient == null)
                {
                    return ((int)ResponseCode.PIPECLIENT_ERROR).ToString();
                }
                // An empty name gives DEVICEID_ERROR before the reload is done.
                if (string.IsNullOrEmpty(skuName))
                {
                    return  ((int)ResponseCode.DEVICEID_ERROR).ToString();
                }
                // Blocks until the reload finishes, so the filter below sees fresh data.
                connectDevices.GetAllDeviceInfo().Wait();

                // The names are not trimmed, so "a, b" will not match "b".
                var skuNames = skuName.Split(',')?.ToList();

                // Filters the devices rather than the names. Unknown names are left out, and "a,a"
                // still lists each device named a only once. If nothing matches, the result is
                // "[]".
                var deviceBaseInfos = connectDevices?.deviceAllInfos.Where(f => skuNames.Any(s => s == f.Name)).Select(f => new
                {
                    f.Name,
                    f.SegmentNums,
                    f.SkuId,
                    isUdpOnline = f.IsUdpOnline ? 1 : 0
                }).ToList();
                // Newtonsoft writes the member names exactly as projected, so three keys start
                // with a capital letter and isUdpOnline does not.
                return JsonConvert.SerializeObject(deviceBaseInfos);
            }
            catch(Exception e)
            {
                return e.Message;
            }

        }

        /// <summary>
        /// Reloads the list and returns every known device with the same four fields as
        /// GetDeviceBaseInfoByName.
        /// </summary>
        public string GetDeviceBaseInfo()
        {
            try
            {
                if (pipeClient == null)
                {
                    return ((int)ResponseCode.PIPECLIENT_ERROR).ToString();
                }
                // Wait returns at once because the reload runs synchronously. It is there so any
                // exception from the reload surfaces here and is caught below.
                connectDevices.GetAllDeviceInfo().Wait();
                if (connectDevices?.deviceAllInfos == null || connectDevices?.deviceAllInfos.Count < 1)
                {
                    // Returns an empty string rather than "[]" when no devices are known.
                    return "";
                }
                // Offline devices are included, with isUdpOnline set to 0.
                var deviceBaseInfos = connectDevices?.deviceAllInfos?.Select(f => new
                {
                    f.Name,
                    f.SegmentNums,
                    f.SkuId,
                    isUdpOnline = f.IsUdpOnline ? 1 : 0
                }).ToList();
                return JsonConvert.SerializeObject(deviceBaseInfos);
            }
            catch(Exception ex)
            {
                return ex.Message;
            }
        }
        
        /// <summary>
        /// Sends per-segment colours. colorInfo is a comma-separated list of HTML colours for
        /// segments 1, 2 and so on, and the same segment list goes to every named light.
        /// </summary>
        public string DeviceSegmentsColor(string skuName, string colorInfo,int isGradientOff)
        {
            try
            {
                if (pipeClient == null)
                {
                    return ((int)ResponseCode.PIPECLIENT_ERROR).ToString();
                }
                var segments = new List<Segment>();
                // A missing name or a missing colour list gives DEVICEID_ERROR, not SKUNAME_ERROR
                // or COLOR_INFO_ERROR.
                if (string.IsNullOrEmpty(skuName)||string.IsNullOrEmpty(colorInfo))
                {
                    return ((int)ResponseCode.DEVICEID_ERROR).ToString();
                }
                // Empty entries are skipped without using up an index, so "#f00,,#0f0" gives
                // segments 1 and 2. One invalid colour rejects the whole request before anything
                // is sent.
                var colorList = colorInfo.Split(',')?.ToList();
                // Indexes start at 1 because ThirdSendColor matches RankIndex from 1 up to the
                // device's segment count.
                var index = 1;
                foreach (var color in colorList)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(color))
                        {
                            // The result is discarded; FromHtml is called only to check the colour
                            // is valid.
                            ColorTranslator.FromHtml(color);
                            segments.Add(new Segment() { Color = color, RankIndex = index });
                            index++;
                        }
                    }
                    catch
                    {
                        // Returns from inside the loop, so a single invalid entry such as
                        // "#zz0000" rejects the whole call.
                        return ((int)ResponseCode.COLOR_INFO_ERROR).ToString();
                    }
                }
                if (connectDevices != null)
                {
                    // Names are not trimmed, so a space after a comma becomes part of the next
                    // name.
                    var skuNames = skuName.Split(',')?.ToList();
                    if (skuNames == null)
                    {
                        return ((int)ResponseCode.SKUNAME_ERROR).ToString();
                    }
                    // Unlike DeviceColorControl, offline devices are not skipped, and a trailing
                    // comma yields an empty name, which returns SKUNAME_ERROR.
                    foreach (var skuItem in skuNames)
                    {
                        var deviceInfo = connectDevices.deviceAllInfos?.FirstOrDefault(f => f.Name == skuItem);
                        if (deviceInfo != null)
                        {
                            // The cached IsOn and IsRzOn values (non-zero means on) let
                            // ThirdSendColor decide whether to send switch-on frames first. Its
                            // result code is discarded.
                            connectDevices.ThirdSendColor(new DeviceReqDto()
                            {
                                DeviceId = deviceInfo.DeviceId,
                                Hostname = deviceInfo.Hostname,
                                Segments = segments,
                                BleVersionSoft = deviceInfo.BleVersionSoft,
                                SkuId = deviceInfo.SkuId,
                                IsOn = deviceInfo.IsOn != 0,
                                IsRZOn = deviceInfo.IsRzOn != 0,
                            }, deviceInfo.SegmentNums,isGradientOff);
                        }    else
                        {
                            // Names earlier in the list have already been sent their colours by
                            // the time this error is returned.
                            return ((int)ResponseCode.SKUNAME_ERROR).ToString();
                        }
                    }
                }
                // Returned after the segment list has been sent to every listed name, whatever
                // each send returned.
                return ((int)ResponseCode.SUCCESS).ToString();
            }
            catch(Exception ex)
            {
                return ex.Message;
            }
        }
    
    }
}
