// Stand-in for GPU Instancer Pro's API: refreshes every profile's parameter buffer.
using UnityEngine;

namespace GPUInstancerPro
{
    public static class GPUICoreAPI
    {
        public static void UpdateParameterBufferData()
        {
            foreach (GPUIProfile profile in Object.AllLive<GPUIProfile>(true)) profile.SetParameterBufferData();
        }
    }
}
