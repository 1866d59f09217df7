using System;
using System.Threading.Tasks;
using Launcher.Implement.JsonData;
using Launcher.Implement.Log;

namespace Launcher.Info
{
    /// <summary>
    /// maintenance.txt, a JSON object such as {"InMaintenance": true}.
    /// </summary>
    public class MaintenanceInfo
    {
        public bool InMaintenance { get; set; }

        /// <summary>
        /// Waits for the text and reads it; false when it could not be had or read.
        /// </summary>
        public static bool TryDeserialize(Task<string> text, out MaintenanceInfo info)
        {
            info = null;
            try
            {
                return JsonDataUtils.TryDeserialize(text.Result, out info);
            }
            catch (Exception e)
            {
                Logger.LogError("maintenance info failed. " + e.GetBaseException().Message);
                return false;
            }
        }
    }
}
