namespace PriroZa
{
    /// <summary>
    /// Result codes of the public calls, always returned as their int value. SUCCESS is 0, like the
    /// desktop app's own accepted reply; 4000 and 4001 stay free for PipeClient.DoRequest.
    /// </summary>
    public enum ResponseCode
    {
        SUCCESS = 0,
        START_ERROR = 1,
        LOGIN_ERROR = 2,
        NINE_ERROR = 3,
        PIPECLIENT_ERROR = 4,
        DEVICEID_ERROR = 5,
        SKUNAME_ERROR = 6,
        Offline_ERROR = 7,
        BRIGHT_INFO_ERROR = 8,
        COLOR_INFO_ERROR = 9,
    }
}
