/*
 * Parses iWCS.json from the application base directory once, on first use, into a shared JObject.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Bridedex.iWCS.Common
{
    /// <summary>
    /// 配置文件 iWCS.json（程序目录）
    /// </summary>
    public static class ConfigHelper
    {
        public static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "iWCS.json")));
    }
}
