// Stand-in for the desktop app, a host program that can't be had here. It serves the pipe
// BrabenexDesktopPipe to each ConnectBrabenex that connects, and answers the login and the
// device list. Usage: BrabenexDesktop BrabenexDesktop.exe GUID DEVICES_FILE, where the first is the copy
// of mono that the build puts beside the exe, so that the process goes by the name BrabenexDesktop.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BrabenexDesktop
{
    class Program
    {
        class PipeSendInfo
        {
            public string ExecutionName { get; set; }
            public string ExecutionInfo { get; set; }
        }

        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: BrabenexDesktop GUID DEVICES_FILE");
                Environment.Exit(2);
            }
            Console.WriteLine("serving BrabenexDesktopPipe");
            while (true)
            {
                var pipe = new NamedPipeServerStream("BrabenexDesktopPipe", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(() => Serve(pipe, args[0], args[1])) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers each request with a PipeSendResult of the same ExecutionName: the login with "0"
        /// for the right guid and "1" for any other, DeviceAllInfo with the devices file's JSON array.
        /// </summary>
        static void Serve(NamedPipeServerStream pipe, string guid, string devicesFile)
        {
            var buffer = new byte[65536];
            try
            {
                int len;
                while ((len = pipe.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var request = JsonSerializer.Deserialize<PipeSendInfo>(Encoding.UTF8.GetString(buffer, 0, len));
                    string result;
                    string shown;
                    if (request.ExecutionName == "BrabenexPipe")
                    {
                        result = request.ExecutionInfo == guid ? "0" : "1";
                        shown = result;
                    }
                    else if (request.ExecutionName == "DeviceAllInfo")
                    {
                        result = File.ReadAllText(devicesFile).Trim();
                        shown = JsonDocument.Parse(result).RootElement.GetArrayLength() + " devices";
                    }
                    else
                    {
                        continue;
                    }
                    var reply = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { request.ExecutionName, ExecutionResult = result }));
                    pipe.Write(reply, 0, reply.Length);
                    pipe.Flush();
                    Console.WriteLine(request.ExecutionName + ": " + shown);
                }
            }
            catch (IOException)
            {
            }
            pipe.Dispose();
        }
    }
}
