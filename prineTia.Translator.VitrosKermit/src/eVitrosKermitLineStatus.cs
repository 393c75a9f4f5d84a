/*
 * Lists the states of a Vitros Kermit line, numbered 0 to 3.
 */
namespace prineTia.Translator.VitrosKermit
{
    /// <summary>
    /// 注意此枚举类型的顺序. 
    /// </summary>
    public enum eVitrosKermitLineStatus : int
    {
        None = 0, 
        Idle = 1,
        Receive = 2, 
        Send = 3, //发送. 
    }
}
