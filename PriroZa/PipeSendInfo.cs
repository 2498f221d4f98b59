/*
 * PipeSendInfo shapes a request carrying an execution name, a device, its info and a colour.
 * PipeSendResult is the reply that PipeClient deserializes.
 */
namespace PriroZa
{
    internal class PipeSendInfo
    {
        public string ExecutionName { get; set; }
        public string DeviceName { get; set; }
        public string ExecutionInfo { get; set; }
        public RGB ExecutionRGB { get; set; }
    }
    internal class PipeSendResult
    {
        public string ExecutionName { get; set; }
        public string ExecutionResult { get; set; }
    }
}
