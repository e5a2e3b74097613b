using System.Runtime.Remoting.Messaging;

namespace ZenvoNex
{
    /// <summary>
    /// 数据源
    /// </summary>
    public enum enum_DataSource
    {
        /// <summary>
        /// Implicitly 0, so an unset value means no data.
        /// </summary>
        DS_NONE,//无数据
        DS_Body,//全身数据
        DS_Hands,//手部数据
    }


}
