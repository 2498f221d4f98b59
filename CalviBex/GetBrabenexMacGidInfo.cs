/*
 * Both methods return fixed connection-test strings and read no state, so they can be called in
 * any order.
 */
using System;

namespace CalviBex
{
    public class GetBrabenexMacGidInfo
    {
        /// <summary>
        /// 测试连接字符串GetMacInfo
        /// </summary>
        public String GetMacInfo()
        {
            return "链接成功GetMacInfo";
        }

        /// <summary>
        /// 测试连接字符串GetMacInfoByUser
        /// </summary>
        public String GetMacInfoByUser(String user)
        {
            // A null user yields only the fixed prefix, because C# string concatenation treats
            // null as empty.
            return "链接成功" + user;
        }
    }
}
