namespace prineTia.Translator.VitrosKermit
{
    public enum eVetrosTimer : int
    {
        /// <summary>
        /// None is zero, so it is the default value of an unset eVetrosTimer field.
        /// </summary>
        None = 0, 
        /// <summary>
        /// 通常轮询的时候发送 Report Request 所用的计时器. 
        /// </summary>
        ReportRequest=1,
        /// <summary>
        /// SP 发送完毕之后. 等待 DP 接收方返回 ACK 所用的计时器. 
        /// </summary>
        Wait4Ack=2, 
        /// <summary>
        /// 通常轮询的时候发送 Report Request 之后所等待的 Report 所用的计时器. 
        /// </summary>
        Wait4Report=3, 
        /// <summary>
        /// SP 向 DP 发送指令. 并等待 DP 返回执行结果的时候. (我们就相当于 POS 机向交易的客户端发送交易. 然吼等待交易端处理交易. 并将交易信息返回给 POS 机的时候) 所用的计时器. 
        /// </summary>
        Wait4Response=4,
    }
}
