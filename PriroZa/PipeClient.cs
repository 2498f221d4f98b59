/*
 * Sends text requests to a named-pipe server through TouchSocket and waits for JSON replies
 * matched by ExecutionName. The Received handler decodes each incoming block and rebuilds replies
 * that span several blocks. It deserializes each finished reply into a PipeSendResult and files
 * its result under the execution name in the static table. DoRequest blanks that name's entry,
 * sends, then polls the table. NewDoRequest only sends. A dropped connection triggers one
 * reconnect attempt.
 */
using PriroZa;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using TouchSocket.Core;
using TouchSocket.Sockets;
using TouchSocket.NamedPipe;
using System;

namespace PriroZa
{
    internal class PipeClient
    {
        private static NamedPipeClient clientPipe { get; set; }
        /// <summary>
        /// An empty value marks a request still waiting. Every read and write locks on this
        /// dictionary, because the Received callback and DoRequest can touch it at the same time.
        /// </summary>
        private static Dictionary<string, string> clientReceive = new Dictionary<string, string>();
        /// <summary>
        /// Holds reply text gathered across Received calls until it ends with "]\"}".
        /// </summary>
        private string receivedString = "";
        private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// The pipe and the reply table are static, so every instance shares one connection and one
        /// set of pending results; a new instance closes the earlier pipe before it opens its own.
        /// </summary>
        public PipeClient(string serverName, string pipeName)
        {
            ClosePipe();
            clientPipe = new NamedPipeClient();
            clientPipe.ReceiveBufferSize = 4096000;
            clientPipe.Connecting = (client, e) =>//即将连接到服务器，此时已经创建socket，但是还未建立tcp
            {
            };
            clientPipe.Connected = (client, e) => {//成功连接到服务器
            };
            // Tries a single reconnect. If Connect throws, the pipe is closed instead of retrying.
            clientPipe.Disconnected = (client, e) => {//从服务器断开连接，当连接不成功时不会触发。
                try
                {
                    clientPipe.Connect();
                }
                catch
                {
                    clientPipe.Close();
                }
            };
            clientPipe.Setup(new TouchSocketConfig()
                 .SetPipeServer(serverName)
                 .SetPipeName(pipeName)
                 .ConfigureContainer(a =>
                 {
                 }));
            clientPipe.Received = (client, byteBlock, requestInfo) =>
            {
                try
                {
                    // The blocks go through one UTF-8 decoder, so a character split between blocks
                    // stays whole; a reply may still arrive as several partial JSON pieces.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(byteBlock.Len)];
                    string jsonString = new string(chars, 0, decoder.GetChars(byteBlock.Buffer, 0, byteBlock.Len, chars, 0));
                    // A block containing "ExecutionName" starts a reply. A "DeviceAllInfo" reply
                    // replaces the buffer and is parsed only once it ends with "]\"}". Any other
                    // reply is parsed at once from this block alone.
                    if (jsonString.Contains("ExecutionName"))
                    {
                        if (jsonString.Contains("DeviceAllInfo"))
                        {
                            this.receivedString = jsonString;
                            if (this.receivedString.EndsWith("]\"}"))
                            {
                                PipeSendResult PSR = JsonSerializer.Deserialize<PipeSendResult>(this.receivedString);
                                SetResultInfo(PSR.ExecutionName, PSR.ExecutionResult);
                            }
                        }
                        else
                        {
                            PipeSendResult PSR = JsonSerializer.Deserialize<PipeSendResult>(jsonString);
                            SetResultInfo(PSR.ExecutionName, PSR.ExecutionResult);
                        }
                    }
                    else
                    {
                        // A block without "ExecutionName" is taken as the next piece of the
                        // buffered reply.
                        this.receivedString = this.receivedString + jsonString;
                        // 如果以"]\"}"结尾，则反序列化参数
                        if (this.receivedString.EndsWith("]\"}"))
                        {
                            PipeSendResult PSR = JsonSerializer.Deserialize<PipeSendResult>(this.receivedString);
                            SetResultInfo(PSR.ExecutionName, PSR.ExecutionResult);
                        }
                    }
                }
                catch
                {
                }
            };
            // 尝试连接到服务器
            clientPipe.Connect();
        }

        public void ClosePipe()
        {
            if (clientPipe != null)
            {
                clientPipe.Close();
                clientPipe.Dispose();
                clientPipe = null;
            }
        }
        public string DoRequest(string input, string ExecutionName)
        {
            // Blanking the entry first keeps an earlier result under the same name from being
            // returned for this request.
            SetResultInfo(ExecutionName, "");
            try
            {
                if (!clientPipe.Online)
                {
                    clientPipe.Connect();
                }
                clientPipe.Send(input);
            }
            catch
            {
                // Returned when connecting or sending throws.
                return "4001";
            }
            // Thread.Sleep(i) waits 0, 1, …, 99 ms across the loop, 4950 ms in total, so the wait
            // ends near five seconds.
            for (int i = 0; i < 100; i++)//然后最多会等待5秒钟时间后返回
            {
                lock (clientReceive)
                {
                    if (clientReceive.ContainsKey(ExecutionName))
                    {
                        string re = clientReceive[ExecutionName];
                        if (!string.IsNullOrEmpty(re))
                        {
                            return re;
                        }
                    }
                }
                Thread.Sleep(i);
            }
            // Returned when no non-empty result appeared in any of the 100 polls.
            return "4000";
        }

        public void NewDoRequest(string input, string ExecutionName)
        {
            try
            {
                if (!clientPipe.Online)
                {
                    clientPipe.Connect();
                }
                // The task from SendAsync is not awaited, so the catch only sees exceptions thrown
                // before SendAsync returns.
                clientPipe.SendAsync(input);
            }
            catch
            {

            }
        }

        private void SetResultInfo(string key, string value)
        {
            // Null or empty names are skipped, so a reply without an ExecutionName never enters
            // the table.
            if(string.IsNullOrEmpty(key)) { return; }
            lock (clientReceive)
            {
                // Overwrites an existing entry, so only the latest result per name is kept.
                if (clientReceive.ContainsKey(key))
                {
                    clientReceive[key] = value;
                }
                else
                {
                    clientReceive.Add(key, value);
                }
            }
        }
    }
}
