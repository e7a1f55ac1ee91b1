/*
 * Chooses which inventory stacks pay a fixed material cost. Each cost entry is taken in order from
 * the earliest stacks with the same prefab until its amount is covered, and the result maps stack
 * index to count. Mismatched list lengths, a non-positive amount or any shortfall return false.
 */
namespace PortableShips;

using System.Collections.Generic;

internal static class BoonCostPlan
{
    internal static readonly string[] Prefabs = { "Eitr", "YggdrasilWood", "JuteBlue" };
    internal static readonly int[] Amounts = { 20, 20, 10 };
    internal static bool TryCreate(IReadOnlyList<string> prefabs, IReadOnlyList<int> stacks, out Dictionary<int, int> spend)
    { return TryCreate(prefabs, stacks, Prefabs, Amounts, out spend); }
    internal static bool TryCreate(IReadOnlyList<string> prefabs, IReadOnlyList<int> stacks,
        IReadOnlyList<string> costs, IReadOnlyList<int> amounts, out Dictionary<int, int> spend)
    {
        // On every failure, spend is left empty, so callers never get a partial plan.
        spend = new(); if (prefabs.Count != stacks.Count || costs.Count != amounts.Count) return false;
        for (int need = 0; need < costs.Count; need++)
        {
            int remaining = amounts[need]; if (remaining <= 0) { spend.Clear(); return false; }
            // Example: stacks of 15 and 10 Eitr against a need of 20 take 15 from the first and 5
            // from the second, giving {0:15, 1:5}.
            for (int stack = 0; stack < prefabs.Count && remaining > 0; stack++) if (prefabs[stack] == costs[need] && stacks[stack] > 0)
            { int take = System.Math.Min(remaining, stacks[stack]); spend.Add(stack, take); remaining -= take; }
            if (remaining != 0) { spend.Clear(); return false; }
        }
        return true;
    }
}
