/*
 * Holds the horn's rules: the cost table, cooldown arithmetic, wind-angle and wind-timing helpers,
 * and validation of packed horn data. All the methods are pure functions of their arguments.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
namespace PortableShips
{
    internal static class WindHornPolicy
    {
        internal const int CooldownSeconds=900;
        /// <summary>
        /// 900 seconds is 9,000,000,000 ticks. checked makes overflow throw instead of wrapping.
        /// </summary>
        internal static long ReadyAt(long now)=>checked(now+TimeSpan.FromSeconds(CooldownSeconds).Ticks);
        internal static double NextNaturalChange(double now,long windPeriod)
        {
            long eighth=Math.Max(1,windPeriod/8);
            // Rounds up to the next multiple of an eighth of the period. With period 800 and now
            // 250, the result is 300.
            return (Math.Floor(now/eighth)+1)*eighth;
        }
        /// <summary>
        /// The result always moves at least 30°. With current 350 and sample .5, 350+30+150=530
        /// gives 170.
        /// </summary>
        internal static float RandomAngle(float current,double sample)=>(float)(((current+30+sample*300)%360+360)%360);
        /// <summary>
        /// Rounds up to whole seconds, so 1.5 seconds left reports 2.
        /// </summary>
        internal static int Remaining(long ready,long now)=>ready>now?(int)Math.Min(int.MaxValue,Math.Ceiling((ready-now)/(double)TimeSpan.TicksPerSecond)):0;
        internal static readonly string[] Costs={"Bronze","HardAntler","IronNails","GoblinTotem"};
        internal static readonly int[] Amounts={10,10,5,1};
        internal static bool Read(IDictionary<string,string> data,out bool installed,out string id,out long ready)
        {
            installed=false;id="";ready=0;
            // All three keys are required. The flag must be exactly "0" or "1", and the ready
            // value must be plain digits within DateTime's tick range.
            if(!data.TryGetValue("PortableShips.WindHorn",out string raw)||(raw!="0"&&raw!="1")||
                !data.TryGetValue("PortableShips.WindHornId",out string idText)||idText==null||
                !data.TryGetValue("PortableShips.WindHornReadyUtc",out string readyText)||
                !long.TryParse(readyText,NumberStyles.None,CultureInfo.InvariantCulture,out ready)||
                ready<0||ready>DateTime.MaxValue.Ticks)return false;
            id=idText;
            installed=raw=="1";
            // An installed horn needs a 32-hex-digit "N" Guid id. An uninstalled horn needs an
            // empty id and a ready value of 0.
            return installed?Guid.TryParseExact(id,"N",out _):id==""&&ready==0;
        }
    }
}
