/*
 * Merges the material costs of the chosen ship upgrades into one map from prefab name to total
 * amount. Each selected cost table is added in turn by the local Add helper, so a prefab that
 * appears in several tables ends with the sum of its amounts.
 */
using System.Collections.Generic;

namespace PortableShips
{
    internal static class UpgradeRefundPlan
    {
        internal static Dictionary<string, int> Create(bool boon,bool nameplate,bool horn,int portalLevel=0,int hullTier=0)
        {
            var result=new Dictionary<string,int>();
            if(boon) Add(BoonCostPlan.Prefabs,BoonCostPlan.Amounts);
            if(nameplate) Add(NameplateRecipe.Prefabs,NameplateRecipe.Amounts);
            if(horn) Add(WindHornPolicy.Costs,WindHornPolicy.Amounts);
            // Portal level 1 adds the wood costs, and level 2 adds both wood and stone; any other
            // level adds neither.
            if(portalLevel==1||portalLevel==2)Add(ShipPortalPolicy.WoodCosts,ShipPortalPolicy.WoodAmounts);
            if(portalLevel==2)Add(ShipPortalPolicy.StoneCosts,ShipPortalPolicy.StoneAmounts);
            if(!HullReinforcementPolicy.ValidTier(hullTier))throw new System.ArgumentException("Invalid reinforcement refund tier");
            // Tier n adds the cost rows Costs[0] to Costs[n-1], and each row is paired with the
            // same Amounts array.
            for(int i=0;i<hullTier;i++)Add(HullReinforcementPolicy.Costs[i],HullReinforcementPolicy.Amounts);
            return result;

            void Add(string[]names,int[]amounts)
            {
                for(int i=0;i<names.Length;i++)
                    result[names[i]]=(result.TryGetValue(names[i],out int current)?current:0)+amounts[i];
            }
        }
    }
}
