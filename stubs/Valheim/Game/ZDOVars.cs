// Stand-in for the game's ZDOVars: the hashed ZDO keys of vanilla values (each the stable hash of its name).
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode(), s_item = "item".GetStableHashCode(), s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode(), s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode(), s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode(), s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode(), s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode(), s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode(), s_creator = "creator".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode(), s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode(), s_quality = "quality".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode(), s_level = "level".GetStableHashCode(), s_follow = "follow".GetStableHashCode();
}
