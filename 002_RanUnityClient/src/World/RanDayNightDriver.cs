/*
 * Drives the sun light from RanDayNight, checking twice a second and re-applying world light only
 * when the day factor moved by at least Epsilon. Init must supply the light first, since Update
 * does nothing while sun is null.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ขับ directional light ตาม RanDayNight บน client.</summary>
    public sealed class RanDayNightDriver : MonoBehaviour
    {
        Light sun;
        RanSunTable.Sun noon, night;
        RanSkyDome sky;
        float sinceTick;
        /// <summary>
        /// NaN forces the first check to apply; Init resets it so a new setup applies at once.
        /// </summary>
        float lastApplied = float.NaN;
        const float TickSeconds = 0.5f;
        const float Epsilon = 0.002f;

        public void Init(Light sun, RanSunTable.Sun noon, RanSunTable.Sun night, RanSkyDome sky)
        {
            this.sun = sun; this.noon = noon; this.night = night; this.sky = sky;
            lastApplied = float.NaN;
        }

        /// <summary>
        /// Starting at TickSeconds makes the first Update after enabling run a check immediately.
        /// </summary>
        void OnEnable() { sinceTick = TickSeconds; }

        void Update()
        {
            if (sun == null) return;
            // เช็กทุก 0.5s ไม่ใช่ทุกเฟรม - แสงเปลี่ยนช้า และการ apply แสง/skybox บนมือถือมีต้นทุน
            sinceTick += Time.deltaTime;
            if (sinceTick < TickSeconds) return;
            sinceTick = 0f;
            // Runs on every tick, even when the world light is left unchanged.
            WorldSceneBuilder.RepublishCharacterLight();
            float fact = RanDayNight.BaseFactNow;
            // With real time, the day factor changes by 1/3600 per second during a fade hour, so
            // light is re-applied roughly every 7.2 seconds.
            if (!float.IsNaN(lastApplied) && Mathf.Abs(fact - lastApplied) < Epsilon) return;
            lastApplied = fact;
            WorldSceneBuilder.ApplyWorldLight(sun, noon, night, sky, fact);
        }
    }
}
