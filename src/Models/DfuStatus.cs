/*
 * Plain struct of DFU status fields: status, poll timeout, state, string index.
 */
namespace WpfUsbDfu.Models
{
    public struct DfuStatus
    {
        public byte bStatus;//状态
        public uint bwPollTimeout;// 轮询超时
        public byte bState;//系统即时状态
        public byte iString;
    }
}
